// Stand-in for Xamarin.Essentials.MainThread, written from the app's caller (PagePhotos.SetBusyState).
// The served Xamarin.Essentials throws here, so the main thread is Xamarin.Forms' dispatcher.
using System;
using Xamarin.Forms;

namespace Xamarin.Essentials
{
    public static class MainThread
    {
        public static bool IsMainThread => !Device.IsInvokeRequired;

        public static void BeginInvokeOnMainThread(Action action)
        {
            Device.BeginInvokeOnMainThread(action);
        }
    }
}
