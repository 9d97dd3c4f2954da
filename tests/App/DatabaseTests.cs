/*
 * Tests the app's database tab and item viewer end to end through AppDriver. Each test starts the
 * app in a fresh HOME and logs in, then writes rows straight into the app's SQLite layer with the
 * Save helpers. It then opens the tab and waits, polling on the main thread, until the list,
 * dialogs or database reach the expected state. Rows flattens the grouped list into date titles
 * and "SMS | address | status" strings so a whole screen compares as one sequence, while Row and
 * ContextAction find the real cell to tap or act on. The class joins the "App" collection, which
 * runs without parallelization because every test shares process environment variables and the
 * app's static database connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GeoInstallerX.Models;
using GeoInstallerX.Services.Photo;
using Xamarin.Forms;
using Xunit;

namespace GeoInstallerX.Tests.App
{
    /// <summary>The database tab: saved installs and swaps, search, unsent, delete, upload, clear; the item viewer.</summary>
    [Collection("App")]
    public class DatabaseTests
    {
        /// <summary>Noon UTC of two days, so the local dates of the groups are fixed.</summary>
        internal const uint Day2 = 1714651200, Day1 = Day2 - 86400;

        /// <summary>
        /// Valid only after LogIn has reached the main tabs, when MainPage is a NavigationPage
        /// whose current page is PageTabs; before that the casts throw.
        /// </summary>
        internal static PageTabs Tabs(AppDriver app) => (PageTabs)((NavigationPage)app.App.MainPage).CurrentPage;

        /// <summary>An install as the install page saves it (unsent); marked sent as an upload marks it.</summary>
        internal static void SaveInstall(string sms, string address, uint time, bool sent = false, bool move = false, string notes = "",
            string siteId = "NW-003", string serial = "", int account = -1, double lat = 51.5122, double lon = -0.1349)
        {
            // A negative account takes Credentials.installAccountNameId, so the row belongs to the
            // account the list shows; the first test passes 999 to seed a row the tab must hide.
            var logger = new LoggerInfo
            {
                SmsNumber = sms, SerialNumber = serial, SiteId = siteId, SiteIdDatabase = 1003, DmaId = 102,
                InstallAccountId = account < 0 ? Credentials.installAccountNameId : account,
                Latitude = lat, Longitude = lon, Address = address, Notes = notes, PosixTime = time, IsFromMove = move
            };
            // The seed must report 1, so a failed write stops the test here rather than at a later
            // list comparison.
            Assert.Equal(1, LibrarySQLiteDatabase.InsertOrUpdateLoggerInfo(logger));
            // The upload time passed is the install time itself, keyed by SMS in the
            // ScannedLoggers table; this is what turns the row's status from "Unsent" to "Sent".
            if (sent)
                LibrarySQLiteDatabase.UpdateUploadSuccess("ScannedLoggers", sms, (int)time);
        }

        /// <summary>A swap as the swap page saves it: the swap row and the new logger's row.</summary>
        internal static void SaveSwap(string oldSms, string newSms, string address, uint time)
        {
            // SiteIdDatabase 1002 matches the logger row written next, so the swap and its new
            // logger refer to the same site.
            var swap = new LoggerSwapItem { OldSmsNumber = oldSms, NewSmsNumber = newSms, InstallAccountId = Credentials.installAccountNameId, PosixTime = time, SiteIdDatabase = 1002 };
            Assert.Equal(1, LibrarySQLiteDatabase.InsertOrUpdateSwap(swap));
            // IsFromSwap makes the list label the new SMS with " [Swap]", as the first test's
            // expected rows show.
            Assert.Equal(1, LibrarySQLiteDatabase.InsertOrUpdateLoggerInfo(new LoggerInfo
            {
                SmsNumber = newSms, SiteId = "NW-002", SiteIdDatabase = 1002, InstallAccountId = Credentials.installAccountNameId,
                Latitude = 51.5031, Longitude = -0.1188, Address = address, PosixTime = time, IsFromSwap = true
            }));
        }

        /// <summary>A photo taken for the deployment, committed as the photos page commits it.</summary>
        internal static void SavePhoto(string sms, uint time)
        {
            // A fresh GUID name keeps several photos in one test from overwriting each other's
            // source file.
            var source = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".jpg");
            File.WriteAllBytes(source, new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });
            // The manager is bound to the SMS and time, so a photo pairs with a deployment only
            // when the caller passes the same time as that install.
            var photos = new DeploymentPhotoManager(LibrarySQLiteDatabase.CreatePhotoRepository(), sms, time, "", false);
            // Import then Commit, in that order, as the photos page does; each must return true or
            // the test fails at the seed.
            Assert.True(photos.ImportNewPhoto(source, () => File.OpenRead(source), PhotoImportType.Camera));
            Assert.True(photos.Commit());
        }

        internal static async Task<PageDatabase> OpenDatabase(AppDriver app)
        {
            // Switching tabs touches Xamarin.Forms state, so it runs on the main loop; the page is
            // returned only once it is the shown page.
            await app.OnMain(() => Tabs(app).CurrentPage = Tabs(app).pageDatabase);
            await app.WaitUntil(() => app.Shown() is PageDatabase, "the database tab");
            return Tabs(app).pageDatabase;
        }

        /// <summary>What the list shows: the date per group, then "SMS | address | status" per row; the empty text when empty.</summary>
        private static List<string> Rows(PageDatabase page)
        {
            // When the list is hidden the page shows its empty text instead, so every visible
            // label is returned, for example the single line "There are no saved items.".
            var list = page.FindByName<ListView>("listOfDataBaseItems");
            if (!list.IsVisible)
                return page.Descendants().OfType<Label>().Where(l => l.IsVisible).Select(l => l.Text).ToList();
            var rows = new List<string>();
            // Each group's title is the date heading and its items are the rows, so the result
            // interleaves dates and rows in screen order.
            foreach (ListGroup group in list.ItemsSource)
            {
                rows.Add(group.Title);
                rows.AddRange(group.Select(item => $"{item.SmsNumber} | {item.Address} | {item.UploadStatus}"));
            }
            return rows;
        }

        private static async Task ShowsRows(AppDriver app, PageDatabase page, params string[] rows)
        {
            // The list refreshes asynchronously, so the comparison is retried every 50 ms for up
            // to 15 seconds; on timeout the printed log goes into the exception.
            await app.WaitUntil(() => Rows(page).SequenceEqual(rows), "rows " + string.Join(", ", rows));
        }

        /// <summary>
        /// Expected titles use the same local formatting as the page, so the tests pass in any time
        /// zone; Day1 and Day2 are exactly 86400 seconds apart, giving two group titles.
        /// </summary>
        private static readonly string D2 = Date(Day2), D1 = Date(Day1);
        /// <summary>
        /// Row prefixes for the two most used installs; the tests append "Sent" or "Unsent".
        /// </summary>
        private const string Hill = "447700900003 | 40 Hill Street | ", Low = "447700900005 | 2 Low Road | ";

        private static string Date(uint time) => DateTimeOffset.FromUnixTimeSeconds(time).ToLocalTime().ToString("dd MMM yyyy");

        /// <summary>The row's cell, as the list makes it, and its place.</summary>
        private static Task<(ViewCell Cell, int Group, int Index)> Row(AppDriver app, PageDatabase page, string label) => app.OnMain(() =>
        {
            // TemplatedItems holds the cells the list built, grouped as it groups them; the label
            // must match SmsNumber exactly, markers included, for example "447700900004 [Swap]".
            var items = ((ITemplatedItemsView<Cell>)page.FindByName<ListView>("listOfDataBaseItems")).TemplatedItems;
            for (int g = 0; g < items.Count; g++)
            {
                var group = items.GetGroup(g);
                for (int i = 0; i < group.Count; i++)
                    if (((DatabaseItem)group[i].BindingContext).SmsNumber == label)
                        return ((ViewCell)group[i], g, i);
            }
            // Thrown on the main loop, it faults the returned task, so the awaiting test fails
            // with the missing label.
            throw new InvalidOperationException("No row " + label);
        });

        /// <summary>
        /// Action indexes follow the cell's context menu: the tests use 0 to delete and 1 to
        /// upload.
        /// </summary>
        private static async Task ContextAction(AppDriver app, PageDatabase page, string label, int action)
        {
            var row = await Row(app, page, label);
            await app.OnMain(() => ((IMenuItemController)row.Cell.ContextActions[action]).Activate());
        }

        /// <summary>
        /// First throws when no toolbar item has that text, so a caller that expects an item to
        /// appear must wait for it first.
        /// </summary>
        internal static Task Toolbar(AppDriver app, Page page, string text) =>
            app.OnMain(() => ((IMenuItemController)page.ToolbarItems.First(t => t.Text == text)).Activate());

        /// <summary>
        /// Within a date group rows run newest first: Hill at Day2, Low an hour earlier, the move
        /// two hours earlier. The account-999 row is absent, and Low's photo leaves its status as
        /// "Unsent".
        /// </summary>
        [Fact]
        public async Task SavedInstallsAndSwapsOfTheAccountAreGroupedByDateWithTheirMarkersAndSentState()
        {
            await using var app = await AppDriver.Start();
            await app.LogIn();
            SaveInstall("447700900003", "40 Hill Street", Day2, sent: true);
            SaveInstall("447700900005", "2 Low Road", Day2 - 3600, sent: true);
            SavePhoto("447700900005", Day2 - 3600);
            SaveInstall("447700900006", "7 Bank Street", Day2 - 7200, move: true);
            SaveSwap("447700900001", "447700900004", "12 Station Road", Day1);
            SaveInstall("447700900007", "Other account", Day2, account: 999);

            var page = await OpenDatabase(app);
            await ShowsRows(app, page,
                D2,
                Hill + "Sent",
                Low + "Unsent",
                "447700900006 [Move] | 7 Bank Street | Unsent",
                D1,
                "447700900004 [Swap] | 12 Station Road | Unsent");
        }

        [Fact]
        public async Task SearchMatchesAddressSerialSmsSiteIdAndNotesAndShowsTheEmptyTextWithoutAMatch()
        {
            await using var app = await AppDriver.Start();
            await app.LogIn();
            SaveInstall("447700900003", "40 Hill Street", Day2, serial: "1193048", siteId: "NW-003", notes: "Valve by the gate");
            SaveInstall("447700900005", "2 Low Road", Day2 - 60, serial: "5550001", siteId: "ST-77", notes: "");
            var page = await OpenDatabase(app);
            var search = await app.OnMain(() => page.FindByName<SearchBar>("DatabaseSearchBar"));

            // Each search text matches only the Hill install, through upper-case address, serial,
            // part of the SMS, lower-case site id and a word of the notes.
            foreach (var text in new[] { "HILL", "1193048", "900003", "nw-003", "gate" })
            {
                await app.OnMain(() => search.Text = text);
                await ShowsRows(app, page, D2, Hill + "Unsent");
            }
            // With no match the list is hidden and Rows falls back to the empty text.
            await app.OnMain(() => search.Text = "no such place");
            await ShowsRows(app, page, "There are no saved items.");
            await app.OnMain(() => search.Text = "");
            await ShowsRows(app, page, D2, Hill + "Unsent", Low + "Unsent");
        }

        [Fact]
        public async Task ShowUnsentThenShowAllFromTheToolbar()
        {
            await using var app = await AppDriver.Start();
            await app.LogIn();
            SaveInstall("447700900003", "40 Hill Street", Day2, sent: true);
            SaveInstall("447700900005", "2 Low Road", Day2 - 60);
            var page = await OpenDatabase(app);
            await ShowsRows(app, page, D2, Hill + "Sent", Low + "Unsent");

            // The filter items live on the PageTabs toolbar, not on the database page. After "Show
            // unsent" the item becomes "Show all", so the test waits for it before pressing.
            await Toolbar(app, Tabs(app), "Show unsent");
            await ShowsRows(app, page, D2, Low + "Unsent");
            await app.WaitUntil(() => Tabs(app).ToolbarItems.Any(t => t.Text == "Show all"), "the show all item");
            await Toolbar(app, Tabs(app), "Show all");
            await ShowsRows(app, page, D2, Hill + "Sent", Low + "Unsent");
        }

        [Fact]
        public async Task DeletingASwapRemovesItsInstallItsSwapAndItsPhotos()
        {
            await using var app = await AppDriver.Start();
            await app.LogIn();
            SaveSwap("447700900001", "447700900004", "12 Station Road", Day1);
            SavePhoto("447700900004", Day1);
            var page = await OpenDatabase(app);
            await ShowsRows(app, page, D1, "447700900004 [Swap] | 12 Station Road | Unsent");

            // No answers are queued, so Reply presses the confirm dialog's first button; the check
            // below proves that the confirmation was asked.
            await ContextAction(app, page, "447700900004 [Swap]", 0);
            await app.WaitForDialog("The entry has been deleted.");
            Assert.Contains(app.Dialogs, d => d.Message == "Delete this entry? Its unsent data will be lost.");
            await ShowsRows(app, page, "There are no saved items.");
            Assert.Empty(LibrarySQLiteDatabase.GetLoggersFromTable("ScannedLoggers"));
            Assert.Empty(LibrarySQLiteDatabase.GetItemsFromTable<LoggerSwapItem>("SwappedLoggers"));
            Assert.Empty(LibrarySQLiteDatabase.CreatePhotoRepository().GetAll());
            // Deleting the swap must also remove the photo files under the HOME's Pictures folder,
            // not only the photo rows.
            Assert.Empty(Directory.GetFiles(Path.Combine(app.Home, "Pictures", "LANLAVIOGeoInstaller")));
        }

        [Fact]
        public async Task UploadFromARowSendsTheInstallAndMarksItSent()
        {
            await using var app = await AppDriver.Start();
            await app.LogIn();
            SaveInstall("447700900003", "40 Hill Street", Day2);
            var page = await OpenDatabase(app);
            await ShowsRows(app, page, D2, Hill + "Unsent");

            // The upload goes to the shared server, which LogIn configures when no server is
            // given.
            await ContextAction(app, page, "447700900003", 1);
            await app.WaitForDialog("The upload was successful.");
            await ShowsRows(app, page, D2, Hill + "Sent");
        }

        /// <summary>An install with a photo, a swap and a synced site; the sync time set.</summary>
        internal static Task SaveOneOfEach(AppDriver app)
        {
            // These give four list rows (Day2 title, Hill row, Day1 title, swap row), which the
            // clear test waits for; the site row in DatabaseLoggers does not appear in the list.
            SaveInstall("447700900003", "40 Hill Street", Day2);
            SaveSwap("447700900001", "447700900004", "12 Station Road", Day1);
            SavePhoto("447700900003", Day2);
            Assert.Equal(1, LibrarySQLiteDatabase.InsertOrUpdateSiteWithId(new SiteDetails { SiteIdDatabase = 1001, SiteId = "NW-001", SmsNumber = "447700900001" }));
            // The sync time is set on the main loop; AllClearedAndSyncTimeReset later expects it
            // back at 0.
            return app.OnMain(() => Helpers.Settings.TimeOfLastServerSync = (int)Day2);
        }

        internal static async Task AllClearedAndSyncTimeReset(AppDriver app)
        {
            await app.WaitForDialog("The database has been cleared.");
            Assert.Empty(LibrarySQLiteDatabase.GetItemsFromTable<SiteDetails>("DatabaseLoggers"));
            Assert.Empty(LibrarySQLiteDatabase.GetLoggersFromTable("ScannedLoggers"));
            Assert.Empty(LibrarySQLiteDatabase.GetItemsFromTable<LoggerSwapItem>("SwappedLoggers"));
            Assert.Empty(LibrarySQLiteDatabase.CreatePhotoRepository().GetAll());
            // The reset is awaited rather than asserted, since it may land after the success
            // dialog is shown.
            await app.WaitUntil(() => Helpers.Settings.TimeOfLastServerSync == 0, "the sync time reset");
        }

        [Fact]
        public async Task ClearDatabaseFromTheToolbarRemovesEverythingAndResetsTheSyncTime()
        {
            await using var app = await AppDriver.Start();
            await app.LogIn();
            await SaveOneOfEach(app);
            var page = await OpenDatabase(app);
            await app.WaitUntil(() => Rows(page).Count == 4, "the saved rows");

            await Toolbar(app, Tabs(app), "Clear database");
            await AllClearedAndSyncTimeReset(app);
            await ShowsRows(app, page, "There are no saved items.");
        }

        // ***** ITEM VIEWER

        private static async Task<PageDatabaseItemViewer> OpenItem(AppDriver app, string label)
        {
            var page = await OpenDatabase(app);
            // The row must exist before Row is called, because Row throws instead of waiting.
            await app.WaitUntil(() => Rows(page).Any(r => r.StartsWith(label + " |")), "the row " + label);
            var row = await Row(app, page, label);
            // A tap is raised with the cell's group and index from Row, as the list reports a real
            // tap.
            await app.OnMain(() => page.FindByName<ListView>("listOfDataBaseItems").NotifyRowTapped(row.Group, row.Index, row.Cell));
            // The viewer counts as ready only once DetailsGrid has more than 12 children, which
            // means its rows have been filled.
            await app.WaitUntil(() => app.Shown() is PageDatabaseItemViewer v && v.FindByName<Grid>("DetailsGrid").Children.Count > 12, "the item viewer");
            return (PageDatabaseItemViewer)await app.OnMain(app.Shown);
        }

        /// <summary>The value column of the details grid, row by row.</summary>
        private static Task<string[]> Values(AppDriver app, PageDatabaseItemViewer viewer) => app.OnMain(() =>
            viewer.FindByName<Grid>("DetailsGrid").Children.OfType<Label>().Where(l => Grid.GetColumn(l) == 1)
                .OrderBy(Grid.GetRow).Select(l => l.Text).ToArray());

        [Fact]
        public async Task ItemViewerShowsTheRecordItsPhotoTheUnsentWarningAndItsMapAndServerLinks()
        {
            await using var app = await AppDriver.Start();
            await app.LogIn();
            // The notes are built with the waste-water helper, so the viewer shows them as
            // separate rows: the free text, the four numbers and "Yes".
            var notes = SiteNotesHelper.ConstructWasteWaterSiteNotes("Valve by the gate", "120", "80", "150", "225", true);
            SaveInstall("447700900003", "40 Hill Street", Day2, sent: true, notes: notes);
            SavePhoto("447700900003", Day2);

            var viewer = await OpenItem(app, "447700900003");
            Assert.Equal(new[] { "447700900003", "51.512200, -.134900", "40 Hill Street", "NW-003", "DMA15 (Hilltop)", "Valve by the gate",
                "120", "80", "150", "225", "Yes", "1" }, await Values(app, viewer));
            await app.OnMain(() =>
            {
                var model = (ViewModels.ViewModelDbItemViewer)viewer.BindingContext;
                Assert.True(model.IsWarningLabelVisible);
                Assert.True(model.IsMapVisible);
                Assert.Single(viewer.FindByName<Grid>("PhotoGrid").Children.OfType<Image>());
                Assert.Contains(viewer.ToolbarItems, t => t.Text == "Upload");
            });

            await Toolbar(app, viewer, "View on server");
            // The driver captures Console, so the launcher's output line shows the URL opened: the
            // server, then logger.aspx with the SMS.
            await app.WaitUntil(() => app.Console.ToString().Contains("Launcher: open " + AppDriver.ServerUrl + "/logger.aspx?sms=447700900003"), "the logger's page");

            await Toolbar(app, viewer, "Show on map");
            var map = await app.WaitForPage<PageMap>();
            await app.OnMain(() =>
            {
                // The map gets exactly one pin, labelled with the site id and the address, at the
                // saved latitude.
                var pin = Assert.Single(map.FindByName<MapExtension>("MapView").Pins);
                Assert.Equal(("NW-003", "40 Hill Street", 51.5122), (pin.Label, pin.Address, pin.Position.Latitude));
            });
        }

        [Fact]
        public async Task ItemViewerOfASentCleanWaterInstallShowsItsPipeRowsAndNoUpload()
        {
            await using var app = await AppDriver.Start();
            await app.LogIn();
            // The expected texts checked below are what the viewer shows for these material,
            // diameter and chamber values.
            var logger = new LoggerInfo { SmsNumber = "447700900003", SiteId = "NW-003", DmaId = 101, InstallAccountId = Credentials.installAccountNameId,
                Latitude = 51.5122, Longitude = -0.1349, Address = "40 Hill Street", PosixTime = Day2, PipeMaterial = 2, PipeDiameter = 2, ChamberType = 2 };
            LibrarySQLiteDatabase.InsertOrUpdateLoggerInfo(logger);
            LibrarySQLiteDatabase.UpdateUploadSuccess("ScannedLoggers", logger.SmsNumber, (int)Day2);

            var viewer = await OpenItem(app, "447700900003");
            // Skip(6) drops SMS, position, address, site, DMA and notes, leaving the pipe rows and
            // the final value.
            Assert.Equal(new[] { "Ductile iron", "6\" (150mm)", "SV (Sluice valve)", "0" }, (await Values(app, viewer)).Skip(6));
            await app.OnMain(() =>
            {
                Assert.False(((ViewModels.ViewModelDbItemViewer)viewer.BindingContext).IsWarningLabelVisible);
                Assert.DoesNotContain(viewer.ToolbarItems, t => t.Text == "Upload");
            });
        }

        [Fact]
        public async Task ItemViewerUploadSendsTheRecordAndClearsTheWarning()
        {
            await using var app = await AppDriver.Start();
            await app.LogIn();
            SaveInstall("447700900003", "40 Hill Street", Day2);
            var viewer = await OpenItem(app, "447700900003");

            await Toolbar(app, viewer, "Upload");
            await app.WaitForDialog("The upload was successful.");
            await app.WaitUntil(() => !((ViewModels.ViewModelDbItemViewer)viewer.BindingContext).IsWarningLabelVisible, "the warning gone");
            // Besides the warning clearing, the stored row must now be marked uploaded.
            Assert.True(LibrarySQLiteDatabase.GetItemFromTable<LoggerInfo>("447700900003").Uploaded);
        }
    }
}
