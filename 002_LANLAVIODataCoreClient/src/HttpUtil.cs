/*
 * Holds validation helpers that throw argument or URI format exceptions. It also holds GetUri,
 * which joins an absolute http or https base URL to a path with a slash between them.
 */
using System;
using System.Linq;
using System.Net.Http;

namespace LANLAVIO.DataCore.Client
{
    internal static class HttpUtil
    {
        private const string MIME_JSON = "application/json";
        private const string URI_PATH_DELIMITER = "/";
        private static readonly string[] VALID_SCHEMES = new[] { Uri.UriSchemeHttp, Uri.UriSchemeHttps };

        #region Exception Throwing
        private static void ThrowArgumentNullException(string argName)
        {
            throw new ArgumentNullException(argName);
        }

        private static void ThrowBaseUrlFormatException(string message = "baseUrl format is not correct")
        {
            throw new UriFormatException(message);
        }
        #endregion

        #region Validation
        internal static void ValidateToken(string token)
        {
            // Whitespace-only tokens raise ArgumentNullException too.
            if (string.IsNullOrWhiteSpace(token)) ThrowArgumentNullException(nameof(token));
        }

        internal static void ValidateClient(HttpClient client)
        {
            if (client == null) ThrowArgumentNullException(nameof(client));
        }
        #endregion

        internal static Uri GetUri(string baseUrl, string datacoreUrl)
        {
            // The throw helper always throws, so uri is set after this line.
            if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri)) ThrowBaseUrlFormatException();
            if (!VALID_SCHEMES.Contains(uri.Scheme)) ThrowBaseUrlFormatException("Invalid scheme: " + uri.Scheme);
            // A blank path returns the parsed base URL unchanged.
            if (string.IsNullOrWhiteSpace(datacoreUrl)) return uri;

            // AbsoluteUri is the normalised form, so a base with no path gains a trailing slash
            // here.
            var uriSuffix = uri.AbsoluteUri;

            // If the base ends in "/" and the path is "/items", every trailing slash on the base
            // is trimmed before "/items" is appended. If neither side has the slash, one is
            // inserted. If exactly one side has it, the two are joined as they are.
            if (datacoreUrl.StartsWith(URI_PATH_DELIMITER) && uriSuffix.EndsWith(URI_PATH_DELIMITER))
                uriSuffix = uriSuffix.TrimEnd(URI_PATH_DELIMITER.ToCharArray().First());
            else if (!datacoreUrl.StartsWith(URI_PATH_DELIMITER) && !uriSuffix.EndsWith(URI_PATH_DELIMITER))
                datacoreUrl = datacoreUrl.Insert(0, URI_PATH_DELIMITER);

            return new Uri(uriSuffix + datacoreUrl);
        }
    }
}
