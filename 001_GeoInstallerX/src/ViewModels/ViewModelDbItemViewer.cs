using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using GeoInstallerX.Helpers;
using GeoInstallerX.Models;
using GeoInstallerX.Services.Photo;
using Xamarin.Forms;
using Xamarin.Forms.Maps;

namespace GeoInstallerX.ViewModels
{
    /// <summary>
    /// The details of one saved deployment for PageDatabaseItemViewer: its site fields, the extra
    /// environment details kept in its notes or pipe fields, its photos (the first one found on the
    /// device is the header image) and whether anything of it is still unsent.
    /// </summary>
    public class ViewModelDbItemViewer : ViewModelBase
    {
        private const string LAT_LONG_FORMAT = "#.000000";
        /// <summary>
        /// The server's page for one logger, under the server URL.
        /// </summary>
        private const string LOGGER_PAGE = "logger.aspx?sms=";

        private readonly Page _page;
        private readonly LoggerInfo _loggerInfo;
        private readonly IPhotoRepository _photoRepository;
        private ViewModelPhotoList _headerPhoto;

        private string _smsNumber = string.Empty;
        private string _gpsCoordinates = string.Empty;
        private string _address = string.Empty;
        private string _siteId = string.Empty;
        private string _dmaHeader = string.Empty;
        private string _dmaName = string.Empty;
        private string _notes = string.Empty;
        private bool _hasPhotos;
        private bool _isWarningLabelVisible;
        private bool _isMapVisible;
        private bool _isMapErrorVisible;
        private ImageSource _mapImageSource;

        public string SmsNumber
        {
            get => _smsNumber;
            private set => SetProperty(ref _smsNumber, value);
        }

        public string GpsCoordinates
        {
            get => _gpsCoordinates;
            private set => SetProperty(ref _gpsCoordinates, value);
        }

        public string Address
        {
            get => _address;
            private set => SetProperty(ref _address, value);
        }

        public string SiteId
        {
            get => _siteId;
            private set => SetProperty(ref _siteId, value);
        }

        public string DmaHeader
        {
            get => _dmaHeader;
            private set => SetProperty(ref _dmaHeader, value);
        }

        public string DmaName
        {
            get => _dmaName;
            private set => SetProperty(ref _dmaName, value);
        }

        public string Notes
        {
            get => _notes;
            private set => SetProperty(ref _notes, value);
        }

        public bool HasPhotos
        {
            get => _hasPhotos;
            private set => SetProperty(ref _hasPhotos, value);
        }

        public bool IsWarningLabelVisible
        {
            get => _isWarningLabelVisible;
            private set => SetProperty(ref _isWarningLabelVisible, value);
        }

        /// <summary>
        /// The header image is shown once a photo that exists on the device has been set.
        /// </summary>
        public bool IsMapVisible
        {
            get => _isMapVisible;
            private set => SetProperty(ref _isMapVisible, value);
        }

        /// <summary>
        /// The "missing" placeholder replaces the header image while only missing photos were set.
        /// </summary>
        public bool IsMapErrorVisible
        {
            get => _isMapErrorVisible;
            private set => SetProperty(ref _isMapErrorVisible, value);
        }

        public ImageSource MapImageSource
        {
            get => _mapImageSource;
            private set => SetProperty(ref _mapImageSource, value);
        }

        /// <summary>
        /// At most one of the three lists is filled, each as (label, value) rows.
        /// </summary>
        public List<(string category, string value)> CleanWaterExtras { get; } = new List<(string, string)>();
        public List<(string category, string value)> WasteWaterExtras { get; } = new List<(string, string)>();
        public List<(string category, string value)> GasExtras { get; } = new List<(string, string)>();

        public ObservableCollection<ViewModelPhotoList> ListOfPhotos { get; private set; } = new ObservableCollection<ViewModelPhotoList>();

        public ViewModelDbItemViewer(Page page, DatabaseItem item, IPhotoRepository photoRepository)
        {
            _page = page;
            _loggerInfo = item?.associatedLoggerInfo ?? new LoggerInfo();
            _photoRepository = photoRepository;
        }

