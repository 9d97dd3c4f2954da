using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using GeoInstallerX.Host;
using Microsoft.AspNetCore.Builder;
using Xamarin.Forms;
using Xunit;

namespace GeoInstallerX.Tests.App
{
    [CollectionDefinition("App", DisableParallelization = true)]
    public class AppCollection
    {
    }

    /// <summary>
    /// Starts the app through the host stand-in as a phone would, in a HOME of its own, with the
    /// GEOX_* device settings a test gives, and acts as its user: answers dialogs, reads pages.
    /// </summary>
    public sealed class AppDriver : IAsyncDisposable
    {
        private static readonly string[] Settings = { "GEOX_POSITION", "GEOX_PERMISSIONS", "GEOX_NETWORK", "GEOX_PHOTOS", "GEOX_SCAN", "GEOX_BIOMETRICS", "GEOX_GEOCODER_URL" };
        private static WebApplication _server;
        private static bool _loopStarted;

        private readonly ConcurrentQueue<string> _answers = new ConcurrentQueue<string>();
        private readonly List<WebApplication> _ownServers = new List<WebApplication>();

        public GeoInstallerX.App App { get; private set; }
        public string Home { get; }
        public string DataFolder => Path.Combine(Home, "Documents");
        public List<Dialog> Dialogs { get; } = new List<Dialog>();
        public List<string> Printed { get; } = new List<string>();
        public StringWriter Console { get; } = new StringWriter();

        /// <summary>The shared server stand-in (seeded data, version 2.23, JSON API on).</summary>
        public static string ServerUrl => SharedServer().Urls.First();

        private AppDriver(string home) { Home = home; }

        /// <summary>A new HOME with the given device settings (others at their defaults), then the app started.</summary>
        public static async Task<AppDriver> Start(params (string Name, string Value)[] settings)
        {
            var driver = Prepare(settings);
            await driver.Launch();
            return driver;
        }

        /// <summary>A new HOME and device settings, without starting the app.</summary>
        public static AppDriver Prepare(params (string Name, string Value)[] settings)
        {
            var home = Path.Combine(Path.GetTempPath(), "geox-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(home, "Documents"));
            Directory.CreateDirectory(Path.Combine(home, "Pictures"));
            Environment.SetEnvironmentVariable("HOME", home);
            foreach (var name in Settings)
                Environment.SetEnvironmentVariable(name, null);
            Environment.SetEnvironmentVariable("GEOX_GEOCODER_URL", ServerUrl);
            foreach (var (name, value) in settings)
                Environment.SetEnvironmentVariable(name, value);
            return new AppDriver(home);
        }

        /// <summary>Starts (or restarts) the app in this HOME, as opening it on the phone does.</summary>
        public async Task Launch()
        {
            if (!_loopStarted)
            {
                _loopStarted = true;
                AppHost.Init();
                AppHost.Loop.StartThread();
            }
            ResetDatabaseConnection();
            System.Console.SetOut(Console);
            AppHost.Answer = Reply;
            AppHost.Printed -= Record;
            AppHost.Printed += Record;
            App = await AppHost.StartApp();
        }

        private void Record(string line) { lock (Printed) Printed.Add(line); }

        /// <summary>The app holds its database connection in a static, opened in the first HOME; each test gets its own.</summary>
        private static void ResetDatabaseConnection()
        {
            var field = typeof(LibrarySQLiteDatabase).GetField("_connection", BindingFlags.Static | BindingFlags.NonPublic);
            (field.GetValue(null) as IDisposable)?.Dispose();
            field.SetValue(null, null);
        }

        public static WebApplication SharedServer()
        {
            if (_server == null)
            {
                _server = global::Server.DataServer.Build(new[] { "--urls", "http://127.0.0.1:0" });
                _server.StartAsync().GetAwaiter().GetResult();
            }
            return _server;
        }

        /// <summary>A server stand-in of this test's own, with the given options (for example "--version", "2.14").</summary>
        public async Task<string> StartServer(params string[] options)
        {
            var server = global::Server.DataServer.Build(new[] { "--urls", "http://127.0.0.1:0" }.Concat(options).ToArray());
            await server.StartAsync();
            _ownServers.Add(server);
            return server.Urls.First();
        }

        /// <summary>The state of the server stand-in at the URL: the shared one (no URL) or one this test started.</summary>
        public global::Server.ServerState ServerState(string url = null)
        {
            var server = url == null ? SharedServer() : _ownServers.First(s => s.Urls.First() == url);
            return (global::Server.ServerState)server.Services.GetService(typeof(global::Server.ServerState));
        }

        /// <summary>Queues the buttons to press (or texts to enter) for the next dialogs, in order; with none queued the first button is pressed.</summary>
        public void Answer(params string[] buttons)
        {
            foreach (var button in buttons)
                _answers.Enqueue(button);
        }

        private Task<string> Reply(Dialog dialog)
        {
            lock (Dialogs) Dialogs.Add(dialog);
            if (_answers.TryDequeue(out string answer))
                return Task.FromResult(answer);
            return Task.FromResult(dialog.Kind == "prompt" ? null : dialog.Buttons.FirstOrDefault());
        }

        public Task<T> OnMain<T>(Func<T> func) => AppHost.Loop.Invoke(func);

        public Task OnMain(Action action) => AppHost.Loop.Invoke(action);

        /// <summary>Waits until the condition, checked on the main thread, holds.</summary>
        public async Task WaitUntil(Func<bool> condition, string what, int seconds = 15)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!await OnMain(condition))
            {
                if (DateTime.UtcNow > until)
                    throw new TimeoutException("Waited for " + what + ". Seen:\n" + string.Join("\n", Snapshot()));
                await Task.Delay(50);
            }
        }

