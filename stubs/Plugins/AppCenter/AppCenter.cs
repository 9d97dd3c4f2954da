// Stand-in for Microsoft.AppCenter, Microsoft.AppCenter.Analytics and Microsoft.AppCenter.Crashes,
// written from the app's caller (App.ConfigureAppCenter). A plain stand-in: it records that the
// services were started and sends nothing anywhere.
using System;
using System.Linq;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        public static bool Configured { get; private set; }

        public static void Start(string appSecret, params Type[] services)
        {
            if (Configured)
                return;

            Configured = true;
            Console.WriteLine($"AppCenter started: {string.Join(", ", services.Select(s => s.Name))} (kept on this machine)");
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public class Analytics
    {
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public class Crashes
    {
    }
}
