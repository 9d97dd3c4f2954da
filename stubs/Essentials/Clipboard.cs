// Stand-in for Xamarin.Essentials.Clipboard, written from the app's caller (PageMap.CopyAddressToClipboard).
// The served Xamarin.Essentials throws here; the clipboard's text is kept in memory.
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Clipboard
    {
        private static string _text;

        public static Task SetTextAsync(string text)
        {
            _text = text;
            return Task.CompletedTask;
        }
    }
}
