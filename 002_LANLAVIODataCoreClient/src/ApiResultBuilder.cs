/*
 * Builds a single HTTP request for the API and turns the response into an ApiResult<TResult>,
 * without sending anything itself. The calls must come in a fixed order, which the hasContent,
 * hasCreatedRequest and hasResponse flags enforce. That order is NewRequest, then optionally
 * WithAuthentication and at most one With...Content call (never for GET), then BuildRequest, then
 * WithResponse with the sent response, then BuildResult. A call made out of order throws
 * InvalidOperationException. BuildClientErrorResult can replace BuildResult when sending fails.
 * The builder owns the request content, any opened file stream and the response, and Dispose
 * releases all three.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

using Newtonsoft.Json;

using static LANLAVIO.DataCore.Client.Serialisation.Serialisers;
using LANLAVIO.DataCore.Resources;

namespace LANLAVIO.DataCore.Client
{
    /// <summary>
    /// Class for building an API result. Note that methods are NOT thread-safe.
    /// </summary>
    internal class ApiResultBuilder<TResult> : IDisposable where TResult : class
    {
        /// <summary>
        /// Encoding used for JSON bodies sent as StringContent.
        /// </summary>
        private static readonly Encoding UTF8 = Encoding.UTF8;

        /// <summary>
        /// Scheme placed in front of the raw token in the Authorization header.
        /// </summary>
        private const string AUTHENTICATION_SCHEME = "bearer";
        private const string MIME_JSON = "application/json";
        /// <summary>
        /// Content type given to every uploaded file part, whatever the file actually holds.
        /// </summary>
        private const string MIME_FILE = "application/octet-stream";
        private const string CONTENT_DISPOSITION_FORM = "form-data";

        /// <summary>
        /// Constructs a New API Request
        /// </summary>
        /// <param name="method">The method being used for the request</param>
        /// <param name="uri">The relative path of the API request after baseUrl and api path has been added</param>
        public static ApiResultBuilder<TResult> NewRequest(HttpMethod method, Uri uri)
        {
            // A null method or uri throws before any builder is returned.
            return new ApiResultBuilder<TResult>
            {
                requestMethod = method ?? throw new ArgumentNullException(nameof(method)),
                requestUri = uri ?? throw new ArgumentNullException(nameof(uri))
            };
        }

        /// <summary>
        /// The token is only read by BuildRequest, so it must be set before that call to appear on
        /// the request.
        /// </summary>
        public ApiResultBuilder<TResult> WithAuthentication(string token)
        {
            if (hasResponse) ThrowInvalidOperationException();

            requestToken = token;
            return this;
        }

        /// <summary>
        /// The object is serialised right away, so changes made to it after this call are not sent.
        /// </summary>
        public ApiResultBuilder<TResult> WithJsonContent<TInput>(TInput content) where TInput : class
        {
            // The null check runs before the state guards, so a null argument reports
            // ArgumentNullException even on a builder in the wrong state.
            if (content == null) throw new ArgumentNullException(nameof(content));

            ThrowIfHasResponse();
            ThrowIfShouldNotHaveContent();
            ThrowIfRequestIsBuilt();
            // This guard makes the content setters mutually exclusive: a second With...Content
            // call throws, so BuildRequest always has at most one body to choose.
            ThrowIfHasContent();

            jsonContent = Json.Serialise(content);
            hasContent = true;

            return this;
        }

        /// <summary>
        /// Only the key and path are recorded here. The file is opened in BuildRequest, so a
        /// missing file only surfaces when File.OpenRead throws there.
        /// </summary>
        public ApiResultBuilder<TResult> WithFileContent(string filePath, string fileKey)
        {
            if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("File Path is required", nameof(filePath));
            if (string.IsNullOrWhiteSpace(fileKey)) throw new ArgumentException("File Key is required", nameof(fileKey));

            ThrowIfHasResponse();
            ThrowIfShouldNotHaveContent();
            ThrowIfRequestIsBuilt();
            ThrowIfHasContent();

            // Key is the form field name and Value is the file path, matching how
            // AddFileToMultiPart reads the pair.
            fileUpload = new KeyValuePair<string, string>(fileKey, filePath);
            hasContent = true;

            return this;
        }

        /// <summary>
        /// Sends a file and a serialised object together in one multipart body, with the JSON
        /// carried as a text part named jsonKey.
        /// </summary>
        public ApiResultBuilder<TResult> WithFileContentAndJsonContent<TInput>(
            string filePath,
            string fileKey,
            TInput jsonObject,
            string jsonKey) where TInput : class
        {
            if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("File Path is required", nameof(filePath));
            if (string.IsNullOrWhiteSpace(fileKey)) throw new ArgumentException("File Key is required", nameof(fileKey));
            if (string.IsNullOrWhiteSpace(jsonKey)) throw new ArgumentException("Json Key is required", nameof(jsonKey));
            if (jsonObject == null) throw new ArgumentNullException(nameof(jsonObject));

            ThrowIfHasResponse();
            ThrowIfShouldNotHaveContent();
            ThrowIfRequestIsBuilt();
            ThrowIfHasContent();

            var serialisedJson = Json.Serialise(jsonObject);

            // Capacity 1 because only the JSON part is added here.
            if (formValues == null) formValues = new Dictionary<string, string>(1);

            formValues.Add(jsonKey, serialisedJson);
            fileUpload = new KeyValuePair<string, string>(fileKey, filePath);
            hasContent = true;

            return this;
        }

        public ApiResultBuilder<TResult> WithFormDataContent(
            Dictionary<string, string> formData,
            string filePath = null,
            string fileKey = null)
        {
            ThrowIfHasResponse();
            ThrowIfShouldNotHaveContent();
            ThrowIfRequestIsBuilt();
            ThrowIfHasContent();

            // The caller's dictionary is stored by reference, so entries it changes before
            // BuildRequest are what gets sent.
            formValues = formData ?? throw new ArgumentNullException(nameof(formData));

            // An empty dictionary throws ArgumentException; a file with no other fields goes
            // through WithFileContent instead.
            if (formValues.Count < 1) throw new ArgumentException("Form data must contain values", nameof(formData));
            // The file is optional, and a blank filePath means fileKey is ignored entirely.
            if (!string.IsNullOrWhiteSpace(filePath))
            {
                if (string.IsNullOrWhiteSpace(fileKey)) throw new ArgumentException("File Key is required when file is specified", nameof(fileKey));

                fileUpload = new KeyValuePair<string, string>(fileKey, filePath);
            }

            hasContent = true;

            return this;
        }

        /// <summary>
        /// Creates a new HttpRequestMessage from the recorded settings. The body is built here and
        /// kept in requestContent for GetRequestBody and Dispose.
        /// </summary>
        public HttpRequestMessage BuildRequest()
        {
            if (hasResponse) ThrowInvalidOperationException();

            var request = CreateBaseRequest(requestMethod, requestUri, requestToken);

            if (!string.IsNullOrWhiteSpace(requestToken)) request.Headers.Authorization = new AuthenticationHeaderValue(AUTHENTICATION_SCHEME, requestToken);

            // GET requests get no body; the content setters already refuse GET, so no recorded
            // content is dropped.
            if (requestMethod != HttpMethod.Get)
            {
                // Reset so that GetRequestBody and Dispose only see content built by this call.
                requestContent = null;

                // Bodies take precedence in this order: JSON, then form values plus an optional
                // file, then a file alone. For example, WithFileContentAndJsonContent leaves
                // jsonContent null and sets both formValues and fileUpload, so it takes the second
                // branch.
                if (jsonContent != null)
                {
                    requestContent = CreateJsonContent(jsonContent);
                }
                else if (formValues != null)
                {
                    var multipart = new MultipartFormDataContent();

                    foreach (var val in formValues)
                    {
                        // Each form entry becomes a text part named by its key.
                        multipart.Add(new StringContent(val.Value), val.Key);
                    }

                    if (fileUpload.HasValue)
                    {
                        AddFileToMultiPart(multipart);
                    }

                    requestContent = multipart;
                }
                else if (fileUpload.HasValue)
                {
                    var multipart = new MultipartFormDataContent();

                    AddFileToMultiPart(multipart);

                    requestContent = multipart;
                }

                if (requestContent != null) request.Content = requestContent;
            }

            // Marks the request as built, which blocks further content setters and unlocks
            // WithResponse and BuildResult.
            hasCreatedRequest = true;

            return request;
        }

        /// <summary>
        /// Stores the response without reading it; from then on the builder disposes it.
        /// </summary>
        public ApiResultBuilder<TResult> WithResponse(HttpResponseMessage response)
        {
            if (!hasCreatedRequest) ThrowInvalidOperationException();

            ThrowIfHasResponse();

            this.responseMessage = response;
            hasResponse = true;

            return this;
        }

        public async Task<ApiResult<TResult>> BuildResult()
        {
            if (!hasCreatedRequest) ThrowInvalidOperationException();
            if (!hasResponse) ThrowInvalidOperationException();

            // The request body is captured for the result even on failure, and is null when no
            // content was built.
            requestBody = await GetRequestBody();
            status = responseMessage.StatusCode;
            responseContent = responseMessage.Content != null
                ? await responseMessage.Content.ReadAsStringAsync()
                : null;
            isSuccess = responseMessage.IsSuccessStatusCode;

            if (isSuccess)
            {
                // A success status with 204 or a blank body gives HasContent false and a null
                // Result instead of attempting deserialisation.
                if (status == HttpStatusCode.NoContent || string.IsNullOrWhiteSpace(responseContent))
                {
                    return new ApiResult<TResult>(requestUri, requestMethod, status, isSuccess, false, default, requestBody, default);
                }
                else
                {
                    // Exceptions thrown by Json.Deserialise are not caught here and reach the
                    // caller.
                    var result = Json.Deserialise<TResult>(responseContent);
                    return new ApiResult<TResult>(requestUri, requestMethod, status, isSuccess, true, result, requestBody, default);
                }
            }
            else
            {
                // For failures, the error is chosen in this order: a default for a blank body, the
                // body read as an ApplicationError, the body read as a ServerError, and finally
                // the default again.
                if (string.IsNullOrWhiteSpace(responseContent))
                {
                    return new ApiResult<TResult>(requestUri, requestMethod, status, isSuccess, false, default, requestBody, ApplicationError.Default);
                }
                else if (TryDeserialiseApplicationError(responseContent, out var applicationError))
                {
                    return new ApiResult<TResult>(requestUri, requestMethod, status, isSuccess, false, default, requestBody, applicationError);
                }
                else if (TryDeserialiseServerError(responseContent, out var serverError))
                {
                    // For example, with ShowRequestId true and RequestId 42 the message becomes
                    // "The remote server had an error for request id: 42". Otherwise it is just
                    // "The remote server had an error", and the code is 0 in both cases.
                    var requestIdPart = serverError.ShowRequestId ? " for request id: " + serverError.RequestId : string.Empty;
                    applicationError = new ApplicationError(0, "The remote server had an error" + requestIdPart);

                    return new ApiResult<TResult>(requestUri, requestMethod, status, isSuccess, false, default, requestBody, applicationError);
                }
                else
                {
                    return new ApiResult<TResult>(requestUri, requestMethod, status, isSuccess, false, default, requestBody, ApplicationError.Default);
                }
            }
        }

        /// <summary>
        /// Builds a failed result for errors raised on the client side: status Gone, IsSuccessful
        /// and HasContent false, and error code 1 carrying the message. It checks no state flags,
        /// and the request body is null if BuildRequest never built content.
        /// </summary>
        public async Task<ApiResult<TResult>> BuildClientErrorResult(string message)
        {
            var fields = (requestUri, requestMethod, await GetRequestBody());
            return new ApiResult<TResult>(fields.requestUri, fields.requestMethod, HttpStatusCode.Gone, false, false, default, fields.Item3, new ApplicationError(1, message));
        }

        /// <summary>
        /// Replaces any Accept values with JSON only.
        /// </summary>
        private HttpRequestMessage CreateBaseRequest(HttpMethod method, Uri uri, string token = null)
        {
            var message = new HttpRequestMessage(method, uri);
            message.Headers.Accept.Clear();
            message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(MIME_JSON));

            if (!string.IsNullOrWhiteSpace(token)) message.Headers.Authorization = new AuthenticationHeaderValue(AUTHENTICATION_SCHEME, token);

            return message;
        }

        /// <summary>
        /// For multipart content this reads the file part from the stream as well.
        /// </summary>
        private async Task<string> GetRequestBody() => requestContent != null ? await requestContent.ReadAsStringAsync() : null;

        /// <summary>
        /// The file part is added without a form name only when the key is blank.
        /// </summary>
        private void AddFileToMultiPart(MultipartFormDataContent multipart)
        {
            var fileContent = CreateFileContent(fileUpload.Value.Value, fileUpload.Value.Key);

            if (string.IsNullOrWhiteSpace(fileUpload.Value.Key)) multipart.Add(fileContent);
            else multipart.Add(fileContent, fileUpload.Value.Key);

        }

        private StreamContent CreateFileContent(string filePath, string fileContentName)
        {
            // The stream is kept in a field so that Dispose closes it, because it has to stay open
            // until the request content has been sent.
            fileStream = File.OpenRead(filePath);
            var fileName = Path.GetFileName(filePath);

            return new StreamContent(fileStream)
            {
                Headers =
                {
                    ContentDisposition = new ContentDispositionHeaderValue(CONTENT_DISPOSITION_FORM)
                    {
                        Name = fileContentName,
                        FileName = fileName
                    },
                    ContentType = new MediaTypeHeaderValue(MIME_FILE)
                }
            };
        }

        private StringContent CreateJsonContent(string serialisedJson) => new StringContent(serialisedJson, UTF8, MIME_JSON);

        private void ThrowIfHasContent()
        {
            if (hasContent) ThrowInvalidOperationException();
        }

        private void ThrowIfHasResponse()
        {
            if (hasResponse) ThrowInvalidOperationException();
        }

        private void ThrowIfShouldNotHaveContent()
        {
            if (requestMethod == HttpMethod.Get) throw new InvalidOperationException("GET requests do not support content");
        }

        private void ThrowIfRequestIsBuilt()
        {
            if (hasCreatedRequest) ThrowInvalidOperationException();
        }

        /// <summary>
        /// All state violations share this single message.
        /// </summary>
        private static void ThrowInvalidOperationException() => throw new InvalidOperationException("State is not valid for requested operation");

        /// <summary>
        /// Returns true whenever Json.Deserialise returns without throwing and false on any
        /// exception. So whether a body counts as an application error depends only on whether that
        /// call throws.
        /// </summary>
        private static bool TryDeserialiseApplicationError(string content, out ApplicationError error)
        {
            error = null;
            try
            {
                error = Json.Deserialise<ApplicationError>(content);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool TryDeserialiseServerError(string content, out ServerError error)
        {
            error = null;
            try
            {
                error = Json.Deserialise<ServerError>(content);
                return true;
            }
            catch
            {
                return false;
            }
        }

        #region HttpRequest members
        /// <summary>
        /// Request settings recorded by the With... methods and read by BuildRequest.
        /// </summary>
        private HttpMethod requestMethod;
        private Uri requestUri;
        private string requestToken;
        private string jsonContent;
        private Dictionary<string, string> formValues;
        /// <summary>
        /// Null means there is no file. Otherwise Key is the form field name and Value is the path.
        /// </summary>
        private KeyValuePair<string, string>? fileUpload;
        #endregion

        /// <summary>
        /// Set by whichever content setter succeeds, so that any later setter throws.
        /// </summary>
        private bool hasContent;

        private bool hasCreatedRequest;
        private string requestBody;

        #region HttpResponse members
        private bool hasResponse;
        private HttpStatusCode status;
        private bool isSuccess;
        private string responseContent;
        /// <summary>
        /// Each builder holds at most one file, so a single stream field is enough.
        /// </summary>
        private FileStream fileStream;
        #endregion

        #region Resources member
        private HttpContent requestContent;
        private HttpResponseMessage responseMessage;
        #endregion

        #region IDisposable Support
        private bool disposedValue = false;

        /// <summary>
        /// disposedValue turns repeat calls into no-ops. The class declares no finalizer, so only
        /// Dispose() calls this, always with disposing set to true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    requestContent?.Dispose();
                    fileStream?.Dispose();
                    responseMessage?.Dispose();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
