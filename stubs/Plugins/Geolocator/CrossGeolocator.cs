// Stand-in for Plugin.Geolocator (Xam.Plugin.Geolocator), written from the app's callers (PageLogIn,
// PageTabs, and the Position users). Only the location-services flags are answered here; the fixes
// themselves come from the platform's ILocationStatus.
// Setting: GEOX_POSITION "lat,lon" (default: location services on) or "off" (location services off).
using System;
using Plugin.Geolocator.Abstractions;

namespace Plugin.Geolocator
{
    public static class CrossGeolocator
    {
        public static IGeolocator Current { get; } = new GeolocatorImplementation();
    }

    internal class GeolocatorImplementation : IGeolocator
    {
        private static bool IsLocationOff =>
            string.Equals(Environment.GetEnvironmentVariable("GEOX_POSITION")?.Trim(), "off", StringComparison.OrdinalIgnoreCase);

        public bool IsGeolocationEnabled => !IsLocationOff;

        public bool IsGeolocationAvailable => !IsLocationOff;
    }
}

namespace Plugin.Geolocator.Abstractions
{
    public interface IGeolocator
    {
        /// <summary>
        /// Whether the user has location services switched on.
        /// </summary>
        bool IsGeolocationEnabled { get; }

        /// <summary>
        /// Whether the device can give a location at all.
        /// </summary>
        bool IsGeolocationAvailable { get; }
    }

    public class Position
    {
        public Position()
        {
        }

        public Position(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; set; }

        public double Longitude { get; set; }

        /// <summary>
        /// In metres.
        /// </summary>
        public double Accuracy { get; set; }
    }
}
