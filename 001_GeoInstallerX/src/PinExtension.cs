using Xamarin.Forms;
using static GeoInstallerX.ClassSharedCode;
using Xamarin.Forms.Maps;

namespace GeoInstallerX
{
    public class PinExtension: Pin
    {
    

        /// <summary>
        /// With a null pin every property keeps its default. Otherwise only the fields below are
        /// copied, and PinImage, DeviceType and IsQuiet still need setting.
        /// </summary>
        public PinExtension(Pin pin = null)
        {
            if(pin == null)
            {
                return;
            }
            Address = pin.Address;
            BindingContext = pin.BindingContext;
            Label = pin.Label;
            Position = pin.Position;
            Type = pin.Type;
            MarkerId = pin.MarkerId;
        }
        /// <summary>
        /// If a custom icon is needed, this can be used
        /// </summary>
        public FileImageSource PinImage { get; set; }
        /// <summary>
        /// Type of device 
        /// </summary>
        

        public DeviceType DeviceType { get; set; }

        public bool IsQuiet { get; set; }


    }
}
