using System;

namespace GeoInstallerX
{
    /// <summary>
    /// Platform location service, from DependencyService. PageTabs starts it and passes each fix
    /// on to the tab that is waiting for one.
    /// </summary>
    public interface ILocationStatus
    {
        void InitialiseLocationManager();

        event EventHandler<ILocationStatusEventArgs> OnLocationObtained;

        void ObtainMyLocation();
    }

    /// <summary>
    /// One position fix; Accuracy is in metres.
    /// </summary>
    public class ILocationStatusEventArgs : EventArgs
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Accuracy { get; set; }
    }
}
