// Stand-in for XamEffects (the touch ripple effect), written from the app's caller (PagePhotos.xaml,
// ef:TouchEffect.Color). It keeps the attached ripple colour; there is no renderer here to draw it.
using Xamarin.Forms;

namespace XamEffects
{
    public static class TouchEffect
    {
        public static readonly BindableProperty ColorProperty =
            BindableProperty.CreateAttached("Color", typeof(Color), typeof(TouchEffect), Color.Default);

        public static Color GetColor(BindableObject view) => (Color)view.GetValue(ColorProperty);

        public static void SetColor(BindableObject view, Color value) => view.SetValue(ColorProperty, value);
    }
}
