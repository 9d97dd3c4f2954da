using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using GeoInstallerX.Services.Http;
using Plugin.Connectivity;
using Plugin.Connectivity.Abstractions;

namespace GeoInstallerX
{
    /// <summary>
    /// The client of the server's XML API. Every call is a POST of form fields ("a=1&amp;b=2", the
    /// values escaped with PrepareUrl) with the user agent "LGIT". A call gives the reply's text,
    /// or an error text starting with "::" when no reply came.
    /// </summary>
    public static class Network
    {
        private const string ERROR_PREFIX = "::";
        private const string USER_AGENT = "LGIT";

        private static int _timeoutPeriod = 20000;

        /// <summary>
        /// The error codes a failure reply's errorCode element may carry, with their texts.
        /// </summary>
        private static readonly Dictionary<string, Func<string>> ServerErrorTexts = new Dictionary<string, Func<string>>
        {
            { "AccountFail", () => TranslatedText.serverTranslationAccountFail },
            { "AlreadyOnSite", () => TranslatedText.serverTranslationAlreadyOnSite },
            { "ApplicationError", () => TranslatedText.serverTranslationApplicationError },
            { "DuplicateSiteId", () => TranslatedText.serverTranslationDuplicateSiteId },
            { "InvalidUnPw", () => TranslatedText.serverTranslationInvalidUnPw },
            { "NoSwapRecord", () => TranslatedText.serverTranslationNoSwapRecord },
            { "NotOnSite", () => TranslatedText.serverTranslationNotOnSite },
            { "PermissionDenied", () => TranslatedText.serverTranslationPermissionDenied },
            { "UnknownLogger", () => TranslatedText.serverTranslationUnknownLogger },
            { "UploadFailed", () => TranslatedText.serverTranslationUploadFailed },
        };

        /// <summary>
        /// The user's credentials and app version as form fields; set by the login and sent at the
        /// start of every later request.
        /// </summary>
        public static string mainUniversalUrlHeader { get; set; } = string.Empty;

        /// <summary>
        /// The name the all-sites download logs its failures under.
        /// </summary>
        public const string SharedGetAllSiteDetails = nameof(SharedGetAllSiteDetails);

        #region Requests

        public static int GetTimeoutPeriod()
        {
            return _timeoutPeriod;
        }

        /// <summary>
        /// The time in milliseconds each later request may take.
        /// </summary>
        public static void SetTimeoutPeriod(ref int milliseconds)
        {
            _timeoutPeriod = milliseconds;
        }

        /// <summary>
        /// The escaped form of a form field's value; null gives "".
        /// </summary>
        public static string PrepareUrl(string value)
        {
            return Uri.EscapeDataString(value ?? string.Empty);
        }

        /// <summary>
        /// Posts the header as a form and gives the reply.
        /// </summary>
        public static string UploadToServer(string url, string header)
        {
            return Post(url, new StringContent(header ?? string.Empty, Encoding.UTF8, "application/x-www-form-urlencoded"));
        }

        /// <summary>
        /// Posts the header's fields and the file (in the part "file") as multipart form data and
        /// gives the reply.
        /// </summary>
        public static string UploadPhotoToServer(string url, string header, string filePath)
        {
            var content = new MultipartFormDataContent();
            foreach (string pair in (header ?? string.Empty).Split('&').Where(x => x.Length > 0))
            {
                int equals = pair.IndexOf('=');
                string name = equals < 0 ? pair : pair.Substring(0, equals);
                string value = equals < 0 ? string.Empty : Uri.UnescapeDataString(pair.Substring(equals + 1).Replace('+', ' '));
                content.Add(new StringContent(value), name);
            }
            try
            {
                var file = new ByteArrayContent(File.ReadAllBytes(filePath));
                file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                content.Add(file, "file", Path.GetFileName(filePath));
            }
            catch (IOException e)
            {
                content.Dispose();
                return ERROR_PREFIX + e.Message;
            }
            return Post(url, content);
        }

