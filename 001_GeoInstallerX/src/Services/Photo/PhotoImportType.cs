namespace GeoInstallerX.Services.Photo
{
    /// <summary>
    /// Where a photo came from. The value is stored in SQLite, so the numbers must not change.
    /// </summary>
    public enum PhotoImportType
    {
        NotSpecified = 0,
        Camera = 1,
        Gallery = 2
    }
}
