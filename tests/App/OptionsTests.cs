/*
 * Drives the options tab, the app information page and the welcome dialog shown after an update,
 * in a started app. OpenOptions switches the tabs to PageOptions. Tap finds a TableView row,
 * either by a named view inside a ViewCell or by a TextCell's text, and selects it through the
 * table's model, which is how every options row is acted on here. Answers for prompts and sheets
 * are set on the driver before the tap that opens them. Several tests also read Settings directly,
 * and one sends the app to sleep and launches it again to check what was stored.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using GeoInstallerX.Helpers;
using Xamarin.Forms;
using Xunit;
using static GeoInstallerX.Tests.App.DatabaseTests;

namespace GeoInstallerX.Tests.App
{
    /// <summary>The options tab, the app information page and the welcome after an update.</summary>
    [Collection("App")]
    public class OptionsTests
    {
        /// <summary>
        /// After one tap each, these four read false, false, false, true in this order; the restart
        /// test checks that order.
        /// </summary>
        private static readonly string[] Switches = { "UploadOnSaveSwitch", "UploadByMobileDataSwitch", "SetAddressAutomaticallySwitch", "SiteIdGenerateSwitch" };

        private static async Task<PageOptions> OpenOptions(AppDriver app)
        {
            // Both calls to Tabs(app) return the tabs page whose child is selected here.
            await app.OnMain(() => Tabs(app).CurrentPage = Tabs(app).Children.OfType<PageOptions>().First());
            return await app.WaitForPage<PageOptions>();
        }

        /// <summary>Taps the options row holding the named view, or the text row with that text.</summary>
        private static Task Tap(AppDriver app, PageOptions options, string nameOrText) => app.OnMain(() =>
        {
            var table = options.FindByName<TableView>("TableViewOptions");
            // view is null when nameOrText names no view, e.g. Clear database; then only a
            // TextCell with that text can match. Otherwise a ViewCell matches when the view is
            // among its descendants. Every row that isn't a TextCell is cast to ViewCell, and
            // First throws when no row matches.
            var view = options.FindByName<View>(nameOrText);
            var cell = table.Root.SelectMany(section => section).First(c =>
                c is TextCell text ? text.Text == nameOrText : view != null && ((ViewCell)c).View.Descendants().Contains(view));
            ((ITableViewController)table).Model.RowSelected(cell);
        });

        private static Task<string> Text(AppDriver app, Page page, string name) => app.OnMain(() => page.FindByName<Label>(name).Text);

        [Fact]
        public async Task SwitchesAndPrefixesAreStoredAndReadBackAfterARestart()
        {
            await using var app = await AppDriver.Start();
            await app.LogIn();
            var options = await OpenOptions(app);
            // Each switch is tapped once, which flips it.
            foreach (var name in Switches)
                await Tap(app, options, name);
            // The address prefix keeps its trailing space, which must survive storing and reading
            // back.
            app.Answer("Mill ");
            await Tap(app, options, "AddressPrefixText");
            await app.WaitUntil(() => options.FindByName<Label>("AddressPrefixText").Text == "Mill ", "the address prefix");
            app.Answer("NT");
            await Tap(app, options, "SiteIdPrefixText");
            await app.WaitUntil(() => options.FindByName<Label>("SiteIdPrefixText").Text == "NT", "the site ID prefix");

            // The app is sent to sleep and launched again, so the values checked next come back
            // through storage rather than from the same page.
            await app.OnMain(() => app.App.SendSleep());
            await app.Launch();
            await app.LogIn();
            options = await OpenOptions(app);
            // All four switches are read in one OnMain call.
            Assert.Equal(new[] { false, false, false, true }, await app.OnMain(() => Switches.Select(n => options.FindByName<Switch>(n).IsToggled).ToArray()));
            Assert.Equal(("Mill ", "NT"), (await Text(app, options, "AddressPrefixText"), await Text(app, options, "SiteIdPrefixText")));
            // The stored Settings must agree with the labels and switches shown on the page.
            Assert.Equal(("Mill ", "NT", false, false, false, true), await app.OnMain(() => (Settings.AddressPrefixSettings, Settings.SiteIdPrefixSettings,
                Settings.UploadOnSaveSettings, Settings.UploadByMobileDataSettings, Settings.SetAddressAutomaticallySettings, Settings.SiteIdGenerateSettings)));
        }

        [Fact]
        public async Task EnvironmentTypeIsChosenFromASheetAndCancelKeepsIt()
        {
            await using var app = await AppDriver.Start();
            await app.LogIn();
            var options = await OpenOptions(app);
            // Before any choice is made, the value label shows three dashes.
            Assert.Equal("---", await Text(app, options, "EnvironmentTypeValue"));

            app.Answer("Waste water");
            await Tap(app, options, "EnvironmentTypeValue");
            // The sheet's Waste water answer is stored as SEWER.
            await app.WaitUntil(() => Settings.EnvironmentType == Settings.EnvironmentTypes.SEWER, "waste water stored");
            app.Answer("Cancel");
            await Tap(app, options, "EnvironmentTypeValue");
            // The count of sheets titled Environment type reaching two shows that the cancelled
            // sheet opened. The short delay gives any change time to land before the value is
            // checked as unchanged.
            await app.WaitUntil(() => app.Dialogs.Count(d => d.Title == "Environment type") == 2, "the second sheet");
            await Task.Delay(200);
            Assert.Equal("Waste water", await Text(app, options, "EnvironmentTypeValue"));
            Assert.Equal(Settings.EnvironmentTypes.SEWER, Settings.EnvironmentType);
        }

        [Fact]
        public async Task ClearDatabaseAsksFirstThenRemovesEverythingAndResetsTheSyncTime()
        {
            await using var app = await AppDriver.Start();
            await app.LogIn();
            await SaveOneOfEach(app);
            var options = await OpenOptions(app);

            // The first tap is cancelled at the confirmation. After a pause, the ScannedLoggers
            // table must still hold its two rows.
            app.Answer("Cancel");
            await Tap(app, options, "Clear database");
            await app.WaitForDialog("This deletes all saved items");
            await Task.Delay(200);
            Assert.Equal(2, LibrarySQLiteDatabase.GetLoggersFromTable("ScannedLoggers").Count);

            // The second tap goes through the same confirmation; this time everything is cleared,
            // and the last-sync label must read Never.
            await Tap(app, options, "Clear database");
            await AllClearedAndSyncTimeReset(app);
            await app.WaitUntil(() => options.FindByName<Label>("LastSynchroniseText").Text == "Never", "the label reset");
        }

        [Fact]
        public async Task HelpAndPrivacyOpenTheirLinksAndLogOutReturnsToTheLogin()
        {
            await using var app = await AppDriver.Start();
            await app.LogIn();
            var options = await OpenOptions(app);
            await Tap(app, options, "Help document");
            await Tap(app, options, "Privacy policy");
            // The console must show a Launcher line for each link; no page is opened to check
            // them.
            await app.WaitUntil(() => app.Console.ToString().Contains("Launcher: open https://www.supplier.example/uploads/manuals/App%20Support/MAN-2002-0001-UsedByMobileApp.pdf")
                && app.Console.ToString().Contains("Launcher: open https://www.supplier.example/privacy-policy-mobile-apps/"), "both links");

            // Logging out must end on PageLogIn.
            await Tap(app, options, "Log out");
            await app.WaitForPage<PageLogIn>();
        }

        // ***** APP INFORMATION

        private static async Task<(string[] Labels, string[] Icons)> OpenAppInformation(AppDriver app)
        {
            // The permission images are set after the page shows, so the test waits for the media
            // image's source before reading.
            await Tap(app, await OpenOptions(app), "App information");
            var page = await app.WaitForPage<PageAppInformation>();
            await app.WaitUntil(() => page.FindByName<Image>("PermissionMediaAccess").Source != null, "the permissions");
            // Returns the text of every label on the page, plus the image file names of the three
            // permissions in camera, location, media order.
            return await app.OnMain(() => (page.Descendants().OfType<Label>().Select(l => l.Text).ToArray(),
                new[] { "PermissionCameraAccess", "PermissionLocationAccess", "PermissionMediaAccess" }
                    .Select(n => ((FileImageSource)page.FindByName<Image>(n).Source).File).ToArray()));
        }

        [Fact]
        public async Task AppInformationShowsTheVersionsTheServerTheDeviceAndATickPerGrantedPermission()
        {
            await using var app = await AppDriver.Start();
            await app.LogIn();
            var (labels, icons) = await OpenAppInformation(app);
            // Each expected text must begin some label; labels can have null text, hence the null
            // check.
            foreach (var text in new[] { "2.19.0", "2.23", AppDriver.ServerUrl, Environment.MachineName, "Android Phone" })
                Assert.Contains(labels, l => l != null && l.StartsWith(text));
            Assert.Equal(new[] { "TickIcon.png", "TickIcon.png", "TickIcon.png" }, icons);
        }

        [Fact]
        public async Task AppInformationShowsACrossPerPermissionDeniedAfterLogin()
        {
            await using var app = await AppDriver.Start();
            await app.LogIn();
            // The variable is set only after login, so it affects the permissions read when the
            // information page opens.
            Environment.SetEnvironmentVariable("GEOX_PERMISSIONS", "denied");
            var (_, icons) = await OpenAppInformation(app);
            Assert.Equal(new[] { "CrossIcon.png", "CrossIcon.png", "CrossIcon.png" }, icons);
        }

        // ***** WELCOME AFTER AN UPDATE

        private static int Welcomes(AppDriver app) => app.Dialogs.Count(d => d.Message.StartsWith("Welcome to version 2.19.0."));

        /// <summary>The tabs appear again, as on coming back from a page opened over them.</summary>
        private static async Task BackToTheTabs(AppDriver app)
        {
            // Opening the information page and popping it brings the options tab back. The delay
            // gives a welcome dialog time to show before the count is read.
            await OpenAppInformation(app);
            await app.OnMain(() => ((NavigationPage)app.App.MainPage).PopAsync());
            await app.WaitUntil(() => app.Shown() is PageOptions, "the tabs again");
            await Task.Delay(300);
        }

        [Fact]
        public async Task WelcomeShowsOnceForANewVersionAndTheVersionIsStored()
        {
            await using var app = await AppDriver.Start();
            await app.LogIn();
            // The first login shows the welcome once and stores the current version and build.
            await app.WaitUntil(() => Welcomes(app) == 1, "the welcome");
            Assert.Equal(("2.19.0", 1), (Settings.AppVersionString, Settings.AppBuild));

            // Coming back to the tabs with the version already stored shows no second welcome.
            await BackToTheTabs(app);
            Assert.Equal(1, Welcomes(app));

            // An older stored version and build make the next return to the tabs show the welcome
            // again, bringing the count to 2.
            Settings.AppVersionString = "2.18.0";
            Settings.AppBuild = 5;
            await BackToTheTabs(app);
            Assert.Equal(2, Welcomes(app));
        }

        [Fact]
        public async Task NoWelcomeBeforeThePrivacyNoticeIsAcceptedButTheVersionIsStored()
        {
            // Prepare sets the app up without launching it, so the View policy answer is in place
            // before the privacy notice at start.
            await using var app = AppDriver.Prepare();
            app.Answer("View policy");
            await app.Launch();
            await app.LogIn();
            // The delay gives a welcome time to show. None does, yet the version and build are
            // stored.
            await Task.Delay(500);
            Assert.Equal(0, Welcomes(app));
            Assert.Equal(("2.19.0", 1), (Settings.AppVersionString, Settings.AppBuild));
        }

        [Fact]
        public async Task NoWelcomeOnceAnEnvironmentTypeIsChosen()
        {
            await using var app = AppDriver.Prepare();
            // With an environment type already stored before launch, no welcome shows, though the
            // version is still stored.
            Settings.EnvironmentType = Settings.EnvironmentTypes.CLEAN;
            await app.Launch();
            await app.LogIn();
            await Task.Delay(500);
            Assert.Equal(0, Welcomes(app));
            Assert.Equal("2.19.0", Settings.AppVersionString);
        }
    }
}
