/*
 * Drives the logger swap form, where an old and a new SMS number are entered by hand or by
 * scanning and optional site details are edited. The details are stored in a LoggerInfo, and each
 * list row shows a shortened copy of its value. Tapping Swap runs OnSwap on a background task.
 * OnSwap validates the form, asks for confirmation on the main thread, writes a swap record and
 * the new logger's info to the local database, and attaches photos. It then either uploads at once
 * or leaves the data for later upload, depending on settings and connection. Scan results go
 * through HandleScanResult, which uses _isFromOldSmsTap to decide which number slot a scan fills.
 */
using GeoInstallerX.Helpers;
using GeoInstallerX.Models;
using GeoInstallerX.PageSwap;
using GeoInstallerX.Services.Photo;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing;
using Application = Xamarin.Forms.Application;
using GeoInstallerX.ViewModels;
using GeoInstallerX.ViewModels.List;

namespace GeoInstallerX
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PageLoggerSwap : ContentPage, IPageLocationListener
    {
        /// <summary>
        /// Guards ImageClickHandler against a second tap while a scan or location request from the
        /// first is still running.
        /// </summary>
        private bool _hasBeenClicked = false;
        /// <summary>
        /// Set when the scan callback delivers a result; HandleScanResult only processes a scan
        /// while this is true and clears it when the result is rejected or empty.
        /// </summary>
        private bool _scanResultAcquired = false;
        /// <summary>
        /// Lets only the first result delivered by one opened scan page be handled; it is cleared
        /// each time a new scan is started.
        /// </summary>
        private bool _isHandlingScanResult = false;
        private readonly ViewModelListItems _viewModelOldNumber;
        private readonly ViewModelListItems _viewModelNewNumber;
        private readonly ViewModelListItems _viewGps;
        private readonly ViewModelListItems _viewAddress;
        private readonly ViewModelListItems _viewSiteId;
        private readonly ViewModelListItems _viewNotes;
        private readonly ViewModelListItems _viewPhotos;
        private readonly IPhotoRepository _photoRepository;
        private DeploymentPhotoManager _photoManager;
        private bool _isFromOldSmsTap;
        /// <summary>
        /// Mirrors the displayed site values (name, address, notes, photo label, coordinates); the
        /// Text* setters write to it, so it must exist before any of them run.
        /// </summary>
        private LoggerSwapViewModel viewModel;
        /// <summary>
        /// Completed by OnLocationObtained with the position reported to this page as an
        /// IPageLocationListener.
        /// </summary>
        private TaskCompletionSource<Position> _locationTaskCompletionSource;

        /// <summary>
        /// Reads and writes the coordinates on _newLoggerInfo. A zero in either coordinate reads as
        /// empty, which is how AreAllDetailsFilledIn detects missing GPS.
        /// </summary>
        private string TextGps
        {
            // A zero in either coordinate counts as no position, as in LoggerSwapViewModel.Gps.
            get => _newLoggerInfo.Latitude == 0 || _newLoggerInfo.Longitude == 0 ? string.Empty : $"{_newLoggerInfo.Latitude}, {_newLoggerInfo.Longitude}";
            set
            {
                var coordinates = value;
                // The split uses the raw value, before TextCheck. For example, "51.5, -0.12"
                // becomes ["51.5", "-0.12"]. A value without ", " yields one part, so parts[1]
                // throws and the catch below sets both coordinates to zero.
                var parts = coordinates.Replace(", ", "|").Split('|');
                coordinates = ClassSharedCode.TextCheck(coordinates);
                _newLoggerInfo.Uploaded = false;
                // For an empty or default value the stored coordinates are left untouched, and the
                // subheader gets the checked text as it is.
                if (!ClassSharedCode.IsStringNullOrDefault(coordinates))
                {
                    if ((null != parts) && (0 != parts.Length))
                    {
                        try
                        {
                            _newLoggerInfo.Latitude = double.Parse(parts[0]);
                            _newLoggerInfo.Longitude = double.Parse(parts[1]);
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e.Message);
                            _newLoggerInfo.Latitude = 0d;
                            _newLoggerInfo.Longitude = 0d;
                        }
                    }
                    else
                    {
                        _newLoggerInfo.Latitude = 0d;
                        _newLoggerInfo.Longitude = 0d;
                    }
                    coordinates = ClassSharedCode.TextClean(coordinates);
                    coordinates = ClassSharedCode.ShortenText(coordinates, 30);
                }

                // The row's subheader is a bound UI value, so it is updated on the main thread;
                // the setter may be called from the background swap task.
                Device.BeginInvokeOnMainThread(() =>
                {
                    _viewGps.SubHeader = coordinates;
                });
            }
        }

        /// <summary>
        /// Stores the full address on _newLoggerInfo, while the row and view model get a cleaned
        /// copy cut to 30 characters, or "---" when empty.
        /// </summary>
        private string TextAddress
        {
            get => _newLoggerInfo.Address;
            set
            {
                var address = value;
                _newLoggerInfo.Address = address;
                _newLoggerInfo.Uploaded = false;
                if (ClassSharedCode.IsStringNullOrDefault(address))
                {
                    address = "---";
                }
                address = ClassSharedCode.TextClean(address);
                address = ClassSharedCode.ShortenText(address, 30);
                viewModel.SiteAddress = address;
                Device.BeginInvokeOnMainThread(() =>
                {
                    _viewAddress.SubHeader = address;
                });
            }
        }

        /// <summary>
        /// Rejected values leave the model, its Uploaded flag and the display unchanged;
        /// IsSiteIdTooLong receives this page, presumably to show its own message.
        /// </summary>
        private string TextSiteId
        {
            get => _newLoggerInfo.SiteId;
            set
            {
                if (ClassSharedCode.IsSiteIdTooLong(this, value))
                {
                    return;
                }

                var siteId = value;
                _newLoggerInfo.SiteId = siteId;
                _newLoggerInfo.Uploaded = false;
                siteId = ClassSharedCode.TextClean(siteId);
                siteId = ClassSharedCode.ShortenText(siteId, 30);
                viewModel.SiteName = siteId;

                Device.BeginInvokeOnMainThread(() =>
                {
                    _viewSiteId.SubHeader = siteId;
                });

            }
        }

        /// <summary>
        /// Holds only the extra-details part that SiteNotesHelper extracts from whatever is
        /// assigned. OnSwap appends it to the notes when site details are being updated.
        /// </summary>
        private string _mandatoryDetails;
        private string MandatoryDetails
        {
            get => _mandatoryDetails;
            set => _mandatoryDetails = SiteNotesHelper.GetExtraDetails(value);
        }

        /// <summary>
        /// The getter hides any extra details joined into the stored notes, so the edit dialog
        /// shows only the user's own text.
        /// </summary>
        private string TextNotes
        {
            get => SiteNotesHelper.GetSiteNotesWithoutExtraDetails(_newLoggerInfo.Notes);
            set
            {
                // The cleaned text is stored in full; the "---" placeholder and the stripping of
                // extra details affect only the displayed copy.
                var notes = ClassSharedCode.TextClean(value);
                _newLoggerInfo.Notes = notes;
                _newLoggerInfo.Uploaded = false;
                if (ClassSharedCode.IsStringNullOrDefault(notes))
                {
                    notes = "---";
                }

                notes = SiteNotesHelper.GetSiteNotesWithoutExtraDetails(notes);
                notes = ClassSharedCode.ShortenText(notes, 30);
                viewModel.SiteNotes = notes;
                Device.BeginInvokeOnMainThread(() =>
                {
                    _viewNotes.SubHeader = notes;
                });
            }
        }

        /// <summary>
        /// The getter counts photos in the photo manager, giving 0 before one exists. The setter
        /// only relabels the row from the number passed in, so callers pass the manager's count
        /// after editing.
        /// </summary>
        private int TextPhotos
        {
            get => _photoManager?.Photos?.Count ?? 0;
            set
            {
                var numPics = value;
                _newLoggerInfo.Uploaded = false;

                // For example, 0 shows labelPhotosSubheader, and 3 formats labelPhotosSelected
                // with 3.
                var photos = numPics == 0
                    ? TranslatedText.labelPhotosSubheader
                    : string.Format(TranslatedText.labelPhotosSelected, numPics);
                photos = ClassSharedCode.TextClean(photos);
                photos = ClassSharedCode.ShortenText(photos, 30);
                viewModel.PhotosLabel = photos;
                Device.BeginInvokeOnMainThread(() =>
                {
                    _viewPhotos.SubHeader = photos;
                });
            }
        }

        /// <summary>
        /// Old and new site summaries start empty. OnSwap falls back to the displayed numbers
        /// whenever a summary has no SMS number.
        /// </summary>
        private SiteDetails _oldSiteSummary = new SiteDetails();
        private SiteDetails _newSiteSummary = new SiteDetails();
        private ClassSharedCode.ScanType _oldSiteScanType = ClassSharedCode.ScanType.UNKNOWN;
        private ClassSharedCode.ScanType _newSiteScanType = ClassSharedCode.ScanType.UNKNOWN;
        private SiteDetails _currentScannedSiteSummary = new SiteDetails();
        /// <summary>
        /// The record being built for the new logger; ResetFields replaces it with a fresh instance
        /// after each swap.
        /// </summary>
        private LoggerInfo _newLoggerInfo = new LoggerInfo();

        /// <summary>
        /// The list items are created before InitializeComponent and bound to the named XAML cells
        /// right after it. TextPhotos = 0 comes last because its setter writes to viewModel and
        /// _viewPhotos.
        /// </summary>
        public PageLoggerSwap(IPhotoRepository photoRepository)
        {
            _photoRepository = photoRepository;
            viewModel = new ViewModels.LoggerSwapViewModel();

            // Both SMS rows and the GPS row route icon taps to ImageClickHandler. The address,
            // site ID, notes and photo rows have no click action and are handled by item taps
            // instead.
            _viewModelOldNumber = new ViewModelListItems
                                       {
                                           Header = TranslatedText.deviceSwapFieldOldSms,
                                           SubHeader = "---",
                                           ImageSourceFile = ClassSharedCode.GetIconPath("ScanIcon"),
                                           Visible = true,
                                           OnClickAction = ImageClickHandler
                                       };

            _viewModelNewNumber = new ViewModelListItems
                                       {
                                           Header = TranslatedText.deviceSwapFieldNewSms,
                                           SubHeader = "---",
                                           ImageSourceFile = ClassSharedCode.GetIconPath("ScanIcon"),
                                           Visible = true,
                                           OnClickAction = ImageClickHandler
                                       };

            _viewGps = new ViewModelListItems
                               {
                                   Header = TranslatedText.labelGps,
                                   SubHeader = "---",
                                   ImageSourceFile = ClassSharedCode.GetIconPath("MapIcon"),
                                   Visible = true,
                                   OnClickAction = ImageClickHandler
                               };

            _viewAddress = new ViewModelListItems
                                {
                                    Header = TranslatedText.LabelSiteAddress,
                                    SubHeader = "---",
                                };

            _viewSiteId = new ViewModelListItems
                                  {
                                      Header = TranslatedText.labelSiteId,
                                      SubHeader = "---",
                                  };

            _viewNotes = new ViewModelListItems
                                  {
                                      Header = TranslatedText.labelSiteNotes,
                                      SubHeader = "---",
                                  };
            _viewPhotos = new ViewModelListItems
                                  {
                                      Header = TranslatedText.labelPhotos,
                                      SubHeader = TranslatedText.labelPhotosSubheader,
                                  };

            InitializeComponent();

            ViewOldSms.BindingContext = _viewModelOldNumber;
            ViewNewSms.BindingContext = _viewModelNewNumber;
            ViewGps.BindingContext = _viewGps;
            ViewAddress.BindingContext = _viewAddress;
            ViewSiteId.BindingContext = _viewSiteId;
            ViewNotes.BindingContext = _viewNotes;
            ViewPhotos.BindingContext = _viewPhotos;
            TextPhotos = 0;
        }

        /// <summary>
        /// Re-enables the swap button every time the page appears, since ResetFields disables it
        /// after a swap.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            SetSwapButton(true);
        }

        #region Event Handlers

        /// <summary>
        /// Chooses the action by comparing the tapped cell's text with the translated labels, so
        /// each label must be distinct. A null logger record is replaced before any field is
        /// edited.
        /// </summary>
        private async void ListOfConfigurationsForUpdateXAML_ItemTapped(object sender, EventArgs args)
        {
            var thisItem = (ViewListItemCell)sender;
            if (_newLoggerInfo == null)
            {
                _newLoggerInfo = new LoggerInfo();
            }

            if (TranslatedText.labelGps.Equals(thisItem.Text))
            {
                await SetLocationAsync();
            }
            else if (TranslatedText.LabelSiteAddress.Equals(thisItem.Text))
            {
                ShowEntryDialog(thisItem.Text, TextAddress, str => { TextAddress = str; }, false);
            }
            else if (TranslatedText.labelSiteId.Equals(thisItem.Text))
            {
                ShowEntryDialog(thisItem.Text, TextSiteId, str => { TextSiteId = str; }, false);
            }
            else if (TranslatedText.labelSiteNotes.Equals(thisItem.Text))
            {
                ShowEntryDialog(thisItem.Text, TextNotes, str => { TextNotes = str; }, false);
            }
            else if (TranslatedText.labelPhotos.Equals(thisItem.Text))
            {
                // Photos are only allowed once an old SMS number is known. The photo manager is
                // created on first use, keyed on the old SMS number, the current UTC time and the
                // old site ID, and reused afterwards.
                if (_oldSiteSummary != null && !ClassSharedCode.IsStringNullOrDefault(_oldSiteSummary.SmsNumber))
                {
                    if (null == _photoManager)
                    {
                        ConfigurePhotoManager(
                            _oldSiteSummary.SmsNumber,
                            ClassSharedCode.GetUtcUnixTimestamp(),
                            _oldSiteSummary.SiteId);
                    }
                    var page = new PagePhotos(_photoManager);
                    await page.EditPhotos(this);
                    // Refreshes the row label after editing because the TextPhotos setter does not
                    // read the manager itself.
                    TextPhotos = _photoManager.Photos.Count;
                }
                else
                {
                    InfoDialogShow(TranslatedText.GroupTitlePhotos, TranslatedText.dialogInfoValidSmsPhotos);
                }
            }
        }

        /// <summary>
        /// TrySetResult ignores a second position for the same request, and the null-conditional
        /// makes this a no-op when no request is pending.
        /// </summary>
        public void OnLocationObtained(Position position)
        {
            _locationTaskCompletionSource?.TrySetResult(position);
        }

        /// <summary>
        /// The toggle value drives both the XAML section's visibility and the view model flag; it
        /// also decides whether AreAllDetailsFilledIn checks GPS, address and site ID.
        /// </summary>
        private void SwitchUpdateSite_Toggled(object sender, ToggledEventArgs args)
        {
            viewModel.IsSiteDetailsVisible = 
                UpdateSiteDetailsView.IsVisible = args.Value;
        }

        /// <summary>
        /// Tapping the label row toggles the switch only while the switch is enabled.
        /// </summary>
        private void UpdateOtherSiteDetailsSwitch_OnTapped(object sender, EventArgs args)
        {
            if (SwitchUpdateSite.IsEnabled)
            {
                SwitchUpdateSite.IsToggled = !SwitchUpdateSite.IsToggled;
            }
        }

        /// <summary>
        /// Manual entry path: it records which slot is being edited and resets that slot's scan
        /// type before the dialog's result reaches SetSmsText.
        /// </summary>
        private void DeviceNumber_ItemTapped(object sender, EventArgs args)
        {
            var thisItem = (ViewListItemCell)sender;

            if (thisItem == ViewOldSms)
            {
                _isFromOldSmsTap = true;
                _oldSiteScanType = ClassSharedCode.ScanType.UNKNOWN;
                ShowEntryDialog(_viewModelOldNumber.Header, GetOldSmsText(), SetSmsText, true);
                return;
            }

            if (thisItem == ViewNewSms)
            {
                _isFromOldSmsTap = false;
                _newSiteScanType = ClassSharedCode.ScanType.UNKNOWN;
                ShowEntryDialog(_viewModelNewNumber.Header, GetNewSmsText(), SetSmsText, true);
                return;
            }
        }

        /// <summary>
        /// Runs OnSwap on a thread-pool thread, which is why OnSwap sends its dialogs and UI
        /// updates to the main thread.
        /// </summary>
        private async void SwapButton_Clicked(object sender, EventArgs args)
        {
            await Task.Run(OnSwap);
        }

