/*
 * Android renderer for ExtendedSearchBar that copies the element's Keyboard setting onto the
 * native search view's input type. It does this once when an element is attached, and again
 * whenever the Keyboard property changes.
 */
using System.ComponentModel;
using Android.Content;
using GeoInstallerX;
using Xamarin.Forms.Platform.Android;

[assembly: Xamarin.Forms.ExportRenderer(typeof(ExtendedSearchBar), typeof(GeoInstallerX.Droid.ExtendedSearchBarRenderer))]
namespace GeoInstallerX.Droid
{
    /**
    * This class is required because Xamarin.Forms.SearchBar is sealed
    * and no other Xamarin SearchBar derivatives exist that match native
    * Android SearchBar look (barely different).
    */
    public class ExtendedSearchBarRenderer : SearchBarRenderer
    {
        public ExtendedSearchBarRenderer(Context context) : base(context) { }

        /// <summary>
        /// Hides the base Element with a typed view; the cast holds because the assembly attribute
        /// registers this renderer for ExtendedSearchBar.
        /// </summary>
        public new ExtendedSearchBar Element => (ExtendedSearchBar)base.Element;

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.SearchBar> e)
        {
            base.OnElementChanged(e);

            if (Control != null)
            {
                UpdateKeyboard();
            }
        }

        protected override void OnElementPropertyChanged(object sender,
                                                         PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            if (e.PropertyName == ExtendedSearchBar.KeyboardProperty.PropertyName)
            {
                UpdateKeyboard();
            }
        }

        void UpdateKeyboard()
        {
            if (Control == null || Element == null || Element.Keyboard == null)
                return;

            // ToInputType maps the Forms Keyboard to Android input-type flags; a null Keyboard
            // returns early above, leaving the current input type as it was.
            Control.SetInputType(Element.Keyboard.ToInputType());
        }
    }
}
