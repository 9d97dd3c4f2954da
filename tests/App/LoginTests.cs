/*
 * Drives the login page through AppDriver against a DataServer: server settings, XML and JSON
 * logins, a change of user, reports sent at login, biometric login, logout and the refused logins.
 * Most tests start the app and log in through the driver. Tests that need files in place before
 * start use Prepare, write the files, then Launch. Results are read from the static Credentials
 * and Settings, SecureStorage, the SQLite tables and the server's state. The "App" collection
 * keeps these tests from running in parallel with the install tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using GeoInstallerX.Helpers;
using GeoInstallerX.Models;
using GeoInstallerX.Services.Photo;
using GeoInstallerX.ViewModels;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace GeoInstallerX.Tests.App
{
    /// <summary>
    /// The login page against the server stand-in: server settings, the XML and JSON logins with their
    /// account and table steps, a change of user, reports sent at login, biometrics, the login as a
    /// dialog, logout, and the error paths with their dialogs.
    /// </summary>
    [Collection("App")]
    public class LoginTests
    {
        /// <summary>
        /// Server settings entered on the configuration page are stored, read back by the login
        /// page, and kept across a sleep and relaunch.
        /// </summary>
        [Fact]
        public async Task ServerSettingsAreStoredAndReadBackByTheLoginPage()
        {
            await using var app = await AppDriver.Start();
            var login = await app.WaitForPage<PageLogIn>();
            // Without an install account, the login page shows the invalid name text in its
            // warning colour.
            await app.WaitUntil(() => WarningLabel(login)?.Text == TranslatedText.loginDialogErrorInvalidName, "the missing account warning");

            await app.OnMain(() => ((IMenuItemController)login.ToolbarItems[0]).Activate());
            var settings = await app.WaitForPage<PageConfigureServer>();
            await app.OnMain(() =>
            {
                // Spaces around the comma are trimmed. "southwater , northwater" is stored as
                // "southwater,northwater" and the active account is the last name, "northwater".
                settings.FindByName<Entry>("FieldInstallAccount").Text = "southwater , northwater";
                settings.FindByName<Entry>("FieldStorageAccount").Text = "northstores";
                ((IMenuItemController)settings.ToolbarItems[0]).Activate();
            });
            // A blank URL keeps the settings page open. There is no event to wait for, so a short
            // delay comes before the check that it is still shown.
            await Task.Delay(200);
            Assert.Same(settings, app.Shown());
            Assert.True(await app.OnMain(() => settings.FindByName<Label>("LabelWarningBlankUrl").IsVisible));

            await app.OnMain(() =>
            {
                settings.FindByName<Entry>("FieldServerUrl").Text = AppDriver.ServerUrl;
                ((IMenuItemController)settings.ToolbarItems[0]).Activate();
            });
            await app.WaitForPage<PageLogIn>();
            await app.WaitUntil(() => Credentials.installAccountName == "northwater" && WarningLabel(login) == null, "the settings read back");
            Assert.Equal("southwater,northwater", Credentials.installAccountNameDisplay);
            Assert.Equal("northstores", Credentials.storageAccountName);
            Assert.Equal(AppDriver.ServerUrl, Credentials.serverUrlDisplay);

            // Sleeping and relaunching proves that the URL comes back from storage, not from
            // memory.
            await app.OnMain(() => app.App.SendSleep());
            await app.Launch();
            login = await app.WaitForPage<PageLogIn>();
            await app.OnMain(() => ((IMenuItemController)login.ToolbarItems[0]).Activate());
            settings = await app.WaitForPage<PageConfigureServer>();
            Assert.Equal(AppDriver.ServerUrl, await app.OnMain(() => settings.FindByName<Entry>("FieldServerUrl").Text));
        }

        /// <summary>
        /// The warning is the first visible Label drawn in the WarningColour resource. It is null
        /// when no warning is shown.
        /// </summary>
        private static Label WarningLabel(PageLogIn login) =>
            login.Descendants().OfType<Label>().FirstOrDefault(l => l.IsVisible && l.TextColor == (Color)Application.Current.Resources["WarningColour"]);

        /// <summary>
        /// Below 2.15 the credentials go to loggerupdateapi.ashx (a 2.14 server has no userapi.ashx); from
        /// 2.23 the user settings go with them. The software lookup table is fetched only from a server
        /// released on or after 20 March 2018.
        /// </summary>
        [Theory]
        [InlineData("2.14", 1500000000L)]
        [InlineData("2.23", 1700000000L)]
        public async Task LoginOnAnXmlOnlyServerRunsTheAccountAndTableSteps(string version, long releaseDate)
        {
            // The seed data is copied with its release date replaced, so one server can pass for
            // an older or a newer release.
            await using var app = await AppDriver.Start();
            var seed = Path.Combine(app.Home, "seed.json");
            File.WriteAllText(seed, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")).Replace("1700000000", releaseDate.ToString()));
            var server = await app.StartServer("--version", version, "--jsonapi", "false", "--data", seed);
            // Cleared first, so the check below sees only what this login fetched.
            Credentials.arrayOfSoftwareLookup = null;

            await app.LogIn(server: server, installAccount: "northstores,northwater");

            Assert.False(Credentials.UsingNewApi);
            Assert.Equal(version, Credentials.serverVersion);
            Assert.Contains("DMA12 (Riverside)", Credentials.arrayOfDmaNameAndDesc);
            Assert.Contains("DMA15 (Hilltop)", Credentials.arrayOfDmaNameAndDesc);
            Assert.Equal(new[] { "Depot A", "Depot A shelf 1", "Van 1" }, Credentials.listOfStorageLocationAccounts.Select(a => a.name));
            Assert.Equal(0, PageTabs.minNumberOfPhotosToTake);
            Assert.Equal(4, Credentials.arrayOfPipeMaterial.Length);
            Assert.Equal("3\" (75mm)", Credentials.arrayOfPipeDiametersMetricImperial[0]);
            Assert.Equal("FH (Fire hydrant)", Credentials.arrayOfChamberTypeCodeAndDesc[0]);
            // The lookup is expected to hold two entries only when the release date is at least
            // 1521500000. That is true for 1700000000 and false for 1500000000.
            Assert.Equal(releaseDate >= 1521500000, Credentials.arrayOfSoftwareLookup?.Length == 2);

            var sent = app.ServerState(server).Users.Single(u => u.Username == "alice").Settings;
            var stored = LibrarySQLiteDatabase.GetAllUserSettings();
            // On 2.23 the user settings reach the server, including the server URL, and the three
            // local settings are marked uploaded. On 2.14 nothing is sent or stored.
            if (version == "2.23")
            {
                Assert.Contains(new System.Collections.Generic.KeyValuePair<string, string>("LGIT_ServerUrl", server), sent);
                Assert.Equal(new[] { "InstallAccount", "ServerUrl", "StorageLocation" }, stored.Select(s => s.Key).OrderBy(k => k));
                Assert.All(stored, s => Assert.True(s.Uploaded));
            }
            else
            {
                Assert.Empty(sent);
                Assert.Empty(stored);
            }
        }

        /// <summary>
        /// On the JSON API the token is held in SecureStorage, is known to the server, and expires
        /// in the future. The DMA and chamber tables are loaded.
        /// </summary>
        [Fact]
        public async Task LoginOnTheJsonApiServerOpensTheMainTabs()
        {
            await using var app = await AppDriver.Start();
            await app.LogIn();
            Assert.True(Credentials.UsingNewApi);
            Assert.Equal(Credentials.token, await SecureStorage.GetAsync(Credentials.TOKEN_KEY));
            Assert.True(app.ServerState().Tokens.ContainsKey(Credentials.token));
            Assert.True(DateTime.Parse(await SecureStorage.GetAsync(Credentials.TOKEN_EXPIRY_KEY)) > DateTime.UtcNow);
            Assert.Contains(Credentials.listOfDmas, d => d.dmaNumber == "12");
            Assert.Equal(3, Credentials.arrayOfChamberType.Length);
        }

        /// <summary>
        /// Logging in as another user warns of unsent data. Yes deletes the unsent records and
        /// their photo files, and No keeps them. Either way the sites table is emptied and the last
        /// sync time is reset.
        /// </summary>
        [Theory]
        [InlineData("Yes")]
        [InlineData("No")]
        public async Task AChangeOfUserWarnsOfUnsentDataAndClearsTheSiteTable(string answer)
        {
            await using var app = await AppDriver.Start();
            await app.LogIn();
            // An unsent logger, a stored site, a photo file with its row, and a nonzero sync time,
            // so each kind of clearing can be seen.
            LibrarySQLiteDatabase.InsertOrUpdateLoggerInfo(new LoggerInfo { SmsNumber = "447700900003", SiteId = "NW-003", PosixTime = 1 });
            LibrarySQLiteDatabase.InsertOrUpdateSiteWithId(new SiteDetails { SiteIdDatabase = 1001, SiteId = "NW-001", SmsNumber = "447700900001" });
            var photos = new PhotoManager(LibrarySQLiteDatabase.CreatePhotoRepository(), false);
            var photoFile = Path.Combine(photos.PicturesRoot, "p1.jpg");
            File.WriteAllBytes(photoFile, new byte[] { 1 });
            LibrarySQLiteDatabase.CreatePhotoRepository().Add(new ViewModelPhotoList { SmsNumber = "447700900003", FileName = "p1.jpg", PhotoPath = photoFile, PhotoTime = 1 });
            // The settings are written and read on the main thread.
            await app.OnMain(() => Settings.TimeOfLastServerSync = 1000);

            await app.OnMain(GeoInstallerX.App.LogOut);
            // The answer is queued before the login that raises the unsent data warning.
            app.Answer(answer);
            await app.LogIn("bob", "bob123");

            Assert.Contains(app.Dialogs, d => d.Message == TranslatedText.loginDialogWarningUnsentData);
            Assert.Equal(answer == "Yes" ? 0 : 1, LibrarySQLiteDatabase.GetLoggersFromTable(true).Count);
            Assert.Equal(answer == "Yes", !File.Exists(photoFile));
            Assert.Empty(LibrarySQLiteDatabase.GetItemsFromTable<SiteDetails>(LibrarySQLiteDatabase.TableNameSites));
            Assert.Equal(0, await app.OnMain(() => Settings.TimeOfLastServerSync));
        }

        /// <summary>
        /// Files written before Launch: a crash report and a log from two days ago. Login sends the
        /// report as "email" and the log as "log", then deletes both.
        /// </summary>
        [Fact]
        public async Task CrashReportsAndDayOldLogsAreSentAtLoginAndDeleted()
        {
            await using var app = AppDriver.Prepare();
            var crash = Path.Combine(app.DataFolder, "crash_20240101-120000-000.txt");
            var oldLog = Path.Combine(app.DataFolder, "log_" + DateTime.Now.AddDays(-2).ToString("yyyy-MM-dd") + ".csv");
            File.WriteAllText(crash, "Time: 2024-01-01\tDetail: boom");
            File.WriteAllText(oldLog, "Time,Event,Properties\n");
            await app.Launch();
            await app.LogIn();

            Assert.False(File.Exists(crash));
            Assert.False(File.Exists(oldLog));
            var received = app.ServerState().Received;
            Assert.Contains(received, r => r.Kind == "email" && System.Text.Encoding.UTF8.GetString(r.Content).Contains("Detail: boom"));
            Assert.Contains(received, r => r.Kind == "log" && r.Name.EndsWith(Path.GetFileName(oldLog)));
        }

        /// <summary>
        /// A crash report the server answers with an error stops the login. The generic error is
        /// shown, the login page stays, and the report file is kept.
        /// </summary>
        [Fact]
        public async Task AnErrorReplyToACrashReportStopsTheLoginAndKeepsTheReport()
        {
            await using var app = AppDriver.Prepare();
            // Larger than the server's form limit, so it answers with an error.
            var crash = Path.Combine(app.DataFolder, "crash_20240101-120000-000.txt");
            File.WriteAllText(crash, new string('x', 5 * 1024 * 1024));
            await app.Launch();
            await app.LogIn(waitForTabs: false);

            await app.WaitForDialog(TranslatedText.serverErrorGeneric);
            await app.WaitUntil(() => app.Shown() is PageLogIn, "the login page");
            Assert.True(File.Exists(crash));
        }

        /// <summary>
        /// The fingerprint stays hidden until one login has stored credentials. After a logout it
        /// appears, and a successful scan logs in with the stored password.
        /// </summary>
        [Fact]
        public async Task BiometricLoginAfterOneLoginFillsTheStoredCredentials()
        {
            await using var app = await AppDriver.Start(("GEOX_BIOMETRICS", "success"));
            // A missing login page counts as visible, which would fail this assertion.
            Assert.False(await app.OnMain(() => (app.Shown() as PageLogIn)?.IsBiometricImageVisible ?? true));
            await app.LogIn();
            await app.OnMain(GeoInstallerX.App.LogOut);

            var login = await app.WaitForPage<PageLogIn>();
            await app.WaitUntil(() => login.IsBiometricImageVisible, "the fingerprint");
            await app.OnMain(() => Tap(Fingerprint(login)));
            await app.WaitUntil(() => app.App.MainPage is NavigationPage n && n.CurrentPage is PageTabs, "the main tabs");
            Assert.Equal("alice123", Credentials.password);
        }

        /// <summary>
        /// A failed scan shows its message. A username other than the stored one is refused before
        /// the main tabs open.
        /// </summary>
        [Fact]
        public async Task BiometricLoginRefusesAFailedFingerAndAnotherUsername()
        {
            await using var app = await AppDriver.Start(("GEOX_BIOMETRICS", "failed"));
            await app.LogIn();
            await app.OnMain(GeoInstallerX.App.LogOut);
            var login = await app.WaitForPage<PageLogIn>();
            await app.WaitUntil(() => login.IsBiometricImageVisible, "the fingerprint");

            await app.OnMain(() => Tap(Fingerprint(login)));
            await app.WaitForDialog("Fingerprint not recognised");

            await app.OnMain(() =>
            {
                login.FindByName<Entry>("FieldUsername").Text = "bob";
                Tap(Fingerprint(login));
            });
            await app.WaitForDialog(TranslatedText.LoginBioAuthWrongUsername);
            Assert.IsType<PageLogIn>(app.Shown());
        }

        /// <summary>
        /// The fingerprint is the page's only Image that carries a gesture recogniser.
        /// </summary>
        private static Image Fingerprint(PageLogIn login) => login.Descendants().OfType<Image>().Single(i => i.GestureRecognizers.Count > 0);

        /// <summary>
        /// The first recogniser is cast to a tap recogniser, and the cast throws if it is another
        /// kind.
        /// </summary>
        private static void Tap(View view) => ((TapGestureRecognizer)view.GestureRecognizers[0]).SendTapped(view);

        /// <summary>
        /// Logout through the toolbar, through the Options row, or by resuming after a long sleep.
        /// Each path leaves the login page alone on the stack with the token, password and stored
        /// token cleared.
        /// </summary>
        [Theory]
        [InlineData("toolbar")]
        [InlineData("options")]
        [InlineData("sleep")]
        public async Task LogoutClearsTheCredentialsAndLeavesOnlyTheLoginPage(string how)
        {
            await using var app = await AppDriver.Start();
            await app.LogIn();
            var tabs = (PageTabs)await app.OnMain(() => ((NavigationPage)app.App.MainPage).CurrentPage);
            switch (how)
            {
                case "toolbar":
                    await app.OnMain(() => ((IMenuItemController)tabs.ToolbarItems.Single(t => t.Text == TranslatedText.toolbarLogOut)).Activate());
                    break;
                case "options":
                    await app.OnMain(() =>
                    {
                        var options = tabs.Children.OfType<PageOptions>().Single();
                        tabs.CurrentPage = options;
                        var table = options.Descendants().OfType<TableView>().Single();
                        var cell = table.Root.SelectMany(section => section).Single(c => c is TextCell t && t.Text == TranslatedText.toolbarLogOut);
                        ((ITableViewController)table).Model.RowSelected(cell);
                    });
                    break;
                case "sleep":
                    // The private sleepTime field is set by reflection, to fake how long the app
                    // slept.
                    var sleepTime = typeof(GeoInstallerX.App).GetField("sleepTime", BindingFlags.Instance | BindingFlags.NonPublic);
                    await app.OnMain(() =>
                    {
                        app.App.SendSleep();
                        // After 59 minutes of sleep, resume keeps the user on the main tabs, as
                        // checked next.
                        sleepTime.SetValue(app.App, DateTime.UtcNow.AddMinutes(-59));
                        app.App.SendResume();
                    });
                    Assert.Same(tabs, await app.OnMain(() => ((NavigationPage)app.App.MainPage).CurrentPage));
                    await app.OnMain(() =>
                    {
                        app.App.SendSleep();
                        // After 61 minutes, resume logs the user out. The limit therefore lies
                        // between these two values.
                        sleepTime.SetValue(app.App, DateTime.UtcNow.AddMinutes(-61));
                        app.App.SendResume();
                    });
                    break;
            }

            // The navigation stack is checked to hold one page, so no main tab page is left
            // beneath the login page.
            await app.WaitUntil(() => app.App.MainPage.Navigation.NavigationStack.Count == 1 && app.Shown() is PageLogIn, "the login page alone");
            Assert.Equal("", Credentials.token);
            Assert.Equal("", Credentials.password);
            Assert.Null(await SecureStorage.GetAsync(Credentials.TOKEN_KEY));
        }

        /// <summary>
        /// Each refusal shows its dialog and leaves the user on the login page.
        /// </summary>
        [Theory]
        [InlineData(nameof(TranslatedText.loginDialogErrorEmpty), "", "", "", "northwater")]
        [InlineData(nameof(TranslatedText.loginDialogErrorInvalidName), "", "", "alice123", "northwater,")]
        [InlineData(nameof(TranslatedText.loginDialogErrorConnection), "GEOX_NETWORK", "none", "alice123", "northwater")]
        [InlineData(nameof(TranslatedText.loginDialogErrorPermissionsRequired), "GEOX_PERMISSIONS", "denied", "alice123", "northwater")]
        [InlineData(nameof(TranslatedText.loginDialogErrorGpsEnable), "GEOX_POSITION", "off", "alice123", "northwater")]
        [InlineData(nameof(TranslatedText.loginDialogErrorURL), "server", "http://127.0.0.1:1", "alice123", "northwater")]
        [InlineData(nameof(TranslatedText.SyncErrorHttpUnauthorised), "", "", "wrong", "northwater")]
        [InlineData("Account not accessible: southwater", "", "", "alice123", "southwater,northwater")]
        public async Task LoginErrorsShowTheirDialogAndStayOnTheLoginPage(string expected, string setting, string value, string password, string installAccount)
        {
            // Only GEOX settings go to the app's start. The "server" case instead passes its URL
            // to LogIn.
            await using var app = await AppDriver.Start(setting.StartsWith("GEOX") ? new[] { (setting, value) } : new (string, string)[0]);
            // The expected name is resolved to a TranslatedText field or property. A literal such
            // as "Account not accessible: southwater" is used as it stands.
            var text = (string)(typeof(TranslatedText).GetField(expected)?.GetValue(null) ?? typeof(TranslatedText).GetProperty(expected)?.GetValue(null) ?? expected);
            await app.LogIn(password: password, server: setting == "server" ? value : null, installAccount: installAccount, waitForTabs: false);

            // Denied permission is also told each time the page appears: on start and on return from the settings.
            await app.WaitUntil(() => { lock (app.Dialogs) return app.Dialogs.Count(d => (d.Message ?? "").Contains(text)) >= (setting == "GEOX_PERMISSIONS" ? 3 : 1); }, "the dialog: " + text);
            await app.WaitUntil(() => app.Shown() is PageLogIn, "the login page");
            Assert.IsType<PageLogIn>(await app.OnMain(() => ((NavigationPage)app.App.MainPage).CurrentPage));
        }
    }
}
