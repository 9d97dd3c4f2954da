/*
 * Holds the app's display text as public static strings, each filled by passing a fixed resource
 * key to Localise.TextString. Each member first gets its value from its own initializer when the
 * runtime initialises the class. GetStringsForLanguage later assigns each of them again from the
 * same key, so a member and its key must be kept in step in both places. Callers read the members
 * directly; nothing here formats, checks or caches the text, so whatever TextString returns for a
 * key, including a key it cannot resolve, is what callers get. Some members share a key and so
 * receive identical text.
 */
namespace GeoInstallerX
{
    /// <summary>
    /// The class has only static members, so no instance is ever needed. Every member is public and
    /// writable, either as a field or as an auto-property with a public setter. Any code can
    /// therefore overwrite a string, and the next run of GetStringsForLanguage replaces that value
    /// with a fresh lookup.
    /// </summary>
    public class TranslatedText
    {
        #region Commonly Used

        /// <summary>
        /// Static initializers such as this one run once, in textual order, when the runtime
        /// initialises the class; with no static constructor, that happens at some point before
        /// static data is first used. Each lookup stands alone, so their order has no effect on the
        /// result. If Localise.TextString throws for any key during this pass, the runtime wraps it
        /// in a TypeInitializationException, and every later use of TranslatedText fails the same
        /// way for the rest of the process.
        /// </summary>
        public static string genericButtonCancel = Localise.TextString("GenericButtonCancel");
        /// <summary>
        /// Member names here mix lower- and upper-case first letters, as in GenericLabelNo next to
        /// genericButtonCancel. C# is case-sensitive, so references must copy the exact spelling. A
        /// rename has to be made both here and in GetStringsForLanguage.
        /// </summary>
        public static string GenericLabelNo = Localise.TextString("GenericLabelNo");
        public static string genericButtonOk = Localise.TextString("GenericButtonOk");
        public static string GenericLabelYes = Localise.TextString("GenericLabelYes");
        /// <summary>
        /// The key is the member name with its first letter raised to upper case. Most members in
        /// this region follow that rule, which makes a key easy to find from its member.
        /// </summary>
        public static string genericErrorSmsNumberDigits = Localise.TextString("GenericErrorSmsNumberDigits");
        public static string genericErrorAlreadyUploaded = Localise.TextString("GenericErrorAlreadyUploaded");
        public static string genericErrorAlreadySwapped = Localise.TextString("GenericErrorAlreadySwapped");
        public static string genericErrorResponse = Localise.TextString("GenericErrorResponse");
        public static string genericInfoStorage = Localise.TextString("GenericInfoStorage");
        public static string genericLabelEmpty = Localise.TextString("GenericLabelEmpty");
        public static string genericLabelOther = Localise.TextString("GenericLabelOther");
        public static string genericTitleConnection = Localise.TextString("GenericTitleConnection");
        /// <summary>
        /// genericTitleDatabase and the next member read the same key.
        /// </summary>
        public static string genericTitleDatabase = Localise.TextString("GenericTitleDatabase");
        /// <summary>
        /// This member reads GenericTitleDatabase, the same key as genericTitleDatabase, so both
        /// receive identical text. Giving this member its own text would take a new key here and in
        /// its matching line in GetStringsForLanguage.
        /// </summary>
        public static string genericTitleDatabaseItem = Localise.TextString("GenericTitleDatabase");
        public static string genericTitleDeviceUpload = Localise.TextString("GenericTitleDeviceUpload");
        public static string genericTitleError = Localise.TextString("GenericTitleError");
        public static string genericTitleLocation = Localise.TextString("GenericTitleLocation");
        public static string genericTitleLogin = Localise.TextString("GenericTitleLogin");
        public static string genericTitleOops = Localise.TextString("GenericTitleOops");
        public static string genericTitlePhotos = Localise.TextString("GenericTitlePhotos");
        public static string genericTitleScan = Localise.TextString("GenericTitleScan");
        /// <summary>
        /// The key is GenericTitleAddress, without the Site part of the member name. A search of
        /// the resource keys for the member name will not find this entry.
        /// </summary>
        public static string genericTitleSiteAddress = Localise.TextString("GenericTitleAddress");
        public static string GenericTitleSmsNumber = Localise.TextString("GenericTitleSmsNumber");
        public static string genericTitleStorage = Localise.TextString("GenericTitleStorage");
        /// <summary>
        /// The key ends in Uploading while the member name ends in Upload. Search by the key when
        /// editing the resource text.
        /// </summary>
        public static string genericTitleUpload = Localise.TextString("GenericTitleUploading");
        public static string genericTitleWarning = Localise.TextString("GenericTitleWarning");
        /// <summary>
        /// GenericTitleInformation keeps an upper-case first letter like GenericLabelYes and
        /// GenericTitleSmsNumber. Its key is identical to the member name.
        /// </summary>
        public static string GenericTitleInformation = Localise.TextString("GenericTitleInformation");
        /// <summary>
        /// This entry is separate from AddressCopiedToClipboard in the map region. The two read
        /// different keys and can carry different text.
        /// </summary>
        public static string CopyToClipboard = Localise.TextString("CopyToClipboard");
        /// <summary>
        /// WelcomeLine1 and WelcomeLine2 are two separate keys and two separate members. Nothing in
        /// this class joins them; any joining is done by whoever reads them.
        /// </summary>
        public static string WelcomeLine1 = Localise.TextString("WelcomeLine1");
        public static string WelcomeLine2 = Localise.TextString("WelcomeLine2");

        #endregion

        #region AppInfoPage

        /// <summary>
        /// The app-info members follow the capitalised-name rule: appInfoLabelAppVersion reads
        /// AppInfoLabelAppVersion. Two of the six names start with an upper-case letter, and their
        /// keys match the names exactly.
        /// </summary>
        public static string appInfoLabelAppVersion = Localise.TextString("AppInfoLabelAppVersion");
        public static string AppInfoLabelDeviceType = Localise.TextString("AppInfoLabelDeviceType");
        public static string appInfoLabelSerialNumber = Localise.TextString("AppInfoLabelSerialNumber");
        public static string AppInfoLabelServerUrl = Localise.TextString("AppInfoLabelServerUrl");
        public static string appInfoLabelServerVersion = Localise.TextString("AppInfoLabelServerVersion");
        /// <summary>
        /// appInfoPageTitle is the last app-info entry. GetStringsForLanguage reloads this group in
        /// the same order straight after the common strings.
        /// </summary>
        public static string appInfoPageTitle = Localise.TextString("AppInfoPageTitle");

        #endregion

        #region DatabaseDialog

        /// <summary>
        /// Members in this region drop the DatabaseDialog prefix that their keys carry;
        /// dialogErrorClearFailed reads DatabaseDialogErrorClearFailed. The same dialog prefix is
        /// used by the site-details members further down, such as dialogErrorAddressEmpty, so only
        /// the key shows which page an entry belongs to.
        /// </summary>
        public static string dialogErrorClearFailed = Localise.TextString("DatabaseDialogErrorClearFailed");
        /// <summary>
        /// The member name says DatabaseLoad but the key is DatabaseDialogErrorRandomError. Look
        /// the text up by the key, not the name.
        /// </summary>
        public static string dialogErrorDatabaseLoad = Localise.TextString("DatabaseDialogErrorRandomError");
        public static string dialogErrorNoSiteDetails = Localise.TextString("DatabaseDialogErrorNoSiteDetails");
        public static string dialogInfoClearSuccessful = Localise.TextString("DatabaseDialogInfoClearSuccessful");
        /// <summary>
        /// The key word order is InfoEmptyDatabase, while the member name reads InfoDatabaseEmpty.
        /// </summary>
        public static string dialogInfoDatabaseEmpty = Localise.TextString("DatabaseDialogInfoEmptyDatabase");
        /// <summary>
        /// The key is DatabaseDialogLoadingDatabase, which the member name shortens to
        /// dialogLoadDatabaseLoading.
        /// </summary>
        public static string dialogLoadDatabaseLoading = Localise.TextString("DatabaseDialogLoadingDatabase");
        /// <summary>
        /// This member reads DatabaseDialogInfoConfirmDelete. The next member reads
        /// DatabaseDialogWarningConfirmDelete, and the two keys differ only in Info versus Warning.
        /// Swapping them by mistake would swap the texts with no compile-time sign.
        /// </summary>
        public static string dialogInfoEntryDeleted = Localise.TextString("DatabaseDialogInfoConfirmDelete");
        public static string dialogWarningDatabaseDeleteEntry = Localise.TextString("DatabaseDialogWarningConfirmDelete");
        /// <summary>
        /// The key ends in ClearDatabase while the member ends in DatabaseClear. It is the last
        /// member of the dialog part of this region.
        /// </summary>
        public static string dialogWarningDatabaseClear = Localise.TextString("DatabaseDialogWarningClearDatabase");

        //DatabaseItemLabel
        public static string labelMissing = Localise.TextString("DatabaseLabelMissing");
        /// <summary>
        /// Like labelMissing above it, these item labels carry the Database prefix only in the key;
        /// labelMove reads DatabaseLabelMove.
        /// </summary>
        public static string labelMove = Localise.TextString("DatabaseLabelMove");
        public static string labelNoScans = Localise.TextString("DatabaseLabelNoScans");
        public static string labelOldSms = Localise.TextString("DatabaseLabelOldSms");
        public static string labelSwap = Localise.TextString("DatabaseLabelSwap");
        /// <summary>
        /// StatusLabelSent reads DatabaseStatusSent, with no Label in the key. The next member,
        /// statusUnsent, has neither Label nor an upper-case first letter, yet its key
        /// DatabaseStatusUnsent has the same shape.
        /// </summary>
        public static string StatusLabelSent = Localise.TextString("DatabaseStatusSent");
        /// <summary>
        /// statusUnsent is assigned in GetStringsForLanguage straight after StatusLabelSent,
        /// keeping the pair together in both lists.
        /// </summary>
        public static string statusUnsent = Localise.TextString("DatabaseStatusUnsent");

        //DatabaseItemMenu
        public static string MenuItemLabelDelete = Localise.TextString("DatabaseMenuItemDelete");
        /// <summary>
        /// MenuItemUpload reads DatabaseMenuItemUpload. MenuItemLabelDelete just above has Label in
        /// its name but reads DatabaseMenuItemDelete, which has none.
        /// </summary>
        public static string MenuItemUpload = Localise.TextString("DatabaseMenuItemUpload");

        //DatabaseUploadComplete
        public static string UploadCompleteTitle = Localise.TextString("UploadCompleteTitle");

        //DatabaseUploadErrors
        public static string UploadErrorsTitle = Localise.TextString("UploadErrorsTitle");
        /// <summary>
        /// The upload-result members use keys identical to their names, with no Database prefix,
        /// even though they sit in the database region. UploadCompleteTitle and UploadErrorsTitle
        /// above follow the same pattern.
        /// </summary>
        public static string UploadErrorsSucceededLabel = Localise.TextString("UploadErrorsSucceededLabel");
        public static string UploadErrorsFailedLabel = Localise.TextString("UploadErrorsFailedLabel");
        public static string UploadErrorsViewErrorsLabel = Localise.TextString("UploadErrorsViewErrorsLabel");
        /// <summary>
        /// UploadErrorsMessage is the last upload-result string. Any placeholders in its text are
        /// filled, if at all, by the caller; this class only loads it.
        /// </summary>
        public static string UploadErrorsMessage = Localise.TextString("UploadErrorsMessage");

        //Misc
        public static string labelErrorLoadingImage = Localise.TextString("DatabaseLabelErrorLoadingImage");
        /// <summary>
        /// labelUnknown reads DatabaseLabelUnknown, which follows the same prefix rule as the item
        /// labels.
        /// </summary>
        public static string labelUnknown = Localise.TextString("DatabaseLabelUnknown");
        /// <summary>
        /// The key is LabelWarningUnsentData. It has no Database prefix and puts Warning before
        /// UnsentData, unlike the member name.
        /// </summary>
        public static string labelUnsentDataWarning = Localise.TextString("LabelWarningUnsentData");
        /// <summary>
        /// The member begins with load but the key begins with DatabaseDialogLoading. Search for
        /// DatabaseDialogLoadingDatabaseEntry to find the text.
        /// </summary>
        public static string loadDatabaseLoadingEntry = Localise.TextString("DatabaseDialogLoadingDatabaseEntry");

        /// <summary>
        /// photoInfo and titlePhoto read DatabasePhotoInfo and DatabaseTitlePhoto. They are
        /// separate from the PhotosPage strings further down.
        /// </summary>
        public static string photoInfo = Localise.TextString("DatabasePhotoInfo");
        public static string titlePhoto = Localise.TextString("DatabaseTitlePhoto");
        /// <summary>
        /// toolbarDatagate reads DatabaseToolbarDatagate; the name is used as it stands.
        /// </summary>
        public static string toolbarDatagate = Localise.TextString("DatabaseToolbarDatagate");
        /// <summary>
        /// toolbarMap reads DatabaseToolbarMap, the same key as toolbarMapShow in the Toolbar
        /// region, so both receive the same text.
        /// </summary>
        public static string toolbarMap = Localise.TextString("DatabaseToolbarMap");