        /// <summary>Waits for a dialog whose title or message holds the text.</summary>
        public async Task<Dialog> WaitForDialog(string text, int seconds = 15)
        {
            Dialog found = null;
            await WaitUntil(() =>
            {
                lock (Dialogs) found = Dialogs.LastOrDefault(d => (d.Title ?? "").Contains(text) || (d.Message ?? "").Contains(text));
                return found != null;
            }, "a dialog with \"" + text + "\"", seconds);
            return found;
        }

        /// <summary>Waits for a page of this type to be the page the user sees.</summary>
        public async Task<T> WaitForPage<T>(int seconds = 15) where T : Page
        {
            T page = null;
            await WaitUntil(() => (page = Shown() as T) != null, "page " + typeof(T).Name, seconds);
            return page;
        }

        /// <summary>The page the user sees: the top modal page, else the innermost current page.</summary>
        public Page Shown()
        {
            Page page = App.MainPage?.Navigation.ModalStack.LastOrDefault() ?? App.MainPage;
            while (true)
            {
                if (page is NavigationPage navigation) page = navigation.CurrentPage;
                else if (page is TabbedPage tabs) page = tabs.CurrentPage;
                else return page;
            }
        }

        /// <summary>
        /// Logs in as a user would: the server settings from the login page's toolbar, then the
        /// username and password and the login button; waits for the main tabs.
        /// </summary>
        public async Task LogIn(string user = "alice", string password = "alice123", string server = null,
            string installAccount = "northwater", string storageAccount = "northstores", bool waitForTabs = true)
        {
            var login = await WaitForPage<PageLogIn>();
            await OnMain(() => ((IMenuItemController)login.ToolbarItems[0]).Activate());
            var settings = await WaitForPage<PageConfigureServer>();
            await OnMain(() =>
            {
                settings.FindByName<Entry>("FieldServerUrl").Text = server ?? ServerUrl;
                settings.FindByName<Entry>("FieldInstallAccount").Text = installAccount;
                settings.FindByName<Entry>("FieldStorageAccount").Text = storageAccount;
                ((IMenuItemController)settings.ToolbarItems[0]).Activate();
            });
            await WaitForPage<PageLogIn>();
            await OnMain(() =>
            {
                login.FindByName<Entry>("FieldUsername").Text = user;
                login.FindByName<Entry>("FieldPassword").Text = password;
                login.Descendants().OfType<Button>().First().SendClicked();
            });
            if (waitForTabs)
                await WaitUntil(() => App.MainPage is NavigationPage n && n.CurrentPage is PageTabs && Shown().GetType().Name != "LoadingPage", "the main tabs", 30);
        }

        public List<string> Snapshot()
        {
            lock (Printed) return Printed.ToList();
        }

        public async ValueTask DisposeAsync()
        {
            foreach (var server in _ownServers)
                await server.DisposeAsync();
            try { Directory.Delete(Home, true); } catch (IOException) { }
        }
    }
}
