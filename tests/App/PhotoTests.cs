/*
 * Drives a started app through adding, renaming, deleting and saving deployment photos, then
 * through the photo migrations at start and the database tab's photo viewer. StartWithPhotos
 * writes small images into a folder named by GEOX_PHOTOS before launch, and imports put files into
 * PicturesRoot, which tests list to see what was kept. OpenPhotos chains NewInstall, SetDevice and
 * ReopenPhotos; a device number has to be set before photos can be added. Rows reads the photo
 * repository sorted by SMS number, then by time. The migration tests reset the static database
 * connection and the migration runner's lazy instance through reflection, then launch the app
 * again.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using GeoInstallerX.Migrations;
using GeoInstallerX.Models;
using GeoInstallerX.Services.Photo;
using GeoInstallerX.ViewModels;
using SkiaSharp;
using SQLite;
using Xamarin.Forms;
using Xunit;

namespace GeoInstallerX.Tests.App
{
    /// <summary>
    /// A deployment's photos through PagePhotos (camera, gallery, rename, delete, Done), the photo
    /// schema migration at start, and the database's photo viewer.
    /// </summary>
    [Collection("App")]
    public class PhotoTests
    {
        /// <summary>
        /// Built once: it is written into every test JPEG and later compared byte for byte with the
        /// imported file, which shows that the import kept the segment.
        /// </summary>
        private static readonly byte[] ExifSegment = ExifApp1("GeoX test camera");

        /// <summary>
        /// The app started at a position on the map, with small images in its HOME for
        /// GEOX_PHOTOS; a .jpg gets an EXIF segment naming its camera.
        /// </summary>
        private static async Task<AppDriver> StartWithPhotos(params string[] names)
        {
            // Prepare leaves the app unlaunched, so the images and GEOX_PHOTOS are in place before
            // Launch.
            var app = AppDriver.Prepare(("GEOX_POSITION", "51.5,-0.12"));
            var folder = Directory.CreateDirectory(Path.Combine(app.Home, "camera")).FullName;
            foreach (var name in names)
            {
                var png = name.EndsWith(".png");
                // Each image is 8 by 6 pixels in one colour. A .png name gives PNG; any other name
                // gives JPEG at quality 90.
                using var bitmap = new SKBitmap(8, 6);
                bitmap.Erase(SKColors.SteelBlue);
                using var data = bitmap.Encode(png ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, 90);
                var bytes = data.ToArray();
                if (!png)
                    bytes = bytes.Take(2).Concat(ExifSegment).Concat(bytes.Skip(2)).ToArray();
                File.WriteAllBytes(Path.Combine(folder, name), bytes);
            }
            Environment.SetEnvironmentVariable("GEOX_PHOTOS", folder);
            await app.Launch();
            return app;
        }

        /// <summary>An APP1 segment holding a TIFF header and one ASCII Make tag.</summary>
        private static byte[] ExifApp1(string make)
        {
            // The Make text ends with a NUL, and its length including that NUL goes into the table
            // as one byte. For example, GeoX test camera is 16 characters plus NUL, which gives
            // 17.
            var text = Encoding.ASCII.GetBytes(make + "\0");
            var tiff = new byte[] { 0x49, 0x49, 0x2A, 0, 8, 0, 0, 0, 1, 0, 0x0F, 0x01, 2, 0, (byte)text.Length, 0, 0, 0, 26, 0, 0, 0, 0, 0, 0, 0 }
                .Concat(text).ToArray();
            // The APP1 body starts with the Exif identifier and two NULs, 6 bytes, then the TIFF
            // data.
            var body = Encoding.ASCII.GetBytes("Exif\0\0").Concat(tiff).ToArray();
            // A JPEG segment length counts its own two length bytes plus the body, but not the FF
            // E1 marker; it is written high byte first. Here the body is 6 + 26 + 17 = 49 bytes,
            // so the length is 51, written as 0x00, 0x33.
            var length = body.Length + 2;
            return new byte[] { 0xFF, 0xE1, (byte)(length >> 8), (byte)length }.Concat(body).ToArray();
        }

        /// <summary>
        /// The folder that imported photos land in, under the user's Pictures folder; tests list it
        /// to see which files exist.
        /// </summary>
        private static string PicturesRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "LANLAVIOGeoInstaller");

        /// <summary>
        /// On the Install tab: a new install, the device number typed in, the position set on the
        /// map; then the Photos row opens PagePhotos.
        /// </summary>
        private static async Task<(PageInstall, PagePhotos)> OpenPhotos(AppDriver app)
        {
            var install = await NewInstall(app);
            await SetDevice(app, install, "447700900001");
            return (install, await ReopenPhotos(app, install));
        }

        private static async Task<PageInstall> NewInstall(AppDriver app)
        {
            // The install type must be New install before the device and photos rows are used. The
            // prompt's answer is set before the row tap opens it.
            var install = await app.WaitForPage<PageInstall>();
            app.Answer("New install");
            await app.OnMain(() => install.ListItemTappedCommand.Execute("InstallType"));
            await app.WaitUntil(() => install.InstallType == "New install", "the install type");
            return install;
        }

        /// <summary>Types the device number, sets the position on the map, and waits for the device's own photo set.</summary>
        private static async Task SetDevice(AppDriver app, PageInstall install, string sms)
        {
            // The current photo set and lookup count are taken before the change, so the wait can
            // tell a new set and a new lookup from the old ones.
            var before = install.CurrentPhotos;
            int lookups = AddressLookups(app);
            app.Answer(sms);
            await app.OnMain(() => install.ListItemTappedCommand.Execute("SmsNumber"));
            var map = await app.WaitForPage<PageMap>();
            // The map's first toolbar item is activated to set the position.
            await app.OnMain(() => ((IMenuItemController)map.ToolbarItems[0]).Activate());
            // The wait needs a photo set that is not the old one, one more address lookup, and the
            // install page shown again, so later taps don't overlap the lookup.
            await app.WaitUntil(() => install.CurrentPhotos != null && install.CurrentPhotos != before && AddressLookups(app) > lookups && app.Shown() is PageInstall, "the device's photo set and address");
        }

        /// <summary>How often the address lookup's loading dialog has shown: the install page looks the address up after the map.</summary>
        private static int AddressLookups(AppDriver app) => app.Snapshot().Count(line => line.StartsWith("[page] Location (LoadingPage)"));

        private static async Task<PagePhotos> ReopenPhotos(AppDriver app, PageInstall install)
        {
            await app.OnMain(() => install.ListItemTappedCommand.Execute("Photos"));
            return await app.WaitForPage<PagePhotos>();
        }

        /// <summary>
        /// Done is the photos page's only toolbar item; Single throws otherwise.
        /// </summary>
        private static Task Done(AppDriver app, PagePhotos page)
            => app.OnMain(() => ((IMenuItemController)page.ToolbarItems.Single()).Activate());

        /// <summary>
        /// The label is found by name and its single tap recognizer is sent a tap, with the label
        /// as sender.
        /// </summary>
        private static Task Tap(AppDriver app, PagePhotos page, string label) => app.OnMain(() =>
        {
            var view = page.FindByName<Label>(label);
            view.GestureRecognizers.OfType<TapGestureRecognizer>().Single().SendTapped(view);
        });

        /// <summary>
        /// Returns the templated cell at index, giving access to a row's views and context actions.
        /// </summary>
        private static ViewCell Cell(PagePhotos page, int index)
            => (ViewCell)((ITemplatedItemsView<Cell>)page.FindByName<ListView>("ListPhotos")).TemplatedItems[index];

        /// <summary>
        /// Rows are sorted by SMS number, then by photo time, so assertions compare in a fixed
        /// order.
        /// </summary>
        private static ViewModelPhotoList[] Rows()
            => LibrarySQLiteDatabase.CreatePhotoRepository().GetAll().OrderBy(p => p.SmsNumber).ThenBy(p => p.PhotoTime).ToArray();

        [Fact]
        public async Task CameraPhotoIsImportedWithItsExifAndListedWithItsNameAndTime()
        {
            await using var app = await StartWithPhotos("a.jpg");
            await app.LogIn();
            var install = await NewInstall(app);
            // Opening photos before a device number is set must be refused with a dialog.
            await app.OnMain(() => install.ListItemTappedCommand.Execute("Photos"));
            await app.WaitForDialog("valid SMS number before adding photos");
            await SetDevice(app, install, "447700900001");
            var page = await ReopenPhotos(app, install);

            // With permissions denied, the camera import shows a dialog and adds nothing. The
            // variable is cleared before the next try.
            Environment.SetEnvironmentVariable("GEOX_PERMISSIONS", "denied");
            await Tap(app, page, "AddFromCamera");
            await app.WaitForDialog("needs permission");
            Environment.SetEnvironmentVariable("GEOX_PERMISSIONS", null);
            Assert.Empty(page.Photos);

            await Tap(app, page, "AddFromCamera");
            await app.WaitUntil(() => page.Photos.Count == 1, "the photo");
            var photo = page.Photos[0];
            // Exactly one file lands in PicturesRoot, named with a number and a 36-character GUID
            // form.
            var file = Assert.Single(Directory.GetFiles(PicturesRoot));
            Assert.Matches(@"^LANLAVIO_\d+_[0-9a-f-]{36}\.jpg$", Path.GetFileName(file));
            Assert.Equal((file, Path.GetFileName(file), PhotoImportType.Camera), (photo.PhotoPath, photo.FileName, photo.ImportType));
            // Skip(2) passes the start-of-image marker; the bytes that follow must be the same
            // EXIF segment written at start.
            Assert.Equal(ExifSegment, File.ReadAllBytes(file).Skip(2).Take(ExifSegment.Length));

            var cell = await app.OnMain(() => Cell(page, 0));
            Assert.Equal(file, ((FileImageSource)cell.View.Descendants().OfType<Image>().Single().Source).File);
            // Each label's second span holds its value. The photo name is the site ID, a number
            // and _0; a null site ID counts as empty.
            var texts = cell.View.Descendants().OfType<Label>().Select(l => l.FormattedText.Spans[1].Text).ToArray();
            Assert.Matches("^" + Regex.Escape(install.currentLoggerInfo.SiteId ?? "") + @"_\d+_0$", texts[0]);
            // The time shown parses with the app's date-time format in the current culture and
            // must fall within the last two minutes.
            var taken = DateTime.ParseExact(texts[1], ClassSharedCode.DATE_FORMAT_DATE_TIME, CultureInfo.CurrentCulture);
            Assert.InRange(taken, DateTime.Now.AddMinutes(-2), DateTime.Now);
        }

        [Fact]
        public async Task GalleryImportsUpToTenPickedImages()
        {
            // Eleven PNGs, p00 to p10, are offered, and ten imports are expected.
            await using var app = await StartWithPhotos(Enumerable.Range(0, 11).Select(i => $"p{i:00}.png").ToArray());
            await app.LogIn();
            var (_, page) = await OpenPhotos(app);

            await Tap(app, page, "AddFromPictures");
            await app.WaitUntil(() => page.Photos.Count == 10, "ten photos");
            // The ten imported paths must be exactly the files in PicturesRoot, every photo time
            // must differ, and the picked-file cache under the data folder must be left empty.
            Assert.Equal(Directory.GetFiles(PicturesRoot).OrderBy(f => f), page.Photos.Select(p => p.PhotoPath).OrderBy(f => f));
            Assert.All(page.Photos, p => Assert.Equal(PhotoImportType.Gallery, p.ImportType));
            Assert.Equal(10, page.Photos.Select(p => p.PhotoTime).Distinct().Count());
            Assert.Empty(Directory.GetFiles(Path.Combine(app.DataFolder, ".cache", "picked")));
        }

        [Fact]
        public async Task RenameAndDeleteThenDoneChecksNamesAndTheServersMinimum()
        {
            await using var app = await StartWithPhotos("a.png", "b.png");
            // With no storage account the install account's MinimumPhoto (2) is the minimum.
            await app.LogIn(storageAccount: "");
            var (install, page) = await OpenPhotos(app);
            await Tap(app, page, "AddFromPictures");
            await app.WaitUntil(() => page.Photos.Count == 2, "two photos");
            var list = page.FindByName<ListView>("ListPhotos");

            // Row 1 is renamed to row 0's name, so the two match.
            app.Answer(page.Photos[0].PhotoName);
            await app.OnMain(() => list.NotifyRowTapped(1, Cell(page, 1)));
            await app.WaitUntil(() => page.Photos[1].PhotoName == page.Photos[0].PhotoName, "the rename");
            // Done with a duplicate name shows a dialog and keeps the photos page shown.
            await Done(app, page);
            await app.WaitForDialog("same name");
            Assert.Same(page, await app.OnMain(app.Shown));

            app.Answer("Valve chamber");
            await app.OnMain(() => list.NotifyRowTapped(1, Cell(page, 1)));
            await app.WaitUntil(() => page.Photos[1].PhotoName == "Valve chamber", "the second rename");
            // Row 0's single context action deletes it, leaving only the renamed photo.
            await app.OnMain(() => ((IMenuItemController)Cell(page, 0).ContextActions.Single()).Activate());
            await app.WaitUntil(() => page.Photos.Count == 1, "the delete");
            // One photo is below the minimum of 2. The dialog shows, yet the install page comes
            // back with that one photo kept.
            await Done(app, page);
            await app.WaitForDialog("at least 2 photos");
            await app.WaitForPage<PageInstall>();
            Assert.Equal("Valve chamber", install.CurrentPhotos.Photos.Single().PhotoName);
        }

        [Fact]
        public async Task PhotosKeptByDoneAreRevertedByAnotherDeviceAndSavedWithTheInstall()
        {
            await using var app = await StartWithPhotos("a.png", "b.png");
            // Saving an install needs an environment type chosen.
            Helpers.Settings.EnvironmentType = (int)PageTabs.EnvironmentType.CleanWater;
            await app.LogIn();
            var (install, page) = await OpenPhotos(app);
            await Tap(app, page, "AddFromPictures");
            await app.WaitUntil(() => page.Photos.Count == 2, "two photos");
            await Done(app, page);
            // After Done, the install's label reads 2 photos selected and both files are in
            // PicturesRoot.
            await app.WaitUntil(() => install.PhotosLabel == "2 photos selected", "the photo count");
            Assert.Equal(2, Directory.GetFiles(PicturesRoot).Length);

            // Switching to another device number drops the kept photos and their files.
            await SetDevice(app, install, "447700900002");
            Assert.Empty(Directory.GetFiles(PicturesRoot));

            page = await ReopenPhotos(app, install);
            await Tap(app, page, "AddFromPictures");
            await app.WaitUntil(() => page.Photos.Count == 2, "two photos");
            await Done(app, page);
            await app.WaitForPage<PageInstall>();
            // The repository stays empty until the install is saved.
            Assert.Empty(Rows());
            // The site ID and zone are set before saving; the zone is the first row of the
            // drop-down.
            app.Answer("NW-TEST");
            await app.OnMain(() => install.ListItemTappedCommand.Execute("SiteId"));
            await app.OnMain(() => install.ListItemTappedCommand.Execute("ZoneDma"));
            var zones = await app.WaitForPage<PageDropDown>();
            await app.OnMain(() => zones.Descendants().OfType<ListView>().Single().NotifyRowTapped(0, null));
            await app.WaitUntil(() => install.ZoneDma != "---" && install.SiteId == "NW-TEST", "the zone and site ID");
            // After the save, the repository rows must point at exactly the files in PicturesRoot,
            // all under the second device number.
            await app.OnMain(() => install.SaveCommand.Execute(null));
            await app.WaitForDialog("upload was successful");
            Assert.Equal(Directory.GetFiles(PicturesRoot).OrderBy(f => f), Rows().Select(r => r.PhotoPath).OrderBy(f => f));
            Assert.All(Rows(), r => Assert.Equal("447700900002", r.SmsNumber));
        }

        /// <summary>
        /// Starts the app again, with a new migration runner: the app makes its one runner, and
        /// each migration's connection, once in a process, in the HOME of that time.
        /// </summary>
        private static async Task StartWithNewRunner(AppDriver app)
        {
            // The static connection is disposed and cleared, so the next use opens the database in
            // the current HOME.
            var connection = typeof(LibrarySQLiteDatabase).GetField("_connection", BindingFlags.Static | BindingFlags.NonPublic);
            (connection.GetValue(null) as IDisposable)?.Dispose();
            connection.SetValue(null, null);
            // Opens the app's database in this HOME, where the new runner's migrations look.
            LibrarySQLiteDatabase.CreatePhotoRepository();
            // Reading Value makes the Lazy create its instance first. Its private _value is then
            // replaced with a new MigrationRunner built through its non-public constructor, so the
            // next launch runs the migrations again.
            var runner = (Lazy<MigrationRunner>)typeof(MigrationRunner).GetField("_instance", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            _ = runner.Value;
            typeof(Lazy<MigrationRunner>).GetField("_value", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(runner, Activator.CreateInstance(typeof(MigrationRunner), true));
            // Only an app that was launched before is sent to sleep.
            if (app.App != null)
                await app.OnMain(() => app.App.SendSleep());
            await app.Launch();
            // The restart counts as complete once the install page shows.
            await app.WaitForPage<PageInstall>();
        }

        /// <summary>The photo table as it was before the 2020-09-15 schema, with the given rows.</summary>
        private static void OldPhotoTable(AppDriver app, params (string Sms, string Name, string Path)[] rows)
        {
            // A separate connection opens the app's database file in the data folder. The table is
            // made again with four columns and no FileName column, which is how a later check
            // tells an unmigrated table.
            using var db = new SQLiteConnection(Path.Combine(app.DataFolder, LibrarySQLiteDatabase.DatabaseName));
            db.Execute("DROP TABLE IF EXISTS ScannedLoggersPhotos");
            db.Execute("CREATE TABLE ScannedLoggersPhotos (SmsNumber VARCHAR(15), PhotoName VARCHAR(32), PhotoPath VARCHAR(255), Uploaded BOOLEAN)");
            foreach (var row in rows)
                db.Execute("INSERT INTO ScannedLoggersPhotos VALUES (?, ?, ?, 1)", row.Sms, row.Name, row.Path);
        }

        [Fact]
        public async Task MigrationCarriesOldPhotoRowsIntoTheNewSchemaOnce()
        {
            var app = AppDriver.Prepare();
            await using var _ = app;
            // A token expiry an hour ahead and no login at start let the app reach the install
            // page without LogIn. The finally block sets the login flag back.
            await Xamarin.Essentials.SecureStorage.SetAsync(Credentials.TOKEN_EXPIRY_KEY, DateTime.Now.AddHours(1).ToString());
            Credentials.NeedLoginAtStartup = false;
            try
            {
                // A first start with no old table must leave no error file that mentions the photo
                // table.
                await StartWithNewRunner(app);
                Assert.DoesNotContain(Directory.GetFiles(app.DataFolder, "error_*"), f => File.ReadAllText(f).Contains("ScannedLoggersPhotos"));

                // This logger row gives NW-001 the deployment time 1600000000; NW-002 has no
                // logger row.
                LibrarySQLiteDatabase.InsertOrUpdateLoggerInfo(new LoggerInfo { SmsNumber = "447700900001", SiteId = "NW-001", PosixTime = 1600000000, Address = "" });
                OldPhotoTable(app, ("447700900001", "NW-001_1600000100_0", Path.Combine(PicturesRoot, "one.jpg")),
                    ("447700900002", "NW-002_1600000200_1", Path.Combine(PicturesRoot, "two.jpg")));
                // FileName becomes the path's file name, and PhotoTime is the number in the old
                // name times 1000, e.g. 1600000100 becomes 1600000100000. DeploymentTime is the
                // logger's time for NW-001; NW-002 has no logger, so it gets the photo's own
                // seconds, 1600000200.
                await StartWithNewRunner(app);
                var rows = Rows();
                Assert.Equal(new[] { ("one.jpg", 1600000100000L, 1600000000u), ("two.jpg", 1600000200000L, 1600000200u) },
                    rows.Select(r => (r.FileName, r.PhotoTime, r.DeploymentTime)));
                // Migrated rows get no import type and stay uploaded, and the migration's done
                // flag is stored in the settings.
                Assert.All(rows, r => Assert.Equal((PhotoImportType.NotSpecified, true), (r.ImportType, r.Uploaded)));
                Assert.True(Plugin.Settings.CrossSettings.Current.GetValueOrDefault("Migration:2.18:PhotoDbSchema", false));

                // With its done-marker stored, an old table found later is left as it is.
                OldPhotoTable(app, ("447700900003", "NW-003_1600000300_0", Path.Combine(PicturesRoot, "three.jpg")));
                // The third table still has no FileName column, which shows the migration did not
                // run again.
                await StartWithNewRunner(app);
                using var db = new SQLiteConnection(Path.Combine(app.DataFolder, LibrarySQLiteDatabase.DatabaseName));
                Assert.DoesNotContain(db.GetTableInfo("ScannedLoggersPhotos"), c => c.Name == "FileName");
                // The runner stays with this database for the rest of the process: leave it no old table.
                db.Execute("DROP TABLE ScannedLoggersPhotos");
            }
            finally
            {
                Credentials.NeedLoginAtStartup = true;
            }
        }

        /// <summary>
        /// The app's folder used to be on the shared storage. Its files move to the app's own folder,
        /// and the old folder goes, with a subfolder that still holds the old copy of a file the app's
        /// folder already has.
        /// </summary>
        [Fact]
        public async Task ScopedStorageMigrationMovesTheOldFolderAndRemovesItWithItsSubfolders()
        {
            var app = AppDriver.Prepare();
            await using var _ = app;
            await Xamarin.Essentials.SecureStorage.SetAsync(Credentials.TOKEN_EXPIRY_KEY, DateTime.Now.AddHours(1).ToString());
            // EXTERNAL_STORAGE points at a shared folder under HOME. Its Documents folder holds
            // notes.csv and photos/a.jpg, while the data folder already has its own photos/a.jpg.
            var shared = Directory.CreateDirectory(Path.Combine(app.Home, "shared")).FullName;
            var old = Directory.CreateDirectory(Path.Combine(shared, "Documents", "photos")).Parent.FullName;
            File.WriteAllText(Path.Combine(old, "notes.csv"), "old notes");
            File.WriteAllText(Path.Combine(old, "photos", "a.jpg"), "old copy");
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(app.DataFolder, "photos")).FullName, "a.jpg"), "newer");
            Environment.SetEnvironmentVariable("EXTERNAL_STORAGE", shared);
            Credentials.NeedLoginAtStartup = false;
            try
            {
                // After the start, the old folder is gone, notes.csv is in the data folder, the
                // data folder's a.jpg keeps its newer content, and the done flag is set.
                await StartWithNewRunner(app);
                Assert.False(Directory.Exists(old));
                Assert.Equal(("old notes", "newer"), (File.ReadAllText(Path.Combine(app.DataFolder, "notes.csv")), File.ReadAllText(Path.Combine(app.DataFolder, "photos", "a.jpg"))));
                Assert.True(Plugin.Settings.CrossSettings.Current.GetValueOrDefault("Migration:2.19.0:ScopedStorageMigration", false));
            }
            finally
            {
                // Cleared in finally, since the variable stays set for the whole process.
                Environment.SetEnvironmentVariable("EXTERNAL_STORAGE", null);
                Credentials.NeedLoginAtStartup = true;
            }
        }

        [Fact]
        public async Task PhotoViewerShowsThePhotoResizedToTheScreenItsInfoAndAMissingOne()
        {
            await using var app = await AppDriver.Start();
            await app.LogIn();
            // A 2400 by 1600 PNG is written in PicturesRoot; gone.png is never written, so its row
            // points at no file.
            var big = Path.Combine(Directory.CreateDirectory(PicturesRoot).FullName, "big.png");
            using (var bitmap = new SKBitmap(2400, 1600))
            using (var data = bitmap.Encode(SKEncodedImageFormat.Png, 100))
                File.WriteAllBytes(big, data.ToArray());
            var time = ClassSharedCode.GetUtcUnixTimestamp();
            // The logger row uses the same deployment time and SMS number as the photo rows below.
            LibrarySQLiteDatabase.InsertOrUpdateLoggerInfo(new LoggerInfo { SmsNumber = "447700900001", SiteId = "NW-001", PosixTime = time, Address = "12 Station Road", InstallAccountId = Credentials.installAccountNameId });
            var repository = LibrarySQLiteDatabase.CreatePhotoRepository();
            foreach (var name in new[] { "big.png", "gone.png" })
                repository.Add(new ViewModelPhotoList { SmsNumber = "447700900001", DeploymentTime = time, PhotoTime = name.Length, FileName = name, PhotoName = "NW-001_" + name, PhotoPath = Path.Combine(PicturesRoot, name) });

            // Switches the tabs to the database page and returns that page in one OnMain call.
            var database = await app.OnMain(() =>
            {
                var tabs = (PageTabs)((NavigationPage)app.App.MainPage).CurrentPage;
                return (PageDatabase)(tabs.CurrentPage = tabs.Children.OfType<PageDatabase>().Single());
            });
            var list = database.FindByName<ListView>("listOfDataBaseItems");
            await app.WaitUntil(() => list.ItemsSource?.Cast<object>().Any() == true, "the saved install");
            // Tapping the first row opens the item viewer; its grid is waited for with both
            // photos.
            await app.OnMain(() => list.NotifyRowTapped(0, 0, null));
            var item = await app.WaitForPage<PageDatabaseItemViewer>();
            var grid = item.FindByName<Grid>("PhotoGrid");
            await app.WaitUntil(() => grid.Children.Count == 2 && app.Shown() == item, "the photo grid");

            // Taps a grid child, then waits until the top of the navigation stack is a photo
            // viewer and returns it.
            async Task<PageDatabasePhotoViewer> Open(int index)
            {
                await app.OnMain(() => grid.Children[index].GestureRecognizers.OfType<TapGestureRecognizer>().Single().SendTapped((View)grid.Children[index]));
                await app.WaitUntil(() => item.Navigation.NavigationStack.Last() is PageDatabasePhotoViewer, "the photo viewer");
                return (PageDatabasePhotoViewer)item.Navigation.NavigationStack.Last();
            }
            var viewer = await Open(0);
            var image = viewer.FindByName<ZoomImage>("ImageTaken");
            await app.WaitUntil(() => image.Source != null, "the photo");
            // The shown image is 1080 by 720: the 3:2 source is scaled down keeping its ratio,
            // 2400 × 0.45 = 1080 and 1600 × 0.45 = 720.
            using (var stream = await ((StreamImageSource)image.Source).Stream(default))
            using (var shown = SKBitmap.Decode(stream))
                Assert.Equal((1080, 720), (shown.Width, shown.Height));
            // The viewer's single toolbar item shows an info dialog listing the SMS number, photo
            // name, path and status, which reads Unsent for this row.
            await app.OnMain(() => ((IMenuItemController)viewer.ToolbarItems.Single()).Activate());
            var info = await app.WaitForDialog("Photo name");
            Assert.Equal("SMS number: 447700900001\n\nPhoto name: NW-001_big.png\n\nPath: " + big + "\n\nStatus: Unsent", info.Message);

            await app.OnMain(() => viewer.Navigation.PopAsync());
            await app.WaitUntil(() => app.Shown() == item, "the item viewer");
            viewer = await Open(1);
            // A row whose file doesn't exist shows [Missing] and hides the image.
            Assert.Equal((true, "[Missing]", false), await app.OnMain(() =>
                (viewer.FindByName<Label>("ImageMessage").IsVisible, viewer.FindByName<Label>("ImageMessage").Text, viewer.FindByName<ZoomImage>("ImageTaken").IsVisible)));
        }
    }
}
