// Stand-in for Xamarin.Forms.Maps.Pin, written from the app's callers (PageMap, PinExtension).
// Without a map renderer, its events are raised by SendMarkerClicked / SendInfoWindowClicked.
using System;

namespace Xamarin.Forms.Maps
{
    public class Pin : Element
    {
        public string Address { get; set; }

        public string Label { get; set; }

        public Position Position { get; set; }

        public PinType Type { get; set; }

        public object MarkerId { get; set; }

        public event EventHandler MarkerClicked;

        public event EventHandler InfoWindowClicked;

        /// <summary>
        /// A tap on the pin's marker.
        /// </summary>
        public void SendMarkerClicked()
        {
            MarkerClicked?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// A tap on the pin's info window.
        /// </summary>
        public void SendInfoWindowClicked()
        {
            InfoWindowClicked?.Invoke(this, EventArgs.Empty);
        }
    }
}
