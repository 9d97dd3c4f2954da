/*
 * Outcome of URL validation. It holds the result kind, with IsSuccess true only for Valid, and
 * optionally the status response and URL. DidTryServerStatus reports whether a status response was
 * attached.
 */
namespace GeoInstallerX.Services.Http
{
    public class UrlResult
    {
        #region Properties

        public string Url { get; }
        public UrlCreationResult Result { get; }
        public ServerResponse<GenericResult<string>> StatusReport { get; }
        public bool IsSuccess => Result == UrlCreationResult.Valid;
        public bool DidTryServerStatus => StatusReport != null;

        #endregion

        #region Constructors

        public UrlResult(
            UrlCreationResult result,
            ServerResponse<GenericResult<string>> statusReport = null,
            string url = null)
        {
            Result = result;
            StatusReport = statusReport;
            Url = url;
        }

        #endregion
    }
}
