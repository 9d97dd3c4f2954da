using System;
using System.Net.Http;
using System.Threading.Tasks;
using LANLAVIO.DataCore.Resources.Authentication;
using LANLAVIO.DataCore.Resources.Status;

namespace LANLAVIO.DataCore.Client.Authentication
{
    /// <summary>
    /// Provides HttpClient extension methods to allow clients
    /// to access the API.
    /// </summary>
    public static class AuthenticationHttpExtensions
    {
        /// <summary>
        /// Base URL path for this API component.
        /// </summary>
        const string URL_API = "/api";

        /// <summary>
        /// URL path for this API component.
        /// </summary>
        internal const string URL_STATUS = URL_API + "/status";


        /// <summary>
        /// URL path for this API component.
        /// </summary>
        internal const string URL_TOKEN = URL_API + "/token";


        /// <summary>
        /// Retrieve server status.
        /// </summary>
        /// <param name="client">HttpClient instance to use for this request.</param>
        /// <param name="baseUrl">Base server URL to request server status from.</param>
        /// <returns>A server status.</returns>
        public static async Task<ApiResult<ServerStatus>> GetStatusAsync(this HttpClient client, string baseUrl)
        {
            // Validate input
            HttpUtil.ValidateClient(client);

            // Get return parameter
            var uri = HttpUtil.GetUri(baseUrl, URL_STATUS);

            // Get API result
            var apiRequest = ApiResultBuilder<ServerStatus>.NewRequest(HttpMethod.Get, uri);

            // Status is requested without a token, so it can be checked before logging in.
            return await client.SendRequest(apiRequest);
        }


        /// <summary>
        /// Request a token for an application.
        /// </summary>
        /// <param name="client">HttpClient instance to use for this request.</param>
        /// <param name="baseUrl">Base server URL to be used by this request.</param>
        /// <param name="user">A LoginRequest containing a username and password.</param>
        /// <returns>Result of the operation.</returns>
        public static async Task<ApiResult<SecurityToken>> LoginAsync(this HttpClient client,
            string baseUrl, LoginRequest user)
        {
            // A null user throws before the client is checked.
            if (user == null)
                throw new ArgumentNullException(nameof(user));

            // Validate input
            HttpUtil.ValidateClient(client);

            // Get return parameter
            var uri = HttpUtil.GetUri(baseUrl, URL_TOKEN);

            // Get API result
            var apiRequest = ApiResultBuilder<SecurityToken>.NewRequest(HttpMethod.Post, uri)
                .WithJsonContent(user);

            // This posts to the same "/api/token" path as DeploymentHttpExtensions.GetTokenAsync,
            // but reads the reply as a SecurityToken instead of a TokenResponse.
            return await client.SendRequest(apiRequest);
        }
    }
}
