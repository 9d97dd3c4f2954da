namespace GeoInstallerX.Services.Http
{
    /// <summary>
    /// Used when the original response does not have enough information
    /// to evaluate the result with <see cref="ApiResult{TResult}"/>.<see cref="ApiResult{TResult}.IsSuccessful"/>,
    /// or when calling original methods just too awkward.
    /// </summary>
    public class ServerResponse<TResource>
        where TResource : class
    {
        #region Properties

        /// <summary>
        /// Callers shown set this to Unix time in milliseconds (UTC) at creation.
        /// </summary>
        public long Timestamp { get; }
        public bool WasSuccess { get; }
        public string Error { get; }
        public TResource Result { get; }

        #endregion

        #region Constructors

        /// <summary>
        /// Result and Error are both optional. A failed response built from an exception has a null
        /// Result.
        /// </summary>
        public ServerResponse(long timestamp, bool wasSuccess, TResource result = null, string error = null)
        {
            Timestamp = timestamp;
            WasSuccess = wasSuccess;
            Result = result;
            Error = error;
        }

        #endregion
    }

    /// <summary>
    /// A response from the XML API, or an upload result, that carries only its error.
    /// </summary>
    public class ServerResponse
    {
        public ApiError Error { get; set; }
    }
}
