/*
 * Drives an install form for a logging device: the user picks an install type and then fills in
 * SMS number, location, site, zone and environment-specific fields through dialogs, drop-downs, a
 * scanner and a photo page, and finally saves the result to a local SQLite store with an optional
 * upload. Taps reach ListItem_OnTapped on a pool thread, and each handler writes into
 * currentLoggerInfo and the bound string properties through Set… callbacks. Every tap ends by
 * re-evaluating CanSaveButtonBeEnabled, which gates SaveCommand. The SMS or serial number is
 * resolved to site details through ValidateSmsNumber, and zone entries are ordered by distance
 * from scannedPosition.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using GeoInstallerX.Helpers;
using GeoInstallerX.Models;
using GeoInstallerX.Services.Photo;
using Plugin.Geolocator.Abstractions;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;
using Button = Xamarin.Forms.Button;

namespace GeoInstallerX
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PageInstall : ContentPage, IPageLocationListener
    {
        private const string LAT_LONG_FORMAT = "#.000000";
        private const int DETAILS_TABLE_INDEX = 1;
        private Position currentPosition;
        /// <summary>
        /// When this is null, SortDmaListInOrderOfProximity leaves the zone list in its existing
        /// order.
        /// </summary>
        private Position scannedPosition;
        private readonly IPhotoRepository _photoRepository;
        public LoggerInfo currentLoggerInfo = new LoggerInfo();
        public SiteDetails currentSiteDetails = new SiteDetails();
        /// <summary>
        /// Holds every site that matched a scanned serial number; ValidateSmsNumber fills it and
        /// picks one entry into currentSiteDetails.
        /// </summary>
        private List<SiteDetails> listOfSiteDetails = new List<SiteDetails>();
        private bool isNewInstall = true;
        private bool hasInstallationTypeBeenSelected;
        /// <summary>
        /// UNKNOWN means the next ValidateSmsNumber call classifies the entered value again as
        /// either an SMS number or a serial number.
        /// </summary>
        private ClassSharedCode.ScanType currentScanType = ClassSharedCode.ScanType.UNKNOWN;
        public const byte numberOfBarcodeContents = 4;
        /// <summary>
        /// Re-entry guard for OnListItemImageClicked, so a second tap while a scan or location
        /// lookup is open is ignored; each exit path resets it.
        /// </summary>
        private bool hasBeenClicked;
        private bool scanResultAcquired;
        /// <summary>
        /// The "---" and not-applicable defaults below are placeholders shown until a value is set;
        /// CanSaveButtonBeEnabled treats any value still found in DefaultValues as not filled in.
        /// </summary>
        public string DmaHeading { get; private set; } = TranslatedText.labelZoneDma;
        public string InstallType { get; private set; } = "---";
        public string SmsNumber { get; private set; } = "---";
        public string GpsCoordinates { get; private set; } = "---";
        public string SiteAddress { get; private set; } = "---";
        public string SiteId { get; private set; } = "---";
        public string ZoneDma { get; private set; } = "---";
        public string SiteNotes { get; private set; } = "---";
        public string PhotosLabel { get; private set; } = TranslatedText.labelPhotosSubheader;

        public string PipeMaterial { get; private set; } = TranslatedText.genericEntryNotApplicable;
        public string ChamberType { get; private set; } = TranslatedText.genericEntryNotApplicable;
        public string ChamberLength { get; private set; } = "---";
        public string ChamberWidth { get; private set; } = "---";
        public string ChamberDepth { get; private set; } = "---";

        public string MprnValue { get; private set; } = "---";
        public string MeterSerialNumber { get; private set; } = "---";
        public string NumberBillableDials { get; private set; } = "---";

        public DeploymentPhotoManager CurrentPhotos { get; private set; }


        private List<string> _associatedAccountIds;
        private bool hasIdtSmsBeenValidated;
        /// <summary>
        /// Completed by OnLocationObtained with the position reported to this page.
        /// </summary>
        private TaskCompletionSource<Position> _tcs = new TaskCompletionSource<Position>();
        private TaskCompletionSource<bool> waitForResponse = new TaskCompletionSource<bool>();

        public ICommand SaveCommand { get; }

        /// <summary>
        /// A new Command is built on each read, and it runs the handler with Task.Run, so
        /// ListItem_OnTapped and the dialogs it opens start on a pool thread rather than the UI
        /// thread.
        /// </summary>
        public ICommand ListItemTappedCommand => new Command((object itemName) =>
        {
            Task.Run(async () => { await ListItem_OnTapped(itemName); });
        });

        public bool IsEnvironmentWarningVisible
        {
            // The warning shows only while no environment has been chosen in Settings.
            get { return _environmentType == PageTabs.EnvironmentType.None; }
        }

        public PageInstall(IPhotoRepository photoRepository)
        {
            _photoRepository = photoRepository;

            // UpdateTableSections must follow InitializeComponent, because it removes cells and
            // sections that the XAML creates.
            InitializeComponent();
            UpdateTableSections();

            // The save command's canExecute reads _canSave, so Save starts disabled until a tap
            // leaves CanSaveButtonBeEnabled true.
            _canSave = false;
            SaveCommand = new Command(
                execute: async () =>
                {
                    await OnSaveTapped();
                },
                canExecute: () => _canSave);
            // The page is its own binding source, so the XAML binds directly to the string
            // properties above.
            BindingContext = this;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // The table is rebuilt only when the environment stored in Settings differs from the
            // one it was last built for, for example after it was changed on another tab.
            if (_environmentType != (PageTabs.EnvironmentType) Settings.EnvironmentType)
            {
                UpdateTableSections();
            }

            // Refreshes the photo count shown on return from another page; this is 0 when no photo
            // manager has been created yet.
            SetPhotosSelected(CurrentPhotos?.Photos.Count ?? 0);
        }

        /// <summary>
        /// Strips the pumping-station cell and all three environment-specific sections, so each
        /// rebuild starts from the same base table.
        /// </summary>
        private void UpdateTableSections()
        {
            var table = InstallTableView.Root;
            table[0].Remove(PumpingStationCell);
            table.Remove(DefaultPipeAndChamberDetails);
            table.Remove(WasteWaterPipeAndChamberDetails);
            table.Remove(GasMeterDetails);

            // Stored before OnEnvironmentChosen(false) is called, so _environmentType already
            // holds the new value when that method runs.
            _environmentType = (PageTabs.EnvironmentType) Settings.EnvironmentType;
            OnEnvironmentChosen(false);
        }

        private string GetDmaItemHeader()
        {
            // For Gas the zone row is headed as a sub-account; every other environment uses the
            // zone/DMA label.
            return _environmentType == PageTabs.EnvironmentType.Gas
                ? TranslatedText.SiteDetailsSubAccount
                : TranslatedText.labelZoneDma;
        }

        /// <summary>
        /// Disables Save while the write runs and enables it again only if SaveDeployment reports
        /// failure, so a successful save leaves the button off until the next tap re-evaluates it.
        /// </summary>
        private async Task OnSaveTapped()
        {
            if (!EnforcementCheckPassed())
            {
                return;
            }

            SetSaveButton(false);
            // Photos are committed and the notes backing value is updated before the save, so both
            // are in place when currentLoggerInfo is written.
            CurrentPhotos?.Commit();
            UpdateSiteNotesBackingValue();

            if (!(await SaveDeployment()))
            {
                SetSaveButton(true);
            }
        }

        /// <summary>
        /// Returns true only when a row was written. A null or already uploaded logger skips the
        /// insert, so success stays false even if an upload then runs.
        /// </summary>
        private async Task<bool> SaveDeployment()
        {
            var success = false;
            var affectedRows = 0;
            if (currentLoggerInfo != null && !currentLoggerInfo.Uploaded)
            {
                affectedRows = LibrarySQLiteDatabase.InsertOrUpdateLoggerInfo(currentLoggerInfo);
                // A zero row count shows a save error and returns before any upload is tried,
                // which also leaves Credentials.receivedPhoneNumber as it was.
                if (affectedRows > 0)
                {
                    success = true;
                    PagePhotos.newPhotosToUpload = false;
                    // With upload-on-save off, the form is cleared right after a successful local
                    // write; with it on, the values are left as they are here.
                    if (!Settings.UploadOnSaveSettings)
                    {
                        ResetListItemValues();
                    }
                }
                else
                {
                    Dialogs.InfoDialogShow(this, TranslatedText.genericTitleError,
                        TranslatedText.dialogErrorDeviceSaveFail);
                    return false;
                }
            }

            if (Settings.UploadOnSaveSettings)
            {
                // Wi-Fi uploads at once. Mobile data uploads only when the user allows it in
                // Settings and answers yes in the dialog, and a "no" shows the saved-to-device
                // message instead. With no connection, a no-internet error is shown.
                if (ClassSharedCode.IsConnectionWifi())
                {
                    await App.tabbedPage.UploadData(false);
                }
                else if (ClassSharedCode.IsConnectionCellular() && Settings.UploadByMobileDataSettings)
                {
                    await Dialogs.YesNoDialogShow(this, TranslatedText.genericTitleWarning,
                        TranslatedText.dialogWarningMobileDataUpload,
                        async () => { await App.tabbedPage.UploadData(false); },
                        () =>
                        {
                            Dialogs.InfoDialogShow(this, TranslatedText.pageSiteDetailsTitle,
                                TranslatedText.dialogInfoSavedSite);
                            LibraryErrorLog.LogEvent("PageTabsSavedSitesToDevice");
                        });
                }
                else
                {
                    Dialogs.InfoDialogShow(this, TranslatedText.genericTitleError, TranslatedText.loginNoInternet);
                }
            }
            else
            {
                // Without upload-on-save, the message depends only on whether this call wrote a
                // row.
                if (affectedRows > 0)
                {
                    Dialogs.InfoDialogShow(this, TranslatedText.pageSiteDetailsTitle,
                        TranslatedText.dialogInfoSavedSite);
                    LibraryErrorLog.LogEvent("PageTabsSavedSitesToDevice");
                }
                else
                {
                    Dialogs.InfoDialogShow(this, TranslatedText.pageSiteDetailsTitle,
                        TranslatedText.dialogInfoUploadNone2);
                }
            }

            // Cleared on every path that gets this far, whatever the upload outcome.
            Credentials.receivedPhoneNumber = string.Empty;
            return success;
        }

        /// <summary>
        /// async void because it is a UI event handler; exceptions here are not returned to a
        /// caller.
        /// </summary>
        public async void OnListItemImageClicked(object sender, EventArgs args)
        {
            if (hasBeenClicked)
            {
                return;
            }

            hasBeenClicked = true;

            if (!hasInstallationTypeBeenSelected)
            {
                Dialogs.InfoDialogShow(this, TranslatedText.genericTitleOops,
                    TranslatedText.dialogErrorSelectInstallationType);
                hasBeenClicked = false;
                return;
            }

            // Which action runs is decided by the first gesture recognizer's CommandParameter.
            // That parameter must equal the translated SMS or GPS label text; any other value does
            // nothing.
            var clickedImage = (Image) sender;

            if (clickedImage.GestureRecognizers.Count == 0)
            {
                hasBeenClicked = false;
                return;
            }

            var triggered = clickedImage.GestureRecognizers[0] as TapGestureRecognizer;
            if (triggered == null || triggered.CommandParameter == null)
            {
                hasBeenClicked = false;
                return;
            }

            if (TranslatedText.labelSmsNumber.Equals(triggered.CommandParameter.ToString()))
            {
                // Reset so that ValidateSmsNumber classifies the scanned value afresh instead of
                // reusing an earlier type.
                currentScanType = ClassSharedCode.ScanType.UNKNOWN;

                await ClassSharedCode.OpenScanPage(this,
                    () => { hasBeenClicked = false; },
                    (result) =>
                    {
                        // Both the cancel and result callbacks release the click guard, and the
                        // guard is also released again after the await.
                        scanResultAcquired = true;
                        HandleScanResult(result);
                        hasBeenClicked = false;
                    });
            }
            else if (TranslatedText.labelGps.Equals(triggered.CommandParameter.ToString()))
            {
                await LocationItemTapped();
            }

            hasBeenClicked = false;
        }

        private bool HasInstallTypeBeenSelected()
        {
            if (hasInstallationTypeBeenSelected)
            {
                return true;
            }

            Dialogs.InfoDialogShow(this, TranslatedText.genericTitleOops,
                TranslatedText.dialogErrorSelectInstallationType);
            return false;
        }

        private bool _canSave;
        private PageTabs.EnvironmentType _environmentType;

        /// <summary>
        /// When no install type has been chosen, the dialog is shown and IsPumpingStation keeps its
        /// previous value.
        /// </summary>
        private void PumpingStation_OnCheckedChanged(object sender, CheckedChangedEventArgs args)
        {
            if (!HasInstallTypeBeenSelected())
            {
                return;
            }

            IsPumpingStation = args.Value;
        }

        /// <summary>
        /// Requires an SMS number in every environment. None never allows saving. WasteWater also
        /// needs chamber length, depth, width and pipe diameter, and Gas needs MPRN, meter serial
        /// and billable dials. Any other environment, as well as pipe material and chamber type,
        /// adds no further condition.
        /// </summary>
        private bool CanSaveButtonBeEnabled
        {
            get
            {
                if (string.IsNullOrWhiteSpace(currentLoggerInfo.SmsNumber))
                {
                    return false;
                }

                switch (_environmentType)
                {
                    case PageTabs.EnvironmentType.None:
                        return false;
                    case PageTabs.EnvironmentType.WasteWater:
                        if (DefaultValues.Contains(ChamberLength))
                        {
                            return false;
                        }

                        if (DefaultValues.Contains(ChamberDepth))
                        {
                            return false;
                        }

                        if (DefaultValues.Contains(ChamberWidth))
                        {
                            return false;
                        }

                        if (DefaultValues.Contains(PipeDiameter))
                        {
                            return false;
                        }

                        break;
                    case PageTabs.EnvironmentType.Gas:
                        if (DefaultValues.Contains(MprnValue))
                        {
                            return false;
                        }

                        if (DefaultValues.Contains(MeterSerialNumber))
                        {
                            return false;
                        }

                        if (DefaultValues.Contains(NumberBillableDials))
                        {
                            return false;
                        }

                        break;
                } // end switch

                return true;
            }
        }

        public bool IsPumpingStation { get; private set; }
        public string PipeDiameter { get; private set; }

        private async Task ListItem_OnTapped(object itemName)
        {
            // Maps the item name to its position among the enum names and casts that position to
            // DetailsItemId, which holds only while the values run 0, 1, 2… in name order. An
            // unrecognised name yields -1.
            var itemId = (DetailsItemId) Enum.GetNames(typeof(DetailsItemId)).IndexOf((string) itemName);
            // Every item except the install type itself is refused until an install type has been
            // chosen.
            if (itemId != DetailsItemId.InstallType && !HasInstallTypeBeenSelected())
            {
                return;
            }

            switch (itemId)
            {
                case DetailsItemId.InstallType:
                    if (currentLoggerInfo == null)
                    {
                        currentLoggerInfo = new LoggerInfo();
                    }

                    // Guarantees a LoggerInfo exists before SetInstallTypeText writes into it.
                    await ShowSelectionDialog(TranslatedText.labelInstallType, InstallTypes, SetInstallTypeText);
                    break;
                case DetailsItemId.SmsNumber:
                    // Let ScanType be re-evaluated if the user enters a manual value
                    currentScanType = ClassSharedCode.ScanType.UNKNOWN;

                    await ShowEntryDialog(TranslatedText.labelSmsNumber, SmsNumber, SetSmsText, true);
                    break;
                case DetailsItemId.GpsData:
                    await LocationItemTapped();
                    break;
                case DetailsItemId.Address:
                    await ShowEntryDialog(TranslatedText.LabelSiteAddress, SiteAddress, SetAddressText, false);
                    break;
                case DetailsItemId.SiteId:
                    await ShowEntryDialog(TranslatedText.labelSiteId, GetSiteIdText(), SetSiteIdText, false);
                    break;
                case DetailsItemId.ZoneDma:
                    // Rebuilds each zone's label at the same index in arrayOfDmaNameAndDesc, which
                    // must be at least as long as listOfDmas; SortDmaListInOrderOfProximity sizes
                    // it equal. Zones whose id is in _associatedAccountIds are left out of the
                    // list offered, and a null list offers every zone.
                    var dmaNames = new List<string>();
                    for (var index = 0; index < Credentials.listOfDmas.Count; ++index)
                    {
                        var account = Credentials.listOfDmas[index];
                        var nameAndDescription = GetDmaLabel(account);
                        Credentials.arrayOfDmaNameAndDesc[index] = nameAndDescription;
                        if (_associatedAccountIds is null || !_associatedAccountIds.Contains(account.id))
                        {
                            dmaNames.Add(nameAndDescription);
                        }
                    }

                    ShowDropDown(DmaHeading, dmaNames.ToArray(), SetDmaText);
                    break;
                case DetailsItemId.PumpingStation:
                    IsPumpingStation = !IsPumpingStation;
                    // This handler runs on a pool thread, so the binding is told on the main thread.
                    Device.BeginInvokeOnMainThread(() => OnPropertyChanged(nameof(IsPumpingStation)));
                    break;
                case DetailsItemId.SiteNotes:
                    await ShowEntryDialog(TranslatedText.labelSiteNotes, SiteNotes, SetSiteNotesText, false);
                    break;
                case DetailsItemId.PipeMaterial:
                    // Takes the material names in their server order and appends a not-applicable
                    // entry as the last choice.
                    var materials = new string[Credentials.arrayOfPipeMaterial.Length];
                    for (var index = 0; index < Credentials.arrayOfPipeMaterial.Length; index++)
                    {
                        materials[index] = Credentials.arrayOfPipeMaterial[index].materialName;
                    }

                    ShowDropDown(TranslatedText.labelPipeMaterial, ResizeArrayWithNotApplicable(materials),
                        SetPipeMaterialText);
                    break;
                case DetailsItemId.PipeDiameter:
                    ShowDropDown(TranslatedText.labelPipeDiameter,
                        ResizeArrayWithNotApplicable(Credentials.arrayOfPipeDiametersMetricImperial),
                        SetPipeDiameterText);
                    break;
                case DetailsItemId.ChamberType:
                    ShowDropDown(TranslatedText.labelChamberType,
                        ResizeArrayWithNotApplicable(Credentials.arrayOfChamberTypeCodeAndDesc),
                        SetChamberTypeText);
                    break;
                case DetailsItemId.ChamberLength:
                case DetailsItemId.ChamberWidth:
                case DetailsItemId.ChamberDepth:
                    await HandleWasteWaterChamberItemTapped(itemId);
                    break;
                case DetailsItemId.Mprn:
                case DetailsItemId.MeterSerialNumber:
                case DetailsItemId.BillableDials:
                    await HandleGasItemTapped(itemId);
                    break;
                case DetailsItemId.Photos:

                    // Photos need a logger and a real SMS number, because the photo manager is
                    // keyed by SMS number, time and site id.
                    if (currentLoggerInfo != null
                        && !ClassSharedCode.IsStringNullOrDefault(SmsNumber))
                    {
                        // Created once and then reused, so later changes to the SMS number or site
                        // id do not reach an existing manager.
                        if (CurrentPhotos == null)
                        {
                            CurrentPhotos = new DeploymentPhotoManager(_photoRepository, currentLoggerInfo.SmsNumber,
                                currentLoggerInfo.PosixTime, currentLoggerInfo.SiteId, App.Instance.IsOnIOS);
                        }

                        // The catch covers only the PagePhotos constructor; the editing lambda
                        // runs later on the main thread, outside this try.
                        try
                        {
                            var cameraPage = new PagePhotos(CurrentPhotos);

                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                await cameraPage.EditPhotos(this);
                                SetPhotosSelected(CurrentPhotos.Photos.Count);
                            });
                        }
                        catch (ArgumentNullException ex)
                        {
                            Console.WriteLine(ex);
                        }
                    }
                    else
                    {
                        Dialogs.InfoDialogShow(this, TranslatedText.GroupTitlePhotos,
                            TranslatedText.dialogInfoValidSmsPhotos);
                    }
                    break;
            }

            // Runs after every tap. For drop-downs, ShowDropDown returns as soon as the page push
            // is queued, so this check runs before the user picks a value.
            SetSaveButton(CanSaveButtonBeEnabled);
        }

        private async Task HandleWasteWaterChamberItemTapped(DetailsItemId id)
        {
            Action<string> pAction;
            string label;
            string inputValue;
            switch (id)
            {
                case DetailsItemId.ChamberLength:
                    pAction = SetChamberLength;
                    label = TranslatedText.LabelChamberLength;
                    inputValue = ChamberLength;
                    break;
                case DetailsItemId.ChamberWidth:
                    pAction = SetChamberWidth;
                    label = TranslatedText.LabelChamberWidth;
                    inputValue = ChamberWidth;
                    break;
                case DetailsItemId.ChamberDepth:
                    pAction = SetChamberDepth;
                    label = TranslatedText.LabelChamberDepth;
                    inputValue = ChamberDepth;
                    break;
                default:
                    return;
            }

            // A placeholder value opens the entry empty rather than showing the placeholder text.
            // The label gets a millimetre suffix, and true is passed as the last argument for all
            // three chamber sizes.
            var defaultValue = DefaultValues.Contains(inputValue) ? string.Empty : inputValue;
            await ShowEntryDialog($"{label} ({TranslatedText.UnitsMillimetres})", defaultValue, pAction, true);
        }

        private async Task HandleGasItemTapped(DetailsItemId id)
        {
            Action<string> pAction;
            string label;
            string inputValue;
            switch (id)
            {
                case DetailsItemId.Mprn:
                    pAction = SetMprn;
                    label = TranslatedText.LabelMeterMprn;
                    inputValue = MprnValue;
                    break;
                case DetailsItemId.MeterSerialNumber:
                    pAction = SetMeterSerialNumber;
                    label = TranslatedText.LabelMeterSn;
                    inputValue = MeterSerialNumber;
                    break;
                case DetailsItemId.BillableDials:
                    pAction = SetBillableDials;
                    label = TranslatedText.LabelMeterBillableDials;
                    inputValue = NumberBillableDials;
                    break;
                default:
                    return;
            }

            // As with the chamber sizes, placeholders open empty; only the billable-dials entry
            // passes true as the last argument.
            var defaultValue = DefaultValues.Contains(inputValue) ? string.Empty : inputValue;
            await ShowEntryDialog(label, defaultValue, pAction, id == DetailsItemId.BillableDials);
        }

        private async Task LocationItemTapped()
        {
            await DetermineLocationAsync();

            // For an existing site found in the database, its stored position, ID and notes
            // replace what DetermineLocationAsync set. That is why this runs after the location is read.
            if (!isNewInstall && currentSiteDetails.SiteIdDatabase != 0)
            {
                currentLoggerInfo.Latitude = currentSiteDetails.SiteLatitude;
                currentLoggerInfo.Longitude = currentSiteDetails.SiteLongitude;
                currentLoggerInfo.SiteId = currentSiteDetails.SiteId;
                currentLoggerInfo.SiteIdDatabase = currentSiteDetails.SiteIdDatabase;
                currentLoggerInfo.Notes = currentSiteDetails.SiteNotes;

                SetListItemValues();
            }
        }
        
        /// <summary>
        /// Copies the array into a new one that is one element longer and puts input last; for
        /// example, {"A","B"} with "N/A" gives {"A","B","N/A"}. The source array is not changed.
        /// </summary>
        public static string[] ResizeArray(string[] array, string input)
        {
            var newArray = new string[array.Length + 1];
            Array.Copy(array, 0, newArray, 0, array.Length);
            newArray[newArray.Length - 1] = input;
            return newArray;
        }

        public static string[] ResizeArrayWithNotApplicable(string[] array)
        {
            return ResizeArray(array, TranslatedText.genericEntryNotApplicable);
        }

        /// <summary>
        /// The selection arrives later through OnItemSelected, not as a return value. The push is
        /// queued on the main thread because callers run on pool threads, and it is not awaited.
        /// </summary>
        private void ShowDropDown(string title, string[] listArray, Action<string> onSelectAction)
        {
            PageDropDown pageDropDown = new PageDropDown(listArray)
            {
                Title = title,
                OnItemSelected = onSelectAction
            };

            Device.BeginInvokeOnMainThread(() => { Navigation.PushAsync(pageDropDown); });
        }

        /// <summary>
        /// Checks access for the site details passed by reference. On failure, the callback shows a
        /// generic server-parse error.
        /// </summary>
        private bool CanAccess(ref SiteDetails siteDetails)
        {
            return ClassSharedCode.CanAccess(
                this,
                ref siteDetails,
                () => OnCheckFailed(TranslatedText.genericTitleError, TranslatedText.ServerXmlParseGenericError)
            );
        }

        /// <summary>
        /// Same check, always applied to currentSiteDetails.
        /// </summary>
        private bool CanAccess()
        {
            return ClassSharedCode.CanAccess(
                this,
                ref currentSiteDetails,
                () => OnCheckFailed(TranslatedText.genericTitleError, TranslatedText.ServerXmlParseGenericError)
            );
        }

        private async Task<bool> ValidateSmsNumber(string smsNumber)
        {
            // A value that ClassSharedCode.IsSmsNumber rejects is treated as a device serial
            // number.
            if (currentScanType == ClassSharedCode.ScanType.UNKNOWN)
            {
                currentScanType = ClassSharedCode.IsSmsNumber(smsNumber)
                    ? ClassSharedCode.ScanType.SMS_NUMBER
                    : ClassSharedCode.ScanType.SERIAL_NUMBER;
            }

            switch (currentScanType)
            {
                case ClassSharedCode.ScanType.SMS_NUMBER:
                {
                    // An SMS number resolves to one site, written into currentSiteDetails by
                    // reference, and then goes through the access check.
                    if (ClassSharedCode.GetSiteDetails(this, smsNumber, ref currentSiteDetails))
                    {
                        return CanAccess();
                    }

                    Dialogs.InfoDialogShow(this, TranslatedText.genericTitleError,
                        TranslatedText.dialogErrorInvalidSms);
                    return false;
                }
                case ClassSharedCode.ScanType.SERIAL_NUMBER:
                {
                    if (!ClassSharedCode.GetSiteDetailsBySerialNumber(this, smsNumber, ref listOfSiteDetails))
                    {
                        Dialogs.InfoDialogShow(this, TranslatedText.genericTitleError,
                            TranslatedText.dialogErrorInvalidSms);
                        return false;
                    }

                    // More than one site for a serial number lets the user choose. Entries are
                    // sorted by product name, then SMS number, and numbered from 1, with a "none"
                    // entry added last.
                    if (listOfSiteDetails != null && listOfSiteDetails.Count > 1)
                    {
                        var listOfDeviceTypes = new List<ListItemDeviceType>();
                        ClassSharedCode.AddSiteDeviceTypesToList(listOfSiteDetails, ref listOfDeviceTypes);
                        listOfDeviceTypes = listOfDeviceTypes.OrderBy(item => item.productName)
                            .ThenBy(item => item.smsNumber).ToList();
                        var displayStrings = new string[listOfDeviceTypes.Count + 1];
                        for (var i = 0; i < listOfDeviceTypes.Count; i++)
                        {
                            displayStrings[i] = $"{(i + 1)}. {listOfDeviceTypes[i].productName}" +
                                                $" ({listOfDeviceTypes[i].smsNumber})";
                        } // end for

                        displayStrings[listOfDeviceTypes.Count] = TranslatedText.transmitterNone;

                        // The loading dialog is closed first so the drop-down is not hidden behind
                        // it; the method then waits on tcs until a choice is made.
                        Dialogs.DismissLoadingDialog();
                        
                        var tcs = new TaskCompletionSource<SiteDetails>();
                        
                        ShowDropDown(TranslatedText.dialogTitleDeviceType, displayStrings, (action) =>
                        {
                            if (action == TranslatedText.transmitterNone)
                            {
                                Dialogs.InfoDialogShow(this, TranslatedText.genericTitleScan,
                                    TranslatedText.dialogInfoCheckDeviceIsSetup);
                                tcs.TrySetResult(null);
                                return;
                            }

                            // Recovers the list index from the number before the first period. For
                            // example, "2. X (Y)" parses 2, and the decrement gives index 1 in the
                            // sorted list; the chosen SMS number then finds the matching site.
                            var periodIndex = action.IndexOf('.');
                            var index = -1;
                            if (periodIndex >= 0)
                            {
                                _ = int.TryParse(action[..periodIndex], out index);
                                --index;
                            }
                            
                            // Select the list item corresponding to the user's selection.
                            var deviceTypeSelected = listOfDeviceTypes[index];
                            var siteDetails = listOfSiteDetails.Find(item => item.SmsNumber == deviceTypeSelected.smsNumber);

                            tcs.TrySetResult(siteDetails);
                        });

                        var selectedSiteDetails = await tcs.Task;
                        // Choosing "none" completes with null, which falls through to return
                        // false.
                        if (selectedSiteDetails != null)
                        {
                            currentSiteDetails = selectedSiteDetails;
                            return CanAccess(ref currentSiteDetails);
                        }
                    }
                    else if (listOfSiteDetails != null)
                    {
                        // With a single match, the first site is used directly.
                        currentSiteDetails = listOfSiteDetails[0];
                        return CanAccess(ref currentSiteDetails);
                    }

                    break;
                }
            }

            return false;
        } // end ValidateSmsNumber();

        public void OnLocationObtained(Position position)
        {
            // Once _tcs has completed, later positions passed here leave its result unchanged.
            _tcs?.TrySetResult(position);
        }

        /// <summary>
        /// Haversine great-circle distance in metres, using the 6378137 m equatorial radius. For
        /// example, two points 1° of latitude apart on one meridian give dLat ≈ 0.017453 rad, x ≈
        /// 7.615e-5, c ≈ 0.017453 and about 111,319 m.
        /// </summary>
        private static double DistanceFrom(Position a, Position b)
        {
            var dLat = DegToRad(b.Latitude) - DegToRad(a.Latitude);
            var dLon = DegToRad(b.Longitude) - DegToRad(a.Longitude);

            var x = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                    + Math.Cos(DegToRad(a.Latitude)) * Math.Cos(DegToRad(b.Latitude))
                    * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);

            var c = 2 * Math.Atan2(Math.Sqrt(x), Math.Sqrt(1 - x));
            return 6378137.0d * c;
        }

        private static double DegToRad(double degrees)
        {
            return Math.PI * degrees / 180.0d;
        }

        /// <summary>
        /// Closes the loading dialog and asks whether to overwrite the address; SetAddressText runs
        /// only on "yes". The dialog's answer is returned.
        /// </summary>
        private async Task<bool> OverrideAddress(string address)
        {
            Dialogs.DismissLoadingDialog();

            return await Dialogs.YesNoDialogShow(this, TranslatedText.genericTitleSiteAddress,
                TranslatedText.dialogWarningOverwriteAddress, () => SetAddressText(address));
        }

        protected void SortDmaListInOrderOfProximity()
        {
            var listOfDmasTemp = Credentials.listOfDmas.ToList();

            // Need to sort list into order of proximity
            if (!(scannedPosition is null))
            {
                // Coordinates are parsed with a fixed culture, so a '.' decimal separator is read
                // the same way whatever the device locale is.
                var culture = CultureInfo.GetCultureInfo("en-GB");
                for (var index = 0; index < Credentials.listOfDmas.Count; index++)
                {
                    var account = Credentials.listOfDmas[index];
                    // Zones without coordinates keep 1e8 m, far more than any distance on Earth
                    // (about 2e7 m at most), so they sort after every located zone.
                    var distance = 100000000.0f;

                    if (!string.IsNullOrWhiteSpace(account.latitude)
                        && !string.IsNullOrWhiteSpace(account.longitude))
                    {
                        // Prepare location to be used for calculating distance between current location and location saved in particular DMA.
                        Position position = new Position
                        {
                            Latitude = Convert.ToDouble(account.latitude, culture),
                            Longitude = Convert.ToDouble(account.longitude, culture)
                        };
                        distance = (float) DistanceFrom(scannedPosition, position);
                    }

                    // The element is read out, changed and stored back into the list, so the new
                    // distance holds even if DmaAccountContent is a value type.
                    var copy = Credentials.listOfDmas[index];
                    copy.distanceFromCurrentLocation = distance;
                    Credentials.listOfDmas[index] = copy;
                }

                // Sort in order from near to far.
                listOfDmasTemp = Credentials.listOfDmas.ToList();
                listOfDmasTemp = listOfDmasTemp.OrderBy(item => item.distanceFromCurrentLocation)
                    .ThenBy(item => item.name).ToList();
            }

            // The label array is rebuilt in the final order even when no position is known, so its
            // indexes match listOfDmas.
            Credentials.arrayOfDmaNameAndDesc = new string[listOfDmasTemp.Count];
            for (int i = 0; i < listOfDmasTemp.Count; i++)
            {
                Credentials.arrayOfDmaNameAndDesc[i] = GetDmaLabel(listOfDmasTemp[i]);
            }

            Credentials.listOfDmas = listOfDmasTemp;
        }

        internal static string GetDmaLabel(Credentials.DmaAccountContent content)
        {
            // For example, name "North" with description "Zone 4" gives "North (Zone 4)", and an
            // empty description gives just "North".
            return content.name + (string.IsNullOrEmpty(content.description) ? string.Empty : $" ({content.description})");
        }

        private async Task<object> DisplayMap(Position centredPosition = null)
        {
            // Passes true for an existing site (not a new install), so the map can be shown in
            // that mode.
            return await ClassSharedCode.DisplayMap(this, centredPosition, !isNewInstall);
        }
    }
}