        /// <summary>
        /// Fills the fields, the extra details and the photo list from the deployment.
        /// </summary>
        public async Task OnAppearing()
        {
            SmsNumber = _loggerInfo.SmsNumber;
            GpsCoordinates = _loggerInfo.Latitude != 0 && _loggerInfo.Longitude != 0
                ? $"{_loggerInfo.Latitude.ToString(LAT_LONG_FORMAT)}, {_loggerInfo.Longitude.ToString(LAT_LONG_FORMAT)}"
                : string.Empty;
            Address = _loggerInfo.Address;
            SiteId = GetSiteIdText(_loggerInfo.SiteId);
            DmaHeader = (Settings.EnvironmentType == (int)PageTabs.EnvironmentType.Gas
                ? TranslatedText.SiteDetailsSubAccount
                : TranslatedText.labelZoneDma) + ":";
            DmaName = GetDmaName(_loggerInfo.DmaId);
            Notes = SiteNotesHelper.GetSiteNotesWithoutExtraDetails(_loggerInfo.Notes) ?? string.Empty;

            SetExtraDetails();

            if (!string.IsNullOrWhiteSpace(_loggerInfo.SmsNumber) && _photoRepository != null)
            {
                var isOnIos = App.Instance?.IsOnIOS ?? false;
                ListOfPhotos = await Task.Run(() =>
                    new DeploymentPhotoManager(_photoRepository, _loggerInfo.SmsNumber, _loggerInfo.PosixTime, _loggerInfo.SiteId, isOnIos).Photos);
                OnPropertyChanged(nameof(ListOfPhotos));
            }

            HasPhotos = ListOfPhotos.Count > 0;
            ShowNewDataWarningMessage(!_loggerInfo.Uploaded || ListOfPhotos.Any(photo => !photo.Uploaded));
        }

        /// <summary>
        /// The first photo that exists on the device becomes the header image; later photos leave
        /// it as it is.
        /// </summary>
        public void SetPhotoAsHeaderImage(ViewModelPhotoList photo)
        {
            if (_headerPhoto != null || photo == null)
            {
                return;
            }

            if (!photo.PhotoExists)
            {
                IsMapErrorVisible = true;
                return;
            }

            _headerPhoto = photo;
            MapImageSource = photo.ImageSrc ?? ImageSource.FromFile(photo.PhotoPath);
            IsMapErrorVisible = false;
            IsMapVisible = true;
        }

        /// <summary>
        /// The photo shown as the header image, or null when there is none.
        /// </summary>
        public ViewModelPhotoList HandleTopImageTapped()
        {
            return _headerPhoto;
        }

        public void ShowOnMap()
        {
            var position = new Position(_loggerInfo.Latitude, _loggerInfo.Longitude);
            var pageMap = new PageMap(false, false)
            {
                CenterPosition = position,
                MapDescription = TranslatedText.mapDescriptionDatabaseItems,
                MapInteractionType = PageMap.InteractionType.SHOW_SINGLE_DEPLOYMENT,
                // The map drops a pin without a label, so the SMS number stands in for a missing
                // site id.
                SinglePinShow = new Pin
                {
                    Label = string.IsNullOrWhiteSpace(_loggerInfo.SiteId) ? _loggerInfo.SmsNumber : _loggerInfo.SiteId,
                    Address = _loggerInfo.Address,
                    Position = position
                }
            };

            Device.BeginInvokeOnMainThread(async () => await _page.Navigation.PushAsync(pageMap));
        }

        /// <summary>
        /// For example "https://server/region/logger.aspx?sms=0412345678".
        /// </summary>
        public string GetLoggerUrl()
        {
            return Credentials.serverUrl + LOGGER_PAGE + Uri.EscapeDataString(_loggerInfo.SmsNumber ?? string.Empty);
        }

        /// <summary>
        /// Shows or hides the unsent-data warning, and with it the page's upload button.
        /// </summary>
        public void ShowNewDataWarningMessage(bool show)
        {
            IsWarningLabelVisible = show;
            (_page as PageDatabaseItemViewer)?.AddUploadToolbar(show);
        }

