// Stand-in for Xamarin.Essentials.Launcher, written from the app's caller (App.LaunchUriContent).
// The served Xamarin.Essentials throws here, and this machine has no browser to hand the link to, so
// the URI it would open is printed.
using System;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Launcher
    {
        public static Task OpenAsync(string uri)
        {
            Console.WriteLine($"Launcher: open {uri}");
            return Task.CompletedTask;
        }
    }
}
