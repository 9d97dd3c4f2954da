/*
 * Immutable outcome of an all-sites download: the byte result code chosen by the download
 * managers, plus optional error text that HasCustomError reports only when non-blank.
 */
namespace GeoInstallerX.Services.Http
{
    internal sealed class DownloadResult
    {
        #region Constructors

        public DownloadResult(byte resultCode, string error = null)
        {
            ResultCode = resultCode;
            Error = error;
        }

        #endregion

        #region Properties

        public byte   ResultCode { get; }
        public string Error      { get; }
        public bool   HasCustomError  => !string.IsNullOrWhiteSpace(Error);

        #endregion
    }

}
