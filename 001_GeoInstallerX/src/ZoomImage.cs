using Xamarin.Forms;

namespace GeoInstallerX
{
    /// <summary>
    /// The full-size photo of the photo viewer. Pinch zoom would come from a platform renderer;
    /// shared code only needs it to be an Image.
    /// </summary>
    public class ZoomImage : Image
    {
    }
}
