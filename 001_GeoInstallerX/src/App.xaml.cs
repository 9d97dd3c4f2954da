/*
 * Sets up the app: it installs crash-report handlers, fills in device and version details, loads
 * resources and shows a privacy notice until one has been answered, then wraps a startup page in
 * the single navigation page used as MainPage. Moving between the login page and the tabbed main
 * page works by making the target the only page on that navigation stack. The static tabbedPage,
 * pageLogin and mainNavigation are shared by every navigation method. After more than an hour in
 * the background, resuming logs the user out, clears the logger state and builds fresh tabs.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using GeoInstallerX.Helpers;
using LANLAVIO.AppVersion;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using GeoInstallerX.Models;
using Xamarin.Essentials;

namespace GeoInstallerX
{
    public partial class App : Application
    {
        /// <summary>
        /// Written by OnSleep and compared against the clock in OnResume.
        /// </summary>
        DateTime sleepTime;

        /// <summary>
        /// The one navigation page whose stack root is swapped by SetPageAsRoot.
        /// </summary>
        static Xamarin.Forms.NavigationPage mainNavigation;

        public static PageTabs tabbedPage;
        static PageLogIn pageLogin;

        public static double DisplayScreenWidth = 0;
        public static double DisplayScreenHeight = 0;
        public static double DisplayScaleFactor = 0;

        public static App Instance { get => Current as App; }
        public bool IsOnIOS { get; }
        public bool IsOnAndroid { get; }
        Xamarin.Forms.Color PrimaryColour { get => (Xamarin.Forms.Color)Current.Resources["PrimaryColour"]; }

        #region Initialisation
        public App()
        {
            // To catch crashes
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

            // Device and version details for the login header and the app information page
            Credentials.deviceId = Environment.MachineName;
            Credentials.appVersionNumber = AppVersion.VersionString;

            // Localisation
            Localise.Initialise(null);

            InitializeComponent();

            CheckPrivacyPolicy();

            // Pages
            IsOnIOS = Device.RuntimePlatform == "iOS";
            IsOnAndroid = Device.RuntimePlatform == "Android";

            // Built once here and reused by GoToMainPage until LogOut replaces it with a fresh
            // instance.
            tabbedPage = new PageTabs();
            pageLogin = new PageLogIn(false);
            PageStartup pageStartup = new PageStartup();
            NavigationPage.SetHasNavigationBar(pageStartup, false);

            // Setup
            mainNavigation = new Xamarin.Forms.NavigationPage(pageStartup) { BarBackgroundColor = Instance.PrimaryColour, BarTextColor = Xamarin.Forms.Color.White };

            MainPage = mainNavigation;

        }

        public static async System.Threading.Tasks.Task GoToMainPage()
        {
            await SetPageAsRoot(tabbedPage);
        }

        public static async System.Threading.Tasks.Task GoToLoginPage()
        {
            // A new page each time, so it is never already on the stack and SetPageAsRoot takes
            // its insert branch.
            pageLogin = new PageLogIn(false);
            await SetPageAsRoot(pageLogin);
        }

        static async System.Threading.Tasks.Task SetPageAsRoot(Xamarin.Forms.Page page)
        {
            var nav = mainNavigation.Navigation;
            var pages = nav.NavigationStack;

            if (pages.Contains(page))
            {
                // Drops the entries below the target until it sits at index 0; the pop below then
                // discards those above it. NavigationStack is a copy, so it is read again after
                // each removal.
                while (pages[0] != page)
                {
                    nav.RemovePage(pages[0]);
                    pages = nav.NavigationStack;
                }
            }
            else
            {
                // Puts the page at the bottom so the pop leaves it alone; for example, [Startup,
                // X] becomes [Login, Startup, X] and then [Login].
                nav.InsertPageBefore(page, pages[0]);
            }

            // The pop is not animated, so the swap of the root is not shown as a transition.
            await nav.PopToRootAsync(false);
        }

        #endregion


        #region Application
        // Task Exceptions are thrown when Dotnet runtime realises that it is unobserved and it's forever marked as can not be handled
        void TaskScheduler_UnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs args)
        {
            // Both handlers report the signed-in user and app version along with the exception
            // arguments.
            LibraryErrorLog.GenerateCrashReport(Credentials.username, Credentials.appVersionNumber, Credentials.usernameId.ToString(), args);
        }

        void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            LibraryErrorLog.GenerateCrashReport(Credentials.username, Credentials.appVersionNumber, Credentials.usernameId.ToString(), args);
        }

        protected override void OnStart()
        {
            base.OnStart();
            ConfigureAppCenter();
            Credentials.Initialise();
        }

        // App Center
        static void ConfigureAppCenter()
        {
            if (!AppCenter.Configured)
            {
                // Guarded by AppCenter.Configured so a second OnStart does not start it again.
                AppCenter.Start("android=<ANDROID_APP_SECRET>;ios=<IOS_APP_SECRET>", typeof(Analytics), typeof(Crashes));
            }
        }

        // Log out after 1 hour inactivity
        protected override void OnSleep()
        {
            sleepTime = DateTime.UtcNow;
        }

        protected override void OnResume()
        {
            // Sleeping at 10:00:00 and resuming at 11:00:01 gives 3601 seconds, which logs out;
            // exactly 3600 seconds does not.
            if (DateTime.UtcNow.Subtract(sleepTime).TotalSeconds > 3600)
            {
                LogOut();
            }
            else
            {
                CheckPrivacyPolicy();
            }
        }

        public static async void LogOut()
        {
            // Clears the logger info on the old tabs before they are replaced, then creates a new
            // PageTabs so the next GoToMainPage shows a fresh page.
            tabbedPage.pageInstall.currentLoggerInfo = new LoggerInfo();
            Credentials.OnLoggedOut();

            tabbedPage = new PageTabs();
            await GoToLoginPage();
        }
        #endregion

        #region Settings & Misc
        /// <summary>
        /// Only the presence of the FirstUse key is tested, not its value. Accepting adds the key,
        /// while viewing the policy does not, so the notice appears again on the next start or
        /// resume.
        /// </summary>
        void CheckPrivacyPolicy()
        {
            Action viewPolicy = () => LaunchUriContent(MainPage, "https://www.privacy.example/privacy-policy-mobile-apps/");
            Action acceptPolicy = () => Xamarin.Forms.Application.Current.Properties["FirstUse"] = false;

            if (Xamarin.Forms.Application.Current.Properties.ContainsKey("FirstUse") == true)
            {
                return;
            }
            else
            {
                // Queuing the dialog means MainPage is read when the action runs, not here, where
                // the constructor has not yet assigned it.
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() => Dialogs.ActionDialogShow(MainPage, Localise.TextString("MainPagePrivacyNoticeTitle"), Localise.TextString("MainPagePrivacyNoticeText"), Localise.TextString("ButtonAccept"), Localise.TextString("ButtonViewPolicy"), acceptPolicy, viewPolicy));
            }
        }

        // Show newly installed welcome dialog in the main thread
        public static void AppVersionCheck()
        {
            string lastVersion = Settings.AppVersionString;
            int lastBuild = Settings.AppBuild;
            // The welcome is only considered once FirstUse exists. With no stored version or
            // build, for example an empty string and 0, the install counts as new.
            bool isNew = false;

            if (Xamarin.Forms.Application.Current.Properties.ContainsKey("FirstUse") == true)
            {
                if (string.IsNullOrEmpty(lastVersion) == false && lastBuild > 0)
                {
                    isNew = AppVersion.IsNew(lastVersion, lastBuild);
                }
                else
                {
                    isNew = true;
                }
            }

            // The dialog appears only in the Host environment, but the stored version below is
            // updated in every case, so each version triggers it at most once.
            if (isNew == true && Settings.EnvironmentType == EnvironmentMode.Host)
            {
                string line1 = string.Format(TranslatedText.WelcomeLine1, AppVersion.VersionString);
                string message = line1 + "\r\n\n" + TranslatedText.WelcomeLine2;
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() => Dialogs.InfoDialogShow(tabbedPage, TranslatedText.GenericTitleInformation, message));
            }

            // Update previous AppVersion & Build
            Settings.AppVersionString = AppVersion.VersionString;
            Settings.AppBuild = AppVersion.Build;
        }
        #endregion

        #region Public Static Methods
        public static async void LaunchUriContent(Page page, string uri)
        {
            // Without a Wi-Fi or cellular connection it shows an error dialog instead of launching
            // the link.
            if (ClassSharedCode.IsConnectionWifiOrCellular() == true)
            {
                string escapedUri = System.Uri.EscapeUriString(uri);

                try
                {
                    // Failures are caught and logged here because the method is async void and its
                    // exceptions are not returned to the caller.
                    await Xamarin.Essentials.Launcher.OpenAsync(escapedUri); // Hyperlink will be launch in external Web Page
                }
                catch(Exception e)
                {
                    LibraryErrorLog.GenerateErrorReport("App.LaunchUriContent", e, "Uri: '" + uri + "'");
                }
            }
            else
            {
                Dialogs.InfoDialogShow(page, TranslatedText.genericTitleError, TranslatedText.loginNoInternet);
            }
        }
        #endregion
    }
}
