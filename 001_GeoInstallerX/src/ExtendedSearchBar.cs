using Xamarin.Forms;

namespace GeoInstallerX
{
    /// <summary>
    /// A SearchBar of its own type, so the Android renderer that applies its Keyboard is used for
    /// it alone.
    /// </summary>
    public class ExtendedSearchBar : SearchBar
    {
    }
}
