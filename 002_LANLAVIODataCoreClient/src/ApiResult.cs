using System;
using System.Net;
using System.Net.Http;

using Newtonsoft.Json;

using LANLAVIO.DataCore.Resources;

namespace LANLAVIO.DataCore.Client
{
    /// <summary>
    /// Encapsulates the result of an API call including whether it was successful
    /// </summary>
    /// <typeparam name="T">Type of the result content</typeparam>
    public sealed class ApiResult<T> where T : class
    {
        /// <summary>
        /// Application error that was returned from the API
        /// </summary>
        /// <returns>
        /// <see langword="null"/> if the call was successful or <see cref="HasContent"/> indicates there was content
        /// </returns>
        public ApplicationError Error { get; }

        /// <summary>
        /// Indicates whether the call was successful
        /// </summary>
        /// <returns>
        /// <see langword="true"/> if the call was successful
        /// </returns>
        public bool IsSuccessful { get; }

        /// <summary>
        /// The HTTP Status Code returned.
        /// <see href="https://msdn.microsoft.com/library/system.net.httpstatuscode(v=vs.110).aspx"/> for more information
        /// </summary>
        /// <returns>
        /// <see cref="HttpStatusCode"/>
        /// </returns>
        public HttpStatusCode HttpStatus { get; }

        /// <summary>
        /// Returns whether the result has content, that is, an object of <see cref="T"/>
        /// </summary>
        /// <returns>
        /// <see langword="true"/> if the API call result had content
        /// </returns>
        public bool HasContent { get; }

        /// <summary>
        /// The URI constructed to call the API
        /// </summary>
        /// <returns>
        /// URI of the API call
        /// </returns>
        public Uri RequestUri { get; }

        /// <summary>
        /// The <see cref="HttpMethod"/> used in making the API call
        /// </summary>
        /// <returns>
        /// Method used in making the API call
        /// </returns>
        public HttpMethod RequestMethod { get; }

        /// <summary>
        /// The body of the API call even if the call was not successful.
        /// This will be <see langword="null"/> for GET requests
        /// </summary>
        /// <returns>
        /// Body of the request or <see langword="null"/> when there is no body or the request doesn't support having a body (GET)
        /// </returns>
        /// <remarks>
        /// Use responsibly when making sensitive requests in order to ensure
        /// sensitive information is not shipped off
        /// </remarks>
        public string RequestBody { get; }

        /// <summary>
        /// Result of the API call.
        /// </summary>
        /// <returns>
        /// <see langword="null"/> when endpoint did not have content or there was an error
        /// </returns>
        public T Result { get; }

        /// <summary>
        /// Constructor for API Result
        /// </summary>
        /// <param name="isSuccessful">Whether the call was successful</param>
        /// <param name="hasContent">Whether the call returned content for the result</param>
        /// <param name="result">Result of the call</param>
        /// <param name="requestBody">The body of the request if it had one</param>
        /// <param name="error">Application error returned from the call</param>
        internal ApiResult(
            Uri requestUri,
            HttpMethod requestMethod,
            HttpStatusCode httpStatus,
            bool isSuccessful,
            bool hasContent,
            T result = null,
            string requestBody = null,
            ApplicationError error = null)
        {
            // Request URI and method are required even for client-side failures, so every result
            // can always report what was attempted.
            RequestUri = requestUri ?? throw new ArgumentNullException(nameof(requestUri));
            RequestMethod = requestMethod ?? throw new ArgumentNullException(nameof(requestMethod));

            // Status, success and content flags are stored as given and are not checked against
            // each other; the builder is what keeps them consistent.
            this.HttpStatus = httpStatus;
            IsSuccessful = isSuccessful;
            HasContent = hasContent;
            // Result and Error may both be null, for example on a successful 204 or an empty
            // success body, where HasContent is false.
            Result = result;
            // For multipart requests this holds the read-back text of the whole form, including
            // any uploaded file bytes.
            this.RequestBody = requestBody;
            Error = error;
        }
    }
}
