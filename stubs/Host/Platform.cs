// Stand-in for the Android head's platform layer: what Forms.Init and the Android activity give
// Xamarin.Forms on a phone (platform services, device info, system resources, the store behind
// Application.Properties), for a console program on this machine.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace GeoInstallerX.Host
{
    /// <summary>
    /// Gives Xamarin.Forms what Forms.Init supplies on a phone, sending main-thread work, timers
    /// and animation ticks through the MainLoop and keeping app data under the Personal folder.
    /// Unlike Android, several of its answers are fixed rather than read from the device.
    /// </summary>
    public class PlatformServices : IPlatformServices
    {
        private readonly MainLoop _loop;

        public PlatformServices(MainLoop loop) { _loop = loop; }

        public bool IsInvokeRequired => !_loop.IsMainThread;
        public string RuntimePlatform => Device.Android;
        /// <summary>
        /// Always Light here, where Android reads the system's dark-mode setting.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => _loop.Post(action);

        public Ticker CreateTicker() => new LoopTicker(_loop);

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input)));

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 12;
                case NamedSize.Medium: return 14;
                case NamedSize.Large: return 18;
                case NamedSize.Title: return 24;
                case NamedSize.Subtitle: return 16;
                case NamedSize.Header: return 96;
                default: return 14;
            }
        }

        /// <summary>
        /// Every name gives Color.Default here, where Android looks up its system colours.
        /// </summary>
        public Color GetNamedColor(string name) => Color.Default;

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            using (var client = new HttpClient())
            {
                var bytes = await client.GetByteArrayAsync(uri, cancellationToken);
                return new MemoryStream(bytes);
            }
        }

        public IIsolatedStorageFile GetUserStoreForApplication() => new FolderStorage(AppFolder.Path);

        /// <summary>
        /// Only prints the link; Android would open it with an activity.
        /// </summary>
        public void OpenUriAction(Uri uri) => Console.WriteLine("[open] " + uri);

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => _loop.Post(() =>
            {
                if (!callback()) timer.Dispose();
                else timer.Change(interval, Timeout.InfiniteTimeSpan);
            }), null, interval, Timeout.InfiniteTimeSpan);
        }

        public void QuitApplication() => Environment.Exit(0);

        /// <summary>
        /// A fixed size capped at 100 by 40, where Android measures the native view.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
            => new SizeRequest(new Size(Math.Min(widthConstraint, 100), Math.Min(heightConstraint, 40)));
    }

    /// <summary>Animation ticks, posted to the main loop every 16 ms while animations run.</summary>
    internal class LoopTicker : Ticker
    {
        private readonly MainLoop _loop;
        private Timer _timer;

        public LoopTicker(MainLoop loop) { _loop = loop; }

        protected override void EnableTimer()
            => _timer = new Timer(_ => _loop.Post(() => SendSignals()), null, 16, 16);

        protected override void DisableTimer()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    /// <summary>A phone-sized screen.</summary>
    internal class ScreenInfo : DeviceInfo
    {
        public override Size PixelScreenSize => new Size(1080, 1920);
        public override Size ScaledScreenSize => new Size(360, 640);
        public override double ScalingFactor => 3;
    }

    internal class SystemResources : ISystemResourcesProvider
    {
        /// <summary>
        /// Empty here, so the device styles Android supplies are missing.
        /// </summary>
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    /// <summary>The app's data folder: where .NET puts the Personal folder (under HOME).</summary>
    public static class AppFolder
    {
        public static string Path => Environment.GetFolderPath(Environment.SpecialFolder.Personal);
    }

    /// <summary>Keeps Application.Properties in a file of the app's data folder, with each value's type.</summary>
    internal class PropertiesFile : IDeserializer
    {
        private static string FilePath => System.IO.Path.Combine(AppFolder.Path, "properties.json");

        public Task<IDictionary<string, object>> DeserializePropertiesAsync()
        {
            IDictionary<string, object> properties = new Dictionary<string, object>();
            if (File.Exists(FilePath))
            {
                var stored = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(File.ReadAllText(FilePath));
                foreach (var pair in stored)
                    properties[pair.Key] = Convert.ChangeType(pair.Value[1], Type.GetType(pair.Value[0]), CultureInfo.InvariantCulture);
            }
            return Task.FromResult(properties);
        }

        public Task SerializePropertiesAsync(IDictionary<string, object> properties)
        {
            var stored = new Dictionary<string, string[]>();
            foreach (var pair in properties)
            {
                if (pair.Value != null)
                    stored[pair.Key] = new[] { pair.Value.GetType().FullName, Convert.ToString(pair.Value, CultureInfo.InvariantCulture) };
            }
            Directory.CreateDirectory(AppFolder.Path);
            // Written whole: a stop that comes while it writes leaves the old file as it was.
            File.WriteAllText(FilePath + ".tmp", JsonConvert.SerializeObject(stored));
            File.Move(FilePath + ".tmp", FilePath, true);
            return Task.CompletedTask;
        }
    }

    /// <summary>Xamarin.Forms' image cache store, in a folder.</summary>
    internal class FolderStorage : IIsolatedStorageFile
    {
        private readonly string _root;

        public FolderStorage(string root) { _root = System.IO.Path.Combine(root, ".forms"); }

        private string Full(string path) => System.IO.Path.Combine(_root, path);

        public Task CreateDirectoryAsync(string path) => Task.FromResult(Directory.CreateDirectory(Full(path)));
        public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));
        public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));
        public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));
        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access)
            => Task.FromResult<Stream>(new FileStream(Full(path), mode, access));
        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share)
            => Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
    }
}
