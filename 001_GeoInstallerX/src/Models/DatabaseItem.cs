/*
 * List cell exposing four bindable string properties, each backed by a static BindableProperty.
 * Each property has a placeholder default that shows until a value is set or bound.
 */
using Xamarin.Forms;

namespace GeoInstallerX.Models
{
    public class DatabaseItem : ViewCell
    {
        /// <summary>
        /// Plain public field, not bindable, so changes to it raise no notification.
        /// </summary>
        public LoggerInfo associatedLoggerInfo;

        public static readonly BindableProperty WarningProperty =
            BindableProperty.Create("Warning", typeof(string), typeof(DatabaseItem), "!_!");

        public static readonly BindableProperty SmsNumberProperty =
            BindableProperty.Create("SmsNumber", typeof(string), typeof(DatabaseItem), "1234");

        public static readonly BindableProperty UploadStatusProperty =
            BindableProperty.Create("UploadStatus", typeof(string), typeof(DatabaseItem), "Status");

        public static readonly BindableProperty AddressProperty =
            BindableProperty.Create("Address", typeof(string), typeof(DatabaseItem), "Location");

        /// <summary>
        /// Wrappers over GetValue and SetValue; setting a value raises the property-changed
        /// notifications that bindings listen to.
        /// </summary>
        public string Address
        {
            get => (string)GetValue(AddressProperty);
            set => SetValue(AddressProperty, value);
        }

        public string Warning
        {
            get => (string)GetValue(WarningProperty);
            set => SetValue(WarningProperty, value);
        }

        public string SmsNumber
        {
            get => (string)GetValue(SmsNumberProperty);
            set => SetValue(SmsNumberProperty, value);
        }

        public string UploadStatus
        {
            get => (string)GetValue(UploadStatusProperty);
            set => SetValue(UploadStatusProperty, value);
        }
    }
}
