namespace GeoInstallerX.Helpers
{
    /// <summary>
    /// Values of Settings.EnvironmentType that App compares against. Host is the environment a
    /// fresh install starts in, ENVIRONMENT_DEFAULT.
    /// </summary>
    public static class EnvironmentMode
    {
        public const int Host = Settings.ENVIRONMENT_DEFAULT;
    }
}
