/*
 * Runs the login screen. When the page appears it reloads the saved server and account settings,
 * and it offers fingerprint or face login once a username has been stored in secure storage. A
 * login first checks the form and the location permission on the calling thread, then hands off to
 * a background thread. That thread checks the connection, location, server URL and credentials,
 * stores the login, clears local data after a change of user, sends pending crash and log files,
 * checks the account names and downloads sub-accounts, storage accounts and lookup tables into the
 * static Credentials fields. Each step shows its own error dialog and returns false, so the chain
 * stops at the first failure and dismisses the loading dialog. The biometric callbacks fill the
 * fields from secure storage and rerun the same procedure, and ShowDialog lets the page act as a
 * modal whose result SetDialogCompletion supplies.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using GeoInstallerX.Helpers;
using GeoInstallerX.Models;
using GeoInstallerX.Services.Http;
using GeoInstallerX.Services.Photo;
using LANLAVIO.Biometrics;
using LANLAVIO.DataCore.Resources.Authentication;
using LANLAVIO.DataCore.Resources.Deployment;
using Plugin.Geolocator;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static GeoInstallerX.ClassSharedCode;
using static GeoInstallerX.App;

namespace GeoInstallerX {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PageLogIn : ContentPage, IBiometricsCallbacks {
        /// <summary>
        /// Element names looked up in the old-API credentials response. AccountInfo and UserInfo
        /// must both appear in the text before HandleCredentialsCheck parses the document, and the
        /// ID and name children are then read from those two nodes.
        /// </summary>
        const string ACCOUNT_INFO = "AccountInfo", ACCOUNT_ID = "AccountID", ACCOUNT_NAME = "AccountName", USER_INFO = "UserInfo", USER_ID = "UserID";
        /// <summary>
        /// Settings key for the last username that logged in. The constructor pre-fills the
        /// username field from it, and LoginProcedure compares the typed name against it to detect
        /// a change of user.
        /// </summary>
        const string SETTING_USERNAME_KEY = "RememberUsernameString";
        //Used when accessing secure storage.
        const string USER_NAME_KEY = "UsernameKey", PASSWORD_KEY = "PasswordKey";

        /// <summary>
        /// Set for a first login or a login by a different user. HandleSubAccounts then replaces
        /// Credentials.listOfDmas instead of merging into it. The field is static, so it outlives
        /// this page instance, and nothing on this page sets it back to false.
        /// </summary>
        public static bool newSetOfDmas;
        /// <summary>
        /// Set when the username changed. Once the credentials pass, the login thread clears the
        /// DatabaseLoggers table, sets the last sync time to 0 and resets this flag to false.
        /// </summary>
        public static bool newDatabaseSync;
        /// <summary>
        /// Raised by LoginProcedure when a username other than the remembered one logs in. The
        /// constructor clears it, so each new page starts without the unsent-data warning.
        /// </summary>
        static bool showClearDataWarning;

        /// <summary>
        /// Biometry kind from the eligibility check in OnAppearing. Null or empty means biometric
        /// login is unavailable. It also appears in the console lines written by BioAuthEnded.
        /// </summary>
        string _biometryType;
        /// <summary>
        /// Backing fields for the bindable properties below. Android shows a tappable image, while
        /// iOS shows a labelled button.
        /// </summary>
        bool _isBiometricImageVisible, _isBiometricButtonVisible;
        string _biometricButtonText;

        /// <summary>
        /// Each setter raises PropertyChanged only when the value really changes, so the bound XAML
        /// is not refreshed without need.
        /// </summary>
        public bool IsBiometricImageVisible {
            get => _isBiometricImageVisible;
            private set {
                if (_isBiometricImageVisible != value) {
                    _isBiometricImageVisible = value;
                    OnPropertyChanged(nameof(IsBiometricImageVisible));
                }
            }
        }
        /// <summary>
        /// Visible only on iOS, and only when a username was stored and biometry is available.
        /// </summary>
        public bool IsBiometricButtonVisible {
            get => _isBiometricButtonVisible;
            private set {
                if (_isBiometricButtonVisible != value) {
                    _isBiometricButtonVisible = value;
                    OnPropertyChanged(nameof(IsBiometricButtonVisible));
                }
            }
        }
        /// <summary>
        /// Set only on iOS, where it joins the localized button label and the biometry kind with a
        /// space.
        /// </summary>
        public string BiometricButtonText {
            get => _biometricButtonText;
            private set {
                if (_biometricButtonText != value) {
                    _biometricButtonText = value;
                    OnPropertyChanged(nameof(BiometricButtonText));
                }
            }
        }

        /// <summary>
        /// Created by ShowDialog and completed by SetDialogCompletion, either after a successful
        /// login in dialog mode or on cancel. It is null whenever no dialog is waiting, which makes
        /// SetDialogCompletion do nothing.
        /// </summary>
        TaskCompletionSource<bool> dialogCompletionTask;

        /// <summary>
        /// Will return "" if there is nothing to warn.
        /// </summary>
        public string MissingDetailsWarningLabel {
            // The getter also updates IsDetailsWarningVisible and raises its change, so reading
            // this label is what keeps the warning's visibility current. A missing install account
            // name takes priority: with both values missing the name message is returned, with
            // only the URL missing the URL message, and with both present an empty string.
            get {
                var missingName = string.IsNullOrEmpty(Credentials.installAccountNameDisplay);
                var missingUrl = string.IsNullOrEmpty(Credentials.serverUrlDisplay);
                IsDetailsWarningVisible = missingName || missingUrl;
                OnPropertyChanged(nameof(IsDetailsWarningVisible));
                if (!missingName) {
                    return !missingUrl ? "" : TranslatedText.EmptyServerUrlRequestLabel;
                }
                return TranslatedText.loginDialogErrorInvalidName;
            }
        }
        /// <summary>
        /// When true, a successful login completes the dialog task instead of navigating to the
        /// main page.
        /// </summary>
        public bool IsUsingDialog { get; set; }
        /// <summary>
        /// Starts true, so the warning shows until the first read of MissingDetailsWarningLabel
        /// recomputes it.
        /// </summary>
        public bool IsDetailsWarningVisible { get; private set; } = true;

        /// <summary>
        /// Builds the page and binds it to itself for the biometric and warning properties. It also
        /// hides the back button, pre-fills the last username and adds a toolbar button that pushes
        /// the server configuration page.
        /// </summary>
        public PageLogIn(bool usingDialog = false) {
            IsUsingDialog = usingDialog;
            InitializeComponent();
            BindingContext = this;

            Xamarin.Forms.NavigationPage.SetHasBackButton(this, false);

            FieldUsername.Text = Settings.GetSettingFromKey(SETTING_USERNAME_KEY, string.Empty);
            // The icon path differs per platform: Android uses a plain file name, and other
            // platforms a path inside a Settings folder.
            var settingsButton = new ToolbarItem() {
                IconImageSource = App.Instance.IsOnAndroid ? "Settings.png" : "Settings/Settings.png",
                Order = ToolbarItemOrder.Primary,
            };
            settingsButton.Clicked += async (sender, args) => {
                await Navigation.PushAsync(new PageConfigureServer());
            };
            ToolbarItems.Add(settingsButton);

            // Cleared so a warning raised by an earlier page instance does not carry over. Only
            // LoginProcedure raises it again, when it sees a changed username.
            showClearDataWarning = false;
        }

        /// <summary>
        /// Runs every time the page appears, for example when returning from the server settings
        /// page, so edits made there are reloaded into Credentials before the next login. The error
        /// log and the UserSettings table are opened first. The location permission check that
        /// follows only warns and does not block the page.
        /// </summary>
        protected override async void OnAppearing() {
            await LibraryErrorLog.CreateOrOpenFile(this);
            LibrarySQLiteDatabase.CreateTable("UserSettings");
            
            // The result is ignored here; LoginProcedure repeats the check and stops on failure.
            await CheckLocationPermissionWithWarning();

            // The display fields keep the full comma-separated lists as saved in settings; the
            // non-display fields set below hold only the last entry of each list.
            Credentials.installAccountNameDisplay = Settings.GetSettingFromKey("InstallAccount", string.Empty);
            Credentials.storageAccountNameDisplay = Settings.GetSettingFromKey("StorageLocation", string.Empty);
            Credentials.serverUrlDisplay = Settings.GetSettingFromKey("ServerUrl", string.Empty);
            // Reading the label also refreshes IsDetailsWarningVisible.
            OnPropertyChanged(nameof(MissingDetailsWarningLabel));

            var textInInstallAccountName = string.Empty;

            if (!string.IsNullOrWhiteSpace(Credentials.installAccountNameDisplay)) {
                // Normalises the list by removing single spaces around commas and collapsing empty
                // entries. Example: ' A , B,,C ' is trimmed to 'A , B,,C', becomes 'A, B,,C', then
                // 'A,B,,C', and the loop turns it into 'A,B,C'.
                var installAccountNames = Credentials.installAccountNameDisplay.Trim().Replace(" ,", ",").Replace(", ", ",");
                // A single Replace does not fix overlapping matches: ',,,' becomes ',,' in one
                // pass. The loop therefore repeats until no doubled comma is left.
                while (installAccountNames.Contains(",,")) {
                    installAccountNames = installAccountNames.Replace(",,", ",");
                }
                Credentials.installAccountNameDisplay = installAccountNames;
                var installAccountNamesList = Credentials.installAccountNameDisplay.Split(',');
                // The last entry becomes the active install account; for example 'A,B,C' gives
                // 'C'. A trailing comma leaves an empty last entry, which LoginProcedure then
                // rejects as an invalid name.
                textInInstallAccountName = installAccountNamesList[installAccountNamesList.Length - 1];
            }
            // Empty when nothing is configured, and LoginProcedure then stops with the invalid
            // name message.
            Credentials.installAccountName = textInInstallAccountName;

            var textInStorageAccountName = string.Empty;
            // Same normalisation as the install list. The last entry is the active storage
            // account, and an empty value later makes the storage account steps succeed without a
            // request.
            if (!string.IsNullOrWhiteSpace(Credentials.storageAccountNameDisplay)) {
                var storageAccountNames = Credentials.storageAccountNameDisplay.Trim().Replace(" ,", ",").Replace(", ", ",");
                while (storageAccountNames.Contains(",,")) {
                    storageAccountNames = storageAccountNames.Replace(",,", ",");
                }
                Credentials.storageAccountNameDisplay = storageAccountNames;
                var storageAccountNamesList = Credentials.storageAccountNameDisplay.Split(',');
                textInStorageAccountName = storageAccountNamesList[storageAccountNamesList.Length - 1];
            }
            Credentials.storageAccountName = textInStorageAccountName;

            // Biometric login is offered only after an earlier successful login stored the
            // username in secure storage.
            var storedUsername = await GetStoredUsernameAsync();
            if (!string.IsNullOrEmpty(storedUsername)) {
                // A null or empty return means biometry is unavailable. The error and help texts
                // come back through the out parameters.
                _biometryType = CrossBiometrics.Current.CheckAuthenticationEligibility(out string error, out string help);
                var available = !string.IsNullOrEmpty(_biometryType);
                // At most one control is shown: the image on Android and the button on iOS. Both
                // stay hidden on other platforms or when no biometry is available.
                IsBiometricImageVisible = App.Instance.IsOnAndroid && available;
                IsBiometricButtonVisible = App.Instance.IsOnIOS && available;
                if (IsBiometricButtonVisible) {
                    BiometricButtonText = $"{TranslatedText.LoginButtonLabelBiometric} {_biometryType}";
                }
                // The failure is only written to the console; the password form stays usable
                // without biometrics.
                if (!string.IsNullOrEmpty(error)) {
                    System.Console.WriteLine($"Biometric login is not available - {help}");
                }
            }
        }

        /// <summary>
        /// Pressing return in the username field moves focus to the password field.
        /// </summary>
        void FieldUsername_Completed(object sender, EventArgs args) {
            FieldPassword?.Focus();
        }

        /// <summary>
        /// Pressing return in the password field and tapping the login button run the same
        /// procedure. Both are async void because they are event handlers.
        /// </summary>
        async void FieldPassword_Completed(object sender, EventArgs args) {
            await LoginProcedure();
        }

        async void ButtonLogin_Clicked(object sender, EventArgs args) {
            await LoginProcedure();
        }

        /// <summary>
        /// Starts biometric authentication; the outcome arrives later through the
        /// IBiometricsCallbacks methods further down. A typed username that differs from the stored
        /// one is refused, because the stored password belongs to the stored user. An empty
        /// username field is allowed and is filled in on success.
        /// </summary>
        async void BiometricLogin(object sender, EventArgs args) {
            System.Console.WriteLine("BiometricLogin");
            var storedUsername = await GetStoredUsernameAsync();

            if (!string.IsNullOrEmpty(FieldUsername.Text) && !FieldUsername.Text.Equals(storedUsername)) {
                Dialogs.InfoDialogShow(this, TranslatedText.genericTitleError, TranslatedText.LoginBioAuthWrongUsername);
                return;
            }

            var biometrics = CrossBiometrics.Current;
            var isAndroid = App.Instance.IsOnAndroid;

            // On Android a cancellable wait dialog is shown while the sensor waits. Cancelling
            // stops authentication and reports through AuthenticationFailed, which shows no dialog
            // when IsCancelled reports true.
            if (isAndroid) {
                await Dialogs.LoadingShowAsync(CrossBiometrics.WaitDialogTitle, CrossBiometrics.WaitDialogMessage, TranslatedText.genericButtonCancel, () => {
                    biometrics.CancelAuthentication();
                    AuthenticationFailed("User cancelled fingerprint authentication.");
                });
            }
            // If authentication could not start, the Android wait dialog is closed again; on iOS
            // no wait dialog was opened.
            if (!biometrics.StartAuthentication(this, CrossBiometrics.WaitDialogMessage) && isAndroid) {
                await Dialogs.LoadingDismissAsync();
            }
        }

        /// <summary>
        /// Asks for permissions with the given flags and shows a warning dialog when location is
        /// not enabled. It returns whether location is available, so LoginProcedure can stop early.
        /// </summary>
        async Task<bool> CheckLocationPermissionWithWarning() {
            var missing = await ValidatePermissionsAsync(true, true, false, false);
            var available = missing.HasFlag(PermissionState.LocationEnabled);
            if (!available) {
                InfoDialogShow(TranslatedText.genericTitleLocation, TranslatedText.loginDialogErrorPermissionsRequired);
            }
            return available;
        }

        /// <summary>
        /// Runs the whole login. The permission and form checks run on the calling thread, and
        /// every network step runs on a new thread so the blocking upload calls do not freeze the
        /// UI. Each step returns early after its own error dialog and dismisses the loading dialog.
        /// Only full success copies the credentials into Credentials and then completes the dialog
        /// or navigates. The method returns as soon as the thread starts, not when the login
        /// finishes.
        /// </summary>
        private async Task LoginProcedure() {
            //If there was a problem with permissions (un-enabled or denied) then return.
            if (!await CheckLocationPermissionWithWarning()) {
                return;
            }

            // The loading dialog is shown before the field checks, so every early return below
            // must dismiss it.
            LoadingDialogShow(TranslatedText.genericTitleLogin, TranslatedText.loginDialogLoadingLogginIn);

            if (string.IsNullOrWhiteSpace(FieldUsername.Text) || string.IsNullOrWhiteSpace(FieldPassword.Text)) {
                InfoDialogShow(TranslatedText.genericTitleError, TranslatedText.loginDialogErrorEmpty);
                DismissLoadingDialog();
                return;
            }
            // installAccountName is the last entry picked in OnAppearing; an empty value means no
            // install account is configured.
            if (string.IsNullOrWhiteSpace(Credentials.installAccountName)) {
                InfoDialogShow(TranslatedText.genericTitleError, TranslatedText.loginDialogErrorInvalidName);
                DismissLoadingDialog();
                return;
            }
            // Trimmed before it is compared with and saved as the remembered username, so leading
            // or trailing spaces do not count as a different user.
            FieldUsername.Text = FieldUsername.Text.Trim();

            // Decides what the rest of the login clears. A user other than last time sets all
            // three flags, so the DMAs are replaced, unsent data is warned about and the logger
            // table is resynced. A first login, with no remembered name, only replaces the DMAs.
            // The same user leaves the flags as they are.
            var oldUsername = Settings.GetSettingFromKey(SETTING_USERNAME_KEY, string.Empty);
            if (!string.IsNullOrEmpty(oldUsername)) {
                if (FieldUsername.Text != oldUsername) {
                    newSetOfDmas = true;
                    showClearDataWarning = true;
                    newDatabaseSync = true;
                }
            } else {
                newSetOfDmas = true;
            }
            // Saved before any server check, so a failed login still changes the remembered
            // username that pre-fills the field next time.
            Settings.AddOrUpdateSettingForKey(SETTING_USERNAME_KEY, FieldUsername.Text);

            // The async lambda becomes an async void delegate. The new thread runs it up to the
            // first await that does not complete at once, and later steps continue on thread pool
            // threads, not the UI thread, which is why navigation below is posted with
            // BeginInvokeOnMainThread.
            new Thread(async () => {
                // The order is connectivity, location services, server URL and then credentials,
                // each stopping the login with its own message.
                if (!ClassSharedCode.IsConnectionWifiOrCellular()) {
                    InfoDialogShow(TranslatedText.genericTitleError, TranslatedText.loginDialogErrorConnection);
                    DismissLoadingDialog();
                    return;
                }

                // Location services must be switched on, which is separate from the permission
                // checked earlier.
                Dialogs.LoadingDialogSetText(TranslatedText.loginDialogLoadingCheckLocationEnable);
                if (!CheckForLocationServices()) {
                    DismissLoadingDialog();
                    return;
                }

                Dialogs.LoadingDialogSetText(TranslatedText.loginDialogLoadingCheckUrl);
                // Uses the display URL as saved in settings, while the later requests are built on
                // Credentials.serverUrl.
                if (!await Network.CheckConnectionValidity(Credentials.serverUrlDisplay)) {
                    InfoDialogShow(TranslatedText.genericTitleError, TranslatedText.loginDialogErrorURL);
                    DismissLoadingDialog();
                    return;
                }

                Dialogs.LoadingDialogSetText(TranslatedText.loginDialogLoadingCheckCredentials);
                // CheckCredentials also builds Network.mainUniversalUrlHeader, which every later
                // account and table request extends, so it must run before them.
                if (!await CheckCredentials()) {
                    DismissLoadingDialog();
                    return;
                }

                // The username and password are stored only after the server accepted them, and
                // that storage is what later enables biometric login. Neither call is awaited, so
                // the writes can still be running when the next steps start.
                StoreUsernameAsync();
                StorePasswordAsync();

                // Runs only after a change of user. CheckUnsentData returns the larger of the
                // unsent logger and photo counts, 0 when nothing is pending, or -1 when either
                // list could not be read. For 0 and -1 no question is asked.
                if (showClearDataWarning) {
                    int unsentDataCount = CheckUnsentData();

                    // Two completion sources carry the outcome from the main-thread dialog back to
                    // this background flow. deleteData holds the yes or no answer, and
                    // proceedAsNormal is completed on every branch before it is awaited below.
                    var proceedAsNormal = new TaskCompletionSource<bool>();
                    var deleteData = new TaskCompletionSource<bool>();

                    switch (unsentDataCount) {
                        case 0:
                        case -1:
                            //Data is sent, or there is no value, this can be ignored.
                            proceedAsNormal.TrySetResult(true);
                            break;
                        default:
                            //Data exists that still needs sent.
                            Device.BeginInvokeOnMainThread(async () => {
                                await Dialogs.YesNoDialogShow(this, TranslatedText.genericTitleWarning, TranslatedText.loginDialogWarningUnsentData,
                                                              onCompleteTrue: () => { deleteData.TrySetResult(true); },
                                                              onCompleteFalse: () => { deleteData.TrySetResult(false); });
                            });
                            // Yes deletes all scanned loggers and every stored photo. No keeps
                            // them, and the login continues either way.
                            if (await deleteData.Task) {
                                LibrarySQLiteDatabase.DeleteAllItemsFromTable("ScannedLoggers");
                                new PhotoManager(LibrarySQLiteDatabase.CreatePhotoRepository(), App.Instance.IsOnIOS).RemoveAllPhotos();
                            }
                            proceedAsNormal.TrySetResult(true);
                            break;
                    }

                    // Runs whatever the answer, so the new user starts with an empty
                    // DatabaseLoggers table and a last sync time of 0.
                    LibrarySQLiteDatabase.DeleteAllItemsFromTable("DatabaseLoggers");
                    Settings.TimeOfLastServerSync = 0;

                    // Already completed on every branch above, so this await returns at once.
                    await proceedAsNormal.Task;
                }

                // newDatabaseSync is set together with showClearDataWarning. After a change of
                // user this repeats the clear above, then resets the flag so later logins on the
                // same user do not clear again.
                if (newDatabaseSync) {
                    LibrarySQLiteDatabase.DeleteAllItemsFromTable("DatabaseLoggers");
                    Settings.TimeOfLastServerSync = 0;
                    newDatabaseSync = false;
                }

                // Pending crash reports and day-old logs are sent with the entered credentials
                // before continuing. An error answer from the server stops the login.
                if (!SendCrashReport()) {
                    DismissLoadingDialog();
                    return;
                }

                if (!SendLogReport()) {
                    DismissLoadingDialog();
                    return;
                }

                Dialogs.LoadingDialogSetText(TranslatedText.loginDialogLoadingCheckIans);
                // All install account names from the display list are checked. A null display
                // value gives a null array, which CheckInstallAccountNames treats as a failure.
                string[] getInstallAccountNames = Credentials.installAccountNameDisplay?.Split(',');
                if (!CheckInstallAccountNames(getInstallAccountNames)) {
                    DismissLoadingDialog();
                    return;
                }

                // Emptied before the storage check, so entries from an earlier login do not
                // survive a failed step. It stays empty when no storage account is configured.
                Credentials.listOfStorageLocationAccounts.Clear();

                // Storage names reuse the install account check, and the check is skipped when no
                // storage account is set.
                if (!string.IsNullOrEmpty(Credentials.storageAccountName)) {
                    string[] getStorageAccount = Credentials.storageAccountNameDisplay.Split(',');
                    if (!CheckInstallAccountNames(getStorageAccount)) {
                        DismissLoadingDialog();
                        return;
                    }
                }

                Dialogs.LoadingDialogSetText(TranslatedText.loginDialogLoadingGetSubAcc);
                // Because of the short-circuit, storage accounts are requested only after the
                // sub-accounts succeeded.
                if (!RequestSubAccounts() || !RequestStorageAccounts()) {
                    DismissLoadingDialog();
                    return;
                }

                // The lookup tables are fetched one at a time in this order, and each failure
                // stops the login.
                Dialogs.LoadingDialogSetText(TranslatedText.loginDialogLoadingGetPipeMaterial);
                if (!RequestTable(TableProperty.MATERIAL)) {
                    DismissLoadingDialog();
                    return;
                }

                Dialogs.LoadingDialogSetText(TranslatedText.loginDialogLoadingGetPipeDiameter);
                if (!RequestTable(TableProperty.DIAMETER)) {
                    DismissLoadingDialog();
                    return;
                }

                Dialogs.LoadingDialogSetText(TranslatedText.loginDialogLoadingGetChamberType);
                if (!RequestTable(TableProperty.CHAMBER_TYPE)) {
                    DismissLoadingDialog();
                    return;
                }

                // The software table is requested only from servers older than the version stamp
                // given here.
                if (Credentials.IsServerVersionOlderThan("20 March 2018 14:41")) {
                    Dialogs.LoadingDialogSetText(TranslatedText.loginDialogLoadingGetSoftwareTypes);
                    if (!RequestTable(TableProperty.SOFTWARE)) {
                        DismissLoadingDialog();
                        return;
                    }
                }

                // Copied into the shared Credentials store only once every step has passed.
                Credentials.username = FieldUsername.Text;
                Credentials.password = FieldPassword.Text;

                // Navigation and dialog completion must run on the main thread. In dialog mode the
                // waiting ShowDialog call resumes with true. Otherwise the loading dialog is
                // dismissed only after the main page has been pushed.
                Device.BeginInvokeOnMainThread(async () => {
                    if (IsUsingDialog) {
                        DismissLoadingDialog();
                        SetDialogCompletion(true);
                    } else {
                        await GoToMainPage();
                        DismissLoadingDialog();
                    }
                });
            }).Start();
        }

        /// <summary>
        /// Builds the shared request header and verifies the login. With UsingNewApi false, a
        /// form-style request goes to an endpoint chosen by server version. Otherwise the API
        /// client logs in and a token is stored.
        /// </summary>
        async Task<bool> CheckCredentials() {
            if (string.IsNullOrWhiteSpace(FieldUsername.Text) || string.IsNullOrWhiteSpace(FieldPassword.Text)) {
                InfoDialogShow(TranslatedText.genericTitleError, TranslatedText.loginDialogErrorEmpty);
                return false;
            }
            if (string.IsNullOrWhiteSpace(Credentials.installAccountName)) {
                InfoDialogShow(TranslatedText.genericTitleError, TranslatedText.loginDialogErrorInvalidName);
                return false;
            }
            var username = FieldUsername.Text;
            var password = FieldPassword.Text;
            // Every later loggerapi and table request starts from this header, so it must exist
            // before any of them. The 'a' is added after the encoded software value, so app
            // version 5.1 sends the encoded 'LGIT5.1' followed by a plain 'a'.
            Network.mainUniversalUrlHeader = "username=" + Network.PrepareUrl(username) +
                                             "&password=" + Network.PrepareUrl(password) +
                                             "&software=" + Network.PrepareUrl("LGIT" + Credentials.appVersionNumber) +
                                             "a&DeviceSerialNumber=" + Network.PrepareUrl(Credentials.deviceId);
            if (!Credentials.UsingNewApi) {
                // Servers below 2.15 use the older endpoint. For example, version 2.10 selects
                // loggerupdateapi, while 2.15 and later select userapi.
                var urlPart = Credentials.serverVersionFloat < 2.15 ? "loggerupdateapi.ashx?" : "userapi.ashx?";
                var checkCredentialsUrl = Credentials.serverUrl + urlPart;
                var checkCredentialsHeader = Network.mainUniversalUrlHeader;
                //Add the user settings
                if (Credentials.serverVersionFloat >= 2.23) {
                    // From server version 2.23 onwards, user settings are appended as extra
                    // settingname and settingvalue pairs.
                    checkCredentialsHeader += GetUserSettings();
                }

                // The password is masked by RedactPassword before the header reaches the event
                // log.
                LibraryErrorLog.LogEvent("Login", new KeyValuePair<string, string>("Url", checkCredentialsUrl), new KeyValuePair<string, string>("Header", RedactPassword(checkCredentialsHeader)));

                string response = string.Empty;
                try {
                    // A network exception becomes an error dialog and a failed check instead of
                    // escaping from the login thread.
                    response = UploadToServer(checkCredentialsUrl, checkCredentialsHeader);
                } catch (Exception e) {
                    InfoDialogShow(TranslatedText.genericTitleError, e.Message);
                    return false;
                }

                // Network.HandleResponse passes a usable response to HandleCredentialsCheck and an
                // unusable one to ServerHeaderNotReceived.
                return HandleResponse(response, HandleCredentialsCheck, ServerHeaderNotReceived);
            }
            LibraryErrorLog.LogEvent("Login", new KeyValuePair<string, string>("username", username));
            return await GetToken(username, password);
        }

        /// <summary>
        /// Logs in through the API client with an HttpClient from the factory, which is disposed
        /// afterwards. On success the token is saved, and on failure the client's error text is
        /// shown. The success flag becomes the result of the credentials check.
        /// </summary>
        async Task<bool> GetToken(string username, string password) {
            LibraryErrorLog.LogEvent("Login", new KeyValuePair<string, string>("username", username));
            using (var client = HttpClientFactory.Instance.CreateClient()) {
                var request = new DefaultDataCoreClient(client);
                var result = await request.LoginAsync(username, password);
                if (result.WasSuccess) {
                    await OnGetTokenSuccessAsync(result.Result);
                } else {
                    InfoDialogShow(TranslatedText.genericTitleError, result.Error);
                }
                return result.WasSuccess;
            }
        }

        /// <summary>
        /// Shows the error of a failed token response; a successful response shows nothing.
        /// </summary>
        void HandleCredentialsFailure(ServerResponse<SecurityToken> serverResponse) {
            if (!serverResponse.WasSuccess) {
                InfoDialogShow(TranslatedText.genericTitleError, serverResponse.Error);
            }
        }

        /// <summary>
        /// Collects user settings as request parameters for the credentials header. Every stored
        /// setting not yet uploaded is added. The server URL, the install list and the storage list
        /// are each added and saved locally as uploaded, unless some stored setting already holds
        /// that exact value.
        /// </summary>
        string GetUserSettings() {
            // ...this method should do nothing (return an empty string) if this version of the server doesn't allow users to perform user settings
            if (Credentials.serverVersionFloat < 2.23) {
                return string.Empty;
            }

            var output = string.Empty;
            List<UserSetting> l = LibrarySQLiteDatabase.GetAllUserSettings();
            var urlAlreadyExists = false;
            var installNameAlreadyExists = false;
            var storageNameAlreadyExists = false;
            if (l != null) {
                if (l.Count > 0) {
                    // Stored settings are compared by value only, whatever their key. For example,
                    // if any setting's value equals the current server URL, the URL is not sent
                    // again.
                    foreach (UserSetting us in l) {
                        // A setting not yet uploaded is always sent, even when one of the values
                        // below is also sent. This loop never changes its Uploaded flag.
                        if (us.Uploaded == false) {
                            output += "&settingname=LGIT_" + us.Key;
                            output += "&settingvalue=" + Network.PrepareUrl(us.Value);
                        }
                        if (us.Value == Credentials.serverUrlDisplay) {
                            urlAlreadyExists = true;
                        }
                        if (us.Value == Credentials.installAccountNameDisplay) {
                            installNameAlreadyExists = true;
                        }
                        if (us.Value == Credentials.storageAccountNameDisplay) {
                            storageNameAlreadyExists = true;
                        }
                    }
                }
            }

            // Saved with Uploaded set to true because it is sent in this same request. KEYS[2] is
            // used for the URL, KEYS[0] for the install list and KEYS[1] for the storage list, and
            // each key reaches the server with the LGIT_ prefix.
            if (!urlAlreadyExists) {
                var usSettingsUrl = new UserSetting() {
                    Username = FieldUsername.Text,
                    UsernameId = Credentials.usernameId,
                    Key = Credentials.KEYS[2],
                    Value = Credentials.serverUrlDisplay,
                    DateSet = GetLocalUnixTimestamp(),
                    Uploaded = true,
                };
                output += "&settingname=LGIT_" + usSettingsUrl.Key;
                output += "&settingvalue=" + Network.PrepareUrl(usSettingsUrl.Value);
                // Stored locally, so the next login finds the value and does not send it again.
                LibrarySQLiteDatabase.InsertOrUpdate(usSettingsUrl);
            }
            if (!installNameAlreadyExists) {
                var usSettingsInstall = new UserSetting() {
                    Username = FieldUsername.Text,
                    UsernameId = Credentials.usernameId,
                    Key = Credentials.KEYS[0],
                    Value = Credentials.installAccountNameDisplay,
                    DateSet = GetLocalUnixTimestamp(),
                    Uploaded = true,
                };
                output += "&settingname=LGIT_" + usSettingsInstall.Key;
                output += "&settingvalue=" + Network.PrepareUrl(usSettingsInstall.Value);
                LibrarySQLiteDatabase.InsertOrUpdate(usSettingsInstall);
            }
            if (!storageNameAlreadyExists) {
                var usSettingsStorage = new UserSetting() {
                    Username = FieldUsername.Text,
                    UsernameId = Credentials.usernameId,
                    Key = Credentials.KEYS[1],
                    Value = Credentials.storageAccountNameDisplay,
                    DateSet = GetLocalUnixTimestamp(),
                    Uploaded = true,
                };
                output += "&settingname=LGIT_" + usSettingsStorage.Key;
                output += "&settingvalue=" + Network.PrepareUrl(usSettingsStorage.Value);
                LibrarySQLiteDatabase.InsertOrUpdate(usSettingsStorage);
            }

            return output;
        }

        /// <summary>
        /// Sends each non-empty .txt crash report in the app directory through the server's
        /// SendEmail endpoint, using the entered username and password. Empty reports are deleted
        /// without being sent. A report is deleted only when the server answers with success. An
        /// error answer stops at that file and returns false, leaving the remaining files for the
        /// next login.
        /// </summary>
        bool SendCrashReport() {
            string folder_path = LibraryErrorLog.AppDirectory;
            var files = LibraryErrorLog.GetFilesInFolder();

            foreach (string file in files) {
                string path = System.IO.Path.Combine(folder_path, file);
                // Only .txt files are crash reports; the .csv logs are handled by SendLogReport.
                if (FileExist(path) && path.EndsWith(".txt")) {
                    string crashReportContent = LibraryErrorLog.ReadFromFile(path, false);
                    if (string.IsNullOrWhiteSpace(crashReportContent)) {
                        File.Delete(path);
                    } else {
                        string crashReportHeaderTextBoxUsername = "username=" + Network.PrepareUrl(FieldUsername.Text);
                        string crashReportHeaderTextBoxPassword = "password=" + Network.PrepareUrl(FieldPassword.Text);
                        string crashReportHeaderReceiveEmail = "to=" + Network.PrepareUrl("appsupport@support.example");
                        string crashReportHeaderMailSubject = "subject=" + Network.PrepareUrl("[AppCrash][GeoInstaller]");
                        // Tabs in the report become newlines in the message body.
                        string crashReportHeaderEmailBody = "message=" + Network.PrepareUrl(crashReportContent.Replace("\t", "\n"));

                        string crashReportUrl = Credentials.serverUrl + "SendEmail.ashx?";
                        string crashReportHeader = crashReportHeaderTextBoxUsername + "&" +
                                                   crashReportHeaderTextBoxPassword + "&" +
                                                   crashReportHeaderReceiveEmail + "&" +
                                                   crashReportHeaderMailSubject + "&" +
                                                   crashReportHeaderEmailBody;

                        string response = Network.UploadToServer(crashReportUrl, crashReportHeader);

                        // A response starting with '::' carries error text that ShowErrorMessage
                        // shows without the markers. An XML errorMessage is shown from its id
                        // element. A response that matches neither check keeps the file for a
                        // later attempt.
                        if (response.StartsWith("::")) {
                            ShowErrorMessage(response);
                            return false;
                        } else if (Network.CheckXmlStringValidity(response, "errorMessage")) {
                            var responseXml = new System.Xml.XmlDocument() { XmlResolver = null };
                            responseXml.LoadXml(response);
                            ShowErrorMessage(responseXml);
                            return false;
                        } else if (Network.CheckXmlStringValidity(response, "success")) {
                            File.Delete(path);
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Uploads each .csv log whose date, read by GetDateTimeFromLogFile, is at least one whole
        /// day before now. Example: a log from 23 hours ago gives Days 0 and waits, while one from
        /// 25 hours ago gives 1 and is sent.
        /// </summary>
        bool SendLogReport() {
            DateTime currentDateTime = DateTime.Now;
            string folder_path = LibraryErrorLog.AppDirectory;
            var files = LibraryErrorLog.GetFilesInFolder();

            foreach (string file in files) {
                string path = System.IO.Path.Combine(folder_path, file);
                if (FileExist(path) && path.EndsWith(".csv")) {
                    DateTime logDateTime = LibraryErrorLog.GetDateTimeFromLogFile(path);
                    var days = currentDateTime.Subtract(logDateTime).Days;

                    if (days >= 1) {
                        string logReportHeaderTxtFieldUsername = "username=" + Network.PrepareUrl(FieldUsername.Text);
                        string logReportHeaderTxtFieldPassword = "password=" + Network.PrepareUrl(FieldPassword.Text);
                        string logReportHeaderTypeOfLog = "typeOfLog=" + Network.PrepareUrl("appLog");
                        // The pcName field carries the username.
                        string logReportHeaderPcName = "pcName=" + Network.PrepareUrl(FieldUsername.Text);
                        string logReportHeaderSoftware = "software=" + Network.PrepareUrl("LGIT" + Credentials.appVersionNumber);
                        // The 'a' is added after encoding, the same way as the software value in
                        // the credentials header.
                        logReportHeaderSoftware += "a";
                        string logReportHeaderTimestamp = "timestamp=" + Network.PrepareUrl(GetLocalUnixTimestamp().ToString());

                        string logReportInstallAccountNameUrl = Credentials.serverUrl + "InstallReport.ashx?";
                        string logReportInstallAccountNameHeader = logReportHeaderTxtFieldUsername + "&" +
                                                                   logReportHeaderTxtFieldPassword + "&" +
                                                                   logReportHeaderTypeOfLog + "&" +
                                                                   logReportHeaderPcName + "&" +
                                                                   logReportHeaderSoftware + "&" +
                                                                   logReportHeaderTimestamp;

                        // The log file's path goes to the photo upload call together with these
                        // form fields, and the file is deleted only on a success answer.
                        string response = Network.UploadPhotoToServer(logReportInstallAccountNameUrl, logReportInstallAccountNameHeader, path);

                        if (response.StartsWith("::")) {
                            ShowErrorMessage(response);
                            return false;
                        } else if (Network.CheckXmlStringValidity(response, "errorMessage")) {
                            var responseXml = new System.Xml.XmlDocument() { XmlResolver = null };
                            responseXml.LoadXml(response);
                            ShowErrorMessage(responseXml);
                            return false;
                        } else if (Network.CheckXmlStringValidity(response, "success")) {
                            File.Delete(path);
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Counts work not yet sent. Example: 4 unsent loggers and 7 photos give 7, and none of
        /// either gives 0. A negative result from creating the photo table, or a null logger list,
        /// gives -1, which the caller handles like 0.
        /// </summary>
        static int CheckUnsentData() {
            var loggerInfoList = LibrarySQLiteDatabase.GetLoggersFromTable(true);
            // Only the sign of CreateTable's result is used; a negative value skips the photo
            // query.
            var num = LibrarySQLiteDatabase.CreateTable("ScannedLoggersPhotos");
            ObservableCollection<ViewModels.ViewModelPhotoList> photosToUpload;
            if (num >= 0) {
                var photoRepository = LibrarySQLiteDatabase.CreatePhotoRepository();
                photosToUpload = photoRepository.GetPhotosForUpload("all");
            } else {
                photosToUpload = null;
            }

            if (loggerInfoList == null || photosToUpload == null) {
                return -1;
            }
            if (loggerInfoList.Count > 0 || photosToUpload.Count > 0) {
                return (loggerInfoList.Count > photosToUpload.Count) ? loggerInfoList.Count : photosToUpload.Count;
            }
            return 0;
        }

        /// <summary>
        /// Checks account names against the server with ShowSubAccounts turned off. It returns
        /// false for a null or empty list and on the first exception. Otherwise the result is true
        /// only if every handled response passed.
        /// </summary>
        bool CheckInstallAccountNames(IReadOnlyList<string> entries) {
            if (entries == null || entries.Count == 0) {
                return false;
            }

            var successful = true;
            // The loop stops before the last entry. That entry is the one OnAppearing picked as
            // the active account, and RequestSubAccounts or RequestStorageAccounts queries it
            // afterwards. With a single entry no request is made here and the check passes.
            for (var i = 0; i < entries.Count - 1; i++) {
                var url = Credentials.serverUrl + "loggerapi.ashx?";
                var accountUserNameAppend = "&AccountUserName=" + Network.PrepareUrl(entries[i]);
                var header = Network.mainUniversalUrlHeader + "&summaryOnly=true&ShowSubAccounts=false" + accountUserNameAppend;

                LibraryErrorLog.LogEvent("LoginCheckingIAN", new KeyValuePair<string, string>("Entry", entries[i]), new KeyValuePair<string, string>("Url", url), new KeyValuePair<string, string>("Header", RedactPassword(header)));

                string response;
                try {
                    response = UploadToServer(url, header);
                } catch (Exception e) {
                    InfoDialogShow(TranslatedText.genericTitleError, e.Message);
                    return false;
                }
                // After one entry fails, later entries are still requested, but && skips handling
                // their responses, so no further dialogs appear.
                successful = successful && HandleInstallAccountNameCheck(response);
            }

            return successful;
        }

        /// <summary>
        /// Fetches the sub-accounts of the active install account with ShowSubAccounts turned on;
        /// HandleSubAccounts builds the DMA list from the answer.
        /// </summary>
        bool RequestSubAccounts() {
            var url = Credentials.serverUrl + "loggerapi.ashx?";
            var accountUserNameAppend = "&AccountUserName=" + Network.PrepareUrl(Credentials.installAccountName);
            var header = Network.mainUniversalUrlHeader + "&summaryOnly=true&ShowSubAccounts=true" + accountUserNameAppend;

            LibraryErrorLog.LogEvent("LoginRequestInstallSubAccounts", new KeyValuePair<string, string>("InstallAccount", Credentials.installAccountName), new KeyValuePair<string, string>("Url", url), new KeyValuePair<string, string>("Header", RedactPassword(header)));

            string response = "";
            try {
                response = UploadToServer(url, header);
            } catch (Exception e) {
                InfoDialogShow(TranslatedText.genericTitleError, e.Message);
                return false;
            }
            return HandleResponse(response, HandleSubAccounts, ServerHeaderNotReceived);
        }

        bool RequestStorageAccounts() {
            // No configured storage account counts as success, so the login continues.
            if (string.IsNullOrWhiteSpace(Credentials.storageAccountName)) {
                return true;
            }
            var url = Credentials.serverUrl + "loggerapi.ashx?";
            var accountUserNameAppend = "&AccountUserName=" + Network.PrepareUrl(Credentials.storageAccountName);
            // Unlike the install request, this one also asks for nested levels.
            var header = Network.mainUniversalUrlHeader + "&summaryOnly=true&ShowSubAccounts=true" + accountUserNameAppend + "&shownestedlevels=true";

            LibraryErrorLog.LogEvent("LoginRequestStorageSubAccounts", new KeyValuePair<string, string>("StorageAccount", Credentials.storageAccountName), new KeyValuePair<string, string>("Url", url), new KeyValuePair<string, string>("Header", RedactPassword(header)));

            string response;
            try {
                response = UploadToServer(url, header);
            } catch (Exception e) {
                InfoDialogShow(TranslatedText.genericTitleError, e.Message);
                return false;
            }
            return HandleResponse(response, HandleStorageAccounts, ServerHeaderNotReceived);
        }

        /// <summary>
        /// Lookup tables fetched at login. RequestTable maps each value to a server table name, and
        /// TablePropertyHandler maps it to an item element name.
        /// </summary>
        public enum TableProperty {
            DIAMETER,
            MATERIAL,
            CHAMBER_TYPE,
            SOFTWARE,
        }

        /// <summary>
        /// Requests a lookup table from GetTable.ashx by adding its name to the shared header; for
        /// example DIAMETER sends '&amp;table=pipesize'. An unknown value returns false without any
        /// request.
        /// </summary>
        bool RequestTable(TableProperty property) {
            var url = Credentials.serverUrl + "GetTable.ashx";
            var header = Network.mainUniversalUrlHeader + "&table=";
            switch (property) {
                case TableProperty.DIAMETER:
                    header += "pipesize";
                    break;
                case TableProperty.MATERIAL:
                    header += "pipematerial";
                    break;
                case TableProperty.CHAMBER_TYPE:
                    header += "chambertypes";
                    break;
                case TableProperty.SOFTWARE:
                    header += "softwarelookup";
                    break;
                default:
                    return false;
            }

            LibraryErrorLog.LogEvent("LoginRequestingTableProperty", new KeyValuePair<string, string>("Property", property.ToString()), new KeyValuePair<string, string>("Url", url), new KeyValuePair<string, string>("Header", RedactPassword(header)));

            string response;
            try {
                response = UploadToServer(url, header);
            } catch (Exception e) {
                InfoDialogShow(TranslatedText.genericTitleError, e.Message);
                return false;
            }
            // Uses the local overload, which passes the property through to TablePropertyHandler.
            return HandleResponse(response, property, TablePropertyHandler, ServerHeaderNotReceived);
        }

        /// <summary>
        /// Interprets the old-API login response. '::' text and XML error messages fail. When both
        /// AccountInfo and UserInfo appear, the account id, account name and user id are read into
        /// Credentials. The check then passes only if all three were found, and each missing part
        /// shows its own dialog. A response containing neither element passes without reading
        /// anything.
        /// </summary>
        bool HandleCredentialsCheck(string xml) {
            if (xml.StartsWith("::")) {
                ShowErrorMessage(xml);
                return false;
            }

            if (Network.CheckXmlStringValidity(xml, "errorMessage")) {
                var responseXml = new System.Xml.XmlDocument() { XmlResolver = null };
                responseXml.LoadXml(xml);
                ShowErrorMessage(responseXml);
                return false;
            }

            if (Network.CheckXmlStringValidity(xml, ACCOUNT_INFO) && Network.CheckXmlStringValidity(xml, USER_INFO)) {
                XmlDocument checkCredentialsXml = new XmlDocument() { XmlResolver = null };
                checkCredentialsXml.LoadXml(xml);
                XmlNode accountInfoNode = checkCredentialsXml.SelectSingleNode("/response/AccountInfo");
                if (accountInfoNode != null) {
                    // TryParse writes 0 into the field on non-numeric text, which the checks below
                    // treat as missing. When the node is absent, the value from an earlier login
                    // stays.
                    if (accountInfoNode[ACCOUNT_ID] != null && !string.IsNullOrWhiteSpace(accountInfoNode[ACCOUNT_ID].InnerText)) {
                        int.TryParse(accountInfoNode[ACCOUNT_ID].InnerText, out Credentials.parentAccountId);
                    }

                    if (accountInfoNode[ACCOUNT_NAME] != null && !string.IsNullOrWhiteSpace(accountInfoNode[ACCOUNT_NAME].InnerText)) {
                        Credentials.parentAccountName = accountInfoNode[ACCOUNT_NAME].InnerText;
                    }
                }
                XmlNode userInfoNode = checkCredentialsXml.SelectSingleNode("/response/UserInfo");
                if (userInfoNode != null && userInfoNode[USER_ID] != null && !string.IsNullOrWhiteSpace(userInfoNode[USER_ID].InnerText)) {
                    int.TryParse(userInfoNode[USER_ID].InnerText, out Credentials.usernameId);
                }
                // A user id of 0 means it was not found or was not numeric.
                if (Credentials.usernameId == 0) {
                    InfoDialogShow(TranslatedText.genericTitleError, "Could not identify the username (perhaps it doesn't exist). Check your spelling, or contact your system administrator.");
                }
                if (Credentials.parentAccountId == 0 || string.IsNullOrEmpty(Credentials.parentAccountName)) {
                    InfoDialogShow(TranslatedText.genericTitleError, "Could not establish username's owner. Please contact your system administrator.");
                }
                return Credentials.usernameId != 0 && Credentials.parentAccountId != 0 && !string.IsNullOrEmpty(Credentials.parentAccountName);
            }
            return true;
        }

        bool HandleInstallAccountNameCheck(string xml) {
            if (xml.StartsWith("::")) {
                ShowErrorMessage(xml);
                return false;
            }

            if (Network.CheckXmlStringValidity(xml, "errorMessage")) {
                var responseXml = new System.Xml.XmlDocument() { XmlResolver = null };
                responseXml.LoadXml(xml);
                ShowErrorMessage(responseXml);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds the DMA list from the install account's sub-accounts. A response with accountID
        /// sets the install account id, merges each SubAccount into Credentials.listOfDmas,
        /// rebuilds the display strings and reads the minimum photo count. A response with only an
        /// id element is shown as an error. Any other response fails with a message that depends on
        /// whether a SubAccount appears.
        /// </summary>
        bool HandleSubAccounts(string xml) {
            if (xml.StartsWith("::")) {
                ShowErrorMessage(xml);
                return false;
            }

            // && binds tighter than ||, so the condition reads (accountID and SubAccount) or id.
            // An error response with an id element enters the block and, lacking accountID, ends
            // at ShowErrorMessage below.
            if (Network.CheckXmlStringValidity(xml, "accountID") && Network.CheckXmlStringValidity(xml, "SubAccount") || Network.CheckXmlStringValidity(xml, "id")) {
                XmlDocument xmlDoc = new XmlDocument() { XmlResolver = null };
                xmlDoc.LoadXml(xml);

                System.Xml.XmlNodeList subAccountIdNodeList = xmlDoc.GetElementsByTagName("accountID");
                if (subAccountIdNodeList.Count > 0) {
                    // The first accountID element in the document becomes the install account id.
                    Credentials.installAccountNameId = Convert.ToInt32(subAccountIdNodeList.Item(0).InnerText);
                    subAccountIdNodeList = xmlDoc.GetElementsByTagName("SubAccount");
                    Credentials.username = FieldUsername.Text;
                    Credentials.password = FieldPassword.Text;
                    // The list is replaced for a new or changed user and merged otherwise. With
                    // the same user, DMAs from earlier logins stay in the list and are updated by
                    // id.
                    if (Credentials.listOfDmas == null || PageLogIn.newSetOfDmas) {
                        Credentials.listOfDmas = new List<Credentials.DmaAccountContent>();
                    }
                    for (var i = 0; i < subAccountIdNodeList.Count; i++) {
                        XmlNode subAccountNode = subAccountIdNodeList.Item(i);
                        XmlNode subAccountNodeIdNode = subAccountNode.SelectSingleNode("SubAccountID");
                        XmlNode subAccountNodeNameNode = subAccountNode.SelectSingleNode("SubAccountName");
                        XmlNode subAccountNodeDescriptionNode = subAccountNode.SelectSingleNode("SubAccountDescription");
                        XmlNode subAccountLatitudeNode = subAccountNode.SelectSingleNode("SubAccountCentreLatitude");
                        XmlNode subAccountLongitudeNode = subAccountNode.SelectSingleNode("SubAccountCentreLongitude");
                        // SubAccountID and SubAccountName are read directly. The optional children
                        // go through GetInnerTextFromNode, which gives '' when a node is absent or
                        // has no children.
                        var subAccountToAdd = new Credentials.DmaAccountContent() { id = subAccountNodeIdNode.InnerText, name = subAccountNodeNameNode.InnerText, description = GetInnerTextFromNode(subAccountNodeDescriptionNode), latitude = GetInnerTextFromNode(subAccountLatitudeNode), longitude = GetInnerTextFromNode(subAccountLongitudeNode) };

                        // Names like 'DMA12' give the number '12', while 'DMA0', plain 'DMA' or
                        // text that fails to parse give ''. Example: 'DMA 7' becomes ' 7', which
                        // int.TryParse accepts with its default styles, giving '7'.
                        var isDmaInName = subAccountNodeNameNode.InnerText.StartsWith("DMA");
                        var subAccName = 0;
                        if (isDmaInName) {
                            int.TryParse(subAccountNodeNameNode.InnerText.Replace("DMA", ""), out subAccName);
                        }
                        subAccountToAdd.dmaNumber = isDmaInName && subAccName != 0 ? subAccName.ToString() : "";

                        // Entries are matched by id. An existing DMA keeps its coordinates unless
                        // the new value is non-blank and different. Description, distance, number
                        // and name are always overwritten, and the updated entry is assigned back
                        // at the same index.
                        var index = Credentials.listOfDmas.FindIndex(item => item.id == subAccountToAdd.id);
                        if (index >= 0) {
                            var existingDma = Credentials.listOfDmas[index];
                            existingDma.latitude = existingDma.latitude != subAccountToAdd.latitude && !string.IsNullOrWhiteSpace(subAccountToAdd.latitude) ? subAccountToAdd.latitude : existingDma.latitude;
                            existingDma.longitude = existingDma.longitude != subAccountToAdd.longitude && !string.IsNullOrWhiteSpace(subAccountToAdd.longitude) ? subAccountToAdd.longitude : existingDma.longitude;
                            existingDma.description = subAccountToAdd.description;
                            // distanceFromCurrentLocation is not set when the new entry is built,
                            // so this copies its default value.
                            existingDma.distanceFromCurrentLocation = subAccountToAdd.distanceFromCurrentLocation;
                            existingDma.dmaNumber = subAccountToAdd.dmaNumber;
                            existingDma.name = subAccountToAdd.name;
                            Credentials.listOfDmas[index] = existingDma;
                        } else {
                            Credentials.listOfDmas.Add(subAccountToAdd);
                        }
                    }
                    // The display strings follow the merged list order; for example, name 'DMA3'
                    // with description 'North' gives 'DMA3 (North)'.
                    Credentials.arrayOfDmaNameAndDesc = new string[Credentials.listOfDmas.Count];
                    for (var i = 0; i < Credentials.listOfDmas.Count; i++) {
                        var dmaName = Credentials.listOfDmas[i].name;
                        var dmaDesc = Credentials.listOfDmas[i].description;
                        Credentials.arrayOfDmaNameAndDesc[i] = $"{dmaName} ({dmaDesc})";
                    }
                    // Both account handlers set the minimum photo count, so the storage response,
                    // handled later, overrides the value read here.
                    ParseMinimumPhotosFromXml(xmlDoc, xml);
                    LibraryErrorLog.LogEvent("LoginDetails", new KeyValuePair<string, string>("DmaCount", Credentials.listOfDmas.Count.ToString()), new KeyValuePair<string, string>("MinPhotos", PageTabs.minNumberOfPhotosToTake.ToString()));
                    return true;
                }

                // accountID is missing, so the response is an error carried in an id element.
                ShowErrorMessage(xmlDoc);
                return false;
            }

            // None of the expected elements appeared. With no SubAccount at all the account has no
            // DMA zones; with SubAccount but no accountID the fetch failed.
            if (!Network.CheckXmlStringValidity(xml, "SubAccount")) {
                LibraryErrorLog.LogEvent("LoginNoDMAZones", new KeyValuePair<string, string>("Xml", xml));
                ShowErrorMessage(TranslatedText.loginNoDMA);
            } else {
                LibraryErrorLog.LogEvent("LoginDMAFail", new KeyValuePair<string, string>("Xml", xml));
                ShowErrorMessage(TranslatedText.loginDialogErrorFailDma);
            }
            return false;
        }

        /// <summary>
        /// Parses the storage response the same way as HandleSubAccounts, with three differences:
        /// the list is always rebuilt, no DMA number is derived, and the install account id is left
        /// unchanged.
        /// </summary>
        bool HandleStorageAccounts(string xml) {
            if (xml.StartsWith("::")) {
                ShowErrorMessage(xml);
                return false;
            }

            if (Network.CheckXmlStringValidity(xml, "accountID") && Network.CheckXmlStringValidity(xml, "SubAccount") || Network.CheckXmlStringValidity(xml, "id")) {
                XmlDocument xmlDoc = new XmlDocument() { XmlResolver = null };
                xmlDoc.LoadXml(xml);

                System.Xml.XmlNodeList subAccountIdNodeList = xmlDoc.GetElementsByTagName("accountID");
                if (subAccountIdNodeList.Count > 0) {
                    // The install account's id stays as HandleSubAccounts set it.
                    subAccountIdNodeList = xmlDoc.GetElementsByTagName("SubAccount");
                    Credentials.listOfStorageLocationAccounts = new List<Credentials.DmaAccountContent>();
                    for (var i = 0; i < subAccountIdNodeList.Count; i++) {
                        XmlNode subAccountNode = subAccountIdNodeList.Item(i);
                        XmlNode subAccountNodeIdNode = subAccountNode.SelectSingleNode("SubAccountID");
                        XmlNode subAccountNodeNameNode = subAccountNode.SelectSingleNode("SubAccountName");
                        XmlNode subAccountNodeDescriptionNode = subAccountNode.SelectSingleNode("SubAccountDescription");
                        XmlNode subAccountLatitudeNode = subAccountNode.SelectSingleNode("SubAccountCentreLatitude");
                        XmlNode subAccountLongitudeNode = subAccountNode.SelectSingleNode("SubAccountCentreLongitude");
                        var subAccountToAdd = new Credentials.DmaAccountContent() { id = subAccountNodeIdNode.InnerText, name = subAccountNodeNameNode.InnerText, description = GetInnerTextFromNode(subAccountNodeDescriptionNode), latitude = GetInnerTextFromNode(subAccountLatitudeNode), longitude = GetInnerTextFromNode(subAccountLongitudeNode) };
                        Credentials.listOfStorageLocationAccounts.Add(subAccountToAdd);
                    }
                    ParseMinimumPhotosFromXml(xmlDoc, xml);
                    LibraryErrorLog.LogEvent("LoginNumberOfStorageAccounts", new KeyValuePair<string, string>("StorageAccountCount", Credentials.listOfStorageLocationAccounts.Count.ToString()), new KeyValuePair<string, string>("MinPhotos", PageTabs.minNumberOfPhotosToTake.ToString()));
                    return true;
                }

                ShowErrorMessage(xmlDoc);
                return false;
            }

            if (!Network.CheckXmlStringValidity(xml, "SubAccount")) {
                LibraryErrorLog.LogEvent("LoginNoStorageAccounts", new KeyValuePair<string, string>("Xml", xml));
                ShowErrorMessage(TranslatedText.loginNoDMA);
            } else {
                LibraryErrorLog.LogEvent("LoginStorageAccountsFail", new KeyValuePair<string, string>("Xml", xml));
                ShowErrorMessage(TranslatedText.loginDialogErrorFailDma);
            }
            return false;
        }

        /// <summary>
        /// Sets the minimum number of photos to take. It falls back to 3 when the element is absent
        /// or blank, or when its value is negative. Example: '5' gives 5, '0' gives 0 and '-2'
        /// gives 3.
        /// </summary>
        void ParseMinimumPhotosFromXml(System.Xml.XmlDocument xmlDocument, string xml) {
            if (Network.CheckXmlStringValidity(xml, "MinimumPhoto")) {
                System.Xml.XmlNodeList minPhotosNodeList = xmlDocument.GetElementsByTagName("MinimumPhoto");
                if (minPhotosNodeList.Count == 0 || string.IsNullOrWhiteSpace(GetInnerTextFromNode(minPhotosNodeList[0]))) {
                    PageTabs.minNumberOfPhotosToTake = 3;
                } else {
                    var minNum = Convert.ToInt32(GetInnerTextFromNode(minPhotosNodeList[0]));
                    PageTabs.minNumberOfPhotosToTake = minNum >= 0 ? minNum : 3;
                }
            } else {
                PageTabs.minNumberOfPhotosToTake = 3;
            }
        }

        /// <summary>
        /// Parses a table response and dispatches to the handler for its item element. XML that
        /// fails to parse, or a document without the expected item element, ends in one error
        /// message. That message joins the general prefix, a table-specific part and the common
        /// ending.
        /// </summary>
        bool TablePropertyHandler(TableProperty property, string xml) {
            System.Xml.XmlDocument xmlDocument = null;
            try {
                xmlDocument = new System.Xml.XmlDocument() { XmlResolver = null };
                xmlDocument.LoadXml(xml);
            } catch {
                //Just in case the xml string is not parsed properly then move on with execution
            }
            // Built up piece by piece, so the table-specific text must be appended before the
            // common ending below.
            var errorMessage = TranslatedText.serverFailedToGet;
            if (xmlDocument != null) {
                switch (property) {
                    case TableProperty.DIAMETER:
                        if (Network.CheckXmlStringValidity(xml, "pipesizeItem")) {
                            return HandlePipeDiameter(xmlDocument);
                        }
                        errorMessage += TranslatedText.serverFailedToGetPD;
                        break;
                    case TableProperty.MATERIAL:
                        if (Network.CheckXmlStringValidity(xml, "pipematerialItem")) {
                            return HandlePipeMaterial(xmlDocument);
                        }
                        errorMessage += TranslatedText.serverFailedToGetPM;
                        break;
                    case TableProperty.CHAMBER_TYPE:
                        if (Network.CheckXmlStringValidity(xml, "chambertypesItem")) {
                            return HandleChamberType(xmlDocument);
                        }
                        errorMessage += TranslatedText.serverFailedToGetCT;
                        break;
                    case TableProperty.SOFTWARE:
                        if (Network.CheckXmlStringValidity(xml, "softwarelookupItem")) {
                            return HandleSoftwareLookup(xmlDocument);
                        }
                        errorMessage += "list of device types.";
                        break;
                    default:
                        return false;
                }
            }
            errorMessage += TranslatedText.serverFailedToGetEnd;
            ShowErrorMessage(errorMessage);
            return false;
        }

        /// <summary>
        /// Reads id, metric and imperial text from the first three children of each pipesizeItem by
        /// position, so the server's element order matters. The array is then sorted by the metric
        /// number left after removing the localized millimetre unit; for example, values giving 150
        /// and 25 end up as 25 then 150.
        /// </summary>
        bool HandlePipeDiameter(System.Xml.XmlDocument document) {
            System.Xml.XmlNodeList pipeDiameterNodeList = document.GetElementsByTagName("pipesizeItem");
            if (pipeDiameterNodeList.Count > 0) {
                Credentials.arrayOfPipeDiameters = new Credentials.PipeDiameter[pipeDiameterNodeList.Count];
                Credentials.arrayOfPipeDiametersMetricImperial = new string[pipeDiameterNodeList.Count];
                for (var i = 0; i < pipeDiameterNodeList.Count; i++) {
                    Credentials.arrayOfPipeDiameters[i].id = pipeDiameterNodeList.Item(i).ChildNodes.Item(0).InnerText;
                    Credentials.arrayOfPipeDiameters[i].diameterMetric = pipeDiameterNodeList.Item(i).ChildNodes.Item(1).InnerText;
                    Credentials.arrayOfPipeDiameters[i].diameterImperial = pipeDiameterNodeList.Item(i).ChildNodes.Item(2).InnerText;
                }

                // order by diameters
                Credentials.arrayOfPipeDiameters = Credentials.arrayOfPipeDiameters
                    .OrderBy(item => Convert.ToInt32(item.diameterMetric.Replace(TranslatedText.UnitsMillimetres, ""))).ToArray();

                // Display strings are built after sorting, so index i in both arrays refers to the
                // same pipe and reads 'imperial (metric)'.
                for (var i = 0; i < Credentials.arrayOfPipeDiameters.Length; i++) {
                    var diameterMetric = Credentials.arrayOfPipeDiameters[i].diameterMetric;
                    var diameterImperial = Credentials.arrayOfPipeDiameters[i].diameterImperial;
                    Credentials.arrayOfPipeDiametersMetricImperial[i] = $"{diameterImperial} ({diameterMetric})";
                }
                return true;
            }

            ShowErrorMessage(document);
            return false;
        }

        /// <summary>
        /// Reads id and material name by child position, keeps the server's order and builds no
        /// display array.
        /// </summary>
        bool HandlePipeMaterial(System.Xml.XmlDocument document) {
            System.Xml.XmlNodeList pipeMaterialNodeList = document.GetElementsByTagName("pipematerialItem");
            if (pipeMaterialNodeList.Count > 0) {
                Credentials.arrayOfPipeMaterial = new Credentials.PipeMaterial[pipeMaterialNodeList.Count];
                for (var i = 0; i < pipeMaterialNodeList.Count; i++) {
                    Credentials.arrayOfPipeMaterial[i].id = pipeMaterialNodeList.Item(i).ChildNodes.Item(0).InnerText;
                    Credentials.arrayOfPipeMaterial[i].materialName = pipeMaterialNodeList.Item(i).ChildNodes.Item(1).InnerText;
                }
                return true;
            }

            ShowErrorMessage(document);
            return false;
        }

        /// <summary>
        /// Reads id, code and description by child position and builds 'code (description)' display
        /// strings in the server's order.
        /// </summary>
        bool HandleChamberType(System.Xml.XmlDocument document) {
            XmlNodeList chamberTypeNodeList = document.GetElementsByTagName("chambertypesItem");
            if (chamberTypeNodeList.Count > 0) {
                Credentials.arrayOfChamberType = new Credentials.ChamberType[chamberTypeNodeList.Count];
                Credentials.arrayOfChamberTypeCodeAndDesc = new string[chamberTypeNodeList.Count];
                for (var i = 0; i < chamberTypeNodeList.Count; i++) {
                    Credentials.arrayOfChamberType[i].id = chamberTypeNodeList.Item(i).ChildNodes.Item(0).InnerText;
                    Credentials.arrayOfChamberType[i].code = chamberTypeNodeList.Item(i).ChildNodes.Item(1).InnerText;
                    Credentials.arrayOfChamberType[i].description = chamberTypeNodeList.Item(i).ChildNodes.Item(2).InnerText;
                    var chamberCode = Credentials.arrayOfChamberType[i].code;
                    var chamberDesc = Credentials.arrayOfChamberType[i].description;
                    Credentials.arrayOfChamberTypeCodeAndDesc[i] = $"{chamberCode} ({chamberDesc})";
                }
                return true;
            }

            ShowErrorMessage(document);
            return false;
        }

        /// <summary>
        /// Reads id, firmware, product and alarm code from the first four children of each item, by
        /// position.
        /// </summary>
        bool HandleSoftwareLookup(System.Xml.XmlDocument document) {
            System.Xml.XmlNodeList softwareTypesNodeList = document.GetElementsByTagName("softwarelookupItem");
            if (softwareTypesNodeList.Count > 0) {
                Credentials.arrayOfSoftwareLookup = new Credentials.SoftwareLookup[softwareTypesNodeList.Count];
                for (var i = 0; i < softwareTypesNodeList.Count; i++) {
                    Credentials.arrayOfSoftwareLookup[i].id = softwareTypesNodeList.Item(i).ChildNodes.Item(0).InnerText;
                    Credentials.arrayOfSoftwareLookup[i].firmware = softwareTypesNodeList.Item(i).ChildNodes.Item(1).InnerText;
                    Credentials.arrayOfSoftwareLookup[i].product = softwareTypesNodeList.Item(i).ChildNodes.Item(2).InnerText;
                    Credentials.arrayOfSoftwareLookup[i].alarmCode = softwareTypesNodeList.Item(i).ChildNodes.Item(3).InnerText;
                }
                return true;
            }

            ShowErrorMessage(document);
            return false;
        }

        /// <summary>
        /// Called when a response does not pass the validity check. A response containing 'doctype'
        /// in any letter case, such as an HTML error page, gets the application error text;
        /// anything else gets the unrecognised response text.
        /// </summary>
        void ServerHeaderNotReceived(string response) {
            LibraryErrorLog.LogEvent("LoginResponseNotValid", new KeyValuePair<string, string>("Response", response));
            InfoDialogShow(TranslatedText.genericTitleError, response.ToLower().Contains("doctype") ? TranslatedText.serverTranslationApplicationError : TranslatedText.serverTranslationUnrecognisedResponse);
        }

        /// <summary>
        /// The geolocator must report location as both enabled and available; otherwise a dialog
        /// asks the user to turn on GPS.
        /// </summary>
        bool CheckForLocationServices() {
            if (CrossGeolocator.Current.IsGeolocationEnabled && CrossGeolocator.Current.IsGeolocationAvailable) {
                return true;
            }
            InfoDialogShow(TranslatedText.genericTitleError, TranslatedText.loginDialogErrorGpsEnable);
            return false;
        }

        /// <summary>
        /// Thin wrappers that keep the dialog calls short and tie info dialogs to this page.
        /// </summary>
        private static void LoadingDialogShow(string title, string message) {
            Dialogs.LoadingDialogShow(title, message);
        }

        private static void DismissLoadingDialog() {
            Dialogs.DismissLoadingDialog();
        }

        private void InfoDialogShow(string title, string message) {
            Dialogs.InfoDialogShow(this, title, message);
        }

        /// <summary>
        /// Synchronous network call. Within this page it is reached only from the login thread, so
        /// it does not block the UI.
        /// </summary>
        protected string UploadToServer(string stringApn, string header) {
            return Network.UploadToServer(stringApn, header);
        }

        protected bool HandleResponse(string response, Func<string, bool> handler, Action<string> handlerOnFail = null) {
            return Network.HandleResponse(response, handler, handlerOnFail);
        }

        /// <summary>
        /// Table variant of the response check. The literal 'failed', or a response that fails the
        /// XML check, goes to handlerOnFail and returns false; otherwise the handler receives the
        /// property and the text.
        /// </summary>
        protected bool HandleResponse(string response, TableProperty property, Func<TableProperty, string, bool> handler, Action<string> handlerOnFail) {
            if (response != "failed" && Network.CheckXmlStringValidity(response)) {
                return handler(property, response);
            }
            if (handlerOnFail != null) {
                handlerOnFail(response);
            }
            return false;
        }

        /// <summary>
        /// Returns '' for a missing node or one without children, so optional XML elements read as
        /// empty text.
        /// </summary>
        static string GetInnerTextFromNode(XmlNode node) {
            return (node != null && node.ChildNodes.Count > 0) ? node.InnerText : "";
        }

        /// <summary>
        /// Masks the password value for logging. Example:
        /// 'username=a&amp;password=secret&amp;software=x' becomes
        /// 'username=a&amp;password=***&amp;software=x'. The match must be at the start of the
        /// string or after '&amp;', so a parameter such as 'newpassword=' is left alone. Null and
        /// empty headers are returned unchanged.
        /// </summary>
        static string RedactPassword(string header) {
            return string.IsNullOrEmpty(header) ? header : System.Text.RegularExpressions.Regex.Replace(header, "(^|&)password=[^&]*", "$1password=***");
        }

        /// <summary>
        /// Removes every '::' marker before display but logs the message with its markers. An empty
        /// message is replaced by the generic unexpected-response text.
        /// </summary>
        void ShowErrorMessage(string message) {
            if (string.IsNullOrEmpty(message)) {
                message = TranslatedText.serverUnexpectedResponse1;
            }
            InfoDialogShow(TranslatedText.genericTitleLogin, message.Replace("::", ""));
            LibraryErrorLog.LogEvent("LoginResponseFail", new KeyValuePair<string, string>("Message", message));
        }

        /// <summary>
        /// The error text comes from the first id element, or the generic text when there is none.
        /// A message starting with 'account not accessible', in any letter case, gets extra help
        /// that names the install account and the username.
        /// </summary>
        void ShowErrorMessage(XmlDocument xmlDoc) {
            System.Xml.XmlNodeList errorNode = xmlDoc.GetElementsByTagName("id");
            string message = "";
            if (errorNode.Count > 0) {
                message = errorNode.Item(0).InnerText;
            } else if (string.IsNullOrEmpty(message)) {
                message = TranslatedText.serverUnexpectedResponse1;
            }

            if (message.ToLower().StartsWith("account not accessible")) {
                message += "\n\n" + String.Format(TranslatedText.loginDialogErrorAccountName, Credentials.installAccountName, FieldUsername.Text);
            }
            ShowErrorMessage(message);
        }

        /// <summary>
        /// Biometric success callback. It loads the stored username and password, then on the main
        /// thread fills both fields and runs the normal login. The Completed handlers are detached
        /// while Text is set and reattached afterwards. On Android the wait dialog is closed before
        /// login starts.
        /// </summary>
        public async void AuthenticationSuccessful() {
            System.Console.WriteLine("Bio auth success");
            var username = await GetStoredUsernameAsync();
            var password = await GetStoredPasswordAsync();
            Device.BeginInvokeOnMainThread(async () => {
                FieldUsername.Completed -= FieldUsername_Completed;
                FieldUsername.Text = username;
                FieldUsername.Completed += FieldUsername_Completed;
                FieldPassword.Completed -= FieldPassword_Completed;
                FieldPassword.Text = password;
                FieldPassword.Completed += FieldPassword_Completed;
                if (App.Instance.IsOnAndroid) {
                    await Dialogs.LoadingDismissAsync();
                }
                await LoginProcedure();
            });
        }

        /// <summary>
        /// A dialog is shown only when a reason was given and IsCancelled does not report a cancel.
        /// </summary>
        public async void AuthenticationFailed(string reason) {
            await BioAuthEnded("failed", reason, CrossBiometrics.AuthFailedTitle, reason != null && !CrossBiometrics.Current.IsCancelled());
        }

        /// <summary>
        /// Error and help messages are always shown to the user.
        /// </summary>
        public async void AuthenticationError(string errorMsg) {
            await BioAuthEnded("error", errorMsg, CrossBiometrics.AuthErrorTitle);
        }

        public async void AuthenticationHelp(string helpMsg) {
            await BioAuthEnded("help", helpMsg, CrossBiometrics.AuthFailedTitle);
        }

        /// <summary>
        /// Common end of a biometric attempt. It writes a console line, closes the Android wait
        /// dialog opened in BiometricLogin, and shows a dialog when tellTheUser is true.
        /// </summary>
        async Task BioAuthEnded(string eventType, string message, string dialogTitle, bool tellTheUser = true) {
            System.Console.WriteLine($"Bio auth {eventType} ({_biometryType}) - {message}");
            if (App.Instance.IsOnAndroid) {
                await Dialogs.LoadingDismissAsync();
            }
            if (tellTheUser) {
                Dialogs.InfoDialogShow(this, dialogTitle, message);
            }
        }

        /// <summary>
        /// The SecureStorage service uses the Keychain in iOS and KeyStore in Android.
        /// Use Settings to store more volatile data.
        /// </summary>
        private async void StoreUsernameAsync() {
            // async void, so the caller does not wait for the write. The text stored is the
            // username field as it is when the call starts, already trimmed by LoginProcedure.
            await SecureStorage.SetAsync(USER_NAME_KEY, FieldUsername.Text);
        }
        /// <summary>
        /// Null when nothing has been stored, which OnAppearing and BiometricLogin treat as no
        /// biometric login.
        /// </summary>
        private async Task<string> GetStoredUsernameAsync() {
            return await SecureStorage.GetAsync(USER_NAME_KEY);
        }

        /// <summary>
        /// The SecureStorage service uses the Keychain in iOS and KeyStore in Android.
        /// Use Settings to store more volatile data.
        /// </summary>
        private async void StorePasswordAsync() {
            await SecureStorage.SetAsync(PASSWORD_KEY, FieldPassword.Text);
        }
        private async Task<string> GetStoredPasswordAsync() {
            return await SecureStorage.GetAsync(PASSWORD_KEY);
        }

        /// <summary>
        /// Puts the token, its parsed expiry and the account id into Credentials, and saves the
        /// token and the raw expiry text in secure storage. A null response changes nothing.
        /// </summary>
        async Task OnGetTokenSuccessAsync(TokenResponse tokenResponse) {
            if (tokenResponse != null) {
                Credentials.token = tokenResponse.AccessToken;
                Credentials.tokenExpiryDate = DateTime.Parse(tokenResponse.ExpirationDate);
                Credentials.parentAccountId = tokenResponse.AccountId;
                await SecureStorage.SetAsync("TokenKey", tokenResponse.AccessToken);
                await SecureStorage.SetAsync("TokenExpiryKey", tokenResponse.ExpirationDate);
            }
        }
        /// <summary>
        /// Reads back the value OnGetTokenSuccessAsync saved under the same key.
        /// </summary>
        private async Task<string> GetStoredTokenAsync() {
            return await SecureStorage.GetAsync("TokenKey");
        }
        private async Task<string> GetStoredTokenExpiryAsync() {
            return await SecureStorage.GetAsync("TokenExpiryKey");
        }

        /// <summary>
        /// Cancel in dialog mode resolves the waiting ShowDialog call with false.
        /// </summary>
        void DialogCancel_Clicked(object sender, EventArgs args) {
            SetDialogCompletion(false);
        }

        /// <summary>
        /// Shows this page modally over the app's main page and waits until SetDialogCompletion
        /// supplies the result: true after a successful login, false on cancel. The field is
        /// cleared before the page is popped, so a later completion call does nothing.
        /// </summary>
        public async Task<bool> ShowDialog(bool useAnimation = true) {
            dialogCompletionTask = new TaskCompletionSource<bool>();
            Device.BeginInvokeOnMainThread(async () => {
                await App.Instance.MainPage.Navigation.PushModalAsync(this, useAnimation);
            });
            var result = await dialogCompletionTask.Task;
            dialogCompletionTask = null;
            Device.BeginInvokeOnMainThread(async () => {
                await Navigation.PopModalAsync(useAnimation);
            });
            return result;
        }
        /// <summary>
        /// Does nothing when no dialog is waiting.
        /// </summary>
        public void SetDialogCompletion(bool success) {
            dialogCompletionTask?.SetResult(success);
        }
    }
}
