/*
 * Drives the app's Install tab end to end through AppDriver against a DataServer that each test
 * starts on its own free local port. Server() builds that server. Start() launches the app, points
 * its geocoder at the same address and logs in. ChooseEnvironmentAndType must run before any other
 * row, since the form refuses the SMS row until an install type is set. The helpers act on the
 * main thread through app.OnMain. app.Answer queues the replies to the dialogs or prompts that the
 * next tap opens, so each Answer call comes before its tap. Results are read back from the
 * server's ServerState and the device's SQLite tables. Tests of the "App" collection run one at a
 * time under xUnit, so the static settings they change are not raced.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Server;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xunit;

namespace GeoInstallerX.Tests.App
{
    /// <summary>
    /// The Install tab end to end against a server stand-in of each test's own: the environment, the
    /// install type, the device lookup, GPS and map, the form's fields and checks, save and upload.
    /// </summary>
    [Collection("App")]
    public class InstallTests
    {
        /// <summary>
        /// A new install with upload on save left on. The typed SMS number opens the map, the map's
        /// Set button fills the form, and Save sends the install and its photo at once.
        /// </summary>
        [Fact]
        public async Task NewInstallTypedSmsIsConfirmedOnTheMapAndUploadedOnSaveWithItsPhoto()
        {
            await using var server = await Server();
            // The position given here is what the form later shows as GpsCoordinates. It is
            // formatted to six decimals with the leading zero dropped, so -0.1349 becomes
            // -.134900.
            await using var app = await Start(server, ("GEOX_POSITION", "51.5122,-0.1349"));
            // A camera folder holding one file, named through GEOX_PHOTOS. The photos page is then
            // expected to hold exactly one photo after its camera command.
            var camera = Directory.CreateDirectory(Path.Combine(app.Home, "camera")).FullName;
            File.WriteAllBytes(Path.Combine(camera, "chamber.jpg"), new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });
            Environment.SetEnvironmentVariable("GEOX_PHOTOS", camera);
            // With generation on, the site ID is this prefix followed by the server's site number.
            // For site 1001 that gives "NW-1001", as the form check below expects.
            Helpers.Settings.SiteIdPrefixSettings = "NW-";
            Helpers.Settings.SiteIdGenerateSettings = true;
            var page = await ChooseEnvironmentAndType(app, TranslatedText.EnvironmentTypeCleanWater, TranslatedText.labelInstallTypeNew);

            // The answer is queued before the tap because the SmsNumber row opens a prompt as soon
            // as it is tapped.
            app.Answer("447700900001");
            await Tap(app, page, "SmsNumber");
            var map = await app.WaitForPage<PageMap>();
            // Set accepts the map's position. Filled then waits both for the fields and for the
            // install page to be shown again, which means the loading dialog is gone.
            await app.OnMain(() => ((IMenuItemController)map.ToolbarItems.Single(t => t.Text == TranslatedText.mapToolbarSet)).Activate());
            await Filled(app, page, () => page.SiteId == "NW-1001" && page.SiteAddress.StartsWith("40 Hill Street"));
            Assert.Equal("51.512200, -.134900", page.GpsCoordinates);

            await ChooseDma(app, page, "DMA15 (Hilltop)");
            // The DMA list loaded at login is checked in full and in this order, including the
            // storage account's entry.
            Assert.Equal(new[] { "DMA15 (Hilltop)", "DMA12 (Riverside)", "northstores (North Water stores)" }, Credentials.arrayOfDmaNameAndDesc);

            // Choose selects by display text. The server records these three choices as the
            // strings asserted further on, not as the text shown.
            await Choose(app, page, "PipeMaterial", "Ductile iron", () => page.PipeMaterial);
            await Choose(app, page, "PipeDiameter", "4\" (100mm)", () => page.PipeDiameter);
            await Choose(app, page, "ChamberType", "SV (Sluice valve)", () => page.ChamberType);

            // The photos page is a separate page. Its Done command returns to PageInstall, and
            // that return is awaited before Save.
            await Tap(app, page, "Photos");
            var photosPage = await app.WaitForPage<PagePhotos>();
            await app.OnMain(() => photosPage.AddFromCameraCommand.Execute(null));
            await app.WaitUntil(() => photosPage.Photos.Count == 1, "the photo");
            await app.OnMain(() => photosPage.DoneCommand.Execute(null));
            await app.WaitForPage<PageInstall>();

            // Upload on save is still on in this test, so Save sends at once and the success
            // dialog follows.
            await Save(app, page);
            await app.WaitForDialog(TranslatedText.dialogInfoSuccessfulUpload);
            var site = State(server).Sites.Single(x => x.Id == 1001);
            Assert.StartsWith("40 Hill Street", site.Address);
            Assert.Equal((51.5122, -0.1349, "2", "1", "2"), (site.Latitude, site.Longitude, site.PipeMaterial, site.PipeDiameter, site.ChamberType));
            Assert.Contains(State(server).Received, r => r.Kind == "install" && r.Key == "447700900001" && r.Name.StartsWith("NewInstall on NW-001"));
            Assert.Contains(State(server).Received, r => r.Kind == "photo" && r.Key == "447700900001");
            // The device's own copy of the record is flagged as uploaded once the server has
            // accepted it.
            Assert.True(LibrarySQLiteDatabase.GetItemFromTable<Models.LoggerInfo>("447700900001").Uploaded);
            // After a successful save the form resets, and each field shows "---" again.
            await app.WaitUntil(() => page.SmsNumber == "---", "the form reset");
        }

        /// <summary>
        /// A lift and shift whose device comes from a scan, placed on a free site's pin. With
        /// upload on save off, Save only stores the install, and Upload all on the Database tab
        /// sends it later.
        /// </summary>
        [Fact]
        public async Task LiftAndShiftScannedOntoAFreeSiteIsSavedThenSentByUploadAll()
        {
            await using var server = await Server();
            // The scan string carries the SMS number that the form is later checked to show.
            await using var app = await Start(server, ("GEOX_POSITION", "51.5121,-0.1348"), ("GEOX_SCAN", "PN-7,1193047,447700900002,NET"));
            // A sync from the Options tab runs first, and its success dialog is awaited before the
            // form is used.
            await TapOption(app, "LastSynchroniseText");
            await app.WaitForDialog(TranslatedText.settingsDialogInfoSyncSuccess);
            // With upload on save off, Save must leave nothing on the server. The check after the
            // reset proves this.
            await SetOption(app, "UploadOnSaveSwitch", false);
            var page = await ChooseEnvironmentAndType(app, TranslatedText.EnvironmentTypeCleanWater, TranslatedText.labelInstallTypeLS);

            await Tap(app, page, TranslatedText.labelSmsNumber);
            var map = await app.WaitForPage<PageMap>();
            Pin free = null;
            // WaitUntil polls the lambda, which stores the pin it finds in free. The pins appear
            // only after the map has loaded its sites.
            await app.WaitUntil(() => (free = map.FindByName<Xamarin.Forms.Maps.Map>("MapView").Pins.FirstOrDefault(p => p.Label == "NW-003")) != null, "the free site's pin");
            // Tapping the pin's info window picks that site for the form.
            await app.OnMain(() => free.SendInfoWindowClicked());
            await Filled(app, page, () => page.SiteId == "NW-003" && page.SiteAddress.StartsWith("40 Hill Street"));
            Assert.Equal("447700900002", page.SmsNumber);
            await ChooseDma(app, page, "DMA15 (Hilltop)");

            await Save(app, page);
            await app.WaitForDialog(TranslatedText.dialogInfoSavedSite);
            await app.WaitUntil(() => page.SmsNumber == "---", "the form reset");
            // No install reached the server yet, although the form has already reset.
            Assert.DoesNotContain(State(server).Received, r => r.Kind == "install");

            // Upload all lives in the tab page's toolbar and is used with the Database tab
            // selected.
            var tabs = global::GeoInstallerX.App.tabbedPage;
            await app.OnMain(() => tabs.CurrentPage = tabs.pageDatabase);
            await UploadAll(app, tabs, TranslatedText.dialogInfoSuccessfulUpload);
            // The logger is now on site 1003 and its old site 1002 is left without one. The
            // new-site test checks the same for this SMS number.
            Assert.Equal(502, State(server).Sites.Single(x => x.Id == 1003).LoggerId);
            Assert.Null(State(server).Sites.Single(x => x.Id == 1002).LoggerId);
            Assert.Contains(State(server).Received, r => r.Kind == "install" && r.Name.StartsWith("LiftAndShift on NW-003"));
            // The Upload all item disappears once nothing unsent remains.
            await app.WaitUntil(() => !tabs.ToolbarItems.Any(t => t.Text == TranslatedText.toolbarReadUploadUnsent), "upload all gone");
        }

        /// <summary>
        /// A new site created from the map, then saved three times: offline, on mobile data with
        /// mobile upload off, and on mobile data with it on and the warning answered Yes. Only the
        /// third save reaches the server.
        /// </summary>
        [Fact]
        public async Task NewSiteMarkedOnTheMapIsSentOnMobileDataOnlyWhenAllowedAndAsked()
        {
            await using var server = await Server();
            await using var app = await Start(server, ("GEOX_POSITION", "51.5200,-0.1000"));
            var page = await ChooseEnvironmentAndType(app, TranslatedText.EnvironmentTypeCleanWater, TranslatedText.labelInstallTypeLS);
            app.Answer("447700900002");
            await Tap(app, page, "SmsNumber");
            var map = await app.WaitForPage<PageMap>();
            // ButtonCreateSite makes a new site at the device's position instead of picking an
            // existing one.
            await app.OnMain(() => map.FindByName<Button>("ButtonCreateSite").SendClicked());
            await Filled(app, page, () => page.GpsCoordinates == "51.520000, -.100000");
            await Enter(app, page, "SiteId", "NW-NEW");
            await ChooseDma(app, page, "DMA12 (Riverside)");

            // With no network, Save shows the no-internet dialog and sends nothing.
            Environment.SetEnvironmentVariable("GEOX_NETWORK", "none");
            await Save(app, page);
            // app.Dialogs keeps every dialog shown so far, so counts rise across steps. The first
            // offline save makes one, and the next refusal makes it two.
            await app.WaitUntil(() => app.Dialogs.Count(d => d.Message == TranslatedText.loginNoInternet) == 1, "offline: no internet");
            // Mobile data on its own, with upload by mobile data turned off, is treated as no
            // internet. The mobile data warning is never offered in that case.
            await SetOption(app, "UploadByMobileDataSwitch", false);
            Environment.SetEnvironmentVariable("GEOX_NETWORK", "cellular");
            // The notes are edited before each new save. EditNotesAndSave waits until Save is
            // enabled again.
            await EditNotesAndSave(app, page, "Verge");
            await app.WaitUntil(() => app.Dialogs.Count(d => d.Message == TranslatedText.loginNoInternet) == 2, "mobile data not allowed: no internet");
            Assert.DoesNotContain(app.Dialogs, d => d.Message == TranslatedText.dialogWarningMobileDataUpload);

            await SetOption(app, "UploadByMobileDataSwitch", true);
            // With mobile upload allowed, the mobile data warning is answered Yes, and the upload
            // goes through.
            await EditNotesAndSave(app, page, "Verge by the gate", TranslatedText.GenericLabelYes);
            await app.WaitForDialog(TranslatedText.dialogWarningMobileDataUpload);
            await app.WaitForDialog(TranslatedText.dialogInfoSuccessfulUpload);
            var site = State(server).Sites.Single(x => x.Name == "NW-NEW");
            // The new site holds owner 101, logger 502 and the final notes. Logger 502 has also
            // left site 1002.
            Assert.Equal((101, 502, "Verge by the gate"), (site.Owner, site.LoggerId, site.Notes));
            Assert.Null(State(server).Sites.Single(x => x.Id == 1002).LoggerId);
        }

        /// <summary>
        /// A device lookup on an XML-only server, version 2.14. A partial number brings up a
        /// chooser, and an unsent device record is merged into the form. Each kind of refusal shows
        /// its own dialog.
        /// </summary>
        [Fact]
        public async Task DeviceLookupOffersAChooserForSeveralMatchesMergesTheUnsentRecordAndNamesEachRefusal()
        {
            await using var server = await Server("--version", "2.14", "--jsonapi", "false");
            await using var app = await Start(server, ("GEOX_POSITION", "51.5031,-0.1188"));
            // An unsent record for this device with notes. The form later takes its site ID, DMA
            // and notes instead of the server's.
            SaveOnDevice("447700900002", 1002, move: false, notes: "Old notes");
            var page = await ChooseEnvironmentAndType(app, TranslatedText.EnvironmentTypeCleanWater, TranslatedText.labelInstallTypeNew);

            // "90000" matches several devices, so a drop-down chooser opens instead of the map.
            app.Answer("90000");
            await Tap(app, page, "SmsNumber");
            var chooser = (await app.WaitForPage<PageDropDown>()).FindByName<ListView>("listOfDropDownItems");
            var devices = await app.OnMain(() => chooser.ItemsSource.Cast<string>().ToList());
            Assert.Equal(3, devices.Count);
            Assert.EndsWith("(447700900002)", devices[1]);
            // Row 1 is the entry that ends with "(447700900002)", as checked just above.
            await app.OnMain(() => chooser.NotifyRowTapped(1, null));
            var map = await app.WaitForPage<PageMap>();
            await app.OnMain(() => ((IMenuItemController)map.ToolbarItems.Single(t => t.Text == TranslatedText.mapToolbarSet)).Activate());
            await Filled(app, page, () => page.SmsNumber == "447700900002" && page.SiteAddress.StartsWith("3 Mill Lane"));
            // "S1002" is the site ID that SaveOnDevice builds from site 1002. The DMA and notes
            // come from the same saved record.
            Assert.Equal(("S1002", "DMA12 (Riverside)", "Old notes"), (page.SiteId, page.ZoneDma, page.SiteNotes));

            // Giving the logger another owner on the server makes the lookup refuse it as
            // permission denied. The refusal message starts with the server version.
            State(server).Loggers.Single(l => l.Sms == "447700900001").Owner = 200;
            app.Answer("447700900001");
            await Tap(app, page, "SmsNumber");
            var refused = await app.WaitForDialog(TranslatedText.serverTranslationPermissionDenied);
            Assert.StartsWith("2.14", refused.Message);

            // A number that matches no device gives the invalid SMS dialog.
            app.Answer("447700999999");
            await Tap(app, page, "SmsNumber");
            await app.WaitForDialog(TranslatedText.dialogErrorInvalidSms);

            // Two answers are queued, one for the install type list and one for the SMS prompt
            // that follows.
            app.Answer(TranslatedText.labelInstallTypeLS, "447700900003");
            await Tap(app, page, "InstallType");
            await app.WaitUntil(() => page.InstallType == TranslatedText.labelInstallTypeLS, "lift and shift");
            // For a lift and shift, a device that is not on any site is refused, and the form
            // resets.
            await Tap(app, page, "SmsNumber");
            await app.WaitForDialog(TranslatedText.dialogErrorNotOnSite);
            await app.WaitUntil(() => page.SmsNumber == "---", "the form reset");
        }

        /// <summary>
        /// A saved record that has the site's database ID but no site ID. The form falls back to
        /// the database ID as text, "1002".
        /// </summary>
        [Fact]
        public async Task DeviceWhoseSavedRecordHasNoSiteIdTakesTheSitesDatabaseId()
        {
            await using var server = await Server();
            await using var app = await Start(server, ("GEOX_POSITION", "51.5031,-0.1188"));
            // A swap saved without the site update leaves its new logger's record without a site ID.
            LibrarySQLiteDatabase.InsertOrUpdateLoggerInfo(new Models.LoggerInfo
            {
                SmsNumber = "447700900002", SiteIdDatabase = 1002, InstallAccountId = Credentials.installAccountNameId, IsFromSwap = true, PosixTime = ClassSharedCode.GetUtcUnixTimestamp(),
            });
            var page = await ChooseEnvironmentAndType(app, TranslatedText.EnvironmentTypeCleanWater, TranslatedText.labelInstallTypeNew);
            app.Answer("447700900002");
            await Tap(app, page, "SmsNumber");
            var map = await app.WaitForPage<PageMap>();
            await app.OnMain(() => ((IMenuItemController)map.ToolbarItems.Single(t => t.Text == TranslatedText.mapToolbarSet)).Activate());
            await Filled(app, page, () => page.SmsNumber == "447700900002" && page.SiteId == "1002");
        }

        /// <summary>
        /// A waste water install at a Shanghai position. No map page is opened, a typed address
        /// survives both a declined overwrite and a failed lookup, and the chamber fields are sent
        /// inside the notes.
        /// </summary>
        [Fact]
        public async Task WasteWaterInstallInChinaSkipsTheMapKeepsTheTypedAddressAndSendsChamberDetailsInTheNotes()
        {
            await using var server = await Server();
            // For this position the form fills straight from the lookup. The snapshot check below
            // confirms that PageMap never appears.
            await using var app = await Start(server, ("GEOX_POSITION", "31.2304,121.4737"));
            // The address prefix is joined to the looked-up address with " | ". The site ID shows
            // only its prefix "CN-" here.
            Helpers.Settings.AddressPrefixSettings = "Depot";
            Helpers.Settings.SiteIdPrefixSettings = "CN-";
            var page = await ChooseEnvironmentAndType(app, TranslatedText.EnvironmentTypeWasteWater, TranslatedText.labelInstallTypeNew);
            // Waste water puts its own pipe and chamber section second in the table, and the
            // pumping station row into the first section.
            var table = page.FindByName<TableView>("InstallTableView");
            Assert.Same(page.FindByName<TableSection>("WasteWaterPipeAndChamberDetails"), table.Root[1]);
            Assert.Contains(page.FindByName<ViewCell>("PumpingStationCell"), table.Root[0]);
            app.Answer("447700900001");
            await Tap(app, page, "SmsNumber");
            await Filled(app, page, () => page.SiteAddress == "Depot | 88 Century Avenue, Shanghai, Shanghai, China, 200120" && page.SiteId == "CN-");
            Assert.DoesNotContain(app.Snapshot(), line => line.Contains("(PageMap)"));

            app.Answer("Gate 4");
            await Tap(app, page, "Address");
            await app.WaitUntil(() => page.SiteAddress == "Gate 4", "the typed address");
            // The No is queued for the overwrite warning that a GPS tap raises once an address has
            // been typed.
            app.Answer(TranslatedText.GenericLabelNo);
            await Tap(app, page, "GpsData");
            await app.WaitForDialog(TranslatedText.dialogWarningOverwriteAddress);
            // A lookup that fails keeps the typed address too.
            Environment.SetEnvironmentVariable("GEOX_GEOCODER_URL", "http://127.0.0.1:1");
            await Tap(app, page, "GpsData");
            await app.WaitForDialog(TranslatedText.dialogErrorAddressInternetFail);
            await ChooseDma(app, page, "DMA12 (Riverside)");
            await Enter(app, page, "ChamberLength", "1200");
            await Enter(app, page, "ChamberWidth", "600");
            await Enter(app, page, "ChamberDepth", "900");
            await Choose(app, page, "PipeDiameter", "6\" (150mm)", () => page.PipeDiameter);
            await Tap(app, page, "PumpingStation");
            await Enter(app, page, "SiteNotes", "By the kerb");
            await Save(app, page);
            await app.WaitForDialog(TranslatedText.dialogInfoSuccessfulUpload);
            var site = State(server).Sites.Single(x => x.Id == 1001);
            // The notes sent are the typed notes, then "T=PS" from the pumping station tap, then
            // the dimensions, all joined with " ~ ". The length, width and depth 1200, 600 and 900
            // become "L1200xW600xD900", and "6\" (150mm)" becomes "PD150".
            Assert.Equal(("Gate 4", "By the kerb ~ T=PS ~ L1200xW600xD900 PD150"), (site.Address, site.Notes));
        }

        /// <summary>
        /// The form's gate on environment and install type, then the order of the save checks. The
        /// checks run address, site ID, DMA, then minimum photos, and switching to gas changes the
        /// form so that MPRN is checked first.
        /// </summary>
        [Fact]
        public async Task FormAsksForTheEnvironmentAndInstallTypeFirstThenSaveChecksEachFieldInOrder()
        {
            await using var server = await Server();
            // One required photo on the account is set before the app starts, so the photo check
            // is reached last.
            State(server).Accounts.Single(a => a.Name == "northstores").MinimumPhoto = 1;
            await using var app = await Start(server, ("GEOX_POSITION", "51.5012,-0.1203"));
            var page = await app.WaitForPage<PageInstall>();
            var table = page.FindByName<TableView>("InstallTableView");
            Assert.True(page.IsEnvironmentWarningVisible);
            // Before an install type is chosen, the SMS row only shows the select installation
            // type error.
            await Tap(app, page, "SmsNumber");
            await app.WaitForDialog(TranslatedText.dialogErrorSelectInstallationType);
            // With automatic address off, the map fill leaves the address empty. That makes the
            // address the first check to fail.
            await SetOption(app, "SetAddressAutomaticallySwitch", false);
            await ChooseEnvironmentAndType(app, TranslatedText.EnvironmentTypeCleanWater, TranslatedText.labelInstallTypeNew);
            Assert.Same(page.FindByName<TableSection>("DefaultPipeAndChamberDetails"), table.Root[1]);

            app.Answer("447700900001");
            await Tap(app, page, "SmsNumber");
            var map = await app.WaitForPage<PageMap>();
            await app.OnMain(() => ((IMenuItemController)map.ToolbarItems.Single(t => t.Text == TranslatedText.mapToolbarSet)).Activate());
            await Filled(app, page, () => page.GpsCoordinates == "51.501200, -.120300");
            await SaveExpecting(app, page, TranslatedText.dialogErrorAddressEmpty);
            await Enter(app, page, "Address", "1 Test Road");
            await SaveExpecting(app, page, TranslatedText.dialogErrorEmptySiteId);
            // A 33-character site ID is refused as soon as it is entered, before any save.
            await Enter(app, page, "SiteId", new string('X', 33));
            await app.WaitForDialog(TranslatedText.DialogErrorSiteIdTooLong);
            // A site ID already used on the server is refused with the server's text, and the
            // field goes back to "---".
            await Enter(app, page, "SiteId", "NW-001");
            await app.WaitForDialog(TranslatedText.serverTranslationDuplicateSiteId);
            Assert.Equal("---", page.SiteId);
            await Enter(app, page, "SiteId", "NW-001A");
            await SaveExpecting(app, page, TranslatedText.dialogErrorDmaEmpty);
            await ChooseDma(app, page, "DMA12 (Riverside)");
            // The minimum photo message is formatted with the account's minimum, which is 1 here.
            await SaveExpecting(app, page, string.Format(TranslatedText.dialogErrorMinPhotos, 1));

            // Gas is chosen on the Options tab and stored as environment type 3. The test returns
            // to the install page before checking the form.
            app.Answer(TranslatedText.EnvironmentTypeGas);
            await TapOption(app, "EnvironmentTypeValue");
            await app.WaitUntil(() => Helpers.Settings.EnvironmentType == 3, "gas chosen");
            await app.OnMain(() => global::GeoInstallerX.App.tabbedPage.CurrentPage = page);
            // For gas the second section becomes the gas meter details, and the DMA heading
            // becomes the sub-account heading.
            Assert.Same(page.FindByName<TableSection>("GasMeterDetails"), table.Root[1]);
            Assert.Equal(TranslatedText.SiteDetailsSubAccount, page.DmaHeading);
            await SaveExpecting(app, page, TranslatedText.dialogErrorMprnEmpty);
        }

        /// <summary>
        /// Upload all with one failing record, then with several records. One failure shows the
        /// server's message prefixed with its version. Several failures show counts and lead to an
        /// errors page that lists each failed record.
        /// </summary>
        [Fact]
        public async Task UploadAllShowsOneFailureWithTheServerVersionAndSeveralAsCountsWithTheirErrors()
        {
            await using var server = await Server();
            await using var app = await Start(server);
            // This device now belongs to another owner on the server, so its upload is refused as
            // permission denied.
            State(server).Loggers.Single(l => l.Sms == "447700900003").Owner = 200;
            SaveOnDevice("447700900003", 1003, move: false);
            var tabs = global::GeoInstallerX.App.tabbedPage;
            await app.OnMain(() => tabs.CurrentPage = tabs.pageDatabase);
            var one = await UploadAll(app, tabs, TranslatedText.serverTranslationPermissionDenied);
            // The single refusal begins with the server version "2.23" followed by two CRLF pairs.
            Assert.StartsWith("2.23\r\n\r\n", one.Message);

            // Four unsent records go in the second run: this one succeeds, a move to site 9999, a
            // new site for an unknown number, and the record still held back from the first run.
            SaveOnDevice("447700900004", 1003, move: false);
            SaveOnDevice("447700900001", 9999, move: true);
            SaveOnDevice("447700999999", 0, move: true, newSite: true);
            // The answer is queued for the summary dialog so that it opens the errors page.
            app.Answer(TranslatedText.UploadErrorsViewErrorsLabel);
            var several = await UploadAll(app, tabs, TranslatedText.UploadErrorsMessage);
            Assert.Contains($"1 {TranslatedText.UploadErrorsSucceededLabel}", several.Message);
            Assert.Contains($"3 {TranslatedText.UploadErrorsFailedLabel}", several.Message);
            var errors = await app.WaitForPage<PageUpload.PageUploadErrors>();
            // The errors come as a single group, sorted here by SMS number. The title follows the
            // record's kind: a move is a lift and shift, a new site has its own title, and
            // anything else is a new install.
            var items = ((ViewModels.UploadErrorsViewModel)errors.BindingContext).ErrorItems.Single()
                .Select(e => (e.Title, e.SmsNumber, e.ErrorCode)).OrderBy(e => e.SmsNumber).ToList();
            Assert.Equal(new[]
            {
                (TranslatedText.labelInstallTypeLS, "447700900001", "SiteNotFound"),
                (TranslatedText.labelInstallTypeNew, "447700900003", "PermissionDenied"),
                (TranslatedText.UploadTypeNewSite, "447700999999", "UnknownLogger"),
            }, items);
            // The one success put logger 504 on site 1003.
            Assert.Equal(504, State(server).Sites.Single(x => x.Id == 1003).LoggerId);
            // Failed records stay unsent, so Upload all is still offered.
            Assert.Contains(tabs.ToolbarItems, t => t.Text == TranslatedText.toolbarReadUploadUnsent);
        }

        /// <summary>
        /// Port 0 lets the system pick a free port, so each test's server has its own address.
        /// Extra options are appended after the URL arguments.
        /// </summary>
        private static async Task<WebApplication> Server(params string[] options)
        {
            var server = DataServer.Build(new[] { "--urls", "http://127.0.0.1:0" }.Concat(options).ToArray());
            await server.StartAsync();
            return server;
        }

        /// <summary>
        /// ServerState is the server's in-memory data, taken from its service container.
        /// GetRequiredService throws if it is not registered.
        /// </summary>
        private static ServerState State(WebApplication server) => server.Services.GetRequiredService<ServerState>();

        /// <summary>The app started at the install tab, logged in as alice on this server.</summary>
        private static async Task<AppDriver> Start(WebApplication server, params (string, string)[] settings)
        {
            // Read after StartAsync, so the URL carries the port that was actually bound.
            var url = server.Urls.First();
            // The geocoder is pointed at the same server, so address lookups are answered locally.
            var app = await AppDriver.Start(settings.Append(("GEOX_GEOCODER_URL", url)).ToArray());
            await app.LogIn(server: url);
            return app;
        }

        /// <summary>The environment chosen on the banner, then the install type.</summary>
        private static async Task<PageInstall> ChooseEnvironmentAndType(AppDriver app, string environment, string installType)
        {
            // The banner's tap opens the environment chooser, and the queued answer picks the
            // environment. The warning disappears once one is set.
            var page = await app.WaitForPage<PageInstall>();
            app.Answer(environment);
            await app.OnMain(() => Banner(page).SendTapped(null));
            await app.WaitUntil(() => !page.IsEnvironmentWarningVisible, "the environment chosen");
            app.Answer(installType);
            await Tap(app, page, "InstallType");
            await app.WaitUntil(() => page.InstallType == installType, "the install type");
            return page;
        }

        /// <summary>Taps the row of the Options tab that shows the named label.</summary>
        private static Task TapOption(AppDriver app, string label) => app.OnMain(() =>
        {
            var tabs = global::GeoInstallerX.App.tabbedPage;
            // The Options tab is taken to be the tab page's fourth child.
            tabs.CurrentPage = tabs.Children[3];
            var table = tabs.Children[3].FindByName<TableView>("TableViewOptions");
            // The row is the first ViewCell whose view tree holds an element with this StyleId.
            // First throws if there is none.
            var cell = table.Root.SelectMany(section => section).OfType<ViewCell>().First(c => c.View.Descendants().Any(v => v.StyleId == label));
            ((ITableViewController)table).Model.RowSelected(cell);
        });

        /// <summary>Taps the row and picks the text on the drop-down list it opens.</summary>
        private static async Task Choose(AppDriver app, PageInstall page, string item, string text, Func<string> shown)
        {
            await Tap(app, page, item);
            var list = (await app.WaitForPage<PageDropDown>()).FindByName<ListView>("listOfDropDownItems");
            // The row index is the position of the text among the drop-down items.
            await app.OnMain(() => list.NotifyRowTapped(list.ItemsSource.Cast<string>().ToList().IndexOf(text), null));
            // The wait ends only when the field shows the text and the install page is on top
            // again, which means the drop-down has closed.
            await app.WaitUntil(() => shown() == text && app.Shown() == page, item + " " + text);
        }

        /// <summary>
        /// The DMA row is named "ZoneDma", and its value is read from page.ZoneDma.
        /// </summary>
        private static Task ChooseDma(AppDriver app, PageInstall page, string dma) => Choose(app, page, "ZoneDma", dma, () => page.ZoneDma);

        /// <summary>A switch of the Options tab toggled, then back to the install tab.</summary>
        private static Task SetOption(AppDriver app, string name, bool value) => app.OnMain(() =>
        {
            var tabs = global::GeoInstallerX.App.tabbedPage;
            tabs.CurrentPage = tabs.Children[3];
            // Setting IsToggled applies the switch's effect. The test then returns to the install
            // tab so that later taps find the form.
            tabs.Children[3].FindByName<Switch>(name).IsToggled = value;
            tabs.CurrentPage = tabs.pageInstall;
        });

        private static async Task EditNotesAndSave(AppDriver app, PageInstall page, string notes, params string[] answers)
        {
            await Enter(app, page, "SiteNotes", notes);
            // Save is awaited until enabled, because changed notes make the form savable again.
            await app.WaitUntil(() => page.SiteNotes == notes && page.SaveCommand.CanExecute(null), "the notes");
            app.Answer(answers);
            await Save(app, page);
        }

        /// <summary>Waits for the form filled from the device's site, with the loading dialog gone.</summary>
        private static Task Filled(AppDriver app, PageInstall page, Func<bool> filled) =>
            app.WaitUntil(() => filled() && app.Shown() == page, "the form filled in");

        private static async Task Enter(AppDriver app, PageInstall page, string item, string text)
        {
            // Prompts are counted before the tap. Enter returns once a new prompt has been
            // recorded, not once its value is applied.
            int prompts = app.Dialogs.Count(d => d.Kind == "prompt");
            app.Answer(text);
            await Tap(app, page, item);
            await app.WaitUntil(() => app.Dialogs.Count(d => d.Kind == "prompt") > prompts, "the prompt");
        }

        private static async Task SaveExpecting(AppDriver app, PageInstall page, string message)
        {
            // SaveExpecting waits for the enabled state first, so the click is not lost on a
            // disabled button.
            await app.WaitUntil(() => page.SaveCommand.CanExecute(null), "save enabled");
            await Save(app, page);
            await app.WaitForDialog(message);
        }

        /// <summary>An install saved on the device and not sent yet, as the Save button leaves it.</summary>
        private static void SaveOnDevice(string sms, int site, bool move, string notes = "", bool newSite = false) => LibrarySQLiteDatabase.InsertOrUpdateLoggerInfo(new Models.LoggerInfo
        {
            SmsNumber = sms, SiteId = "S" + site, SiteIdDatabase = site, DmaId = 101, InstallAccountId = Credentials.installAccountNameId,
            Latitude = 51.5, Longitude = -0.12, Address = "1 Test Road", Notes = notes, IsFromMove = move, IsNewSite = newSite, PosixTime = ClassSharedCode.GetUtcUnixTimestamp(),
        });

        /// <summary>Taps Upload all in the Database tab's toolbar and waits for the dialog that answers it.</summary>
        private static async Task<Host.Dialog> UploadAll(AppDriver app, PageTabs tabs, string answer)
        {
            // Single throws unless exactly one Upload all item is present.
            var uploadAll = await app.OnMain(() => tabs.ToolbarItems.Single(t => t.Text == TranslatedText.toolbarReadUploadUnsent));
            await app.OnMain(() => ((IMenuItemController)uploadAll).Activate());
            return await app.WaitForDialog(answer);
        }

        /// <summary>
        /// Save is the page's only Button, and Single throws if another one appears.
        /// </summary>
        private static Task Save(AppDriver app, PageInstall page) => app.OnMain(() => page.Descendants().OfType<Button>().Single().SendClicked());

        /// <summary>
        /// The environment banner's recogniser is the first tap recogniser without a Command among
        /// the page's StackLayouts.
        /// </summary>
        private static TapGestureRecognizer Banner(PageInstall page) =>
            page.Descendants().OfType<StackLayout>().SelectMany(s => s.GestureRecognizers).OfType<TapGestureRecognizer>().First(g => g.Command == null);

        /// <summary>Taps the row of the install table whose item is named so, as the user's finger does.</summary>
        private static Task Tap(AppDriver app, PageInstall page, string item) => app.OnMain(() =>
        {
            // Rows are searched in table order. A TextCell matches on its CommandParameter and is
            // selected as the table would select it.
            var table = page.FindByName<TableView>("InstallTableView");
            foreach (var cell in table.Root.SelectMany(section => section))
            {
                // Equals is used because CommandParameter is typed as object.
                if (cell is TextCell text && Equals(text.CommandParameter, item))
                {
                    ((ITableViewController)table).Model.RowSelected(cell);
                    return;
                }
                // A ViewCell matches when its root view or any view below it has a tap recogniser
                // whose CommandParameter is the item.
                if (cell is ViewCell view)
                {
                    foreach (var v in new Element[] { view.View }.Concat(view.View.Descendants()).OfType<View>())
                    {
                        var tap = v.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault(g => Equals(g.CommandParameter, item));
                        if (tap != null)
                        {
                            tap.SendTapped(v);
                            return;
                        }
                    }
                }
            }
            // No row matched, so the test fails here with the item's name instead of waiting for a
            // timeout.
            throw new InvalidOperationException("No row " + item);
        });
    }
}
