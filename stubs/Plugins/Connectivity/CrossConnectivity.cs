// Stand-in for Plugin.Connectivity (Xam.Plugin.Connectivity), written from the app's callers
// (ClassSharedCode's connection checks through Network.DetectNetwork).
// Setting: GEOX_NETWORK "wifi" (default), "cellular" or "none".
using System;
using System.Collections.Generic;
using Plugin.Connectivity.Abstractions;

namespace Plugin.Connectivity
{
    public static class CrossConnectivity
    {
        public static IConnectivity Current { get; } = new ConnectivityImplementation();
    }

    internal class ConnectivityImplementation : IConnectivity
    {
        public IEnumerable<ConnectionType> ConnectionTypes
        {
            get
            {
                switch (Environment.GetEnvironmentVariable("GEOX_NETWORK")?.Trim().ToLowerInvariant())
                {
                    case "none":
                        return new ConnectionType[0];
                    case "cellular":
                        return new[] { ConnectionType.Cellular };
                    default:
                        return new[] { ConnectionType.WiFi };
                }
            }
        }
    }
}

namespace Plugin.Connectivity.Abstractions
{
    public interface IConnectivity
    {
        /// <summary>
        /// The active connections; empty when the device is offline.
        /// </summary>
        IEnumerable<ConnectionType> ConnectionTypes { get; }
    }

    public enum ConnectionType
    {
        Cellular,
        WiFi
    }
}