        #endregion

        #region Device Swap

        /// <summary>
        /// Every device-swap member reads the key formed by capitalising its name, so
        /// deviceSwapButtonSwapText reads DeviceSwapButtonSwapText. The group is reloaded in the
        /// same order in GetStringsForLanguage.
        /// </summary>
        public static string deviceSwapButtonSwapText = Localise.TextString("DeviceSwapButtonSwapText");
        public static string deviceSwapErrorEmptySms = Localise.TextString("DeviceSwapErrorEmptySms");
        /// <summary>
        /// deviceSwapErrorEmptySms and deviceSwapErrorSameSms are separate keys. Which one is shown
        /// is decided by the caller's checks, not here.
        /// </summary>
        public static string deviceSwapErrorSameSms = Localise.TextString("DeviceSwapErrorSameSms");
        public static string deviceSwapErrorSaveFail = Localise.TextString("DeviceSwapErrorSaveFail");
        public static string deviceSwapErrorSwapFail = Localise.TextString("DeviceSwapErrorSwapFail");
        public static string deviceSwapFieldNewSms = Localise.TextString("DeviceSwapFieldNewSms");
        public static string deviceSwapFieldOldSms = Localise.TextString("DeviceSwapFieldOldSms");
        public static string deviceSwapLabelLastCallIn = Localise.TextString("DeviceSwapLabelLastCallIn");
        /// <summary>
        /// The loading strings come in three forms: two with LoadingStatus and one with Loading
        /// alone. Each form is its own key, so all three can hold different text.
        /// </summary>
        public static string deviceSwapLoadingStatusSwapping = Localise.TextString("DeviceSwapLoadingStatusSwapping");
        public static string deviceSwapLoadingStatusValidate = Localise.TextString("DeviceSwapLoadingStatusValidate");
        public static string deviceSwapLoadingSwapping = Localise.TextString("DeviceSwapLoadingSwapping");
        public static string deviceSwapPageTitle = Localise.TextString("DeviceSwapPageTitle");
        public static string deviceSwapSwitchText = Localise.TextString("DeviceSwapSwitchText");
        public static string deviceSwapInfoSaveSuccess = Localise.TextString("DeviceSwapInfoSaveSuccess");
        public static string deviceSwapInfoSwapSuccess = Localise.TextString("DeviceSwapInfoSwapSuccess");
        /// <summary>
        /// deviceSwapWarningSwapConfirmation is the last device-swap entry. Its reload line is the
        /// last of this group in GetStringsForLanguage.
        /// </summary>
        public static string deviceSwapWarningSwapConfirmation = Localise.TextString("DeviceSwapWarningSwapConfirmation");

        #endregion

        #region Login Page

        /// <summary>
        /// The member is LoginButtonText but the key is LoginButton, without Text.
        /// </summary>
        public static string LoginButtonText = Localise.TextString("LoginButton");
        /// <summary>
        /// EmptyServerUrlRequestLabel has no Login prefix in its name or its key.
        /// </summary>
        public static string EmptyServerUrlRequestLabel = Localise.TextString("EmptyServerUrlRequestLabel");
        public static string loginDialogErrorAccountName = Localise.TextString("LoginDialogErrorAccountName");
        public static string loginDialogErrorConnection = Localise.TextString("LoginDialogErrorConnection");
        public static string loginDialogErrorEmpty = Localise.TextString("LoginDialogErrorEmpty");
        public static string loginDialogErrorFailDma = Localise.TextString("LoginDialogErrorFailDma");
        public static string loginDialogErrorGpsEnable = Localise.TextString("LoginDialogErrorGpsEnable");
        public static string loginDialogErrorInvalidName = Localise.TextString("LoginDialogErrorInvalidName");
        public static string loginDialogErrorNoApp = Localise.TextString("LoginDialogErrorNoApp");
        public static string loginDialogErrorNoConnection = Localise.TextString("LoginDialogErrorNoConnection");
        /// <summary>
        /// loginDialogErrorNoNetwork reads LoginDialogErrorNoNetwork. infoValidNetwork in the
        /// login-setup region reads the same key and so gets the same text.
        /// </summary>
        public static string loginDialogErrorNoNetwork = Localise.TextString("LoginDialogErrorNoNetwork");
        public static string loginDialogErrorPermissionsRequired = Localise.TextString("LoginDialogErrorPermissionsRequired");
        public static string loginDialogErrorURL = Localise.TextString("LoginDialogErrorURL");
        /// <summary>
        /// loginDialogErrorURL and loginDialogErrorUrlFail read keys with different capitals:
        /// ErrorURL and ErrorUrlFail. Copy each key as written.
        /// </summary>
        public static string loginDialogErrorUrlFail = Localise.TextString("LoginDialogErrorUrlFail");

        /// <summary>
        /// The loading members that follow read keys identical to their capitalised names, up to
        /// loginDialogLoadingLogginIn. Names and keys are kept exactly as spelled.
        /// </summary>
        public static string loginDialogLoadingCheckCredentials = Localise.TextString("LoginDialogLoadingCheckCredentials");
        public static string loginDialogLoadingCheckIans = Localise.TextString("LoginDialogLoadingCheckIans");
        public static string loginDialogLoadingCheckLocationEnable = Localise.TextString("LoginDialogLoadingCheckLocationEnable");
        public static string loginDialogLoadingCheckUrl = Localise.TextString("LoginDialogLoadingCheckUrl");
        public static string loginDialogLoadingConnectionTest = Localise.TextString("LoginDialogLoadingConnectionTest");
        public static string loginDialogLoadingGetChamberType = Localise.TextString("LoginDialogLoadingGetChamberType");
        public static string loginDialogLoadingGetSoftwareTypes = Localise.TextString("LoginDialogLoadingGetSoftwareTypes");
        public static string loginDialogLoadingGetPipeDiameter = Localise.TextString("LoginDialogLoadingGetPipeDiameter");
        public static string loginDialogLoadingGetPipeMaterial = Localise.TextString("LoginDialogLoadingGetPipeMaterial");
        public static string loginDialogLoadingGetSubAcc = Localise.TextString("LoginDialogLoadingGetSubAcc");
        public static string loginDialogLoadingLogginIn = Localise.TextString("LoginDialogLoadingLogginIn");
        /// <summary>
        /// loginDialogWarningUnsentData reads a different key from labelUnsentDataWarning in the
        /// database region. The two entries can therefore carry different text.
        /// </summary>
        public static string loginDialogWarningUnsentData = Localise.TextString("LoginDialogWarningUnsentData");

        /// <summary>
        /// loginNoDMA and loginNoInternet read LoginNoDMA and LoginNoInternet. The member names
        /// keep the same capitals as the keys.
        /// </summary>
        public static string loginNoDMA = Localise.TextString("LoginNoDMA");
        public static string loginNoInternet = Localise.TextString("LoginNoInternet");

        public static string loginPasswordPlaceholder = Localise.TextString("LoginPasswordPlaceholder");
        /// <summary>
        /// loginSetupButtonTestConnection reads the same key as buttonTestConnection in the
        /// login-setup region.
        /// </summary>
        public static string loginSetupButtonTestConnection = Localise.TextString("LoginSetupButtonTestConnection");
        /// <summary>
        /// The two blank-field members here share keys with labelWarningBlankIan and
        /// labelWarningBlankUrl further down. Editing one key's text changes both members of each
        /// pair.
        /// </summary>
        public static string loginSetupLabelErrorBlankIan = Localise.TextString("LoginSetupLabelErrorBlankIan");
        public static string loginSetupLabelErrorBlankUrl = Localise.TextString("LoginSetupLabelErrorBlankUrl");
        public static string loginSetupLabelIan = Localise.TextString("LoginSetupLabelIan");
        public static string loginSetupLabelServerUrl = Localise.TextString("LoginSetupLabelServerUrl");
        /// <summary>
        /// loginSetupTitle reads LoginSetupTitle, the same key as pageLoginSetupTitle in the next
        /// region.
        /// </summary>
        public static string loginSetupTitle = Localise.TextString("LoginSetupTitle");

        public static string loginUsernamePlaceholder = Localise.TextString("LoginUsernamePlaceholder");

        /// <summary>
        /// The biometric login strings have upper-case first letters, and their keys match the
        /// names exactly.
        /// </summary>
        public static string LoginButtonLabelBiometric = Localise.TextString("LoginButtonLabelBiometric");
        public static string LoginBioAuthWrongUsername = Localise.TextString("LoginBioAuthWrongUsername");

        #endregion

        #region LoginSetupDialog

        /// <summary>
        /// Unlike the fields around it, this member is an auto-property with a public setter. Its
        /// initializer runs in the same textual pass as the field initializers, and callers read
        /// and write it through its getter and setter. Code that finds members by reflection must
        /// look among properties for this one and the SyncError members, and among fields for the
        /// rest.
        /// </summary>
        public static string AuthenticationExpiredLoginRequest { get; set; } = Localise.TextString("AuthenticationExpiredLoginRequest");

        /// <summary>
        /// pageLoginSetupTitle repeats loginSetupTitle's key. The next four members likewise repeat
        /// keys already used in the Login Page region, so these pairs always load the same string
        /// on each pass.
        /// </summary>
        public static string pageLoginSetupTitle = Localise.TextString("LoginSetupTitle");
        public static string buttonTestConnection = Localise.TextString("LoginSetupButtonTestConnection");
        public static string labelWarningBlankIan = Localise.TextString("LoginSetupLabelErrorBlankIan");
        public static string labelWarningBlankUrl = Localise.TextString("LoginSetupLabelErrorBlankUrl");
        /// <summary>
        /// loadingTestConnection reads LoginDialogLoadingConnectionTest, the same key as
        /// loginDialogLoadingConnectionTest.
        /// </summary>
        public static string loadingTestConnection = Localise.TextString("LoginDialogLoadingConnectionTest");
        /// <summary>
        /// infoValidNetwork reads LoginDialogErrorNoNetwork. Its text is whatever that key holds,
        /// the same text as loginDialogErrorNoNetwork, whatever the member name suggests.
        /// </summary>
        public static string infoValidNetwork = Localise.TextString("LoginDialogErrorNoNetwork");
        /// <summary>
        /// infoConnectionSuccess reads a key that only this member uses.
        /// </summary>
        public static string infoConnectionSuccess = Localise.TextString("LoginDialogInfoConnectionSuccess");
        /// <summary>
        /// The key ends in TestIAN in capitals while the member name ends in TestIan. Copy the
        /// key's capitals as written rather than deriving them from the member name.
        /// </summary>
        public static string infoConnectionTestIan = Localise.TextString("LoginDialogInfoConnectionTestIAN");

        //Misc
        public static string labelErrorNoConnection = Localise.TextString("LabelErrorNoConnection");
        /// <summary>
        /// infoErrorNoConnection shares LoginDialogErrorNoConnection with
        /// loginDialogErrorNoConnection. labelErrorNoConnection just above reads a separate key,
        /// LabelErrorNoConnection.
        /// </summary>
        public static string infoErrorNoConnection = Localise.TextString("LoginDialogErrorNoConnection");

        /// <summary>
        /// loginSetupLabelStorageAccount reads its own key and ends the login-setup region.
        /// </summary>
        public static string loginSetupLabelStorageAccount = Localise.TextString("LoginSetupLabelStorageAccount");

        #endregion

        #region MapPage

        //Buttons
        public static string mapButtonCreateSite = Localise.TextString("MapButtonCreateSite");

        //Details Label
        public static string mapDescriptionDatabaseItems = Localise.TextString("MapDescriptionDatabaseItems");
        /// <summary>
        /// MapDescriptionAllSites has an upper-case first letter while its neighbours do not. Its
        /// key matches the name exactly.
        /// </summary>
        public static string MapDescriptionAllSites = Localise.TextString("MapDescriptionAllSites");
        public static string mapDescriptionPosition = Localise.TextString("MapDescriptionPosition");
        public static string mapDescriptionSiteSelection = Localise.TextString("MapDescriptionSiteSelection");

        //Dialogs
        public static string mapDialogErrorNoLocalSites = Localise.TextString("MapDialogErrorNoLocalSites");
        /// <summary>
        /// The map dialog members read keys identical to their capitalised names, for example
        /// MapDialogErrorNullPosition.
        /// </summary>
        public static string mapDialogErrorNullPosition = Localise.TextString("MapDialogErrorNullPosition");
        public static string mapDialogErrorNullRegion = Localise.TextString("MapDialogErrorNullRegion");
        public static string mapDialogLoadingClosestSites = Localise.TextString("MapDialogLoadingClosestSites");
        public static string mapDialogLoadingDownloadingSites = Localise.TextString("MapDialogLoadingDownloadingSites");
        /// <summary>
        /// mapDialogWarningMapOffline is the last dialog string of the map page. Whether and when
        /// it is shown is decided by the map code, not here.
        /// </summary>
        public static string mapDialogWarningMapOffline = Localise.TextString("MapDialogWarningMapOffline");

