using System;
using System.Net.Http;
using System.Threading.Tasks;
using LANLAVIO.DataCore.Resources.Accounts;
using LANLAVIO.DataCore.Resources.Devices;
using LANLAVIO.DataCore.Resources.Log;
using LANLAVIO.DataCore.Resources.Site;

namespace LANLAVIO.DataCore.Client.Logging
{
    /// <summary>
    /// Provides HttpClient extension methods for interacting with
    /// the LANLAVIO.DataCore.Web API.
    /// </summary>
    public static class LoggingHttpExtensions
    {
        /// <summary>
        /// Base URL path for this API component.
        /// </summary>
        const string URL_API = "/api";

        /// <summary>
        /// URL path for this API component.
        /// </summary>
        internal const string URL_LOG = URL_API + "/log";

        /// <summary>
        /// Upload a log file directly to Orbit Server.
        /// </summary>
        /// <param name="client">HttpClient instance to use for this request.</param>
        /// <param name="baseUrl">Base server URL to be used by this request.</param>
        /// <param name="token">Authentication token to use for this request.</param>
        /// <param name="filePath">Full file path to the file to be uploaded.</param>
        /// <returns>Result of the operation.</returns>
        public static async Task<ApiResult<LogUploadResult>> PostLogAsync(this HttpClient client,
            string baseUrl, string token, string filePath)
        {
            // A blank path is rejected before the token is checked, so a missing file path is
            // reported first.
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException("File Path is required", nameof(filePath));

            // Validate input
            HttpUtil.ValidateToken(token);
            // The client is validated before the upload URI is built.
            HttpUtil.ValidateClient(client);

            // Get URI to upload to
            var uri = HttpUtil.GetUri(baseUrl, URL_LOG);

            // Build request - Upload file.
            var apiRequest = ApiResultBuilder<LogUploadResult>.NewRequest(HttpMethod.Post, uri)
                .WithAuthentication(token)
                .WithFileContent(filePath, "files");

            // The file is sent as multipart under the part name "files", the same name used for
            // recordings in WebCorrHttpExtensions. There is no metadata part.
            return await client.SendRequest(apiRequest);
        }
    }  
}
