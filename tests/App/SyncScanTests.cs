/*
 * Drives the running app through an AppDriver to check site database sync, barcode scans and the
 * scanner's search page. Results are read from the local DatabaseLoggers table, the stored
 * last-sync time and the dialogs the app raised. OpenTab and Tap are the base steps: switch the
 * tab page, then fire the row or tap recogniser that carries a parameter. Sync, ScanOnInstall,
 * ScanOnSwap and OpenScanSearch build on them to reach each screen. Dialog replies are queued with
 * app.Answer before the action that raises the dialog. Scanner input, network and permission state
 * come from GEOX_ environment variables, and some tests change these mid-test so the next action
 * picks them up.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using GeoInstallerX.Host;
using Xamarin.Forms;
using Xunit;
using ZXing.Net.Mobile.Forms;

namespace GeoInstallerX.Tests.App
{
    /// <summary>Site database sync from the options tab, barcode scans from the install and swap tabs, and the scanner's search page.</summary>
    [Collection("App")]
    public class SyncScanTests
    {
        /// <summary>
        /// Reads the rows of the DatabaseLoggers table as SiteDetails at the moment of the call, so
        /// repeated calls see each change a sync makes.
        /// </summary>
        private static List<SiteDetails> StoredSites() => LibrarySQLiteDatabase.GetItemsFromTable<SiteDetails>("DatabaseLoggers", false, 0);

        /// <summary>
        /// Selects the first child of type T in the tab page and waits until the driver reports
        /// that page. The casts require the main page to be a NavigationPage whose current page is
        /// the PageTabs; any other layout throws InvalidCastException.
        /// </summary>
        private static async Task<T> OpenTab<T>(AppDriver app) where T : Page
        {
            await app.OnMain(() =>
            {
                // The tab switch runs inside OnMain because page properties are changed on the
                // main thread.
                var tabs = (PageTabs)((NavigationPage)app.App.MainPage).CurrentPage;
                tabs.CurrentPage = tabs.Children.OfType<T>().First();
            });
            return await app.WaitForPage<T>();
        }

        /// <summary>Taps the view, or the table row, whose tap recogniser or cell carries this parameter (or holds this label).</summary>
        private static Task Tap(AppDriver app, Page page, object parameter) => app.OnMain(() =>
        {
            // Table rows are tried first: a TextCell matches when its CommandParameter equals the
            // parameter, and a ViewCell matches when the parameter is a Label inside its view.
            // RowSelected then selects the row the way a user tap would.
            var table = page.Descendants().OfType<TableView>().FirstOrDefault();
            var cells = table?.Root.SelectMany(section => section).ToList() ?? new List<Cell>();
            var cell = cells.FirstOrDefault(c => c is TextCell t && Equals(t.CommandParameter, parameter) ||
                                                 c is ViewCell v && parameter is Label label && v.View.Descendants().Contains(label));
            if (cell != null)
            {
                ((ITableViewController)table).Model.RowSelected(cell);
                return;
            }
            // When no row matches, the page's descendants are searched, and so are each ViewCell's
            // view and that view's descendants. First throws InvalidOperationException when no tap
            // recogniser carries the parameter.
            var rows = cells.OfType<ViewCell>().Select(c => c.View);
            var view = page.Descendants().Concat(rows.SelectMany(v => v.Descendants().Prepend(v))).OfType<View>()
                .First(v => v.GestureRecognizers.OfType<TapGestureRecognizer>().Any(g => Equals(g.CommandParameter, parameter)));
            // Fires the first tap recogniser of the matched view, which need not be the recogniser
            // whose parameter matched if the view has several.
            view.GestureRecognizers.OfType<TapGestureRecognizer>().First().SendTapped(view);
        });

        /// <summary>
        /// Opens the options tab and taps the row holding the LastSynchroniseText label, which
        /// starts a sync. The page is returned so the caller can read the label's sync time later.
        /// </summary>
        private static async Task<PageOptions> Sync(AppDriver app)
        {
            var options = await OpenTab<PageOptions>(app);
            await Tap(app, options, await app.OnMain(() => options.FindByName<Label>("LastSynchroniseText")));
            return options;
        }

        /// <summary>Chooses an environment and a new install on the install tab, then taps the scan icon of the SMS number row.</summary>
        private static async Task<PageInstall> ScanOnInstall(AppDriver app)
        {
            var page = await app.WaitForPage<PageInstall>();
            // The environment answer is queued before the tap, because the tap raises the dialog
            // that consumes it.
            app.Answer(TranslatedText.EnvironmentTypeCleanWater);
            // The environment chooser is taken to be the first StackLayout tap recogniser without
            // a Command, and it is tapped with a null view.
            await app.OnMain(() => page.Descendants().OfType<StackLayout>().SelectMany(s => s.GestureRecognizers).OfType<TapGestureRecognizer>().First(g => g.Command == null).SendTapped(null));
            await app.WaitUntil(() => !page.IsEnvironmentWarningVisible, "the environment");
            app.Answer(TranslatedText.labelInstallTypeNew);
            // "InstallType" is the parameter the install type row carries. The wait below checks
            // that the queued answer was applied.
            await Tap(app, page, "InstallType");
            await app.WaitUntil(() => page.InstallType == TranslatedText.labelInstallTypeNew, "the install type");
            // The SMS number row is matched by its label text as the parameter, and tapping it
            // opens the scanner.
            await Tap(app, page, TranslatedText.labelSmsNumber);
            return page;
        }

        /// <summary>Taps the scan icon of the swap tab's old device; gives the text its row then shows.</summary>
        private static async Task<Func<string>> ScanOnSwap(AppDriver app)
        {
            var page = await OpenTab<PageLoggerSwap>(app);
            await Tap(app, page, TranslatedText.deviceSwapFieldOldSms);
            // The row is looked up once. The returned function reads SubText on every call, so
            // callers can poll it until the scan has been resolved.
            var row = await app.OnMain(() => page.Descendants().OfType<ViewListItemCell>().First(c => c.Text == TranslatedText.deviceSwapFieldOldSms));
            return () => row.SubText;
        }

        private static async Task<(PageScanSearch, Func<string>)> OpenScanSearch(AppDriver app)
        {
            // The scanner's single toolbar item opens the search page. Single throws when the
            // scanner has no toolbar item or more than one.
            var oldSms = await ScanOnSwap(app);
            var scanner = await app.WaitForPage<ZXingScannerPage>();
            await app.OnMain(() => ((IMenuItemController)scanner.ToolbarItems.Single()).Activate());
            // The page offers a sync as it appears, so the loading dialog may already cover it.
            PageScanSearch search = null;
            // The page is captured by the assignment inside the predicate, so the polled value is
            // the one returned.
            await app.WaitUntil(() => (search = app.App.MainPage.Navigation.NavigationStack.OfType<PageScanSearch>().FirstOrDefault()) != null, "the search page");
            return (search, oldSms);
        }

        /// <summary>The sync the search page offered has ended and searching is allowed; its success alert comes up just before.</summary>
        private static async Task WaitForSyncOnSearchPage(AppDriver app, PageScanSearch page)
        {
            // The success alert is awaited first. The private isSearchAllowed field is then read
            // by reflection; if that field is renamed, GetField returns null and GetValue throws.
            await app.WaitForDialog(TranslatedText.settingsDialogInfoSyncSuccess);
            var allowed = typeof(PageScanSearch).GetField("isSearchAllowed", BindingFlags.Instance | BindingFlags.NonPublic);
            await app.WaitUntil(() => (bool)allowed.GetValue(page), "the search to be allowed");
        }

        /// <summary>
        /// Sets the search bar's text and presses its search button through the controller
        /// interface, which runs the page's search handler on the main thread.
        /// </summary>
        private static Task Search(AppDriver app, PageScanSearch page, string text) => app.OnMain(() =>
        {
            var bar = page.FindByName<SearchBar>("DatabaseSearchBar");
            bar.Text = text;
            ((ISearchBarController)bar).OnSearchButtonPressed();
        });

        /// <summary>
        /// Waits until the result list is visible and has an ItemsSource, then copies the items as
        /// SiteDetails. Cast throws when the items are of another type.
        /// </summary>
        private static async Task<List<SiteDetails>> WaitForResults(AppDriver app, PageScanSearch page)
        {
            var list = await app.OnMain(() => page.FindByName<ListView>("ListOfSearchItems"));
            await app.WaitUntil(() => list.IsVisible && list.ItemsSource != null, "the search results");
            return await app.OnMain(() => list.ItemsSource.Cast<SiteDetails>().ToList());
        }

        /// <summary>
        /// Inserts the site or updates it by its database id. The address is derived from the name,
        /// so "OLD-1" gets "OLD-1 road", and the owner is always 101.
        /// </summary>
        private static void StoreSite(int id, string name, string sms, string serial) =>
            LibrarySQLiteDatabase.InsertOrUpdateSiteWithId(new SiteDetails { SiteIdDatabase = id, SiteId = name, SmsNumber = sms, SerialNumber = serial, SiteAddress = name + " road", OwnerId = 101 });

        [Fact]
        public async Task SyncReplacesTheSitesWithTheAccountsSitesAndShowsTheTime()
        {
            await using var app = await AppDriver.Start();
            await app.LogIn();
            // Site 9001 is stored before the sync, so its absence afterwards shows that the sync
            // replaces the table rather than adding to it.
            StoreSite(9001, "OLD-1", "447700999999", "9999999");
            var options = await Sync(app);
            await app.WaitForDialog(TranslatedText.settingsDialogInfoSyncSuccess);
            Assert.Equal(new[] { "NW-001", "NW-002", "NW-003" }, StoredSites().Select(s => s.SiteId).OrderBy(s => s));
            Assert.Equal("447700900001", StoredSites().Single(s => s.SiteId == "NW-001").SmsNumber);
            // The expected label text is the stored sync time, read as Unix seconds at a zero UTC
            // offset and formatted with DATE_FORMAT_DATE_TIME.
            var shown = DateTimeOffset.FromUnixTimeSeconds(Helpers.Settings.TimeOfLastServerSync).ToString(ClassSharedCode.DATE_FORMAT_DATE_TIME);
            await app.WaitUntil(() => options.FindByName<Label>("LastSynchroniseText").Text == shown, "the sync time");
            // The stored sync time must fall within the last 120 seconds of local time.
            Assert.InRange(Helpers.Settings.TimeOfLastServerSync, (int)ClassSharedCode.GetLocalUnixTimestamp() - 120, (int)ClassSharedCode.GetLocalUnixTimestamp());
        }

        /// <summary>Runs the test on a phone that writes decimals with a comma; the server writes them with a point.</summary>
        private static async Task OnACommaDecimalPhone(Func<Task> test)
        {
            // The default thread culture is replaced for the test and restored in finally, so
            // later tests keep the previous default even when this test throws.
            var culture = CultureInfo.DefaultThreadCurrentCulture;
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
            try
            {
                await test();
            }
            finally
            {
                CultureInfo.DefaultThreadCurrentCulture = culture;
            }
        }

        [Fact]
        public Task SyncOf300SitesStreamsThemWithoutAsking() => OnACommaDecimalPhone(async () =>
        {
            await using var app = await AppDriver.Start();
            // 298 generated sites and NW-001, NW-002 make 300 loggers: the large download manager, no question.
            await app.LogIn(server: await app.StartServer("--sites", "298"));
            await Sync(app);
            await app.WaitForDialog(TranslatedText.settingsDialogInfoSyncSuccess, 60);
            // 301 rows: the 298 generated sites plus NW-001 to NW-003, the three sites the plain
            // sync stores.
            Assert.Equal(301, StoredSites().Count);
            Assert.DoesNotContain(app.Dialogs, d => d.Message == string.Format(TranslatedText.settingsSyncPromptSiteCount, 300));
            var site = StoredSites().Single(s => s.SiteId == "NW-001");
            // The coordinates are read back exactly while the culture is de-DE, so the server's
            // point decimals are parsed independently of the phone's culture.
            Assert.Equal((51.5012, -0.1203), (site.SiteLatitude, site.SiteLongitude));
        });

        [Fact]
        public async Task SyncOnMobileDataAsksFirstAndOfflineShowsTheNoInternetError()
        {
            // GEOX_NETWORK set to cellular makes the sync ask before using mobile data, and the
            // queued "No" declines it.
            await using var app = await AppDriver.Start(("GEOX_NETWORK", "cellular"));
            await app.LogIn();
            app.Answer("No");
            await Sync(app);
            await app.WaitForDialog(TranslatedText.settingsDialogPromptSyncMobileData);
            // The short delay gives a declined sync time to write rows before the test asserts
            // that none were written.
            await Task.Delay(500);
            Assert.Empty(StoredSites());

            // The variable is changed mid-test, so the next sync sees no network and shows the
            // no-internet error without a prompt.
            Environment.SetEnvironmentVariable("GEOX_NETWORK", "none");
            await Sync(app);
            await app.WaitForDialog(TranslatedText.loginNoInternet);
        }

        [Fact]
        public async Task FailedDownloadShowsItsError()
        {
            await using var app = await AppDriver.Start();
            // This test builds its own server so it can stop it. Port 0 lets the system choose a
            // free port, and Urls reports the port actually bound.
            await using var server = global::Server.DataServer.Build(new[] { "--urls", "http://127.0.0.1:0", "--sites", "299" });
            await server.StartAsync();
            await app.LogIn(server: server.Urls.First());
            // Above 300 sites the user is asked first; the server goes away while the user is asked.
            var prompt = string.Format(TranslatedText.settingsSyncPromptSiteCount, 301);
            // The current reply hook is kept and called after the server is stopped, so the prompt
            // is still answered as before.
            var reply = AppHost.Answer;
            AppHost.Answer = async dialog =>
            {
                if (dialog.Message == prompt)
                    await server.StopAsync();
                return await reply(dialog);
            };
            await Sync(app);
            await app.WaitForDialog(prompt);
            await app.WaitForDialog(TranslatedText.serverExceptionConnectionFail, 30);
            // A failed download stores no sites and leaves the last-sync time at 0.
            Assert.Empty(StoredSites());
            Assert.Equal(0, Helpers.Settings.TimeOfLastServerSync);
        }

        [Fact]
        public async Task PartialDownloadShowsItsError()
        {
            await using var app = await AppDriver.Start();
            await app.LogIn();
            // The phone's storage refuses one of the sites.
            using (var db = new SQLite.SQLiteConnection(LibrarySQLiteDatabase.DatabasePath))
                db.Execute("CREATE TRIGGER refuse BEFORE INSERT ON DatabaseLoggers WHEN NEW.SiteId = 'NW-002' BEGIN SELECT RAISE(ABORT, 'disk full'); END;");
            await Sync(app);
            await app.WaitForDialog(TranslatedText.settingsSyncErrorPartialFail);
            // Sites that were inserted before or after the refused one are kept. A partial sync
            // still leaves the last-sync time at 0.
            Assert.Equal(new[] { "NW-001", "NW-003" }, StoredSites().Select(s => s.SiteId).OrderBy(s => s));
            Assert.Equal(0, Helpers.Settings.TimeOfLastServerSync);
        }

        [Fact]
        public async Task CommaLabelScannedOnTheInstallTabLeadsToTheDevice()
        {
            // The label holds four comma-separated fields with the SMS number third, and
            // GEOX_POSITION gives the map a position to confirm.
            await using var app = await AppDriver.Start(("GEOX_POSITION", "51.5012,-0.1203"), ("GEOX_SCAN", "PN1,1193046,447700900001,net"));
            await app.LogIn();
            var page = await ScanOnInstall(app);
            var map = await app.WaitForPage<PageMap>();
            // Confirming the map position lets the install flow go on, and the flow then fills the
            // SMS number from the scanned label.
            await app.OnMain(() => ((IMenuItemController)map.ToolbarItems.First(t => t.Text == TranslatedText.mapToolbarSet)).Activate());
            await app.WaitUntil(() => page.SmsNumber == "447700900001", "the scanned device");
            Assert.Equal("NW-001", StoredSites().Single(s => s.SmsNumber == "447700900001").SiteId);
        }

        [Fact]
        public async Task SerialAloneAndSmsNumberAloneScannedOnTheSwapTabLeadToTheDevice()
        {
            // A label carrying only a serial must be resolved to the SMS number of that serial's
            // device.
            await using var app = await AppDriver.Start(("GEOX_SCAN", "1193047"));
            await app.LogIn();
            var oldSms = await ScanOnSwap(app);
            await app.WaitUntil(() => oldSms() == "447700900002", "the device of the serial");

            // Only the SMS field is filled. The first row function still refers to the same swap
            // row, so it shows the new scan's result.
            Environment.SetEnvironmentVariable("GEOX_SCAN", ",,447700900001,");
            await ScanOnSwap(app);
            await app.WaitUntil(() => oldSms() == "447700900001", "the device of the SMS number");
        }

        [Fact]
        public async Task LabelsOfUnknownAndInaccessibleDevicesShowTheirErrors()
        {
            await using var app = await AppDriver.Start(("GEOX_SCAN", "PN1,7654321,447700999999,net"));
            await app.LogIn();
            var oldSms = await ScanOnSwap(app);
            await app.WaitForDialog(TranslatedText.dialogErrorInvalidSms);

            // southwater's logger.
            Environment.SetEnvironmentVariable("GEOX_SCAN", "PN1,2236962,447700900101,net");
            await ScanOnSwap(app);
            // The first error dialog is still recorded, so the second scan's error is the one that
            // brings the count to two.
            await app.WaitUntil(() => app.Dialogs.Count(d => d.Message == TranslatedText.dialogErrorInvalidSms) == 2, "the second error");
            // Neither refused scan fills the old device row, which keeps its "---" placeholder.
            Assert.Equal("---", await app.OnMain(oldSms));
        }

        [Fact]
        public async Task LabelsWithoutTheSmsFieldAreRefusedOnTheInstallAndSwapTabs()
        {
            // A label with only two fields has no SMS field, so both tabs refuse it with the
            // barcode error.
            await using var app = await AppDriver.Start(("GEOX_SCAN", "PN1,1193046"));
            await app.LogIn();
            await ScanOnInstall(app);
            await app.WaitForDialog(TranslatedText.dialogErrorScanBarcode);

            var oldSms = await ScanOnSwap(app);
            await app.WaitUntil(() => app.Dialogs.Count(d => d.Message == TranslatedText.dialogErrorScanBarcode) == 2, "the swap tab's error");
            Assert.Equal("---", await app.OnMain(oldSms));
        }

        [Fact]
        public async Task CameraPermissionDeniedStopsBeforeTheScanner()
        {
            await using var app = await AppDriver.Start(("GEOX_SCAN", "1193047"));
            await app.LogIn();
            // Denied permissions are set after login, so login itself still runs with permissions
            // granted.
            Environment.SetEnvironmentVariable("GEOX_PERMISSIONS", "denied");
            await ScanOnSwap(app);
            await app.WaitForDialog(TranslatedText.loginDialogErrorPermissionsRequired);
            // The app's snapshot must not contain a scanner page, which shows the flow stopped
            // before opening it.
            Assert.DoesNotContain(app.Snapshot(), line => line.Contains(nameof(ZXingScannerPage)));
        }

        [Fact]
        public async Task ScanSearchWithoutSyncOffersItThenFindsTheSerialAndHandsTheSiteBack()
        {
            await using var app = await AppDriver.Start();
            await app.LogIn();
            var (search, oldSms) = await OpenScanSearch(app);
            await app.WaitForDialog(TranslatedText.scanSearchDialogPromptNoSyncData);
            await WaitForSyncOnSearchPage(app, search);

            await Search(app, search, "1193046");
            var found = await WaitForResults(app, search);
            Assert.Equal("NW-001", Assert.Single(found).SiteId);

            // Tapping the first result must pop both the search page and the scanner page, and
            // hand the site's SMS number back to the swap row.
            await app.OnMain(() => search.FindByName<ListView>("ListOfSearchItems").NotifyRowTapped(0));
            await app.WaitUntil(() => oldSms() == "447700900001", "the chosen device");
            Assert.Empty(await app.OnMain(() => app.App.MainPage.Navigation.NavigationStack.Where(p => p is PageScanSearch || p is ZXingScannerPage)));
        }

        [Fact]
        public Task ScanSearchWithAnOldSyncOffersItAndWithoutALocalMatchSearchesOnline() => OnACommaDecimalPhone(async () =>
        {
            await using var app = await AppDriver.Start();
            await app.LogIn();
            StoreSite(1001, "NW-001", "447700900001", "1193046");
            // The last sync is set 8 days (691200 seconds) in the past, which makes the page
            // report the data as out of date.
            Helpers.Settings.TimeOfLastServerSync = (int)ClassSharedCode.GetLocalUnixTimestamp() - 8 * 24 * 3600;
            // The queued "No" declines the offered sync, so the page shows the sync-later notice
            // instead.
            app.Answer("No");
            var (search, _) = await OpenScanSearch(app);
            await app.WaitForDialog(TranslatedText.scanSearchDialogPromptSyncDataOutOfDate);
            await app.WaitForDialog(TranslatedText.scanSearchDialogInfoSyncLater);

            // The queued "Yes" accepts the online search that is offered when no stored site
            // matches.
            app.Answer("Yes");
            await Search(app, search, "447700900002");
            await app.WaitForDialog(TranslatedText.scanSearchDialogPromptSearchOnline);
            Assert.Equal("NW-002", Assert.Single(await WaitForResults(app, search)).SiteId);
            // The site found online is also stored locally, and its coordinates are parsed
            // correctly under the comma culture.
            var stored = StoredSites().Single(s => s.SiteId == "NW-002");
            Assert.Equal((51.5031, -0.1188), (stored.SiteLatitude, stored.SiteLongitude));
        });

        [Fact]
        public async Task ScanSearchWithMoreThan20MatchesAsksBeforeListing()
        {
            await using var app = await AppDriver.Start();
            await app.LogIn(server: await app.StartServer("--sites", "25"));
            var (search, _) = await OpenScanSearch(app);
            await WaitForSyncOnSearchPage(app, search);

            // The prefix matches all 25 generated sites. More than 20 matches bring the
            // results-count prompt before the list appears.
            await Search(app, search, "44780");
            await app.WaitForDialog(string.Format(TranslatedText.scanSearchDialogPromptResultsFound, 25));
            Assert.Equal(25, (await WaitForResults(app, search)).Count);
        }
    }
}
