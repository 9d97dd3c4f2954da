namespace GeoInstallerX.Services.Http
{
    /// <summary>
    /// Outcome of validating a server address: usable, nothing entered, or not reachable as a
    /// data server.
    /// </summary>
    public enum UrlCreationResult
    {
        Valid,
        Empty,
        Failed
    }
}
