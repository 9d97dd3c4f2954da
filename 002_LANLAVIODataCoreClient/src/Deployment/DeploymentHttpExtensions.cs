using System;
using System.Net.Http;
using System.Threading.Tasks;
using LANLAVIO.DataCore.Resources.Authentication;
using LANLAVIO.DataCore.Resources.Deployment;

namespace LANLAVIO.DataCore.Client.Deployment
{
    /// <summary>
    /// Provides HttpClient extension methods to allow clients
    /// to access the API.
    /// </summary>
    public static class DeploymentHttpExtensions
    {
        /// <summary>
        /// Base URL path for this API component.
        /// </summary>
        const string URL_API = "/api";

        /// <summary>
        /// URL path for this API component.
        /// </summary>
        const string URL_TOKEN = URL_API + "/token";

        /// <summary>
        /// URL path for this API component.
        /// </summary>
        const string URL_SWAP = URL_API + "/swap/";

        /// <summary>
        /// Request a token for an application.
        /// </summary>
        /// <param name="client">HttpClient instance to use for this request.</param>
        /// <param name="baseUrl">Base server URL to be used by this request.</param>
        /// <param name="user">A LoginRequest containing a username and password.</param>
        /// <returns>Result of the operation.</returns>
        public static async Task<ApiResult<TokenResponse>> GetTokenAsync(this HttpClient client,
            string baseUrl, LoginRequest user)
        {
            // A null user throws before the client is validated.
            if (user == null)
                throw new ArgumentNullException(nameof(user));

            // Validate input
            HttpUtil.ValidateClient(client);

            // Get return parameter
            var uri = HttpUtil.GetUri(baseUrl, URL_TOKEN);

            // Get API result
            var apiRequest = ApiResultBuilder<TokenResponse>.NewRequest(HttpMethod.Post, uri)
                .WithJsonContent(user);

            // No token is attached, since this call is how a token is obtained. The reply is read
            // as a TokenResponse.
            return await client.SendRequest(apiRequest);
        }


        /// <summary>
        /// Post a request for a logger swap.
        /// </summary>
        /// <param name="client">HttpClient instance to use for this request.</param>
        /// <param name="baseUrl">Base server URL to be used by this request.</param>
        /// <param name="token">Authentication token to use for this request.</param>
        /// <param name="swapDetails">the details of the hardware being swapped.</param>
        /// <param name="siteId">The site being deployed to.</param>
        /// <returns>Result of the operation.</returns>
        public static async Task<ApiResult<SwapResponse>> PostSwapAsync(this HttpClient client,
            string baseUrl, string token, SwapRequest swapDetails, int siteId)
        {
            // A null swapDetails throws before authentication is checked.
            if (swapDetails == null)
                throw new ArgumentNullException(nameof(swapDetails));

            // Validate input
            HttpUtil.ValidateToken(token);
            // The token is attached to the swap request once both checks pass.
            HttpUtil.ValidateClient(client);

            // Get return parameter
            var uri = HttpUtil.GetUri(baseUrl, string.Format("{0}{1}", URL_SWAP, siteId));

            // Get API result
            var apiRequest = ApiResultBuilder<SwapResponse>.NewRequest(HttpMethod.Post, uri)
                .WithAuthentication(token)
                .WithJsonContent(swapDetails);

            // The reply is read as a SwapResponse.
            return await client.SendRequest(apiRequest);
        }
    }
}
