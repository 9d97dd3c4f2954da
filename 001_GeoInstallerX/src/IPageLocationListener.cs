using Plugin.Geolocator.Abstractions;

namespace GeoInstallerX
{
    /// <summary>
    /// A tab that takes the position PageTabs receives while it is acquiring one.
    /// </summary>
    public interface IPageLocationListener
    {
        void OnLocationObtained(Position position);
    }
}
