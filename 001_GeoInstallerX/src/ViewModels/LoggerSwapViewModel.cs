/*
 * Exposes one logger swap for binding: most properties read and write straight through to
 * SwapModel, while the two SMS texts, the last call-in text and the coordinates keep their own
 * fields. Setting OldSms or NewSms also derives a logger id from the new text and stores it on
 * SwapModel. SetSiteCoordinates writes the position both to the local fields and to SwapModel,
 * then announces Gps.
 */
using System;
using GeoInstallerX.Models;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace GeoInstallerX.ViewModels
{
    public class LoggerSwapViewModel : ViewModelBase
    {
        private string _oldSms = string.Empty;
        private string _newSms = string.Empty;
        private double _latitude = double.NaN;
        private double _longitude = double.NaN;
        private string _lastCallIn = string.Empty;

        public string OldSms
        {
            get => _oldSms;
            // The explicit null property name replaces the caller name, so PropertyChanged carries
            // null, which binding treats as every property having changed; the callback runs only
            // when the text actually changes.
            set =>
                SetProperty(ref _oldSms, value, null, () => { SwapModel.OldLoggerId = ClassSharedCode.GetLoggerIdFromSms(value); });
        }


        public string NewSms
        {
            get => _newSms;
            set =>
                SetProperty(ref _newSms, value, null, () => { SwapModel.NewLoggerId = ClassSharedCode.GetLoggerIdFromSms(value); });
        }

        public string LastCallIn
        {
            get => _lastCallIn;
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    // Blank or whitespace input shows the translated never text instead of a date.
                    SetProperty(ref _lastCallIn, TranslatedText.settingsSyncNever);
                    return;
                }

                // DateTime.Parse reads the text with the current culture and throws
                // FormatException on text it cannot parse.
                var dt = DateTime.Parse(value);

                // The parsed time is stored reformatted for display with seconds, not as the text
                // that was passed in.
                SetProperty(ref _lastCallIn, dt.ToString(ClassSharedCode.DATE_FORMAT_DATE_TIME_WITH_SECS),
                    nameof(LastCallIn));
            }
        }

        /// <summary>
        /// This and the other pass-through properties below raise no PropertyChanged of their own.
        /// </summary>
        public bool IsSiteDetailsVisible
        {
            get => SwapModel.UpdateSiteDetails;
            set => SwapModel.UpdateSiteDetails = value;
        }

        public string Gps 
        {
            get
            {
                // A zero or unset (NaN) coordinate counts as no position and shows nothing.
                if (double.IsNaN(_latitude) || double.IsNaN(_longitude) || _latitude == 0 || _longitude == 0) return string.Empty;
                // Formats with the current culture, so latitude 51.5 and longitude -0.12 give
                // "51.5, -0.12".
                return $"{_latitude}, {_longitude}";
            }
        }

        public string SiteAddress
        {
            get => SwapModel.SiteAddress;
            // Trim is called on the value, so assigning null throws NullReferenceException.
            set => SwapModel.SiteAddress = value.Trim();
        }

        public string SiteName
        {
            get => SwapModel.SiteName;
            set => SwapModel.SiteName = value;
        }

        public string SiteNotes
        {
            get => SwapModel.SiteNotes;
            set => SwapModel.SiteNotes = value;
        }

        public DateTime SwapTime
        {
            get => SwapModel.SwapTime;
            set => SwapModel.SwapTime = value;
        }

        public int SiteId
        {
            get => SwapModel.SiteDbId;
            set => SwapModel.SiteDbId = value;
        }

        public string PhotosLabel { get; set; }

        public void SetSiteCoordinates(double latitude, double longitude)
        {
            _latitude = latitude;
            _longitude = longitude;

            // Casting NaN or an infinity to decimal throws OverflowException, after the local
            // fields have already been updated.
            SwapModel.SiteLatitude = (decimal)_latitude;
            SwapModel.SiteLongitude = (decimal)_longitude;

            OnPropertyChanged(nameof(Gps));
        }
    }
}