        /// <summary>
        /// A reply other than 2xx, a timeout, a failed connection or an unusable URL gives "::" and
        /// the reason.
        /// </summary>
        private static string Post(string url, HttpContent content)
        {
            try
            {
                using (content)
                using (var client = HttpClientFactory.Instance.CreateClient())
                using (var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content })
                {
                    client.Timeout = TimeSpan.FromMilliseconds(_timeoutPeriod);
                    request.Headers.UserAgent.Add(new ProductInfoHeaderValue(USER_AGENT, string.Empty));
                    using (var response = client.Send(request))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            return ERROR_PREFIX + TranslatedText.serverErrorGeneric + " (" + (int)response.StatusCode + " " + response.ReasonPhrase + ")";
                        }
                        using (var reader = new StreamReader(response.Content.ReadAsStream()))
                        {
                            return reader.ReadToEnd();
                        }
                    }
                }
            }
            catch (TaskCanceledException)
            {
                return ERROR_PREFIX + TranslatedText.serverExceptionTimeout;
            }
            catch (HttpRequestException e)
            {
                LibraryErrorLog.LogEvent("NetworkConnectionFail", new KeyValuePair<string, string>("Url", url), new KeyValuePair<string, string>("Error", e.Message));
                return ERROR_PREFIX + TranslatedText.serverExceptionConnectionFail;
            }
            catch (Exception e) when (e is InvalidOperationException || e is ArgumentException || e is UriFormatException || e is NotSupportedException)
            {
                LibraryErrorLog.LogEvent("NetworkDestinationFail", new KeyValuePair<string, string>("Url", url), new KeyValuePair<string, string>("Error", e.Message));
                return ERROR_PREFIX + TranslatedText.serverExceptionDestination;
            }
        }

        public static IEnumerable<ConnectionType> DetectNetwork()
        {
            return CrossConnectivity.Current.ConnectionTypes;
        }

        /// <summary>
        /// Asks the server at the typed URL for its version. On a reply, the XML API's base URL
        /// (with one trailing "/") and the version go into Credentials, and the JSON API is tried
        /// at the same host: UsingNewApi says whether it answered.
        /// </summary>
        public static async Task<bool> CheckConnectionValidity(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return false;
            }
            string baseUrl = url.Trim().TrimEnd('/') + "/";

            string xml = UploadToServer(baseUrl + "version.ashx", string.Empty);
            if (!CheckXmlStringValidity(xml, "Version"))
            {
                LibraryErrorLog.LogEvent("CheckConnectionValidityFail", new KeyValuePair<string, string>("Url", baseUrl), new KeyValuePair<string, string>("Xml", xml));
                return false;
            }
            var doc = new XmlDocument { XmlResolver = null };
            doc.LoadXml(xml);
            string version = doc.GetElementsByTagName("Version")[0].InnerText.Trim();
            if (!float.TryParse(version, NumberStyles.Float, CultureInfo.InvariantCulture, out float versionFloat))
            {
                LibraryErrorLog.LogEvent("CheckConnectionValidityFail", new KeyValuePair<string, string>("Url", baseUrl), new KeyValuePair<string, string>("Xml", xml));
                return false;
            }
            var releaseDate = doc.GetElementsByTagName("ReleaseDate");
            int.TryParse(releaseDate.Count > 0 ? releaseDate[0].InnerText.Trim() : string.Empty, NumberStyles.Integer, CultureInfo.InvariantCulture, out int releaseEpoch);

            Credentials.serverUrl = baseUrl;
            Credentials.serverVersion = version;
            Credentials.serverVersionFloat = versionFloat;
            Credentials.serverDateEpoch = releaseEpoch;

            using (var client = HttpClientFactory.Instance.CreateClient())
            {
                var result = await new DefaultUrlValidator(client).ValidateUrlAsync(baseUrl);
                Credentials.UsingNewApi = result.IsSuccess;
            }
            return true;
        }

        #endregion

        #region Replies

        /// <summary>
        /// True when the text is well-formed XML and, if an element name is given, holds an element
        /// of that name.
        /// </summary>
        public static bool CheckXmlStringValidity(string xml, string element = null)
        {
            if (string.IsNullOrWhiteSpace(xml))
            {
                return false;
            }
            var doc = new XmlDocument { XmlResolver = null };
            try
            {
                doc.LoadXml(xml);
            }
            catch (XmlException)
            {
                return false;
            }
            return element == null || doc.GetElementsByTagName(element).Count > 0;
        }

        /// <summary>
        /// A "::" error or well-formed XML goes to handler, whose result is returned. Anything else
        /// (for example an HTML error page) goes to onFail and gives false.
        /// </summary>
        public static bool HandleResponse(string response, Func<string, bool> handler, Action<string> onFail = null)
        {
            if (response != null && (response.StartsWith(ERROR_PREFIX) || CheckXmlStringValidity(response)))
            {
                return handler(response);
            }
            onFail?.Invoke(response);
            return false;
        }

        /// <summary>
        /// The error a reply carries; Error is null for a reply whose result is "success". Reads the
        /// XML API's &lt;Response&gt; (result, message, errorCode) or a "::" error text.
        /// </summary>
        public static ServerResponse ProcessXmlResponse(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml))
            {
                return new ServerResponse { Error = new ApiError { Message = TranslatedText.serverUnexpectedResponse1 } };
            }
            if (xml.StartsWith(ERROR_PREFIX))
            {
                return new ServerResponse { Error = new ApiError { Message = xml.Replace(ERROR_PREFIX, string.Empty) } };
            }
            if (!CheckXmlStringValidity(xml))
            {
                string message = xml.ToLower().Contains("doctype") ? TranslatedText.serverTranslationApplicationError : TranslatedText.serverTranslationUnrecognisedResponse;
                return new ServerResponse { Error = new ApiError { Message = message } };
            }

            var doc = new XmlDocument { XmlResolver = null };
            doc.LoadXml(xml);
            if (ElementText(doc, "result") == "success")
            {
                return new ServerResponse();
            }
            return new ServerResponse
            {
                Error = new ApiError
                {
                    ErrorCode = ElementText(doc, "errorCode"),
                    Message = ElementText(doc, "message")
                }
            };
        }

        /// <summary>
        /// The text to show for a reply's error: the translation of a known error code, or the
        /// error text itself when it has no code; otherwise the unrecognised-response text. A code
        /// is added after TranslatedText.ErrorCodeLabel.
        /// </summary>
        public static string GetMessageDefinitionFromServerResponse(ServerResponse r)
        {
            var error = r?.Error;
            if (error == null)
            {
                return TranslatedText.serverTranslationUnrecognisedResponse;
            }
            string code = string.IsNullOrWhiteSpace(error.ErrorCode) ? string.Empty : "\n" + TranslatedText.ErrorCodeLabel + " " + error.ErrorCode;

            if (!string.IsNullOrWhiteSpace(error.ErrorCode) && ServerErrorTexts.TryGetValue(error.ErrorCode, out var text))
            {
                return text() + code;
            }
            if (string.IsNullOrWhiteSpace(error.ErrorCode) && !string.IsNullOrWhiteSpace(error.Message))
            {
                return error.Message;
            }
            return TranslatedText.serverTranslationUnrecognisedResponse + code;
        }

        internal static string ElementText(XmlDocument doc, string element)
        {
            var nodes = doc.GetElementsByTagName(element);
            return nodes.Count > 0 ? nodes[0].InnerText.Trim() : null;
        }

        #endregion
    }
}