        //Legend
        public static string mapKeySiteWithDevice = Localise.TextString("MapKeySiteWithDevice");
        /// <summary>
        /// The two legend keys differ only in With versus Without. A mix-up between them would swap
        /// the legend texts silently.
        /// </summary>
        public static string mapKeySiteWithoutDevice = Localise.TextString("MapKeySiteWithoutDevice");

        public static string mapPageTitle = Localise.TextString("MapPageTitle");
        /// <summary>
        /// mapPinTapToSelect reads MapPinTapToSelect. Any pin-specific text is added by the caller.
        /// </summary>
        public static string mapPinTapToSelect = Localise.TextString("MapPinTapToSelect");

        //Toolbar
        public static string mapToolbarHideSites = Localise.TextString("MapToolbarHideSites");
        /// <summary>
        /// The map toolbar keys follow the capitalised-name rule. mapToolbarHideSites and
        /// mapToolbarShowSites are separate keys rather than one string toggled here.
        /// </summary>
        public static string mapToolbarMapType = Localise.TextString("MapToolbarMapType");
        public static string mapToolbarRefreshSites = Localise.TextString("MapToolbarRefreshSites");
        public static string mapToolbarSet = Localise.TextString("MapToolbarSet");
        public static string mapToolbarShowSites = Localise.TextString("MapToolbarShowSites");

        //MapType
        public static string mapTypeHybrid = Localise.TextString("MapTypeHybrid");
        /// <summary>
        /// Each map-type name is its own key; mapTypeSelect reads MapTypeSelect. Nothing in this
        /// class links these strings to any map-type value.
        /// </summary>
        public static string mapTypeSatellite = Localise.TextString("MapTypeSatellite");
        public static string mapTypeSelect = Localise.TextString("MapTypeSelect");
        public static string mapTypeStreet = Localise.TextString("MapTypeStreet");

        /// <summary>
        /// AddressCopiedToClipboard matches its key exactly. It is separate from CopyToClipboard in
        /// the common region.
        /// </summary>
        public static string AddressCopiedToClipboard = Localise.TextString("AddressCopiedToClipboard");

        #endregion

        #region PhotosPage

        /// <summary>
        /// The photo button keys follow the capitalised-name rule: photosButtonCamera reads
        /// PhotosButtonCamera.
        /// </summary>
        public static string photosButtonCamera = Localise.TextString("PhotosButtonCamera");
        public static string photosButtonLibrary = Localise.TextString("PhotosButtonLibrary");

        // Dialogs
        public static string photosDialogError1 = Localise.TextString("PhotosDialogError1");
        /// <summary>
        /// The numbered photo errors are separate keys, PhotosDialogError1 to PhotosDialogError3.
        /// The numbers appear only in the names and keys; this class does not give them any meaning
        /// or order.
        /// </summary>
        public static string photosDialogError2 = Localise.TextString("PhotosDialogError2");
        public static string photosDialogError3 = Localise.TextString("PhotosDialogError3");
        public static string photosDialogErrorCamera = Localise.TextString("PhotosDialogErrorCamera");
        public static string photosDialogErrorDefault = Localise.TextString("PhotosDialogErrorDefault");
        public static string photosDialogErrorInvalidImage = Localise.TextString("PhotosDialogErrorInvalidImage");
        /// <summary>
        /// photosDialogErrorMinPhotos reads PhotosDialogErrorMinPhotos, a different key from
        /// dialogErrorMinPhotos in the SiteDetails region. The two similar messages can differ in
        /// text.
        /// </summary>
        public static string photosDialogErrorMinPhotos = Localise.TextString("PhotosDialogErrorMinPhotos");
        public static string photosDialogErrorPhotosAccess = Localise.TextString("PhotosDialogErrorPhotosAccess");
        public static string photosDialogErrorPhotoLoad = Localise.TextString("PhotosDialogErrorPhotoLoad");
        public static string photosDialogInfoDeletedPhotos = Localise.TextString("PhotosDialogInfoDeletedPhotos");
        public static string photosDialogLoadingPhotos = Localise.TextString("PhotosDialogLoadingPhotos");
        /// <summary>
        /// photosDialogTitlePhotoName reads its own key. Any photo name inserted into it comes from
        /// the caller.
        /// </summary>
        public static string photosDialogTitlePhotoName = Localise.TextString("PhotosDialogTitlePhotoName");

        // Other
        public static string photosSelectionDescription = Localise.TextString("PhotosSelectionDescription");
        /// <summary>
        /// photosSelectionTitle and photosSelectionDescription above it are a pair of separate
        /// keys.
        /// </summary>
        public static string photosSelectionTitle = Localise.TextString("PhotosSelectionTitle");

        #endregion

        #region ScanSearchDialog

        /// <summary>
        /// Scan-search members read keys formed by capitalising their names, so
        /// scanSearchDialogErrorBlankSearch reads ScanSearchDialogErrorBlankSearch.
        /// </summary>
        public static string scanSearchDialogErrorBlankSearch = Localise.TextString("ScanSearchDialogErrorBlankSearch");
        public static string scanSearchDialogInfoSyncLater = Localise.TextString("ScanSearchDialogInfoSyncLater");
        public static string scanSearchDialogLoadingSearching = Localise.TextString("ScanSearchDialogLoadingSearching");
        public static string scanSearchDialogLoadingSearchingOnline = Localise.TextString("ScanSearchDialogLoadingSearchingOnline");
        public static string scanSearchDialogPromptNoSyncData = Localise.TextString("ScanSearchDialogPromptNoSyncData");
        /// <summary>
        /// scanSearchDialogPromptResultsFound and the NoDisplay variant after it are two keys. The
        /// choice between them belongs to the search code.
        /// </summary>
        public static string scanSearchDialogPromptResultsFound = Localise.TextString("ScanSearchDialogPromptResultsFound");
        public static string scanSearchDialogPromptResultsFoundNoDisplay = Localise.TextString("ScanSearchDialogPromptResultsFoundNoDisplay");
        public static string scanSearchDialogPromptSearchOnline = Localise.TextString("ScanSearchDialogPromptSearchOnline");
        public static string scanSearchDialogPromptSyncDataOutOfDate = Localise.TextString("ScanSearchDialogPromptSyncDataOutOfDate");
        public static string scanSearchDialogTitleSearch = Localise.TextString("ScanSearchDialogTitleSearch");
        public static string scanSearchDialogWarningSyncData = Localise.TextString("ScanSearchDialogWarningSyncData");

        public static string scanSearchLabelEmptyList = Localise.TextString("ScanSearchLabelEmptyList");
        /// <summary>
        /// ScanSearchPageTitle has an upper-case first letter unlike its neighbours. Its key
        /// matches the name exactly.
        /// </summary>
        public static string ScanSearchPageTitle = Localise.TextString("ScanSearchPageTitle");
        public static string scanSearchPlaceholder = Localise.TextString("ScanSearchPlaceholder");

        #endregion

        #region ServerResponses

        // Server Exceptions
        public static string serverExceptionTimeout = Localise.TextString("ServerExceptionTimeout");
        /// <summary>
        /// The server exception strings read keys that mirror their names;
        /// serverExceptionDestination reads ServerExceptionDestination.
        /// </summary>
        public static string serverExceptionDestination = Localise.TextString("ServerExceptionDestination");
        public static string serverExceptionConnectionFail = Localise.TextString("ServerExceptionConnectionFail");

        // Server Handler Errors
        public static string serverErrorGeneric = Localise.TextString("ServerErrorGeneric");
        /// <summary>
        /// ServerXmlParseGenericError keeps an upper-case first letter, and its key matches the
        /// name exactly.
        /// </summary>
        public static string ServerXmlParseGenericError = Localise.TextString("ServerXmlParseGenericError");
        /// <summary>
        /// serverFailedToGet and the suffixed members after it read separate keys. Nothing here
        /// combines them, so any joining of a base message and a suffix is done by the caller.
        /// </summary>
        public static string serverFailedToGet = Localise.TextString("ServerFailedToGet");

        /// <summary>
        /// The CT, End and PD suffixes are part of the names and keys as they stand.
        /// </summary>
        public static string serverFailedToGetCT = Localise.TextString("ServerFailedToGetCT");
        public static string serverFailedToGetEnd = Localise.TextString("ServerFailedToGetEnd");
        public static string serverFailedToGetPD = Localise.TextString("ServerFailedToGetPD");

        public static string serverFailedToGetPM = Localise.TextString("ServerFailedToGetPM");
        /// <summary>
        /// serverFailedToGetServerVersion reads its own key and closes the server-handler group.
        /// </summary>
        public static string serverFailedToGetServerVersion = Localise.TextString("ServerFailedToGetServerVersion");

        // Google Address Errors
        public static string serverResponseGoogleEnterAddressManually = Localise.TextString("ServerResponseGoogleEnterAddressManually");
        /// <summary>
        /// The address-lookup errors read ServerResponseGoogle keys. There is one member for each
        /// key, and nothing here maps a service status to a member.
        /// </summary>
        public static string serverResponseGoogleInvalidRequest = Localise.TextString("ServerResponseGoogleInvalidRequest");
        public static string serverResponseGoogleNoResponse = Localise.TextString("ServerResponseGoogleNoResponse");
        public static string serverResponseGoogleNoStatus = Localise.TextString("ServerResponseGoogleNoStatus");
        public static string serverResponseGoogleOverQueryLimit = Localise.TextString("ServerResponseGoogleOverQueryLimit");
        public static string serverResponseGoogleRequestDenied = Localise.TextString("ServerResponseGoogleRequestDenied");
        /// <summary>
        /// ServerResponseInternalError sits among the Google entries, but neither its name nor its
        /// key contains Google.
        /// </summary>
        public static string ServerResponseInternalError = Localise.TextString("ServerResponseInternalError");
        /// <summary>
        /// serverResponseGoogleZeroResults is the last entry of the address group.
        /// </summary>
        public static string serverResponseGoogleZeroResults = Localise.TextString("ServerResponseGoogleZeroResults");

        // Server Translation Map
        public static string serverTranslationAccountFail = Localise.TextString("ServerTranslationAccountFail");
        /// <summary>
        /// Each server-translation member reads the key formed by capitalising its name. For
        /// example, serverTranslationInvalidUnPw reads ServerTranslationInvalidUnPw.
        /// </summary>
        public static string serverTranslationAlreadyOnSite = Localise.TextString("ServerTranslationAlreadyOnSite");
        public static string serverTranslationApplicationError = Localise.TextString("ServerTranslationApplicationError");
        public static string serverTranslationDuplicateSiteId = Localise.TextString("ServerTranslationDuplicateSiteId");
        public static string serverTranslationInvalidUnPw = Localise.TextString("ServerTranslationInvalidUnPw");
        public static string serverTranslationNoSwapRecord = Localise.TextString("ServerTranslationNoSwapRecord");
        public static string serverTranslationNotOnSite = Localise.TextString("ServerTranslationNotOnSite");
        public static string serverTranslationPermissionDenied = Localise.TextString("ServerTranslationPermissionDenied");
        public static string serverTranslationUnknownLogger = Localise.TextString("ServerTranslationUnknownLogger");
        /// <summary>
        /// serverTranslationUnrecognisedResponse and serverUnexpectedResponse1 below read different
        /// keys, so they can hold different text.
        /// </summary>
        public static string serverTranslationUnrecognisedResponse = Localise.TextString("ServerTranslationUnrecognisedResponse");
        public static string serverTranslationUploadFailed = Localise.TextString("ServerTranslationUploadFailed");
        /// <summary>
        /// serverUnexpectedResponse1 has a 1 in its key, but no second numbered entry is declared.
        /// </summary>
        public static string serverUnexpectedResponse1 = Localise.TextString("ServerUnexpectedResponse1");

        // Photo upload errors
        public static string serverUploadPhotoFail = Localise.TextString("ServerUploadPhotoFail");
        /// <summary>
        /// serverUploadPhotoFail has an unnumbered base key and three numbered keys. Each is loaded
        /// on its own, and their use together is up to callers.
        /// </summary>
        public static string serverUploadPhotoFail1 = Localise.TextString("ServerUploadPhotoFail1");
        public static string serverUploadPhotoFail2 = Localise.TextString("ServerUploadPhotoFail2");
        public static string serverUploadPhotoFail3 = Localise.TextString("ServerUploadPhotoFail3");

