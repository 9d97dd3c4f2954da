/*
 * Extends the Xamarin.Forms map with a tile template string, a list of extended pins, and a
 * pin-click callback.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms.Maps;

namespace GeoInstallerX
{
    public class MapExtension : Map
    {
        public MapExtension()
        {

        }

        /// <summary>
        /// Null until SetOnPinClicked assigns it, so invoke it with a null check.
        /// </summary>
        public Action<PinExtension> OnPinClicked { get; private set; }

        public string MapTileTemplate { get; set; }
        public void SetOnPinClicked(Action<PinExtension> action)
        {
            OnPinClicked = action;

        }
        public List<PinExtension> ExtendedPins { get; set; } = new List<PinExtension>();
    }
}
