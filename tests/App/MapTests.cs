/*
 * Drives a started app through its map page and checks which pins, map type and marker address it
 * shows. Each test starts an AppDriver, logs in and seeds the local database with SaveSite or the
 * imported SaveInstall. It then reaches PageMap either from the database tab's map button
 * (ShowMap) or from the tabs' toolbar item (ShowAllSites). Pins reads back the labels of the
 * MapView's pins, sorted, so results don't depend on the order pins were added. Tests that need a
 * position pass GEOX_POSITION at start, and one test runs a DataServer and stops it before the map
 * opens.
 */
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xunit;
using static GeoInstallerX.Tests.App.DatabaseTests;

namespace GeoInstallerX.Tests.App
{
    /// <summary>The map of the database tab: all deployments, all sites around the position, map type, a marker's address.</summary>
    [Collection("App")]
    public class MapTests
    {
        /// <summary>
        /// Passed as GEOX_POSITION: latitude and longitude joined by a comma in one string. NW-001
        /// is saved at this same pair below, so that site sits exactly at the position.
        /// </summary>
        private const string AtStationRoad = "51.5012,-0.1203";

        /// <summary>
        /// Writes one site row with a fixed last call-in time. The assertion requires
        /// InsertOrUpdateSiteWithId to report exactly one row changed, so a failed write stops the
        /// test here rather than later at a missing pin.
        /// </summary>
        private static void SaveSite(int id, string siteId, string sms, double lat, double lon) =>
            Assert.Equal(1, LibrarySQLiteDatabase.InsertOrUpdateSiteWithId(new SiteDetails
            {
                SiteIdDatabase = id, SiteId = siteId, SmsNumber = sms, SiteLatitude = lat, SiteLongitude = lon, LastCallIn = "2024-05-01 06:00:00"
            }));

        /// <summary>
        /// Labels are sorted before they are returned, so tests compare against arrays in sorted
        /// order, e.g. NW-001, NW-002, NW-009.
        /// </summary>
        private static Task<string[]> Pins(AppDriver app, PageMap map) =>
            app.OnMain(() => map.FindByName<MapExtension>("MapView").Pins.Select(p => p.Label).OrderBy(l => l).ToArray());

        /// <summary>"Show all sites" from the database tab's toolbar, once the position is in.</summary>
        private static async Task<PageMap> ShowAllSites(AppDriver app)
        {
            await OpenDatabase(app);
            // The toolbar item is looked up on the tabs page, not on the database page that
            // OpenDatabase returns.
            await Toolbar(app, Tabs(app), "Show all sites");
            return await app.WaitForPage<PageMap>();
        }

        private static async Task<PageMap> ShowMap(AppDriver app)
        {
            var page = await OpenDatabase(app);
            // The button may not be visible yet when the tab shows; waiting first keeps the click
            // from going to a hidden button.
            await app.WaitUntil(() => page.FindByName<Button>("ShowMapButton").IsVisible, "the map button");
            await app.OnMain(() => page.FindByName<Button>("ShowMapButton").SendClicked());
            return await app.WaitForPage<PageMap>();
        }

        [Fact]
        public async Task ShowMapOnTheDatabaseTabPinsEverySavedDeployment()
        {
            await using var app = await AppDriver.Start();
            await app.LogIn();
            // No GEOX_POSITION is given here, and one install has no coordinates passed, yet both
            // are expected to be pinned by their site IDs.
            SaveInstall("447700900003", "40 Hill Street", Day2, siteId: "NW-003");
            SaveInstall("447700900005", "2 Low Road", Day1, siteId: "ST-77", lat: 51.52, lon: -0.14);
            var map = await ShowMap(app);
            Assert.Equal(new[] { "NW-003", "ST-77" }, await Pins(app, map));
        }

        [Fact]
        public async Task AllSitesShowsTheSyncedSitesAndSavedInstallsWithinTheRadiusOfThePosition()
        {
            await using var app = await AppDriver.Start(("GEOX_POSITION", AtStationRoad));
            await app.LogIn();
            // NW-001 and NW-002 lie within about 0.002 degrees of the position. NW-003 is about
            // 0.011 latitude and 0.015 longitude away and also has an empty SMS number; it is
            // expected to get no pin.
            SaveSite(1001, "NW-001", "447700900001", 51.5012, -0.1203);
            SaveSite(1002, "NW-002", "447700900002", 51.5031, -0.1188);
            SaveSite(1003, "NW-003", "", 51.5122, -0.1349);
            // A saved install close to the position, at about 0.0008 and 0.0007 degrees off, which
            // must be pinned alongside the synced sites.
            SaveInstall("447700900003", "Near", Day2, siteId: "NW-009", lat: 51.5020, lon: -0.1210);

            var map = await ShowAllSites(app);
            // Pins arrive after the page shows, so the count is waited for before labels are
            // compared. The three expected pins are two synced sites plus the saved install.
            await app.WaitUntil(() => map.FindByName<MapExtension>("MapView").Pins.Count == 3, "three pins");
            Assert.Equal(new[] { "NW-001", "NW-002", "NW-009" }, await Pins(app, map));
        }