        /// <summary>
        /// ErrorCodeLabel is a plain field, while the SyncError members after it are
        /// auto-properties. The reload assigns both kinds with the same syntax.
        /// </summary>
        public static string ErrorCodeLabel = Localise.TextString("ErrorCodeLabel");
        /// <summary>
        /// The SyncError members are auto-properties with public setters, read and written through
        /// accessors like AuthenticationExpiredLoginRequest. Their initializers still run during
        /// the class's static initialisation.
        /// </summary>
        public static string SyncErrorClientError { get; set; } = Localise.TextString("SyncErrorClientError");
        public static string SyncErrorHttpNotFound { get; set; } = Localise.TextString("SyncErrorHttpNotFound");
        public static string SyncErrorHttpBadRequest { get; set; } = Localise.TextString("SyncErrorHttpBadRequest");
        public static string SyncErrorHttpUnauthorised { get; set; } = Localise.TextString("SyncErrorHttpUnauthorised");
        public static string SyncErrorGeneralError { get; set; } = Localise.TextString("SyncErrorGeneralError");
        /// <summary>
        /// Each numbered SyncError member reads the key with the same name, such as SyncError101.
        /// No table here maps a numeric code to its member, so a caller choosing text from a code
        /// needs its own mapping. A new code needs a new property, a key and a reload line.
        /// </summary>
        public static string SyncError101 { get; set; } = Localise.TextString("SyncError101");
        public static string SyncError102 { get; set; } = Localise.TextString("SyncError102");
        public static string SyncError103 { get; set; } = Localise.TextString("SyncError103");
        public static string SyncError104 { get; set; } = Localise.TextString("SyncError104");
        public static string SyncError105 { get; set; } = Localise.TextString("SyncError105");
        public static string SyncError106 { get; set; } = Localise.TextString("SyncError106");
        public static string SyncError107 { get; set; } = Localise.TextString("SyncError107");
        public static string SyncError108 { get; set; } = Localise.TextString("SyncError108");
        public static string SyncError120 { get; set; } = Localise.TextString("SyncError120");
        public static string SyncError121 { get; set; } = Localise.TextString("SyncError121");
        public static string SyncError122 { get; set; } = Localise.TextString("SyncError122");
        /// <summary>
        /// SyncError199 and the 300-series entries are plain keys. Their numbers are not checked or
        /// interpreted anywhere in this class.
        /// </summary>
        public static string SyncError199 { get; set; } = Localise.TextString("SyncError199");
        public static string SyncError301 { get; set; } = Localise.TextString("SyncError301");
        public static string SyncError302 { get; set; } = Localise.TextString("SyncError302");
        public static string SyncError303 { get; set; } = Localise.TextString("SyncError303");
        public static string SyncError304 { get; set; } = Localise.TextString("SyncError304");
        public static string SyncError305 { get; set; } = Localise.TextString("SyncError305");
        public static string SyncError306 { get; set; } = Localise.TextString("SyncError306");
        /// <summary>
        /// SyncError307 is the last sync-error property. Its reload line closes the server group in
        /// GetStringsForLanguage.
        /// </summary>
        public static string SyncError307 { get; set; } = Localise.TextString("SyncError307");

        #endregion

        #region SettingsPage

        /// <summary>
        /// Settings members read keys formed by capitalising their names, for example
        /// settingsDialogErrorSyncFail and SettingsDialogErrorSyncFail.
        /// </summary>
        public static string settingsDialogErrorSyncFail = Localise.TextString("SettingsDialogErrorSyncFail");
        public static string settingsDialogInfoSyncSuccess = Localise.TextString("SettingsDialogInfoSyncSuccess");
        public static string settingsDialogPromptSyncMobileData = Localise.TextString("SettingsDialogPromptSyncMobileData");
        public static string settingsFieldHeaderAddressPrefix = Localise.TextString("SettingsFieldHeaderAddressPrefix");
        public static string SettingsFieldHeaderAppInfo = Localise.TextString("SettingsFieldHeaderAppInfo");
        /// <summary>
        /// SettingsPrivacyPolicy and SettingsFieldHeaderAppInfo keep upper-case first letters, and
        /// their keys match exactly.
        /// </summary>
        public static string SettingsPrivacyPolicy = Localise.TextString("SettingsPrivacyPolicy");
        public static string settingsFieldHeaderSetAddress = Localise.TextString("SettingsFieldHeaderSetAddress");
        public static string settingsFieldHeaderSiteIdGenerate = Localise.TextString("SettingsFieldHeaderSiteIdGenerate");
        public static string SettingsFieldHeaderSiteIdPrefix = Localise.TextString("SettingsFieldHeaderSiteIdPrefix");
        public static string settingsFieldHeaderLastSync = Localise.TextString("SettingsFieldHeaderLastSync");
        public static string settingsFieldHeaderUploadByMobileData = Localise.TextString("SettingsFieldHeaderUploadByMobileData");
        public static string settingsFieldHeaderUploadOnSave = Localise.TextString("SettingsFieldHeaderUploadOnSave");
        public static string settingsFieldHeaderVisitWebsite = Localise.TextString("SettingsFieldHeaderVisitWebsite");
        public static string settingsFieldHeaderHelpDoc = Localise.TextString("SettingsFieldHeaderHelpDoc");
        public static string settingsFieldTitleAddressPrefix = Localise.TextString("SettingsFieldTitleAddressPrefix");
        public static string settingsFieldTitleSiteIdPrefix = Localise.TextString("SettingsFieldTitleSiteIdPrefix");
        public static string settingsLabelSiteIdPrefix = Localise.TextString("SettingsLabelSiteIdPrefix");
        public static string settingsLoadingSyncState = Localise.TextString("SettingsLoadingSyncState");
        public static string settingsLoadingSyncStatus = Localise.TextString("SettingsLoadingSyncStatus");
        public static string settingsOptionNoPrefix = Localise.TextString("SettingsOptionNoPrefix");
        public static string settingsPageTitle = Localise.TextString("SettingsPageTitle");
        public static string settingsSyncErrorPartialFail = Localise.TextString("SettingsSyncErrorPartialFail");
        public static string settingsSyncLoadingAwaitingResponse = Localise.TextString("SettingsSyncLoadingAwaitingResponse");
        /// <summary>
        /// The awaiting-response strings are four keys: one without a number and three numbered 2
        /// to 4. Any sequencing between them happens in the caller.
        /// </summary>
        public static string settingsSyncLoadingAwaitingResponse2 = Localise.TextString("SettingsSyncLoadingAwaitingResponse2");
        public static string settingsSyncLoadingAwaitingResponse3 = Localise.TextString("SettingsSyncLoadingAwaitingResponse3");
        public static string settingsSyncLoadingAwaitingResponse4 = Localise.TextString("SettingsSyncLoadingAwaitingResponse4");
        /// <summary>
        /// settingsSyncLoadingDownloadSize and settingsSyncPromptSiteCount read their keys as-is.
        /// Any values shown inside their text are supplied by the caller.
        /// </summary>
        public static string settingsSyncLoadingDownloadSize = Localise.TextString("SettingsSyncLoadingDownloadSize");
        public static string settingsSyncNever = Localise.TextString("SettingsSyncNever");
        public static string settingsSyncPrompt = Localise.TextString("SettingsSyncPrompt");
        public static string settingsSyncPromptSiteCount = Localise.TextString("SettingsSyncPromptSiteCount");
        public static string settingsSyncTitle = Localise.TextString("SettingsSyncTitle");
        public static string settingsTitleDataUpload = Localise.TextString("SettingsTitleDataUpload");

        /// <summary>
        /// SettingsTitleSiteDetails has an upper-case first letter, and its key matches the name.
        /// </summary>
        public static string SettingsTitleSiteDetails = Localise.TextString("SettingsTitleSiteDetails");

        #endregion

        #region SiteDetails

        /// <summary>
        /// pageSiteDetailsTitle reads SiteDetailsTitle, not a key built from its own name.
        /// </summary>
        public static string pageSiteDetailsTitle = Localise.TextString("SiteDetailsTitle");

        /// <summary>
        /// The site-details dialog members drop the SiteDetails prefix that their keys carry, so
        /// dialogErrorAddressEmpty reads SiteDetailsDialogErrorAddressEmpty. Because the database
        /// dialog members use the same dialog prefix, check the key to tell which page an entry
        /// belongs to.
        /// </summary>
        public static string dialogErrorAddressEmpty = Localise.TextString("SiteDetailsDialogErrorAddressEmpty");
        public static string dialogErrorAddressInternetFail = Localise.TextString("SiteDetailsDialogErrorAddressInternetFail");
        public static string dialogErrorCameraAccess = Localise.TextString("SiteDetailsDialogErrorCameraAccess");
        /// <summary>
        /// The chamber and meter errors are declared here, right after the address and camera
        /// errors. GetStringsForLanguage assigns them later, after dialogErrorSmsNotRecognised. The
        /// order has no effect, since each assignment stands alone.
        /// </summary>
        public static string dialogErrorChamberLengthEmpty = Localise.TextString("SiteDetailsDialogErrorChamberLengthEmpty");
        public static string dialogErrorChamberWidthEmpty = Localise.TextString("SiteDetailsDialogErrorChamberWidthEmpty");
        public static string dialogErrorChamberDepthEmpty = Localise.TextString("SiteDetailsDialogErrorChamberDepthEmpty");
        public static string dialogErrorChamberTypeEmpty = Localise.TextString("SiteDetailsDialogErrorChamberTypeEmpty");
        public static string dialogErrorMprnEmpty = Localise.TextString("SiteDetailsDialogErrorMprnEmpty");
        public static string dialogErrorMeterSnEmpty = Localise.TextString("SiteDetailsDialogErrorMeterSnEmpty");
        public static string dialogErrorBillableDialsEmpty = Localise.TextString("SiteDetailsDialogErrorBillableDialsEmpty");
        public static string dialogErrorDeviceSaveFail = Localise.TextString("SiteDetailsDialogErrorDeviceSaveFail");
        public static string dialogErrorDmaEmpty = Localise.TextString("SiteDetailsDialogErrorDmaEmpty");
        public static string dialogErrorEmptyGps = Localise.TextString("SiteDetailsDialogErrorEmptyGps");
        public static string dialogErrorEmptySiteId = Localise.TextString("SiteDetailsDialogErrorEmptySiteId");
        public static string dialogErrorGps = Localise.TextString("SiteDetailsDialogErrorGps");
        public static string dialogErrorGpsAddress = Localise.TextString("SiteDetailsDialogErrorGpsAddress");
        public static string dialogErrorInvalidCredentials = Localise.TextString("SiteDetailsDialogErrorInvalidCredentials");
        public static string dialogErrorInvalidDevice = Localise.TextString("SiteDetailsDialogErrorInvalidDevice");
        /// <summary>
        /// The key ends in InvalidSMS in capitals while the member ends in InvalidSms.
        /// </summary>
        public static string dialogErrorInvalidSms = Localise.TextString("SiteDetailsDialogErrorInvalidSMS");
        /// <summary>
        /// dialogErrorMinPhotos reads SiteDetailsDialogErrorMinPhotos, not the
        /// PhotosDialogErrorMinPhotos key used on the photos page.
        /// </summary>
        public static string dialogErrorMinPhotos = Localise.TextString("SiteDetailsDialogErrorMinPhotos");
        public static string dialogErrorNoSiteDetailsOffline = Localise.TextString("SiteDetailsDialogErrorNoSiteDetailsOffline");
        public static string dialogErrorNotOnSite = Localise.TextString("SiteDetailsDialogErrorNotOnSite");
        /// <summary>
        /// The pipe-field keys end in EmptyPD and EmptyPM rather than following the member names.
        /// Search for those endings to find the text.
        /// </summary>
        public static string dialogErrorPipeDiameterEmpty = Localise.TextString("SiteDetailsDialogErrorEmptyPD");
        public static string dialogErrorPipeMaterialEmpty = Localise.TextString("SiteDetailsDialogErrorEmptyPM");
        public static string dialogErrorRandomScanError = Localise.TextString("SiteDetailsDialogErrorRandomScanError");
        public static string dialogErrorSaveFail = Localise.TextString("SiteDetailsDialogErrorSaveFail");
        /// <summary>
        /// dialogErrorSaveFail and dialogErrorSaveFail2 are separate keys, and the number only
        /// tells them apart.
        /// </summary>
        public static string dialogErrorSaveFail2 = Localise.TextString("SiteDetailsDialogErrorSaveFail2");
        public static string dialogErrorScanBarcode = Localise.TextString("SiteDetailsDialogErrorScanBarcode");
        public static string dialogErrorSelectInstallationType = Localise.TextString("SiteDetailsDialogErrorSelectInstallationType");
        public static string dialogErrorSiteRetrieve = Localise.TextString("SiteDetailsDialogErrorSiteRetrieve");
        public static string dialogErrorSmsCheckInternet = Localise.TextString("SiteDetailsDialogErrorSmsCheckInternet");
        public static string dialogErrorSmsEmpty = Localise.TextString("SiteDetailsDialogErrorSmsEmpty");
        public static string dialogErrorSmsNotRecognised = Localise.TextString("SiteDetailsDialogErrorSmsNotRecognised");
        /// <summary>
        /// The two upload errors read SiteDetailsDialogErrorUpload1 and
        /// SiteDetailsDialogErrorUpload2. They are separate strings, and any joining of them is up
        /// to the caller.
        /// </summary>
        public static string dialogErrorUpload1 = Localise.TextString("SiteDetailsDialogErrorUpload1");
        public static string dialogErrorUpload2 = Localise.TextString("SiteDetailsDialogErrorUpload2");
        /// <summary>
        /// DialogErrorSiteIdTooLong is upper-case and reads DialogErrorSiteIdTooLong, with no
        /// SiteDetails prefix, unlike the entries around it.
        /// </summary>
        public static string DialogErrorSiteIdTooLong = Localise.TextString("DialogErrorSiteIdTooLong");
        public static string dialogInfoCheckDeviceIsSetup = Localise.TextString("SiteDetailsDialogInfoCheckDeviceIsSetup");
        public static string dialogInfoSavedSite = Localise.TextString("SiteDetailsDialogInfoSavedSite");
        public static string dialogInfoSuccessfulUpload = Localise.TextString("SiteDetailsDialogInfoSuccessfulUpload");
        /// <summary>
        /// dialogInfoUploadNone1 and dialogInfoUploadNone2 come as a numbered pair of keys.
        /// </summary>
        public static string dialogInfoUploadNone1 = Localise.TextString("SiteDetailsDialogInfoUploadNone1");
        public static string dialogInfoUploadNone2 = Localise.TextString("SiteDetailsDialogInfoUploadNone2");
        /// <summary>
        /// The key ends in ValidSmsNumberPhotos while the member name ends in ValidSmsPhotos.
        /// </summary>
        public static string dialogInfoValidSmsPhotos = Localise.TextString("SiteDetailsDialogInfoValidSmsNumberPhotos");
        public static string dialogLoadingEstimatingAddress = Localise.TextString("SiteDetailsDialogLoadingEstimatingAddress");
        public static string dialogLoadingLocation = Localise.TextString("SiteDetailsDialogLoadingLocation");
        public static string dialogLoadingProcessingScan = Localise.TextString("SiteDetailsDialogLoadingProcessingScan");
        public static string dialogLoadingSmsCheck = Localise.TextString("SiteDetailsDialogLoadingSmsCheck");
        /// <summary>
        /// The three numbered loading strings and dialogLoadingUploading are four separate keys.
        /// This class only loads them.
        /// </summary>
        public static string dialogLoadingUpload1 = Localise.TextString("SiteDetailsDialogLoadingUpload1");
        public static string dialogLoadingUpload2 = Localise.TextString("SiteDetailsDialogLoadingUpload2");
        public static string dialogLoadingUpload3 = Localise.TextString("SiteDetailsDialogLoadingUpload3");
        public static string dialogLoadingUploading = Localise.TextString("SiteDetailsDialogLoadingUploading");
        public static string dialogTitleDeviceType = Localise.TextString("SiteDetailsDialogTitleDeviceType");
        public static string dialogWarningMobileDataUpload = Localise.TextString("SiteDetailsDialogWarningMobileDataUpload");
        /// <summary>
        /// dialogWarningOverwriteAddress closes the site-details dialog strings.
        /// </summary>
        public static string dialogWarningOverwriteAddress = Localise.TextString("SiteDetailsDialogWarningOverwriteAddress");

