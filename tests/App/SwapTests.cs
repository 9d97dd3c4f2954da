/*
 * Drives the device swap tab end to end through AppDriver. OpenSwap sets the environment values,
 * starts and seeds a server, launches the app, logs in and opens the tab. The small helpers then
 * tap rows, icons, the switch and the single swap button on the main thread. Typed or scanned
 * numbers flow into the page's cells, through the swap button into the local SQLite tables and,
 * once sent, into the server's ServerState, which the tests read back. The tests change
 * environment variables such as GEOX_NETWORK, GEOX_POSITION and GEOX_SCAN, and the process-wide
 * Helpers.Settings and Credentials values, between steps so that the next action meets the new
 * value.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GeoInstallerX.Models;
using GeoInstallerX.PageUpload;
using GeoInstallerX.ViewModels;
using Server;
using Xamarin.Forms;
using Xunit;

namespace GeoInstallerX.Tests.App
{
    /// <summary>
    /// The device swap tab against a server stand-in of each test's own (the swap changes its sites):
    /// the old and new numbers, the site-update rows, the checks, the swap and its upload.
    /// </summary>
    [Collection("App")]
    public class SwapTests
    {
        /// <summary>
        /// OLD sits on site NW-001 as logger 501 (see the checks below) and NEW becomes logger 503
        /// there after a swap. SPARE is on no site, so as an old number it gives
        /// dialogErrorNotOnSite.
        /// </summary>
        private const string OLD = "447700900001", NEW = "447700900003", SPARE = "447700900004";

        /// <summary>
        /// Each call rewrites the same two files in one shared temp folder, so the folder always
        /// holds two photos. AddPhotos waits for exactly two, so that count must match the files
        /// written here.
        /// </summary>
        private static string Photos()
        {
            var folder = Path.Combine(Path.GetTempPath(), "geox-swap-photos");
            Directory.CreateDirectory(folder);
            foreach (var name in new[] { "a.jpg", "b.jpg" })
                File.WriteAllBytes(Path.Combine(folder, name), new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });
            return folder;
        }

        /// <summary>Logs in on a new server stand-in (its accounts asking minPhotos photos) and opens the swap tab.</summary>
        private static async Task<(AppDriver App, ServerState State, PageLoggerSwap Page)> OpenSwap(int minPhotos = 0,
            Action<ServerState> seed = null, params (string, string)[] settings)
        {
            // The caller's settings are appended after the position and photo folder defaults.
            var app = AppDriver.Prepare(new[] { ("GEOX_POSITION", "51.5012,-0.1203"), ("GEOX_PHOTOS", Photos()) }.Concat(settings).ToArray());
            var url = await app.StartServer();
            // Points the geocoder at the same server, so a fix at 51.5012,-0.1203 is answered with
            // the "12 Station Road" address the GPS tests expect.
            Environment.SetEnvironmentVariable("GEOX_GEOCODER_URL", url);
            var state = app.ServerState(url);
            // This is set before Launch and LogIn so the logged-in account already carries it.
            // minPhotos 2 is what makes a swap stop with dialogErrorMinPhotos formatted with 2.
            state.Accounts.ForEach(account => account.MinimumPhoto = minPhotos);
            // The seed runs after the photo minimum and before the app starts, so it can rewrite
            // loggers that the app will query later.
            seed?.Invoke(state);
            await app.Launch();
            await app.LogIn(server: url);
            await app.OnMain(() =>
            {
                // The main page is a NavigationPage whose current page is the PageTabs. Selecting
                // the swap tab there must happen on the main thread, so it runs inside OnMain.
                var tabs = (PageTabs)((NavigationPage)app.App.MainPage).CurrentPage;
                tabs.CurrentPage = tabs.pageLoggerSwap;
            });
            return (app, state, await app.WaitForPage<PageLoggerSwap>());
        }

        /// <summary>
        /// Matches the cell by its visible header text, so it depends on the TranslatedText value.
        /// First throws at once if no cell has that header, rather than waiting.
        /// </summary>
        private static ViewListItemCell Cell(PageLoggerSwap page, string header) =>
            page.Descendants().OfType<ViewListItemCell>().First(cell => cell.Text == header);

        /// <summary>
        /// Fires the first tap recognizer on the row as a user tap would. A row without one makes
        /// First throw.
        /// </summary>
        private static Task TapRow(AppDriver app, View row) => app.OnMain(() =>
            row.GestureRecognizers.OfType<TapGestureRecognizer>().First().SendTapped(row));

        /// <summary>Taps the icon at the right of a row.</summary>
        private static Task TapIcon(AppDriver app, ViewListItemCell cell) => app.OnMain(() =>
        {
            // The icon is taken to be the first StackLayout inside the cell that has any gesture
            // recognizer.
            var icon = cell.Descendants().OfType<StackLayout>().First(layout => layout.GestureRecognizers.Count > 0);
            icon.GestureRecognizers.OfType<TapGestureRecognizer>().First().SendTapped(icon);
        });

        /// <summary>
        /// The Switch itself is not toggled: its parent row is tapped, and the row's tap is what
        /// changes it. Single also checks that the page holds exactly one Switch.
        /// </summary>
        private static Task TapSwitch(AppDriver app, PageLoggerSwap page) =>
            TapRow(app, (View)page.Descendants().OfType<Switch>().Single().Parent);

        /// <summary>
        /// Besides the condition, this waits until the shown page is no longer the one named
        /// LoadingPage, so the next step acts on the settled swap page.
        /// </summary>
        private static Task Settled(AppDriver app, Func<bool> condition, string what) =>
            app.WaitUntil(() => condition() && app.Shown().GetType().Name != "LoadingPage", what);

        /// <summary>Types a number into the old or new SMS row; waits for it to show, or for the error it gives.</summary>
        private static async Task Enter(AppDriver app, PageLoggerSwap page, string header, string number, string error = null)
        {
            // The answer is queued before the tap because the tap opens the prompt that consumes
            // it.
            app.Answer(number);
            await TapRow(app, Cell(page, header));
            // When an error is expected, its dialog is awaited first. The condition below is then
            // true at once, so Settled only waits for loading to end. Otherwise it waits for the
            // cell's SubText to equal the typed number.
            if (error != null)
                await app.WaitForDialog(error);
            await Settled(app, () => error != null || Cell(page, header).SubText == number, header + " " + number);
        }

        /// <summary>
        /// The old number is always entered first. newNumber lets a second swap use SPARE as the
        /// new logger.
        /// </summary>
        private static async Task EnterBoth(AppDriver app, PageLoggerSwap page, string newNumber = NEW)
        {
            await Enter(app, page, TranslatedText.deviceSwapFieldOldSms, OLD);
            await Enter(app, page, TranslatedText.deviceSwapFieldNewSms, newNumber);
        }

        private static Task Swap(AppDriver app, PageLoggerSwap page) =>
            app.OnMain(() => page.Descendants().OfType<Button>().Single().SendClicked());

        private static async Task AddPhotos(AppDriver app, PageLoggerSwap page)
        {
            // The Photos row opens PagePhotos. AddFromPicturesCommand picks from the GEOX_PHOTOS
            // folder, and Done returns to the swap page.
            await TapRow(app, Cell(page, TranslatedText.labelPhotos));
            var photos = await app.WaitForPage<PagePhotos>();
            await app.OnMain(() => photos.AddFromPicturesCommand.Execute(null));
            await app.WaitUntil(() => photos.Photos.Count == 2, "two photos");
            await app.OnMain(() => photos.DoneCommand.Execute(null));
            await app.WaitForPage<PageLoggerSwap>();
        }

        /// <summary>Saves the swap of the old logger for the new one without sending it.</summary>
        private static async Task SaveSwap(AppDriver app, PageLoggerSwap page)
        {
            // Turning off upload on save keeps the swap local: the save-success dialog appears and
            // the swap stays unsent until UploadUnsent. The setting stays in force for later
            // steps.
            Helpers.Settings.UploadOnSaveSettings = false;
            await EnterBoth(app, page);
            await Swap(app, page);
            await app.WaitForDialog(TranslatedText.deviceSwapInfoSaveSuccess);
        }

        /// <summary>Sends what is unsent from the database tab's toolbar.</summary>
        private static Task UploadUnsent(AppDriver app) => app.OnMain(() =>
        {
            var tabs = (PageTabs)((NavigationPage)app.App.MainPage).CurrentPage;
            // The database tab is selected before its toolbar item is activated. Activation
            // through IMenuItemController runs the item as a tap would.
            tabs.CurrentPage = tabs.pageDatabase;
            ((IMenuItemController)tabs.ToolbarItems.First(t => t.Text == TranslatedText.toolbarReadUploadUnsent)).Activate();
        });

        private static async Task ConfirmMap(AppDriver app)
        {
            // Accepts the map page opened from the GPS row or icon through its set toolbar item,
            // taking the GEOX_POSITION fix.
            var map = await app.WaitForPage<PageMap>();
            await app.OnMain(() => ((IMenuItemController)map.ToolbarItems.First(t => t.Text == TranslatedText.mapToolbarSet)).Activate());
        }

        [Fact]
        public async Task TypedNumbersShowTheOldSiteAndEnableTheSwap()
        {
            var (app, _, page) = await OpenSwap();
            // Deconstructing first and then using await using disposes the driver at the end of
            // the test, even when an assertion fails.
            await using var _app = app;
            await EnterBoth(app, page);
            // The old site's summary is read as the texts of the labels in the page's first Grid:
            // site name, address and a date that begins with 01 May 2024.
            var summary = await app.OnMain(() => page.Descendants().OfType<Grid>().First().Children.OfType<Label>().Select(l => l.Text).ToList());
            Assert.Contains("NW-001", summary);
            Assert.Contains("12 Station Road", summary);
            Assert.Contains(summary, text => text != null && text.StartsWith("01 May 2024"));
            Assert.True(await app.OnMain(() => page.Descendants().OfType<Button>().Single().IsEnabled));
        }

        [Fact]
        public async Task ScannedSerialOfTwoLoggersAsksWhichOneAndAQrLabelGivesTheSms()
        {
            // The seed gives loggers 501 and 502 SMS numbers with the prefix the app knows and one
            // shared serial. GEOX_SCAN holds that serial as the scanned value.
            var (app, _, page) = await OpenSwap(seed: state =>
            {
                // Two loggers of a type the app knows by its SMS prefix share a serial.
                var (first, second) = (state.Loggers.First(l => l.Id == 501), state.Loggers.First(l => l.Id == 502));
                (first.Sms, second.Sms, second.Serial) = ("440640000001", "440640000002", first.Serial);
            }, settings: ("GEOX_SCAN", "1193046"));
            await using var _app = app;
            // A scanned serial that matches two loggers opens a PageDropDown with numbered entries
            // of type and SMS, followed by transmitterNone.
            await TapIcon(app, Cell(page, TranslatedText.deviceSwapFieldOldSms));
            var choice = await app.WaitForPage<PageDropDown>();
            await app.OnMain(() =>
            {
                var list = choice.Descendants().OfType<ListView>().Single();
                Assert.Equal(new[] { "1. Permalog+ / PCorr+ (440640000001)", "2. Permalog+ / PCorr+ (440640000002)", TranslatedText.transmitterNone },
                    list.ItemsSource.Cast<string>());
                // Row index 1 is the second entry, so the old cell should show 440640000002 and
                // the summary site NW-002.
                list.NotifyRowTapped(1, null);
            });
            await Settled(app, () => Cell(page, TranslatedText.deviceSwapFieldOldSms).SubText == "440640000002", "the chosen logger");
            Assert.Contains("NW-002", await app.OnMain(() => page.Descendants().OfType<Grid>().First().Children.OfType<Label>().Select(l => l.Text).ToList()));

            // The label scan is a comma-separated value whose SMS part should end up in the new
            // row.
            Environment.SetEnvironmentVariable("GEOX_SCAN", "LL,1193048," + NEW);
            await TapIcon(app, Cell(page, TranslatedText.deviceSwapFieldNewSms));
            await Settled(app, () => Cell(page, TranslatedText.deviceSwapFieldNewSms).SubText == NEW, "the scanned new logger");
        }

        [Fact]
        public async Task SwitchShowsTheSiteRowsAndGpsIconSetsPositionAndAddressOrIsCancelled()
        {
            var (app, _, page) = await OpenSwap();
            await using var _app = app;
            await Enter(app, page, TranslatedText.deviceSwapFieldOldSms, OLD);
            await TapSwitch(app, page);
            // The site rows stay hidden until the switch is on. Visibility is checked on the GPS
            // cell's grandparent, the container that the switch reveals.
            await app.WaitUntil(() => ((View)Cell(page, TranslatedText.labelGps).Parent.Parent).IsVisible, "the site rows");

            await TapIcon(app, Cell(page, TranslatedText.labelGps));
            await ConfirmMap(app);
            await Settled(app, () => Cell(page, TranslatedText.LabelSiteAddress).SubText.StartsWith("12 Station Road"), "the address");
            // The GPS row shows latitude and longitude joined by a comma and a space.
            Assert.Equal("51.5012, -0.1203", await app.OnMain(() => Cell(page, TranslatedText.labelGps).SubText));

            // No fix comes: the loading dialog's Cancel ends the wait.
            Environment.SetEnvironmentVariable("GEOX_POSITION", "nofix");
            await TapIcon(app, Cell(page, TranslatedText.labelGps));
            // With "nofix", Cancel is pressed only once the loading page is shown and
            // PageTabs.isAcquiringPosition is true, that is, during the wait.
            await app.WaitUntil(() => app.Shown().GetType().Name == "LoadingPage" && PageTabs.isAcquiringPosition, "the location dialog");
            await app.OnMain(() => app.Shown().Descendants().OfType<Button>().Single().SendClicked());
            await Settled(app, () => !PageTabs.isAcquiringPosition, "the cancelled location");
            // Cancelling leaves the position from the earlier fix in place.
            Assert.Equal("51.5012, -0.1203", await app.OnMain(() => Cell(page, TranslatedText.labelGps).SubText));
        }

        [Fact]
        public async Task ChecksStopAnIncompleteSwap()
        {
            var (app, state, page) = await OpenSwap(minPhotos: 2);
            await using var _app = app;
            // Each refused number leaves its row without that number; the error dialog is what the
            // step waits for.
            await Enter(app, page, TranslatedText.deviceSwapFieldOldSms, SPARE, TranslatedText.dialogErrorNotOnSite);
            // The serial of a logger on no site finds nothing.
            await Enter(app, page, TranslatedText.deviceSwapFieldNewSms, "1193048", TranslatedText.dialogErrorInvalidSms);
            await Enter(app, page, TranslatedText.deviceSwapFieldOldSms, OLD);
            // With only a valid old number, the swap button stays disabled.
            Assert.False(await app.OnMain(() => page.Descendants().OfType<Button>().Single().IsEnabled));

            // The number is accepted into the row but refused at the swap. Fixing each refusal in
            // turn shows the order of the checks: same SMS, photos, GPS, address, DMA.
            await Enter(app, page, TranslatedText.deviceSwapFieldNewSms, OLD);
            await Swap(app, page);
            await app.WaitForDialog(TranslatedText.deviceSwapErrorSameSms);
            await Enter(app, page, TranslatedText.deviceSwapFieldNewSms, NEW);
            await Swap(app, page);
            await app.WaitForDialog(string.Format(TranslatedText.dialogErrorMinPhotos, 2));

            await AddPhotos(app, page);
            await TapSwitch(app, page);
            await Swap(app, page);
            await app.WaitForDialog(TranslatedText.dialogErrorEmptyGps);
            // With automatic address off, confirming the map sets only the position, which leaves
            // the address empty for the next check.
            Helpers.Settings.SetAddressAutomaticallySettings = false;
            await TapRow(app, Cell(page, TranslatedText.labelGps));
            await ConfirmMap(app);
            await Settled(app, () => Cell(page, TranslatedText.labelGps).SubText == "51.5012, -0.1203", "the position");
            await Swap(app, page);
            await app.WaitForDialog(TranslatedText.dialogErrorAddressEmpty);
            app.Answer("1 New Road");
            await TapRow(app, Cell(page, TranslatedText.LabelSiteAddress));
            await app.WaitUntil(() => Cell(page, TranslatedText.LabelSiteAddress).SubText == "1 New Road", "the address");
            await Swap(app, page);
            await app.WaitForDialog(TranslatedText.dialogErrorDmaEmpty);

            // No refused attempt saved a swap row or changed the server's site.
            Assert.Empty(LibrarySQLiteDatabase.GetItemsFromTable<LoggerSwapItem>(LibrarySQLiteDatabase.TableNameSwaps));
            Assert.Equal(501, state.Sites.First(s => s.Name == "NW-001").LoggerId);
        }

        [Fact]
        public async Task SwapUploadsAtOnceAndTheRepliedSitesRewriteTheLocalOnes()
        {
            var (app, state, page) = await OpenSwap();
            await using var _app = app;
            // This phone installed the old logger earlier: its DMA, pipe and chamber pass to the new one.
            LibrarySQLiteDatabase.InsertOrUpdateLoggerInfo(new LoggerInfo
            {
                SmsNumber = OLD, SiteId = "NW-001", SiteIdDatabase = 1001, Address = "12 Station Road", DmaId = 101, InstallAccountId = Credentials.parentAccountId,
                PipeMaterial = 3, PipeDiameter = 2, ChamberType = 1, PosixTime = 1700000000
            });
            // Marks the earlier install as sent. It is the source of the DMA, pipe and chamber
            // values that the new logger's record must inherit.
            LibrarySQLiteDatabase.UpdateUploadSuccess(LibrarySQLiteDatabase.TableNameLoggers, OLD, 1700000000);
            await EnterBoth(app, page);
            await AddPhotos(app, page);
            await Swap(app, page);
            await app.WaitForDialog(TranslatedText.dialogInfoSuccessfulUpload);

            // Site 1001 now holds logger 503. The old logger 501 sits on exactly one other site,
            // and both photos arrived under the new number.
            var site = state.Sites.First(s => s.Id == 1001);
            Assert.Equal(503, site.LoggerId);
            var moved = state.Sites.Single(s => s.LoggerId == 501);
            Assert.Equal(2, state.Received.Count(r => r.Kind == "photo" && r.Key == NEW));

            var install = LibrarySQLiteDatabase.GetItemFromTable<LoggerInfo>(NEW);
            Assert.True(install.IsFromSwap && install.Uploaded);
            Assert.Equal((1001, 101, 3, 2, 1), (install.SiteIdDatabase, install.DmaId, install.PipeMaterial, install.PipeDiameter, install.ChamberType));
            var swap = LibrarySQLiteDatabase.GetItemFromTable<LoggerSwapItem>(NEW);
            Assert.True(swap.Uploaded && swap.IsOldRemoved && swap.IsNewDeployed);
            Assert.Equal(1001, LibrarySQLiteDatabase.GetItemFromTable<SiteDetails>(NEW).SiteIdDatabase);
            // The local site records follow the server's reply: NEW is on 1001, and OLD is on
            // whichever site the server moved it to.
            Assert.Equal(moved.Id, LibrarySQLiteDatabase.GetItemFromTable<SiteDetails>(OLD).SiteIdDatabase);
            // After a successful swap the old row is cleared to "---".
            Assert.Equal("---", await app.OnMain(() => Cell(page, TranslatedText.deviceSwapFieldOldSms).SubText));
        }

        /// <summary>A saved swap sent after the deployment token has expired asks for the login again: the swap follows a login, and stays unsent after Cancel.</summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task SwapSentAfterTheTokenHasExpiredAsksForTheLoginAgain(bool login)
        {
            var (app, state, page) = await OpenSwap();
            await using var _app = app;
            await SaveSwap(app, page);
            // The token expires on the server (same user, expiry one minute ago) and in secure
            // storage, so both the app and the server treat it as expired.
            state.Tokens[Credentials.token] = (state.Tokens[Credentials.token].UserId, DateTime.UtcNow.AddMinutes(-1));
            await Xamarin.Essentials.SecureStorage.SetAsync(Credentials.TOKEN_EXPIRY_KEY, DateTime.UtcNow.AddMinutes(-1).ToString());

            await UploadUnsent(app);
            var dialog = await app.WaitForPage<PageLogIn>();
            await app.OnMain(() =>
            {
                if (login)
                {
                    dialog.FindByName<Entry>("FieldPassword").Text = "alice123";
                    dialog.Descendants().OfType<Button>().First().SendClicked();
                }
                else
                {
                    // Cancel on the login page is a visible Label with a tap recognizer, not a
                    // Button.
                    var cancel = dialog.Descendants().OfType<Label>().Single(l => l.IsVisible && l.Text == TranslatedText.genericButtonCancel);
                    ((TapGestureRecognizer)cancel.GestureRecognizers[0]).SendTapped(cancel);
                }
            });

            await app.WaitForDialog(login ? TranslatedText.dialogInfoSuccessfulUpload : TranslatedText.genericTitleError);
            // Only the login path reaches the server, so site 1001 holds 503 after a login and
            // still 501 after Cancel.
            Assert.Equal(login ? 503 : 501, state.Sites.First(s => s.Id == 1001).LoggerId);
            Assert.Equal(login, LibrarySQLiteDatabase.GetItemFromTable<LoggerSwapItem>(NEW).Uploaded);
            await app.WaitUntil(() => app.Shown() is PageDatabase, "the database tab again");
        }

        [Fact]
        public async Task SavedSwapsUploadLaterAndARefusedOneReachesTheErrorView()
        {
            var (app, state, page) = await OpenSwap();
            await using var _app = app;
            await SaveSwap(app, page);

            // The same old logger again, on mobile data: asked first, and not sent.
            Helpers.Settings.UploadOnSaveSettings = true;
            Environment.SetEnvironmentVariable("GEOX_NETWORK", "cellular");
            await EnterBoth(app, page, SPARE);
            // Two answers are queued for the prompts this swap raises. The test then expects the
            // mobile data warning, a second save-success dialog and no change on the server.
            app.Answer(TranslatedText.GenericLabelYes, TranslatedText.GenericLabelNo);
            await Swap(app, page);
            await app.WaitForDialog(TranslatedText.dialogWarningMobileDataUpload);
            // The count is two because SaveSwap produced the first save-success dialog.
            await app.WaitUntil(() => app.Dialogs.Count(d => d.Message == TranslatedText.deviceSwapInfoSaveSuccess) == 2, "the second saved swap");
            Assert.Equal(501, state.Sites.First(s => s.Id == 1001).LoggerId);
            // The second swap starts afresh: the new logger's record holds its own serial, not the first one's.
            Assert.Equal("1193049", LibrarySQLiteDatabase.GetItemFromTable<LoggerInfo>(SPARE).SerialNumber);

            Environment.SetEnvironmentVariable("GEOX_NETWORK", "wifi");
            // The queued answer chooses to view the errors from the prompt that the upload ends
            // with.
            app.Answer(TranslatedText.UploadErrorsViewErrorsLabel);
            await UploadUnsent(app);
            PageUploadErrors errors = null;
            // The page is assigned inside the condition so it can be used after the wait. The last
            // argument gives this wait a longer limit than the default.
            await app.WaitUntil(() => (errors = app.App.MainPage.Navigation.ModalStack.OfType<PageUploadErrors>().FirstOrDefault()) != null, "the upload errors", 30);

            // The first swap went through; the second found the old logger gone from the site.
            Assert.Equal(503, state.Sites.First(s => s.Id == 1001).LoggerId);
            Assert.True(LibrarySQLiteDatabase.GetItemFromTable<LoggerSwapItem>(NEW).Uploaded);
            Assert.False(LibrarySQLiteDatabase.GetItemFromTable<LoggerSwapItem>(SPARE).Uploaded);
            // ErrorItems is a list of groups; the two Single calls check that there is one group
            // holding one item.
            var error = await app.OnMain(() => ((UploadErrorsViewModel)errors.BindingContext).ErrorItems.Single().Single());
            Assert.Equal((TranslatedText.deviceSwapPageTitle, SPARE), (error.Title, error.SmsNumber));
            // The detail joins the server's message with the JsonApi.LOGGER_NOT_ON_SITE code.
            Assert.Equal($"Logger {OLD} is not on site NW-001 - '{JsonApi.LOGGER_NOT_ON_SITE}'", error.Detail);
        }
    }
}