        [Fact]
        public async Task AllSitesWithNothingSyncedAsksTheServerForTheSitesAroundThePosition()
        {
            await using var app = await AppDriver.Start(("GEOX_POSITION", AtStationRoad));
            await app.LogIn();

            // Nothing is saved locally, yet two pins are expected; per the test's name, they come
            // from the server that the default LogIn points at.
            var map = await ShowAllSites(app);
            await app.WaitUntil(() => map.FindByName<MapExtension>("MapView").Pins.Count == 2, "two pins");
            Assert.Equal(new[] { "NW-001", "NW-002" }, await Pins(app, map));
        }

        [Fact]
        public async Task AllSitesWhenTheServerCannotBeReachedStillPinsTheSavedInstallsAroundThePosition()
        {
            await using var app = await AppDriver.Start(("GEOX_POSITION", AtStationRoad));
            // Port 0 lets the OS pick a free port. The server's first URL is given to LogIn, and
            // the server is stopped before the map opens so the site request fails.
            await using var server = global::Server.DataServer.Build(new[] { "--urls", "http://127.0.0.1:0" });
            await server.StartAsync();
            await app.LogIn(server: server.Urls.First());
            SaveInstall("447700900003", "Near", Day2, siteId: "NW-009", lat: 51.5020, lon: -0.1210);
            await server.StopAsync();

            var map = await ShowAllSites(app);
            // The connection failure dialog must show, and afterwards the locally saved install is
            // still pinned.
            await app.WaitForDialog(TranslatedText.serverExceptionConnectionFail);
            await app.WaitUntil(() => map.FindByName<MapExtension>("MapView").Pins.Count == 1, "the saved install's pin");
            Assert.Equal(new[] { "NW-009" }, await Pins(app, map));
        }

        [Fact]
        public async Task MapTypeIsChosenFromTheToolbar()
        {
            await using var app = await AppDriver.Start();
            await app.LogIn();
            SaveInstall("447700900003", "40 Hill Street", Day2);
            var map = await ShowMap(app);

            // The answer is set before the toolbar tap that opens the map type choice.
            app.Answer("Satellite");
            await Toolbar(app, map, "Map type");
            await app.WaitUntil(() => map.FindByName<MapExtension>("MapView").MapType == Xamarin.Forms.Maps.MapType.Satellite, "the satellite map");
        }

        [Fact]
        public async Task AMarkerShowsItsShortAddressAndATapCopiesTheAddress()
        {
            await using var app = await AppDriver.Start(("GEOX_POSITION", AtStationRoad));
            await app.LogIn();
            SaveSite(1001, "NW-001", "447700900001", 51.5012, -0.1203);
            var map = await ShowAllSites(app);
            await app.WaitUntil(() => map.FindByName<MapExtension>("MapView").Pins.Count == 1, "the pin");

            // Clicking the only pin fills the address label with its short form; 12 Station Road
            // is expected for the NW-001 position.
            await app.OnMain(() => map.FindByName<MapExtension>("MapView").Pins[0].SendMarkerClicked());
            Assert.Equal("12 Station Road", await app.OnMain(() => map.FindByName<Label>("SiteAddressLabel").Text));
            // The visibility check and the tap on the panel's first gesture recognizer run in one
            // OnMain call.
            await app.OnMain(() =>
            {
                var panel = map.FindByName<StackLayout>("SiteAddressPanel");
                Assert.True(panel.IsVisible);
                ((TapGestureRecognizer)panel.GestureRecognizers[0]).SendTapped(panel);
            });
            await app.WaitForDialog("Address copied to clipboard");
            // The copied text is read from the private static _text field of Xamarin.Essentials'
            // Clipboard. It must start with the short address followed by the town.
            var copied = (string)typeof(Xamarin.Essentials.Clipboard).GetField("_text", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.StartsWith("12 Station Road, Northtown", copied);
        }
    }
}