        //SetupDetails
        public static string genericEntryNotApplicable = Localise.TextString("GenericEntryNotApplicable");

        /// <summary>
        /// The group-title keys differ from the names: groupTitlePipeProperties reads
        /// SiteDetailsGroupPipeChamber and GroupTitleMeterProperties reads SiteDetailsGroupMeter.
        /// </summary>
        public static string groupTitlePipeProperties = Localise.TextString("SiteDetailsGroupPipeChamber");
        public static string GroupTitleMeterProperties = Localise.TextString("SiteDetailsGroupMeter");
        public static string GroupTitlePhotos = Localise.TextString("SiteDetailsGroupPhotos");
        public static string groupTitleSiteDetails = Localise.TextString("SiteDetailsGroupSiteDetails");

        /// <summary>
        /// These labels drop label from the key and add the SiteDetails prefix, so labelSmsNumber
        /// reads SiteDetailsSmsNumber and labelGps reads SiteDetailsGps.
        /// </summary>
        public static string labelSmsNumber = Localise.TextString("SiteDetailsSmsNumber");
        public static string labelGps = Localise.TextString("SiteDetailsGps");
        public static string LabelSiteAddress = Localise.TextString("SiteDetailsAddress");
        public static string labelSiteId = Localise.TextString("SiteDetailsSiteId");
        public static string labelZoneDma = Localise.TextString("SiteDetailsZoneDma");
        /// <summary>
        /// SiteDetailsSubAccount is the one member here whose name equals its key.
        /// </summary>
        public static string SiteDetailsSubAccount = Localise.TextString("SiteDetailsSubAccount");
        public static string labelSiteNotes = Localise.TextString("SiteDetailsSiteNotes");
        public static string labelPipeMaterial = Localise.TextString("SiteDetailsPipeMaterial");
        public static string labelPipeDiameter = Localise.TextString("SiteDetailsPipeDiameter");
        public static string labelChamberType = Localise.TextString("SiteDetailsChamberType");
        /// <summary>
        /// The chamber dimension labels read keys equal to their names, with no SiteDetails prefix,
        /// unlike labelChamberType just above.
        /// </summary>
        public static string LabelChamberLength = Localise.TextString("LabelChamberLength");
        public static string LabelChamberWidth = Localise.TextString("LabelChamberWidth");
        public static string LabelChamberDepth = Localise.TextString("LabelChamberDepth");

        /// <summary>
        /// The meter labels and LabelPumpingStation read keys identical to their names.
        /// </summary>
        public static string LabelMeterMprn = Localise.TextString("LabelMeterMprn");
        public static string LabelMeterSn = Localise.TextString("LabelMeterSn");
        public static string LabelMeterBillableDials = Localise.TextString("LabelMeterBillableDials");
        public static string LabelPumpingStation = Localise.TextString("LabelPumpingStation");

        public static string labelPhotos = Localise.TextString("SiteDetailsPhotos");
        /// <summary>
        /// labelPhotosSelected reads its key as-is; any photo count shown with it is added by the
        /// caller.
        /// </summary>
        public static string labelPhotosSelected = Localise.TextString("SiteDetailsPhotosSelected");
        public static string labelPhotosSubheader = Localise.TextString("SiteDetailsPhotosSubheader");

        /// <summary>
        /// The install-type keys follow the SiteDetails pattern. UploadTypeNewSite after them
        /// matches its own name instead.
        /// </summary>
        public static string labelInstallType = Localise.TextString("SiteDetailsInstallType");
        public static string labelInstallTypeNew = Localise.TextString("SiteDetailsInstallTypeNew");
        /// <summary>
        /// labelInstallTypeLS reads SiteDetailsInstallTypeLS; the LS suffix is kept as it stands.
        /// </summary>
        public static string labelInstallTypeLS = Localise.TextString("SiteDetailsInstallTypeLS");
        public static string UploadTypeNewSite = Localise.TextString("UploadTypeNewSite");

        //Warning label
        public static string scanTopTextLine1 = Localise.TextString("ScanTopTextLine1");

        /// <summary>
        /// The scan texts are separate top and bottom keys plus a help key. Their layout on screen
        /// is handled elsewhere.
        /// </summary>
        public static string scanTopTextLine2 = Localise.TextString("ScanTopTextLine2");
        public static string scanBottomTextHelp = Localise.TextString("ScanBottomTextHelp");
        public static string scanBottomTextLine1 = Localise.TextString("ScanBottomTextLine1");
        public static string scanBottomTextLine2 = Localise.TextString("ScanBottomTextLine2");

        //Toolbar Elements
        public static string SaveButtonLabel = Localise.TextString("SiteDetailsButtonSaveText");

        /// <summary>
        /// siteDetailsSiteIdAuto and transmitterNone read SiteDetails-prefixed keys.
        /// transmitterNone's name has no such prefix.
        /// </summary>
        public static string siteDetailsSiteIdAuto = Localise.TextString("SiteDetailsSiteIdAuto");
        public static string transmitterNone = Localise.TextString("SiteDetailsTransmitterNone");

        /// <summary>
        /// The environment strings are a header key and one key per type. Nothing in this class
        /// ties them to any enumeration, so a new type needs a new member, key and reload line.
        /// </summary>
        public static string EnvironmentTypeHeader = Localise.TextString("EnvironmentTypeHeader");
        public static string EnvironmentTypeWasteWater = Localise.TextString("EnvironmentTypeWasteWater");
        public static string EnvironmentTypeCleanWater = Localise.TextString("EnvironmentTypeCleanWater");
        public static string EnvironmentTypeGas = Localise.TextString("EnvironmentTypeGas");
        /// <summary>
        /// NoEnvironmentWarning and NoEnvironmentButton read keys identical to their names.
        /// </summary>
        public static string NoEnvironmentWarning = Localise.TextString("NoEnvironmentWarning");
        public static string NoEnvironmentButton = Localise.TextString("NoEnvironmentButton");

        #endregion

        #region Toolbar

        /// <summary>
        /// UnitsMillimetres sits in the Toolbar region but reads its own key with no Toolbar
        /// prefix.
        /// </summary>
        public static string UnitsMillimetres = Localise.TextString("UnitsMillimetres");
        public static string toolbarAdvanced = Localise.TextString("ToolbarAdvanced");
        public static string toolbarDelete = Localise.TextString("ToolbarDelete");
        public static string toolbarDone = Localise.TextString("ToolbarDone");
        public static string toolbarEdit = Localise.TextString("ToolbarEdit");
        public static string toolbarInfo = Localise.TextString("ToolbarInfo");
        public static string toolbarLogOut = Localise.TextString("ToolbarLogOut");
        /// <summary>
        /// toolbarMapShow reads DatabaseToolbarMap, the same key as toolbarMap in the database
        /// region, so both receive the same text.
        /// </summary>
        public static string toolbarMapShow = Localise.TextString("DatabaseToolbarMap");
        /// <summary>
        /// DatabaseToolbarShowAllSites keeps its Database prefix in both the name and the key,
        /// unlike toolbarShowAll below, which reads ToolbarShowAll.
        /// </summary>
        public static string DatabaseToolbarShowAllSites = Localise.TextString("DatabaseToolbarShowAllSites");
        public static string toolbarMore = Localise.TextString("ToolbarMore");
        public static string toolbarReadClearDatabase = Localise.TextString("ToolbarReadClearDatabase");
        /// <summary>
        /// Short variants such as toolbarReadClearDatabaseShort read separate keys. Nothing here
        /// picks between the long and short text; the caller decides.
        /// </summary>
        public static string toolbarReadClearDatabaseShort = Localise.TextString("ToolbarReadClearDatabaseShort");
        public static string toolbarReadShowUnsent = Localise.TextString("ToolbarReadShowUnsent");
        public static string toolbarReadSortSiteId = Localise.TextString("ToolbarReadSortSiteId");
        public static string toolbarReadSortSms = Localise.TextString("ToolbarReadSortSms");
        public static string toolbarReadSortSmsShort = Localise.TextString("ToolbarReadSortSmsShort");
        public static string toolbarReadSortTime = Localise.TextString("ToolbarReadSortTime");
        public static string toolbarReadSortTimeShort = Localise.TextString("ToolbarReadSortTimeShort");
        public static string toolbarReadUploadUnsent = Localise.TextString("ToolbarReadUploadUnsent");
        public static string toolbarReadUploadUnsentShort = Localise.TextString("ToolbarReadUploadUnsentShort");
        public static string toolbarSave = Localise.TextString("ToolbarSave");
        public static string toolbarShowAll = Localise.TextString("ToolbarShowAll");
        /// <summary>
        /// ToolbarLabelUpload reads ToolbarUpload, without Label. toolbarUploadAll just after reads
        /// ToolbarUploadAll.
        /// </summary>
        public static string ToolbarLabelUpload = Localise.TextString("ToolbarUpload");
        public static string toolbarUploadAll = Localise.TextString("ToolbarUploadAll");
        /// <summary>
        /// toolbarSync is the last declared member; the reload method ends on the same entry.
        /// </summary>
        public static string toolbarSync = Localise.TextString("ToolbarSync");

        #endregion

