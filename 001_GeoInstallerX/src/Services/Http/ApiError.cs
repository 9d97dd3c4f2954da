namespace GeoInstallerX.Services.Http
{
    /// <summary>
    /// An error reported for a server request: the known error code, when there is one, and the
    /// message.
    /// </summary>
    public class ApiError
    {
        public string ErrorCode { get; set; }
        public string Message { get; set; }
    }
}
