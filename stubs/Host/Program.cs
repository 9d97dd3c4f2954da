// Stand-in for the Android head's entry point: starts the app on this machine's main loop.
// A link given as the first argument is handed to AppLink before the App is created, as a
// link from another app would be.
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace GeoInstallerX.Host
{
    public static class Program
    {
        private static PosixSignalRegistration[] _signals;

        public static void Main(string[] args)
        {
            AppHost.Init();
            // Leaving the app sends it to sleep, which saves Application.Properties.
            _signals = new[]
            {
                PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => AppHost.Sleep()),
                PosixSignalRegistration.Create(PosixSignal.SIGINT, context => AppHost.Sleep())
            };
            AppHost.Loop.Post(() =>
            {
                if (args.Length > 0)
                    AppLink.ParseUriScheme(args[0]);
                // A start that fails prints why and ends, as a crashing app does.
                AppHost.StartApp().ContinueWith(start =>
                {
                    Console.WriteLine("[error] " + start.Exception.InnerException);
                    Environment.Exit(1);
                }, TaskContinuationOptions.OnlyOnFaulted);
            });
            AppHost.Loop.RunHere();
        }
    }
}