        /// <summary>
        /// Reads each string again from Localise.TextString with the same keys as the initializers
        /// above, overwriting the members in place. It takes no language argument and returns
        /// nothing, so the text loaded is whatever TextString yields at the moment of the call; any
        /// state TextString relies on must be set before this runs. Text that callers copied out
        /// earlier, for example into a control or a local variable, keeps its old value; only later
        /// reads of these members see the new text.
        /// </summary>
        public static void GetStringsForLanguage()
        {
            // If the class has not been initialised yet, the first write here forces the
            // initializers to run first. Each key is then looked up twice, once by the
            // initializers and once by this method, and this method's values are the ones kept.
            genericButtonCancel = Localise.TextString("GenericButtonCancel");
            // The assignments are plain static writes with no lock. A thread reading members while
            // this method runs can see some strings updated and others not yet.
            GenericLabelNo = Localise.TextString("GenericLabelNo");
            genericButtonOk = Localise.TextString("GenericButtonOk");
            GenericLabelYes = Localise.TextString("GenericLabelYes");
            genericErrorSmsNumberDigits = Localise.TextString("GenericErrorSmsNumberDigits");
            genericErrorAlreadyUploaded = Localise.TextString("GenericErrorAlreadyUploaded");
            genericErrorAlreadySwapped = Localise.TextString("GenericErrorAlreadySwapped");
            genericErrorResponse = Localise.TextString("GenericErrorResponse");
            genericInfoStorage = Localise.TextString("GenericInfoStorage");
            genericLabelEmpty = Localise.TextString("GenericLabelEmpty");
            genericLabelOther = Localise.TextString("GenericLabelOther");
            genericTitleConnection = Localise.TextString("GenericTitleConnection");
            genericTitleDatabase = Localise.TextString("GenericTitleDatabase");
            // This line must keep the GenericTitleDatabase key used by the initializer for
            // genericTitleDatabaseItem. Otherwise the member would show one text at start-up and
            // another after a reload.
            genericTitleDatabaseItem = Localise.TextString("GenericTitleDatabase");
            genericTitleDeviceUpload = Localise.TextString("GenericTitleDeviceUpload");
            genericTitleError = Localise.TextString("GenericTitleError");
            genericTitleLocation = Localise.TextString("GenericTitleLocation");
            genericTitleLogin = Localise.TextString("GenericTitleLogin");
            genericTitleOops = Localise.TextString("GenericTitleOops");
            genericTitlePhotos = Localise.TextString("GenericTitlePhotos");
            genericTitleScan = Localise.TextString("GenericTitleScan");
            // GenericTitleAddress and, two lines on, GenericTitleUploading are repeated from the
            // initializers and must stay in step with them.
            genericTitleSiteAddress = Localise.TextString("GenericTitleAddress");
            GenericTitleSmsNumber = Localise.TextString("GenericTitleSmsNumber");
            genericTitleStorage = Localise.TextString("GenericTitleStorage");
            genericTitleUpload = Localise.TextString("GenericTitleUploading");
            genericTitleWarning = Localise.TextString("GenericTitleWarning");
            GenericTitleInformation = Localise.TextString("GenericTitleInformation");
            CopyToClipboard = Localise.TextString("CopyToClipboard");
            WelcomeLine1 = Localise.TextString("WelcomeLine1");
            WelcomeLine2 = Localise.TextString("WelcomeLine2");

            // The assignments follow the same grouping as the regions above, without region
            // markers. Keeping a new member's line next to its group makes the two lists easier to
            // compare.
            appInfoLabelAppVersion = Localise.TextString("AppInfoLabelAppVersion");
            AppInfoLabelDeviceType = Localise.TextString("AppInfoLabelDeviceType");
            appInfoLabelSerialNumber = Localise.TextString("AppInfoLabelSerialNumber");
            AppInfoLabelServerUrl = Localise.TextString("AppInfoLabelServerUrl");
            appInfoLabelServerVersion = Localise.TextString("AppInfoLabelServerVersion");
            appInfoPageTitle = Localise.TextString("AppInfoPageTitle");

            dialogErrorClearFailed = Localise.TextString("DatabaseDialogErrorClearFailed");
            // DatabaseDialogErrorRandomError matches the key in dialogErrorDatabaseLoad's
            // initializer.
            dialogErrorDatabaseLoad = Localise.TextString("DatabaseDialogErrorRandomError");
            dialogErrorNoSiteDetails = Localise.TextString("DatabaseDialogErrorNoSiteDetails");
            dialogInfoClearSuccessful = Localise.TextString("DatabaseDialogInfoClearSuccessful");
            dialogInfoDatabaseEmpty = Localise.TextString("DatabaseDialogInfoEmptyDatabase");
            dialogLoadDatabaseLoading = Localise.TextString("DatabaseDialogLoadingDatabase");
            // The Info and Warning confirm-delete keys are repeated here in the same order as in
            // the declarations.
            dialogInfoEntryDeleted = Localise.TextString("DatabaseDialogInfoConfirmDelete");
            dialogWarningDatabaseDeleteEntry = Localise.TextString("DatabaseDialogWarningConfirmDelete");
            dialogWarningDatabaseClear = Localise.TextString("DatabaseDialogWarningClearDatabase");

            //DatabaseItemLabel
            labelMissing = Localise.TextString("DatabaseLabelMissing");
            labelMove = Localise.TextString("DatabaseLabelMove");
            labelNoScans = Localise.TextString("DatabaseLabelNoScans");
            labelOldSms = Localise.TextString("DatabaseLabelOldSms");
            labelSwap = Localise.TextString("DatabaseLabelSwap");
            // StatusLabelSent and statusUnsent are reloaded side by side, mirroring the
            // declarations.
            StatusLabelSent = Localise.TextString("DatabaseStatusSent");
            statusUnsent = Localise.TextString("DatabaseStatusUnsent");

            MenuItemLabelDelete = Localise.TextString("DatabaseMenuItemDelete");
            MenuItemUpload = Localise.TextString("DatabaseMenuItemUpload");

            // The upload-result strings are reloaded as one block, although the declarations split
            // them under two separate headings.
            UploadCompleteTitle = Localise.TextString("UploadCompleteTitle");
            UploadErrorsTitle = Localise.TextString("UploadErrorsTitle");
            UploadErrorsSucceededLabel = Localise.TextString("UploadErrorsSucceededLabel");
            UploadErrorsFailedLabel = Localise.TextString("UploadErrorsFailedLabel");
            UploadErrorsViewErrorsLabel = Localise.TextString("UploadErrorsViewErrorsLabel");
            UploadErrorsMessage = Localise.TextString("UploadErrorsMessage");

            labelErrorLoadingImage = Localise.TextString("DatabaseLabelErrorLoadingImage");
            labelUnknown = Localise.TextString("DatabaseLabelUnknown");
            labelUnsentDataWarning = Localise.TextString("LabelWarningUnsentData");
            loadDatabaseLoadingEntry = Localise.TextString("DatabaseDialogLoadingDatabaseEntry");
            photoInfo = Localise.TextString("DatabasePhotoInfo");
            titlePhoto = Localise.TextString("DatabaseTitlePhoto");
            toolbarDatagate = Localise.TextString("DatabaseToolbarDatagate");
            // toolbarMap reloads DatabaseToolbarMap. toolbarMapShow near the end of this method
            // reads the same key, so both get the same fresh text.
            toolbarMap = Localise.TextString("DatabaseToolbarMap");

            deviceSwapButtonSwapText = Localise.TextString("DeviceSwapButtonSwapText");
            deviceSwapErrorEmptySms = Localise.TextString("DeviceSwapErrorEmptySms");
            deviceSwapErrorSameSms = Localise.TextString("DeviceSwapErrorSameSms");
            deviceSwapErrorSaveFail = Localise.TextString("DeviceSwapErrorSaveFail");
            deviceSwapErrorSwapFail = Localise.TextString("DeviceSwapErrorSwapFail");
            deviceSwapFieldNewSms = Localise.TextString("DeviceSwapFieldNewSms");
            deviceSwapFieldOldSms = Localise.TextString("DeviceSwapFieldOldSms");
            deviceSwapLabelLastCallIn = Localise.TextString("DeviceSwapLabelLastCallIn");
            deviceSwapLoadingStatusSwapping = Localise.TextString("DeviceSwapLoadingStatusSwapping");
            deviceSwapLoadingStatusValidate = Localise.TextString("DeviceSwapLoadingStatusValidate");
            deviceSwapLoadingSwapping = Localise.TextString("DeviceSwapLoadingSwapping");
            deviceSwapPageTitle = Localise.TextString("DeviceSwapPageTitle");
            deviceSwapSwitchText = Localise.TextString("DeviceSwapSwitchText");
            deviceSwapInfoSaveSuccess = Localise.TextString("DeviceSwapInfoSaveSuccess");
            deviceSwapInfoSwapSuccess = Localise.TextString("DeviceSwapInfoSwapSuccess");
            deviceSwapWarningSwapConfirmation = Localise.TextString("DeviceSwapWarningSwapConfirmation");

            // LoginButtonText reloads the LoginButton key from its initializer.
            LoginButtonText = Localise.TextString("LoginButton");
            EmptyServerUrlRequestLabel = Localise.TextString("EmptyServerUrlRequestLabel");
            loginDialogErrorAccountName = Localise.TextString("LoginDialogErrorAccountName");
            loginDialogErrorConnection = Localise.TextString("LoginDialogErrorConnection");
            loginDialogErrorEmpty = Localise.TextString("LoginDialogErrorEmpty");
            loginDialogErrorFailDma = Localise.TextString("LoginDialogErrorFailDma");
            loginDialogErrorGpsEnable = Localise.TextString("LoginDialogErrorGpsEnable");
            loginDialogErrorInvalidName = Localise.TextString("LoginDialogErrorInvalidName");
            loginDialogErrorNoApp = Localise.TextString("LoginDialogErrorNoApp");
            loginDialogErrorNoConnection = Localise.TextString("LoginDialogErrorNoConnection");
            loginDialogErrorNoNetwork = Localise.TextString("LoginDialogErrorNoNetwork");
            loginDialogErrorPermissionsRequired = Localise.TextString("LoginDialogErrorPermissionsRequired");
            loginDialogErrorURL = Localise.TextString("LoginDialogErrorURL");
            loginDialogErrorUrlFail = Localise.TextString("LoginDialogErrorUrlFail");

            loginDialogLoadingCheckCredentials = Localise.TextString("LoginDialogLoadingCheckCredentials");
            loginDialogLoadingCheckIans = Localise.TextString("LoginDialogLoadingCheckIans");
            loginDialogLoadingCheckLocationEnable = Localise.TextString("LoginDialogLoadingCheckLocationEnable");
            loginDialogLoadingCheckUrl = Localise.TextString("LoginDialogLoadingCheckUrl");
            loginDialogLoadingConnectionTest = Localise.TextString("LoginDialogLoadingConnectionTest");
            loginDialogLoadingGetChamberType = Localise.TextString("LoginDialogLoadingGetChamberType");
            loginDialogLoadingGetSoftwareTypes = Localise.TextString("LoginDialogLoadingGetSoftwareTypes");
            loginDialogLoadingGetPipeDiameter = Localise.TextString("LoginDialogLoadingGetPipeDiameter");
            loginDialogLoadingGetPipeMaterial = Localise.TextString("LoginDialogLoadingGetPipeMaterial");
            loginDialogLoadingGetSubAcc = Localise.TextString("LoginDialogLoadingGetSubAcc");
            loginDialogLoadingLogginIn = Localise.TextString("LoginDialogLoadingLogginIn");
            // loginDialogWarningUnsentData is reloaded with its own key, apart from
            // labelUnsentDataWarning earlier in this method.
            loginDialogWarningUnsentData = Localise.TextString("LoginDialogWarningUnsentData");
            loginNoDMA = Localise.TextString("LoginNoDMA");
            loginNoInternet = Localise.TextString("LoginNoInternet");

            loginPasswordPlaceholder = Localise.TextString("LoginPasswordPlaceholder");
            loginSetupButtonTestConnection = Localise.TextString("LoginSetupButtonTestConnection");
            loginSetupLabelErrorBlankIan = Localise.TextString("LoginSetupLabelErrorBlankIan");
            loginSetupLabelErrorBlankUrl = Localise.TextString("LoginSetupLabelErrorBlankUrl");
            loginSetupLabelIan = Localise.TextString("LoginSetupLabelIan");
            loginSetupLabelServerUrl = Localise.TextString("LoginSetupLabelServerUrl");
            loginSetupTitle = Localise.TextString("LoginSetupTitle");
            loginUsernamePlaceholder = Localise.TextString("LoginUsernamePlaceholder");

            LoginButtonLabelBiometric = Localise.TextString("LoginButtonLabelBiometric");
            LoginBioAuthWrongUsername = Localise.TextString("LoginBioAuthWrongUsername");

            // This assignment goes through the property's setter, as do the SyncError lines
            // further down. At the call site it reads the same as a field write.
            AuthenticationExpiredLoginRequest = Localise.TextString("AuthenticationExpiredLoginRequest");
            // These lines repeat keys already reloaded for the Login Page members, so each shared
            // key is looked up twice per call and both members end up with the same string.
            pageLoginSetupTitle = Localise.TextString("LoginSetupTitle");
            buttonTestConnection = Localise.TextString("LoginSetupButtonTestConnection");
            labelWarningBlankIan = Localise.TextString("LoginSetupLabelErrorBlankIan");
            labelWarningBlankUrl = Localise.TextString("LoginSetupLabelErrorBlankUrl");
            loadingTestConnection = Localise.TextString("LoginDialogLoadingConnectionTest");
            // infoValidNetwork reloads LoginDialogErrorNoNetwork, matching its initializer.
            infoValidNetwork = Localise.TextString("LoginDialogErrorNoNetwork");
            infoConnectionSuccess = Localise.TextString("LoginDialogInfoConnectionSuccess");
            // The TestIAN capitals here must match the initializer's key exactly.
            infoConnectionTestIan = Localise.TextString("LoginDialogInfoConnectionTestIAN");

            labelErrorNoConnection = Localise.TextString("LabelErrorNoConnection");
            // infoErrorNoConnection repeats LoginDialogErrorNoConnection, already used for
            // loginDialogErrorNoConnection above.
            infoErrorNoConnection = Localise.TextString("LoginDialogErrorNoConnection");
            loginSetupLabelStorageAccount = Localise.TextString("LoginSetupLabelStorageAccount");

            // The map-page strings are reloaded in declaration order, from mapButtonCreateSite
            // through AddressCopiedToClipboard.
            mapButtonCreateSite = Localise.TextString("MapButtonCreateSite");
            mapDescriptionDatabaseItems = Localise.TextString("MapDescriptionDatabaseItems");
            MapDescriptionAllSites = Localise.TextString("MapDescriptionAllSites");
            mapDescriptionPosition = Localise.TextString("MapDescriptionPosition");
            mapDescriptionSiteSelection = Localise.TextString("MapDescriptionSiteSelection");
            mapDialogErrorNoLocalSites = Localise.TextString("MapDialogErrorNoLocalSites");
            mapDialogErrorNullPosition = Localise.TextString("MapDialogErrorNullPosition");
            mapDialogErrorNullRegion = Localise.TextString("MapDialogErrorNullRegion");
            mapDialogLoadingClosestSites = Localise.TextString("MapDialogLoadingClosestSites");
            mapDialogLoadingDownloadingSites = Localise.TextString("MapDialogLoadingDownloadingSites");
            mapDialogWarningMapOffline = Localise.TextString("MapDialogWarningMapOffline");
            mapKeySiteWithDevice = Localise.TextString("MapKeySiteWithDevice");
            mapKeySiteWithoutDevice = Localise.TextString("MapKeySiteWithoutDevice");
            mapPageTitle = Localise.TextString("MapPageTitle");
            mapPinTapToSelect = Localise.TextString("MapPinTapToSelect");
            mapToolbarHideSites = Localise.TextString("MapToolbarHideSites");
            mapToolbarMapType = Localise.TextString("MapToolbarMapType");
            mapToolbarRefreshSites = Localise.TextString("MapToolbarRefreshSites");
            mapToolbarSet = Localise.TextString("MapToolbarSet");
            mapToolbarShowSites = Localise.TextString("MapToolbarShowSites");
            mapTypeHybrid = Localise.TextString("MapTypeHybrid");
            mapTypeSatellite = Localise.TextString("MapTypeSatellite");
            mapTypeSelect = Localise.TextString("MapTypeSelect");
            mapTypeStreet = Localise.TextString("MapTypeStreet");
            AddressCopiedToClipboard = Localise.TextString("AddressCopiedToClipboard");

            // The photo-page strings follow, including the three numbered errors.
            photosButtonCamera = Localise.TextString("PhotosButtonCamera");
            photosButtonLibrary = Localise.TextString("PhotosButtonLibrary");
            photosDialogError1 = Localise.TextString("PhotosDialogError1");
            photosDialogError2 = Localise.TextString("PhotosDialogError2");
            photosDialogError3 = Localise.TextString("PhotosDialogError3");
            photosDialogErrorCamera = Localise.TextString("PhotosDialogErrorCamera");
            photosDialogErrorDefault = Localise.TextString("PhotosDialogErrorDefault");
            photosDialogErrorInvalidImage = Localise.TextString("PhotosDialogErrorInvalidImage");
            photosDialogErrorMinPhotos = Localise.TextString("PhotosDialogErrorMinPhotos");
            photosDialogErrorPhotosAccess = Localise.TextString("PhotosDialogErrorPhotosAccess");
            photosDialogErrorPhotoLoad = Localise.TextString("PhotosDialogErrorPhotoLoad");
            photosDialogInfoDeletedPhotos = Localise.TextString("PhotosDialogInfoDeletedPhotos");
            photosDialogLoadingPhotos = Localise.TextString("PhotosDialogLoadingPhotos");
            photosDialogTitlePhotoName = Localise.TextString("PhotosDialogTitlePhotoName");
            photosSelectionDescription = Localise.TextString("PhotosSelectionDescription");
            photosSelectionTitle = Localise.TextString("PhotosSelectionTitle");

            // The scan-search strings are reloaded in the same order as their declarations.
            scanSearchDialogErrorBlankSearch = Localise.TextString("ScanSearchDialogErrorBlankSearch");
            scanSearchDialogInfoSyncLater = Localise.TextString("ScanSearchDialogInfoSyncLater");
            scanSearchDialogLoadingSearching = Localise.TextString("ScanSearchDialogLoadingSearching");
            scanSearchDialogLoadingSearchingOnline = Localise.TextString("ScanSearchDialogLoadingSearchingOnline");
            scanSearchDialogPromptNoSyncData = Localise.TextString("ScanSearchDialogPromptNoSyncData");
            scanSearchDialogPromptResultsFound = Localise.TextString("ScanSearchDialogPromptResultsFound");
            scanSearchDialogPromptResultsFoundNoDisplay = Localise.TextString("ScanSearchDialogPromptResultsFoundNoDisplay");
            scanSearchDialogPromptSearchOnline = Localise.TextString("ScanSearchDialogPromptSearchOnline");
            scanSearchDialogPromptSyncDataOutOfDate = Localise.TextString("ScanSearchDialogPromptSyncDataOutOfDate");
            scanSearchDialogTitleSearch = Localise.TextString("ScanSearchDialogTitleSearch");
            scanSearchDialogWarningSyncData = Localise.TextString("ScanSearchDialogWarningSyncData");

            scanSearchLabelEmptyList = Localise.TextString("ScanSearchLabelEmptyList");
            ScanSearchPageTitle = Localise.TextString("ScanSearchPageTitle");
            scanSearchPlaceholder = Localise.TextString("ScanSearchPlaceholder");

            // The server strings are reloaded here, from the exception texts through to the
            // photo-upload failures.
            serverExceptionTimeout = Localise.TextString("ServerExceptionTimeout");
            serverExceptionDestination = Localise.TextString("ServerExceptionDestination");
            serverExceptionConnectionFail = Localise.TextString("ServerExceptionConnectionFail");
            serverErrorGeneric = Localise.TextString("ServerErrorGeneric");
            ServerXmlParseGenericError = Localise.TextString("ServerXmlParseGenericError");
            serverFailedToGet = Localise.TextString("ServerFailedToGet");
            serverFailedToGetCT = Localise.TextString("ServerFailedToGetCT");
            serverFailedToGetEnd = Localise.TextString("ServerFailedToGetEnd");
            serverFailedToGetPD = Localise.TextString("ServerFailedToGetPD");
            serverFailedToGetPM = Localise.TextString("ServerFailedToGetPM");
            serverFailedToGetServerVersion = Localise.TextString("ServerFailedToGetServerVersion");

            serverResponseGoogleEnterAddressManually = Localise.TextString("ServerResponseGoogleEnterAddressManually");
            serverResponseGoogleInvalidRequest = Localise.TextString("ServerResponseGoogleInvalidRequest");
            serverResponseGoogleNoResponse = Localise.TextString("ServerResponseGoogleNoResponse");
            serverResponseGoogleNoStatus = Localise.TextString("ServerResponseGoogleNoStatus");
            serverResponseGoogleOverQueryLimit = Localise.TextString("ServerResponseGoogleOverQueryLimit");
            serverResponseGoogleRequestDenied = Localise.TextString("ServerResponseGoogleRequestDenied");
            ServerResponseInternalError = Localise.TextString("ServerResponseInternalError");
            serverResponseGoogleZeroResults = Localise.TextString("ServerResponseGoogleZeroResults");

            serverTranslationAccountFail = Localise.TextString("ServerTranslationAccountFail");
            serverTranslationAlreadyOnSite = Localise.TextString("ServerTranslationAlreadyOnSite");
            serverTranslationApplicationError = Localise.TextString("ServerTranslationApplicationError");
            serverTranslationDuplicateSiteId = Localise.TextString("ServerTranslationDuplicateSiteId");
            serverTranslationInvalidUnPw = Localise.TextString("ServerTranslationInvalidUnPw");
            serverTranslationNoSwapRecord = Localise.TextString("ServerTranslationNoSwapRecord");
            serverTranslationNotOnSite = Localise.TextString("ServerTranslationNotOnSite");
            serverTranslationPermissionDenied = Localise.TextString("ServerTranslationPermissionDenied");
            serverTranslationUnknownLogger = Localise.TextString("ServerTranslationUnknownLogger");
            serverTranslationUnrecognisedResponse = Localise.TextString("ServerTranslationUnrecognisedResponse");
            serverTranslationUploadFailed = Localise.TextString("ServerTranslationUploadFailed");
            serverUnexpectedResponse1 = Localise.TextString("ServerUnexpectedResponse1");

            serverUploadPhotoFail = Localise.TextString("ServerUploadPhotoFail");
            serverUploadPhotoFail1 = Localise.TextString("ServerUploadPhotoFail1");
            serverUploadPhotoFail2 = Localise.TextString("ServerUploadPhotoFail2");
            serverUploadPhotoFail3 = Localise.TextString("ServerUploadPhotoFail3");

            // ErrorCodeLabel is a field write, while every SyncError line after it goes through a
            // property setter.
            ErrorCodeLabel = Localise.TextString("ErrorCodeLabel");
            SyncErrorClientError = Localise.TextString("SyncErrorClientError");
            SyncErrorHttpNotFound = Localise.TextString("SyncErrorHttpNotFound");
            SyncErrorHttpBadRequest = Localise.TextString("SyncErrorHttpBadRequest");
            SyncErrorHttpUnauthorised = Localise.TextString("SyncErrorHttpUnauthorised");
            SyncErrorGeneralError = Localise.TextString("SyncErrorGeneralError");
            SyncError101 = Localise.TextString("SyncError101");
            SyncError102 = Localise.TextString("SyncError102");
            SyncError103 = Localise.TextString("SyncError103");
            SyncError104 = Localise.TextString("SyncError104");
            SyncError105 = Localise.TextString("SyncError105");
            SyncError106 = Localise.TextString("SyncError106");
            SyncError107 = Localise.TextString("SyncError107");
            SyncError108 = Localise.TextString("SyncError108");
            SyncError120 = Localise.TextString("SyncError120");
            SyncError121 = Localise.TextString("SyncError121");
            SyncError122 = Localise.TextString("SyncError122");
            SyncError199 = Localise.TextString("SyncError199");
            SyncError301 = Localise.TextString("SyncError301");
            SyncError302 = Localise.TextString("SyncError302");
            SyncError303 = Localise.TextString("SyncError303");
            SyncError304 = Localise.TextString("SyncError304");
            SyncError305 = Localise.TextString("SyncError305");
            SyncError306 = Localise.TextString("SyncError306");
            SyncError307 = Localise.TextString("SyncError307");

            // The settings strings are reloaded here; SettingsTitleSiteDetails closes this group,
            // as it does in the declarations.
            settingsDialogErrorSyncFail = Localise.TextString("SettingsDialogErrorSyncFail");
            settingsDialogInfoSyncSuccess = Localise.TextString("SettingsDialogInfoSyncSuccess");
            settingsDialogPromptSyncMobileData = Localise.TextString("SettingsDialogPromptSyncMobileData");
            settingsFieldHeaderAddressPrefix = Localise.TextString("SettingsFieldHeaderAddressPrefix");
            SettingsFieldHeaderAppInfo = Localise.TextString("SettingsFieldHeaderAppInfo");
            SettingsPrivacyPolicy = Localise.TextString("SettingsPrivacyPolicy");
            settingsFieldHeaderSetAddress = Localise.TextString("SettingsFieldHeaderSetAddress");
            settingsFieldHeaderSiteIdGenerate = Localise.TextString("SettingsFieldHeaderSiteIdGenerate");
            SettingsFieldHeaderSiteIdPrefix = Localise.TextString("SettingsFieldHeaderSiteIdPrefix");
            settingsFieldHeaderLastSync = Localise.TextString("SettingsFieldHeaderLastSync");
            settingsFieldHeaderUploadByMobileData = Localise.TextString("SettingsFieldHeaderUploadByMobileData");
            settingsFieldHeaderUploadOnSave = Localise.TextString("SettingsFieldHeaderUploadOnSave");
            settingsFieldHeaderVisitWebsite = Localise.TextString("SettingsFieldHeaderVisitWebsite");
            settingsFieldHeaderHelpDoc = Localise.TextString("SettingsFieldHeaderHelpDoc");
            settingsFieldTitleAddressPrefix = Localise.TextString("SettingsFieldTitleAddressPrefix");
            settingsFieldTitleSiteIdPrefix = Localise.TextString("SettingsFieldTitleSiteIdPrefix");
            settingsLabelSiteIdPrefix = Localise.TextString("SettingsLabelSiteIdPrefix");
            settingsLoadingSyncState = Localise.TextString("SettingsLoadingSyncState");
            settingsLoadingSyncStatus = Localise.TextString("SettingsLoadingSyncStatus");
            settingsOptionNoPrefix = Localise.TextString("SettingsOptionNoPrefix");
            settingsPageTitle = Localise.TextString("SettingsPageTitle");
            settingsSyncErrorPartialFail = Localise.TextString("SettingsSyncErrorPartialFail");
            settingsSyncLoadingAwaitingResponse = Localise.TextString("SettingsSyncLoadingAwaitingResponse");
            settingsSyncLoadingAwaitingResponse2 = Localise.TextString("SettingsSyncLoadingAwaitingResponse2");
            settingsSyncLoadingAwaitingResponse3 = Localise.TextString("SettingsSyncLoadingAwaitingResponse3");
            settingsSyncLoadingAwaitingResponse4 = Localise.TextString("SettingsSyncLoadingAwaitingResponse4");
            settingsSyncLoadingDownloadSize = Localise.TextString("SettingsSyncLoadingDownloadSize");
            settingsSyncNever = Localise.TextString("SettingsSyncNever");
            settingsSyncPrompt = Localise.TextString("SettingsSyncPrompt");
            settingsSyncPromptSiteCount = Localise.TextString("SettingsSyncPromptSiteCount");
            settingsSyncTitle = Localise.TextString("SettingsSyncTitle");
            settingsTitleDataUpload = Localise.TextString("SettingsTitleDataUpload");
            SettingsTitleSiteDetails = Localise.TextString("SettingsTitleSiteDetails");

            // pageSiteDetailsTitle reloads SiteDetailsTitle before the site-details dialog
            // strings.
            pageSiteDetailsTitle = Localise.TextString("SiteDetailsTitle");

            dialogErrorAddressEmpty = Localise.TextString("SiteDetailsDialogErrorAddressEmpty");
            dialogErrorAddressInternetFail = Localise.TextString("SiteDetailsDialogErrorAddressInternetFail");
            dialogErrorCameraAccess = Localise.TextString("SiteDetailsDialogErrorCameraAccess");
            dialogErrorDeviceSaveFail = Localise.TextString("SiteDetailsDialogErrorDeviceSaveFail");
            dialogErrorDmaEmpty = Localise.TextString("SiteDetailsDialogErrorDmaEmpty");
            dialogErrorEmptyGps = Localise.TextString("SiteDetailsDialogErrorEmptyGps");
            dialogErrorEmptySiteId = Localise.TextString("SiteDetailsDialogErrorEmptySiteId");
            dialogErrorGps = Localise.TextString("SiteDetailsDialogErrorGps");
            dialogErrorGpsAddress = Localise.TextString("SiteDetailsDialogErrorGpsAddress");
            dialogErrorInvalidCredentials = Localise.TextString("SiteDetailsDialogErrorInvalidCredentials");
            dialogErrorInvalidDevice = Localise.TextString("SiteDetailsDialogErrorInvalidDevice");
            dialogErrorInvalidSms = Localise.TextString("SiteDetailsDialogErrorInvalidSMS");
            dialogErrorMinPhotos = Localise.TextString("SiteDetailsDialogErrorMinPhotos");
            dialogErrorNoSiteDetailsOffline = Localise.TextString("SiteDetailsDialogErrorNoSiteDetailsOffline");
            dialogErrorNotOnSite = Localise.TextString("SiteDetailsDialogErrorNotOnSite");
            // The EmptyPD and EmptyPM keys must match the pipe-field initializers character for
            // character.
            dialogErrorPipeDiameterEmpty = Localise.TextString("SiteDetailsDialogErrorEmptyPD");
            dialogErrorPipeMaterialEmpty = Localise.TextString("SiteDetailsDialogErrorEmptyPM");
            dialogErrorRandomScanError = Localise.TextString("SiteDetailsDialogErrorRandomScanError");
            dialogErrorSaveFail = Localise.TextString("SiteDetailsDialogErrorSaveFail");
            dialogErrorSaveFail2 = Localise.TextString("SiteDetailsDialogErrorSaveFail2");
            dialogErrorScanBarcode = Localise.TextString("SiteDetailsDialogErrorScanBarcode");
            dialogErrorSelectInstallationType = Localise.TextString("SiteDetailsDialogErrorSelectInstallationType");
            dialogErrorSiteRetrieve = Localise.TextString("SiteDetailsDialogErrorSiteRetrieve");
            dialogErrorSmsCheckInternet = Localise.TextString("SiteDetailsDialogErrorSmsCheckInternet");
            dialogErrorSmsEmpty = Localise.TextString("SiteDetailsDialogErrorSmsEmpty");
            dialogErrorSmsNotRecognised = Localise.TextString("SiteDetailsDialogErrorSmsNotRecognised");
            // The chamber and meter errors are assigned here, in a different position from their
            // declarations. Comparing the two lists needs a search by name rather than by
            // position.
            dialogErrorChamberTypeEmpty = Localise.TextString("SiteDetailsDialogErrorChamberTypeEmpty");
            dialogErrorChamberLengthEmpty = Localise.TextString("SiteDetailsDialogErrorChamberLengthEmpty");
            dialogErrorChamberWidthEmpty = Localise.TextString("SiteDetailsDialogErrorChamberWidthEmpty");
            dialogErrorChamberDepthEmpty = Localise.TextString("SiteDetailsDialogErrorChamberDepthEmpty");
            dialogErrorMprnEmpty = Localise.TextString("SiteDetailsDialogErrorMprnEmpty");
            dialogErrorMeterSnEmpty = Localise.TextString("SiteDetailsDialogErrorMeterSnEmpty");
            dialogErrorBillableDialsEmpty = Localise.TextString("SiteDetailsDialogErrorBillableDialsEmpty");
            dialogErrorUpload1 = Localise.TextString("SiteDetailsDialogErrorUpload1");
            dialogErrorUpload2 = Localise.TextString("SiteDetailsDialogErrorUpload2");
            // DialogErrorSiteIdTooLong keeps its unprefixed key here, as in its initializer.
            DialogErrorSiteIdTooLong = Localise.TextString("DialogErrorSiteIdTooLong");
            dialogInfoCheckDeviceIsSetup = Localise.TextString("SiteDetailsDialogInfoCheckDeviceIsSetup");
            dialogInfoSavedSite = Localise.TextString("SiteDetailsDialogInfoSavedSite");
            dialogInfoSuccessfulUpload = Localise.TextString("SiteDetailsDialogInfoSuccessfulUpload");
            dialogInfoUploadNone1 = Localise.TextString("SiteDetailsDialogInfoUploadNone1");
            dialogInfoUploadNone2 = Localise.TextString("SiteDetailsDialogInfoUploadNone2");
            dialogInfoValidSmsPhotos = Localise.TextString("SiteDetailsDialogInfoValidSmsNumberPhotos");
            dialogLoadingEstimatingAddress = Localise.TextString("SiteDetailsDialogLoadingEstimatingAddress");
            dialogLoadingLocation = Localise.TextString("SiteDetailsDialogLoadingLocation");
            dialogLoadingProcessingScan = Localise.TextString("SiteDetailsDialogLoadingProcessingScan");
            dialogLoadingSmsCheck = Localise.TextString("SiteDetailsDialogLoadingSmsCheck");
            dialogLoadingUpload1 = Localise.TextString("SiteDetailsDialogLoadingUpload1");
            dialogLoadingUpload2 = Localise.TextString("SiteDetailsDialogLoadingUpload2");
            dialogLoadingUpload3 = Localise.TextString("SiteDetailsDialogLoadingUpload3");
            dialogLoadingUploading = Localise.TextString("SiteDetailsDialogLoadingUploading");
            dialogTitleDeviceType = Localise.TextString("SiteDetailsDialogTitleDeviceType");
            dialogWarningMobileDataUpload = Localise.TextString("SiteDetailsDialogWarningMobileDataUpload");
            dialogWarningOverwriteAddress = Localise.TextString("SiteDetailsDialogWarningOverwriteAddress");
            genericEntryNotApplicable = Localise.TextString("GenericEntryNotApplicable");
            // The group titles reload SiteDetailsGroupPipeChamber and SiteDetailsGroupMeter, which
            // do not follow the member names.
            groupTitlePipeProperties = Localise.TextString("SiteDetailsGroupPipeChamber");
            GroupTitleMeterProperties = Localise.TextString("SiteDetailsGroupMeter");
            GroupTitlePhotos = Localise.TextString("SiteDetailsGroupPhotos");
            groupTitleSiteDetails = Localise.TextString("SiteDetailsGroupSiteDetails");
            labelSmsNumber = Localise.TextString("SiteDetailsSmsNumber");
            labelGps = Localise.TextString("SiteDetailsGps");
            LabelSiteAddress = Localise.TextString("SiteDetailsAddress");
            labelSiteId = Localise.TextString("SiteDetailsSiteId");
            labelZoneDma = Localise.TextString("SiteDetailsZoneDma");
            SiteDetailsSubAccount = Localise.TextString("SiteDetailsSubAccount");
            labelSiteNotes = Localise.TextString("SiteDetailsSiteNotes");
            labelPipeMaterial = Localise.TextString("SiteDetailsPipeMaterial");
            labelPipeDiameter = Localise.TextString("SiteDetailsPipeDiameter");
            labelChamberType = Localise.TextString("SiteDetailsChamberType");
            LabelChamberLength = Localise.TextString("LabelChamberLength");
            LabelChamberWidth = Localise.TextString("LabelChamberWidth");
            LabelChamberDepth = Localise.TextString("LabelChamberDepth");
            LabelMeterMprn = Localise.TextString("LabelMeterMprn");
            LabelMeterSn = Localise.TextString("LabelMeterSn");
            LabelMeterBillableDials = Localise.TextString("LabelMeterBillableDials");
            LabelPumpingStation = Localise.TextString("LabelPumpingStation");
            // The photo labels and install-type strings are reloaded together, ending with
            // UploadTypeNewSite.
            labelPhotos = Localise.TextString("SiteDetailsPhotos");
            labelPhotosSelected = Localise.TextString("SiteDetailsPhotosSelected");
            labelPhotosSubheader = Localise.TextString("SiteDetailsPhotosSubheader");
            labelInstallType = Localise.TextString("SiteDetailsInstallType");
            labelInstallTypeNew = Localise.TextString("SiteDetailsInstallTypeNew");
            labelInstallTypeLS = Localise.TextString("SiteDetailsInstallTypeLS");
            UploadTypeNewSite = Localise.TextString("UploadTypeNewSite");

            scanTopTextLine1 = Localise.TextString("ScanTopTextLine1");
            scanTopTextLine2 = Localise.TextString("ScanTopTextLine2");
            scanBottomTextHelp = Localise.TextString("ScanBottomTextHelp");
            scanBottomTextLine1 = Localise.TextString("ScanBottomTextLine1");
            scanBottomTextLine2 = Localise.TextString("ScanBottomTextLine2");

            // SaveButtonLabel reloads SiteDetailsButtonSaveText, matching its initializer.
            SaveButtonLabel = Localise.TextString("SiteDetailsButtonSaveText");
            siteDetailsSiteIdAuto = Localise.TextString("SiteDetailsSiteIdAuto");
            transmitterNone = Localise.TextString("SiteDetailsTransmitterNone");
            EnvironmentTypeHeader = Localise.TextString("EnvironmentTypeHeader");
            EnvironmentTypeWasteWater = Localise.TextString("EnvironmentTypeWasteWater");
            EnvironmentTypeCleanWater = Localise.TextString("EnvironmentTypeCleanWater");
            EnvironmentTypeGas = Localise.TextString("EnvironmentTypeGas");
            NoEnvironmentWarning = Localise.TextString("NoEnvironmentWarning");
            NoEnvironmentButton = Localise.TextString("NoEnvironmentButton");

            // The Toolbar region is reloaded last, starting with UnitsMillimetres.
            UnitsMillimetres = Localise.TextString("UnitsMillimetres");
            toolbarAdvanced = Localise.TextString("ToolbarAdvanced");
            toolbarDelete = Localise.TextString("ToolbarDelete");
            toolbarDone = Localise.TextString("ToolbarDone");
            toolbarEdit = Localise.TextString("ToolbarEdit");
            toolbarInfo = Localise.TextString("ToolbarInfo");
            toolbarLogOut = Localise.TextString("ToolbarLogOut");
            // toolbarMapShow repeats DatabaseToolbarMap, already reloaded for toolbarMap earlier
            // in this method.
            toolbarMapShow = Localise.TextString("DatabaseToolbarMap");
            DatabaseToolbarShowAllSites = Localise.TextString("DatabaseToolbarShowAllSites");
            toolbarMore = Localise.TextString("ToolbarMore");
            toolbarReadClearDatabase = Localise.TextString("ToolbarReadClearDatabase");
            toolbarReadClearDatabaseShort = Localise.TextString("ToolbarReadClearDatabaseShort");
            toolbarReadShowUnsent = Localise.TextString("ToolbarReadShowUnsent");
            toolbarReadSortSiteId = Localise.TextString("ToolbarReadSortSiteId");
            toolbarReadSortSms = Localise.TextString("ToolbarReadSortSms");
            toolbarReadSortSmsShort = Localise.TextString("ToolbarReadSortSmsShort");
            toolbarReadSortTime = Localise.TextString("ToolbarReadSortTime");
            toolbarReadSortTimeShort = Localise.TextString("ToolbarReadSortTimeShort");
            toolbarReadUploadUnsent = Localise.TextString("ToolbarReadUploadUnsent");
            toolbarReadUploadUnsentShort = Localise.TextString("ToolbarReadUploadUnsentShort");
            toolbarSave = Localise.TextString("ToolbarSave");
            toolbarShowAll = Localise.TextString("ToolbarShowAll");
            ToolbarLabelUpload = Localise.TextString("ToolbarUpload");
            toolbarUploadAll = Localise.TextString("ToolbarUploadAll");
            // This is the final assignment. A member added to the class without a matching line in
            // this method keeps the text from its initializer after a reload.
            toolbarSync = Localise.TextString("ToolbarSync");
        }
    }
}
