namespace GeoInstallerX
{
    /// <summary>
    /// Platform service, from DependencyService, that tells Localise the device language.
    /// </summary>
    public interface ILocalise
    {
        /// <summary>
        /// The device's culture name, for example "en-GB".
        /// </summary>
        string GetCurrentCultureInfo();
    }
}