        /// <summary>
        /// Waste water and gas details are kept in the notes; the pipe and chamber ids of the other
        /// environments are shown by their names.
        /// </summary>
        private void SetExtraDetails()
        {
            CleanWaterExtras.Clear();
            WasteWaterExtras.Clear();
            GasExtras.Clear();

            var notes = _loggerInfo.Notes ?? string.Empty;

            if (SiteNotesHelper.DoesNotesContainWasteWaterDetails(notes))
            {
                var (length, width, depth, diameter, isPumpingStation) = SiteNotesHelper.ExtractWasteWaterDetails(notes);
                WasteWaterExtras.Add(($"{TranslatedText.LabelChamberLength}:", length));
                WasteWaterExtras.Add(($"{TranslatedText.LabelChamberWidth}:", width));
                WasteWaterExtras.Add(($"{TranslatedText.LabelChamberDepth}:", depth));
                WasteWaterExtras.Add(($"{TranslatedText.labelPipeDiameter}:", diameter));
                WasteWaterExtras.Add(($"{TranslatedText.LabelPumpingStation}:",
                    isPumpingStation ? TranslatedText.GenericLabelYes : TranslatedText.GenericLabelNo));
            }
            else if (SiteNotesHelper.DoesNotesContainGasMeterDetails(notes))
            {
                var (mprn, serialNo, dials) = SiteNotesHelper.ExtractGasMeterDetails(notes);
                GasExtras.Add(($"{TranslatedText.LabelMeterMprn}:", mprn));
                GasExtras.Add(($"{TranslatedText.LabelMeterSn}:", serialNo));
                GasExtras.Add(($"{TranslatedText.LabelMeterBillableDials}:", dials));
            }
            else if (_loggerInfo.PipeMaterial > 0 || _loggerInfo.PipeDiameter > 0 || _loggerInfo.ChamberType > 0)
            {
                var materialIndex = IndexOfId(Credentials.arrayOfPipeMaterial?.Select(item => item.id), _loggerInfo.PipeMaterial);
                var diameterIndex = IndexOfId(Credentials.arrayOfPipeDiameters?.Select(item => item.id), _loggerInfo.PipeDiameter);
                var chamberIndex = IndexOfId(Credentials.arrayOfChamberType?.Select(item => item.id), _loggerInfo.ChamberType);

                CleanWaterExtras.Add(($"{TranslatedText.labelPipeMaterial}:",
                    materialIndex < 0 ? TranslatedText.genericEntryNotApplicable : Credentials.arrayOfPipeMaterial[materialIndex].materialName));
                CleanWaterExtras.Add(($"{TranslatedText.labelPipeDiameter}:",
                    NameAt(Credentials.arrayOfPipeDiametersMetricImperial, diameterIndex)));
                CleanWaterExtras.Add(($"{TranslatedText.labelChamberType}:",
                    NameAt(Credentials.arrayOfChamberTypeCodeAndDesc, chamberIndex)));
            }
        }

        /// <summary>
        /// The "$" auto-ID marker is shown as the translated "auto" label, as on the install page:
        /// "ST$" is shown as "ST[auto]".
        /// </summary>
        private static string GetSiteIdText(string siteId)
        {
            if (!string.IsNullOrWhiteSpace(siteId) && siteId.Contains("$"))
            {
                return siteId.Replace("$", string.Empty) + $"[{TranslatedText.siteDetailsSiteIdAuto}]";
            }
            return siteId ?? string.Empty;
        }

        /// <summary>
        /// "North (Zone 1)" for a zone of the current user, else the unknown label.
        /// </summary>
        private static string GetDmaName(int dmaId)
        {
            var dma = Credentials.listOfDmas?.Find(item => item.id == dmaId.ToString());
            return dma == null ? TranslatedText.labelUnknown : PageInstall.GetDmaLabel(dma);
        }

        /// <summary>
        /// The index of the id in the server's list, or -1 when the value was not set or is not
        /// in the list.
        /// </summary>
        private static int IndexOfId(IEnumerable<string> ids, int id)
        {
            if (ids == null || id <= 0)
            {
                return -1;
            }
            return ids.ToList().IndexOf(id.ToString());
        }

        private static string NameAt(string[] names, int index)
        {
            return names != null && index >= 0 && index < names.Length ? names[index] : TranslatedText.genericEntryNotApplicable;
        }
    }
}