#pragma warning disable IDE1006 // Naming Styles
        public async void ImageClickHandler(object sender, EventArgs args)
#pragma warning restore IDE1006 // Naming Styles
        {
            // Drops taps that arrive while an earlier tap is still being processed. Every early
            // return below clears the guard so later taps work.
            if (_hasBeenClicked)
            {
                return;
            }

            _hasBeenClicked = true;

            var layout = (StackLayout)sender;

            if (0 == layout.GestureRecognizers.Count)
            {
                _hasBeenClicked = false;

                return;
            }

            // The tapped layout's first gesture recognizer carries the row's header text as its
            // CommandParameter, and that text selects the action below.
            if (!(layout.GestureRecognizers[0] is TapGestureRecognizer recognizer) ||
                null == recognizer.CommandParameter)
            {
                _hasBeenClicked = false;

                return;
            }

            var name = recognizer.CommandParameter.ToString();

            if (TranslatedText.deviceSwapFieldOldSms.Equals(name) ||
                TranslatedText.deviceSwapFieldNewSms.Equals(name))
            {
                if (TranslatedText.deviceSwapFieldOldSms.Equals(name))
                {
                    _isFromOldSmsTap = true;
                    _oldSiteScanType = ClassSharedCode.ScanType.UNKNOWN;
                }
                else
                {
                    _isFromOldSmsTap = false;
                    _newSiteScanType = ClassSharedCode.ScanType.UNKNOWN;
                }

                // Each new scan clears the single-result flag. The first callback clears the click
                // guard; the second handles only the first result it receives.
                _isHandlingScanResult = false;
                await ClassSharedCode.OpenScanPage(this, () => _hasBeenClicked = false, result =>
                {
                    if (!_isHandlingScanResult)
                    {
                        _isHandlingScanResult = true;
                        _scanResultAcquired = true;
                        HandleScanResult(result);
                        _hasBeenClicked = false;
                    }
                });
            }
            else if (TranslatedText.labelGps.Equals(name))
            {
                await SetLocationAsync();
            }

            // Clears the guard once the awaited scan-page opening or location request returns; the
            // scan callbacks also clear it.
            _hasBeenClicked = false;
        }
        #endregion

        #region Shared Methods

        /// <summary>
        /// Checks run in order and stop at the first failure with a dialog: the numbers must
        /// differ, both numbers must be set, and the minimum photo count must be met. When the
        /// update-site switch is on, GPS, address and site ID must also be filled.
        /// </summary>
        private bool AreAllDetailsFilledIn()
        {
            // The same-number check compares the displayed subheaders, not the resolved SMS
            // numbers. Two unset numbers are left to the empty-number check below.
            if (_viewModelOldNumber.SubHeader.Equals(_viewModelNewNumber.SubHeader) &&
                !ClassSharedCode.IsStringNullOrDefault(_viewModelOldNumber.SubHeader))
            {
                InfoDialogShow(TranslatedText.deviceSwapPageTitle, TranslatedText.deviceSwapErrorSameSms);
                return false;
            }

            if (ClassSharedCode.IsStringNullOrDefault(_viewModelOldNumber.SubHeader) ||
                ClassSharedCode.IsStringNullOrDefault(_viewModelNewNumber.SubHeader))
            {
                DismissLoadingDialog();
                InfoDialogShow(TranslatedText.deviceSwapPageTitle, TranslatedText.deviceSwapErrorEmptySms);
                return false;
            }

            // Photo count comes from the photo manager through TextPhotos, so with no manager it
            // is 0 and any positive minimum fails.
            var numberOfMandatoryPhoto = PageTabs.minNumberOfPhotosToTake;
            var actualPhotos = TextPhotos;
            if (actualPhotos < numberOfMandatoryPhoto)
            {
                DismissLoadingDialog();
                InfoDialogShow(TranslatedText.genericTitleOops, string.Format(TranslatedText.dialogErrorMinPhotos, numberOfMandatoryPhoto));
                return false;
            }

            // With the switch off, site details are not required and the swap can go ahead.
            if (!SwitchUpdateSite.IsToggled)
            {
                return true;
            }

            if (ClassSharedCode.IsStringNullOrDefault(TextGps))
            {
                DismissLoadingDialog();
                InfoDialogShow(TranslatedText.genericTitleOops, TranslatedText.dialogErrorEmptyGps);
                return false;
            }

            if (ClassSharedCode.IsStringNullOrDefault(TextAddress))
            {
                DismissLoadingDialog();
                InfoDialogShow(TranslatedText.genericTitleOops, TranslatedText.dialogErrorAddressEmpty);
                return false;
            }

            if (ClassSharedCode.IsStringNullOrDefault(TextSiteId))
            {
                DismissLoadingDialog();
                InfoDialogShow(TranslatedText.genericTitleOops, TranslatedText.dialogErrorDmaEmpty);
                return false;
            }

            return true;
        }

        /// <summary>
        /// A value that is not an SMS number is treated as a serial and resolved through the local
        /// site table, using the first match's SMS number. If nothing matches, or the value is
        /// already an SMS number, the input is returned unchanged.
        /// </summary>
        private static string GetSmsIfSerial(string number)
        {
            if (!ClassSharedCode.IsSmsNumber(number))
            {
                List<SiteDetails> oldSms = LibrarySQLiteDatabase.GetSiteDetailsFromSerialNumber(number);
                if (null != oldSms && 0 < oldSms.Count)
                {
                    return oldSms[0].SmsNumber;
                }
            }

            return number;
        }

        /// <summary>
        /// Order matters here. Validation comes first, then confirmation, then the swap record,
        /// then the logger record and the photo commit, and only after that are the two save
        /// results checked. Finally the data is either uploaded or left for later.
        /// </summary>
        public async void OnSwap()
        {
            if (false == AreAllDetailsFilledIn())
            {
                return;
            }

            // The confirmation dialog has to run on the main thread; this TaskCompletionSource
            // carries the yes or no back to the background task.
            TaskCompletionSource<bool> confirmSwap = new TaskCompletionSource<bool>();
            Device.BeginInvokeOnMainThread(async () =>
            {
                await Dialogs.YesNoDialogShow(this, TranslatedText.genericTitleWarning, String.Format(TranslatedText.deviceSwapWarningSwapConfirmation, _viewModelOldNumber.SubHeader, _viewModelNewNumber.SubHeader), () => { confirmSwap.TrySetResult(true); }, () => { confirmSwap.TrySetResult(false); });
            });

            if(!await confirmSwap.Task)
            {
                return ;
            }

            // Each SMS number comes from its scanned site summary when present, otherwise from the
            // displayed subheader, resolved through GetSmsIfSerial in case a serial was entered.
            var swapLogger = new LoggerSwapItem
                                  {
                                      SiteIdDatabase = _oldSiteSummary.SiteIdDatabase,
                                      OldSmsNumber = string.IsNullOrEmpty(_oldSiteSummary.SmsNumber)
                                                         ? GetSmsIfSerial(_viewModelOldNumber.SubHeader)
                                                         : _oldSiteSummary.SmsNumber,
                                      NewSmsNumber = string.IsNullOrEmpty(_newSiteSummary.SmsNumber)
                                                         ? GetSmsIfSerial(_viewModelNewNumber.SubHeader)
                                                         : _newSiteSummary.SmsNumber,
                                      UpdateSite = SwitchUpdateSite.IsToggled,
                                      InstallAccountId = Credentials.installAccountNameId,
                                      PosixTime = ClassSharedCode.GetUtcUnixTimestamp(),
                                      IsOldRemoved = false,
                                      IsNewDeployed = false,
                                      Uploaded = false
                                  };

            // When the old summary gave no database site ID, it is looked up from the old SMS
            // number's current logger location and used only if positive.
            if (0 == swapLogger.SiteIdDatabase)
            {
                SiteDetails oldSmsDetails = null;
                if(ClassSharedCode.GetCurrentLoggerLocation(ref oldSmsDetails, null, swapLogger.OldSmsNumber) && oldSmsDetails.SiteIdDatabase > 0)
                {
                    swapLogger.SiteIdDatabase = oldSmsDetails.SiteIdDatabase;
                }
            }

            int resultForSwap = LibrarySQLiteDatabase.InsertOrUpdateSwap(swapLogger);

            // The new logger inherits the old logger's DMA, pipe material, pipe diameter and
            // chamber type when the old SMS number has a stored record.
            LoggerInfo oldSmsLoggerInfo = LibrarySQLiteDatabase.GetItemFromTable<LoggerInfo>(swapLogger.OldSmsNumber);
            if (null != oldSmsLoggerInfo)
            {
                _newLoggerInfo.DmaId = oldSmsLoggerInfo.DmaId;
                _newLoggerInfo.PipeMaterial = oldSmsLoggerInfo.PipeMaterial;
                _newLoggerInfo.PipeDiameter = oldSmsLoggerInfo.PipeDiameter;
                _newLoggerInfo.ChamberType = oldSmsLoggerInfo.ChamberType;
            }

            // Mandatory extra details are added to the notes only when site details are being
            // updated and the notes do not already contain them, so they are not appended twice.
            if (SwitchUpdateSite.IsToggled && !string.IsNullOrEmpty(MandatoryDetails) &&
                !SiteNotesHelper.DoesNotesContainDetails(_newLoggerInfo.Notes))
            {
                _newLoggerInfo.Notes = SiteNotesHelper.JoinNotesWithExtraDetails(_newLoggerInfo.Notes, MandatoryDetails);
            }

            // If no serial number is set yet, it is taken from the stored site details of the new
            // SMS number.
            if (string.IsNullOrEmpty(_newLoggerInfo.SerialNumber))
            {
                SiteDetails newSmsDetails = LibrarySQLiteDatabase.GetItemFromTable<SiteDetails>(swapLogger.NewSmsNumber);
                if (null != newSmsDetails)
                {
                    _newLoggerInfo.SerialNumber = newSmsDetails.SerialNumber;
                }
            }
            _newLoggerInfo.SiteIdDatabase = swapLogger.SiteIdDatabase;
            _newLoggerInfo.SmsNumber = swapLogger.NewSmsNumber;
            _newLoggerInfo.InstallAccountId = Credentials.installAccountNameId;
            _newLoggerInfo.IsFromSwap = true;
            _newLoggerInfo.PosixTime = swapLogger.PosixTime;
            _newLoggerInfo.Uploaded = false;
            int resultForNewSms = LibrarySQLiteDatabase.InsertOrUpdateLoggerInfo(_newLoggerInfo);
            // Photos are moved to the new SMS number and swap time; the returned manager replaces
            // the field.
            _photoManager = _photoManager?.CommitPhotosToSwap(_newLoggerInfo.SmsNumber, _newLoggerInfo.PosixTime);

            // A non-positive result from either insert counts as a failed save.
            if (0 >= resultForSwap || 0 >= resultForNewSms)
            {
                DismissLoadingDialog();
                InfoDialogShow(TranslatedText.deviceSwapPageTitle, TranslatedText.deviceSwapErrorSaveFail);
                return;
            }

            // Without upload-on-save the swap stays stored locally for a later upload.
            if (false == Settings.UploadOnSaveSettings)
            {
                OnEndSavedSwap();
                return;
            }

            bool uploadData = false;

            // No connection shows an error and falls through to the saved-for-later path, Wi-Fi
            // uploads without asking, and cellular asks the user first.
            if (!ClassSharedCode.IsConnectionWifiOrCellular())
            {
                InfoDialogShow(TranslatedText.genericTitleError, TranslatedText.loginNoInternet);
            }
            else if (ClassSharedCode.IsConnectionWifi())
            {
                uploadData = true;
            }
            else if (ClassSharedCode.IsConnectionCellular())
            {
                TaskCompletionSource<bool> mobileDataUpload = new TaskCompletionSource<bool>();
                await Dialogs.YesNoDialogShow(this, TranslatedText.genericTitleWarning, TranslatedText.dialogWarningMobileDataUpload, () => { mobileDataUpload.TrySetResult(true); }, () => { mobileDataUpload.TrySetResult(false); });
                uploadData = await mobileDataUpload.Task;
            }

            if (false == uploadData)
            {
                OnEndSavedSwap();
                return;
            }

            // The form is only reset once the upload call returns.
            await App.tabbedPage.UploadData(_newLoggerInfo, processReturnMessages: true);
            ResetFields();
        }
        /// <summary>
        /// Ends the save-for-later path: clears the form, closes the loading dialog, confirms the
        /// save and logs the event.
        /// </summary>
        private void OnEndSavedSwap()
        {
            ResetFields();
            DismissLoadingDialog();
            InfoDialogShow(TranslatedText.deviceSwapPageTitle,
                TranslatedText.deviceSwapInfoSaveSuccess);
            LibraryErrorLog.LogEvent("SwapSavedForLaterUpload");
        }

        /// <summary>
        /// A new LoggerInfo is created first so that the Text* setters below clear the display
        /// without touching the swapped record.
        /// </summary>
        public void ResetFields()
        {
            _newLoggerInfo = new LoggerInfo();
            SetOldSmsText(String.Empty);
            SetNewSmsText(String.Empty);
            TextAddress = String.Empty;
            TextGps = String.Empty;
            TextSiteId = String.Empty;
            TextNotes = String.Empty;
            TextPhotos = 0;
            EnableSiteUpdateSwitch(false);
            SetSwapButton(false);

            viewModel.SetSiteCoordinates(0, 0);

            SwapManager.Reset();
        }



        /// <summary>
        /// Closes the scanner page first, then parses the text off the main thread. In
        /// comma-separated labels, slot 1 holds the serial and slot 2 the SMS number. For example,
        /// "A,B,C" is read as SMS number "C", while "A,B," falls back to serial "B".
        /// </summary>
        private async void HandleScanResult(Result result)
        {
            Device.BeginInvokeOnMainThread(() => Navigation.PopAsync());
            if (_scanResultAcquired && null != result && !string.IsNullOrWhiteSpace(result.Text))
            {
                await Task.Run(async () =>
                {
                    LibraryErrorLog.LogEvent("SwapScanResult", new KeyValuePair<string, string>("Result", result.Text));
                    LoadingDialogShow(TranslatedText.genericTitleScan, TranslatedText.dialogLoadingProcessingScan);

                    // Split string returned in result.Text separated by commas for multiple barcodes
                    string[] barcodeContents = null;
                    // Any text with a comma is split, and the scan type of the slot being filled
                    // is set from whether the SMS slot is blank.
                    if (result.Text.Contains(','))
                    {
                        barcodeContents = result.Text.Split(',');

                        // A label without the SMS slot cannot be read by position.
                        if (barcodeContents.Length < 3)
                        {
                            CheckFailed(TranslatedText.genericTitleScan, TranslatedText.dialogErrorScanBarcode);
                            return;
                        }

                        // This setting blanks the SMS slot, which forces the serial-number path
                        // below.
                        if (Settings.SimulateCustomSimSettings)
                        {
                            barcodeContents[2] = "";
                        }

                        if (string.IsNullOrWhiteSpace(barcodeContents[2]))
                        {
                            if (_isFromOldSmsTap)
                            {
                                _oldSiteScanType = ClassSharedCode.ScanType.SERIAL_NUMBER;
                            }
                            else
                            {
                                _newSiteScanType = ClassSharedCode.ScanType.SERIAL_NUMBER;

                            }
                        }
                        else
                        {
                            if (_isFromOldSmsTap)
                            {
                                _oldSiteScanType = ClassSharedCode.ScanType.SMS_NUMBER;
                            }
                            else
                            {
                                _newSiteScanType = ClassSharedCode.ScanType.SMS_NUMBER;

                            }
                        }
                    }
                    else if (result.Text.Length <= 10)
                    {
                        barcodeContents = new string[4];
                        barcodeContents[1] = result.Text;

                        if (_isFromOldSmsTap)
                        {
                            _oldSiteScanType = ClassSharedCode.ScanType.SERIAL_NUMBER;
                        }
                        else
                        {
                            _newSiteScanType = ClassSharedCode.ScanType.SERIAL_NUMBER;

                        }
                    }

                    // Handle event where we cannot discern the scan type
                    if (null == barcodeContents)
                    {
                        if (_isFromOldSmsTap &&
                            _oldSiteScanType == ClassSharedCode.ScanType.UNKNOWN
                            || !_isFromOldSmsTap
                            && _newSiteScanType == ClassSharedCode.ScanType.UNKNOWN)
                        {
                            CheckFailed(TranslatedText.genericTitleScan, TranslatedText.dialogErrorScanBarcode);
                            return;
                        }
                    }

                    // IMEI QR Code scan
                    if (!string.IsNullOrWhiteSpace(barcodeContents[2]))
                    {
                        LoadingDialogShow(TranslatedText.genericTitleScan, TranslatedText.dialogLoadingSmsCheck);
                        // The SMS slot is passed through SmsCheck before validation. A rejected
                        // value closes the loading dialog and clears both flags so another scan
                        // can be started.
                        barcodeContents[2] = ClassSharedCode.SmsCheck(barcodeContents[2]);
                        if (!await IsBarcodeContentValidSmsOrSerial(barcodeContents[2]))
                        {
                            DismissLoadingDialog();
                            _scanResultAcquired = false;
                            _hasBeenClicked = false;
                            return;
                        }

                        SetSmsText(barcodeContents[2]);
                    }
                    else if (!string.IsNullOrWhiteSpace(barcodeContents[1]))
                    {
                        LoadingDialogShow(TranslatedText.genericTitleScan, TranslatedText.dialogLoadingSmsCheck);
                        // Same validation for the serial slot. On success the slot shows the SMS
                        // number held in _currentScannedSiteSummary, not the scanned serial.
                        barcodeContents[1] = ClassSharedCode.SmsCheck(barcodeContents[1]);
                        if (!await IsBarcodeContentValidSmsOrSerial(barcodeContents[1]))
                        {
                            DismissLoadingDialog();
                            _scanResultAcquired = false;
                            _hasBeenClicked = false;
                            return;
                        }

                        SetSmsText(_currentScannedSiteSummary.SmsNumber);
                        _hasBeenClicked = false;
                    }

                    else
                    {
                        CheckFailed(TranslatedText.genericTitleScan, TranslatedText.dialogErrorScanBarcode);

                    }
                });

            }
            else
            {
                // An empty or missing result, or one arriving after the acquired flag was cleared,
                // only resets the flags so the next tap can open a new scan.
                _scanResultAcquired = false;
                _hasBeenClicked = false;
            }
        }

        #endregion
    }
}
