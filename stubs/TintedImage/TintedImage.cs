// Stand-in for Plugin.CrossPlatformTintedImage (assembly Plugin.CrossPlatformTintedImage.Abstractions, as
// the app's XAML names it), written from the app's callers (PageMap.xaml, PageAppInformation, ClassSharedCode).
// An Image with a bindable tint colour; there is no renderer here to paint it.
using Xamarin.Forms;

namespace Plugin.CrossPlatformTintedImage.Abstractions
{
    public class TintedImage : Image
    {
        public static readonly BindableProperty TintColorProperty =
            BindableProperty.Create(nameof(TintColor), typeof(Color), typeof(TintedImage), Color.Transparent);

        public Color TintColor
        {
            get => (Color)GetValue(TintColorProperty);
            set => SetValue(TintColorProperty, value);
        }
    }
}
