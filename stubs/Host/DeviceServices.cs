// Stand-ins for the Android head's DependencyService services: the device language (ILocalise)
// and the GPS fix (ILocationStatus, from GEOX_POSITION "lat,lon"; "off" = no fix).
using System;
using System.Globalization;
using Xamarin.Forms;

namespace GeoInstallerX.Host
{
    public class HostLocalise : ILocalise
    {
        public string GetCurrentCultureInfo() => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
    }

    public class HostLocationStatus : ILocationStatus
    {
        public event EventHandler<ILocationStatusEventArgs> OnLocationObtained;

        public void InitialiseLocationManager()
        {
        }

        private bool _listening;

        /// <summary>Reports the fix GEOX_POSITION gives on the main thread, every second, as a phone's GPS listener does.</summary>
        public void ObtainMyLocation()
        {
            if (_listening) return;
            _listening = true;
            Device.StartTimer(TimeSpan.FromSeconds(1), () => { Report(); return true; });
        }

        private void Report()
        {
            var parts = (Environment.GetEnvironmentVariable("GEOX_POSITION") ?? "51.5074,-0.1278").Split(',');
            if (parts.Length != 2 || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double latitude)
                || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double longitude))
                return;
            OnLocationObtained?.Invoke(this, new ILocationStatusEventArgs { Latitude = latitude, Longitude = longitude, Accuracy = 5 });
        }
    }
}
