/*
 * Checks a server URL by calling its status endpoint. When the server answers, it stores the base
 * address in Credentials.newApiUrl, which DefaultDataCoreClient reads.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using LANLAVIO.DataCore.Client;

namespace GeoInstallerX.Services.Http
{
    internal class DefaultUrlValidator : IUrlValidator
    {

        #region Constants

        internal const string NEW_API_EXTENSION = "/deployment";

        #endregion

        #region Fields

        private readonly HttpClient client;

        #endregion

        #region Constructors

        public DefaultUrlValidator(HttpClient httpClient)
        {
            client = httpClient;
        }

        #endregion

        #region Public Methods

        public async Task<UrlResult> ValidateUrlAsync(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return new UrlResult(UrlCreationResult.Empty);
            }

            string strippedUrl = url.Trim('/');
            // The trimmed text must be an absolute URI; otherwise this constructor throws to the
            // caller instead of returning Failed.
            var strippedUri = new Uri(strippedUrl);
            if (strippedUri.Segments.Count() > 0 && !strippedUri.AbsolutePath.Equals("/"))
            {
                // The path is looked for after "scheme://", so a host that starts with the same
                // text as the path is not taken for it.
                int pathStart = strippedUrl.IndexOf(strippedUri.AbsolutePath, strippedUri.Scheme.Length + Uri.SchemeDelimiter.Length);
                if (pathStart > -1)
                {
                    strippedUrl = strippedUrl.Substring(0, pathStart);
                }
            }

            string baseUrl = strippedUrl;
            if (!strippedUrl.EndsWith(NEW_API_EXTENSION))
            {
                baseUrl += NEW_API_EXTENSION;
            }

            var dataCoreClient = new DefaultDataCoreClient(client);
            var statusResponse = await dataCoreClient.CheckStatusAsync(baseUrl);
            if (statusResponse.WasSuccess)
            {
                // The stored URL has no extension, since GetServerUrl appends it on each request;
                // a failed check leaves the stored URL as it was.
                Credentials.newApiUrl = strippedUrl;
                return new UrlResult(UrlCreationResult.Valid);
            }
            return new UrlResult(UrlCreationResult.Failed);
        }

        #endregion

    }
}
