/*
 * Calls the data-core service for server status, login and swap posts, and returns each outcome as
 * a ServerResponse. Every public method hands RequestWithGeneralErrorHandling one lambda that
 * starts the request and one that builds the output from the ApiResult. The helper logs the result
 * and maps it with any localised error. It turns any exception into an unsuccessful response
 * carrying a generic message. Login and swap target Credentials.newApiUrl plus the deployment
 * extension, while status uses the URL it is given.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using LANLAVIO.DataCore.Client;
using LANLAVIO.DataCore.Client.Authentication;
using LANLAVIO.DataCore.Client.Deployment;
using LANLAVIO.DataCore.Resources.Authentication;
using LANLAVIO.DataCore.Resources.Deployment;
using LANLAVIO.DataCore.Resources.Status;

namespace GeoInstallerX.Services.Http
{
    internal class DefaultDataCoreClient : IDataCoreClient
    {

        #region Fields

        /// <summary>
        /// Supplied by the caller and used for every request; this class does not dispose it.
        /// </summary>
        private readonly HttpClient client;

        #endregion

        #region Constructors

        public DefaultDataCoreClient(HttpClient httpClient)
        {
            client = httpClient;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Output is the server's version wrapped in GenericResult, or null on failure; a success
        /// with no status body gives a wrapper holding null.
        /// </summary>
        public async Task<ServerResponse<GenericResult<string>>> CheckStatusAsync(string url)
        {
            return await RequestWithGeneralErrorHandling<GenericResult<string>, ServerStatus>(
                () => client.GetStatusAsync(url),
                apiResult =>
                {
                    if (!apiResult.IsSuccessful)
                    {
                        return null;
                    }
                    return new GenericResult<string>(apiResult.Result?.Version);
                });
        }

        public async Task<ServerResponse<TokenResponse>> LoginAsync(string username, string password)
        {
            return await RequestWithGeneralErrorHandling<TokenResponse, TokenResponse>(
                () => client.GetTokenAsync(GetServerUrl(),
                      new LoginRequest { Username = username, Password = password}),
                apiResult =>
                {
                    if (!apiResult.IsSuccessful)
                    {
                        return null;
                    }
                    return apiResult.Result;
                });
        }

        public async Task<ServerResponse<SwapResponse>> PostSwapAsync(int siteId, SwapRequest request)
        {
            return await RequestWithGeneralErrorHandling<SwapResponse, SwapResponse>(
                () => client.PostSwapAsync(GetServerUrl(), Credentials.token, request, siteId),
                apiResult =>
                {
                    if (!apiResult.IsSuccessful)
                    {
                        return null;
                    }
                    return apiResult.Result;
                });
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Type arguments go output first, then API result, the reverse of
        /// MapApiResultToServerResponse. The URL lookup and the request both run inside the lambda,
        /// so their exceptions are caught here as well.
        /// </summary>
        private static async Task<ServerResponse<TOutput>> RequestWithGeneralErrorHandling<TOutput, TResult>(
            Func<Task<ApiResult<TResult>>> httpAction,
            Func<ApiResult<TResult>, TOutput> createOutput)
            where TOutput : class where TResult : class
        {
            try
            {
                var httpResult = await httpAction.Invoke();
                httpResult.LogApiResult();
                var output = createOutput.Invoke(httpResult);
                return httpResult.MapApiResultToServerResponse(output);
            }
            catch (Exception)
            {
                return new ServerResponse<TOutput>(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), false, null, TranslatedText.genericErrorResponse);
            }
        }

        private static string GetServerUrl()
        {
            string url = Credentials.newApiUrl;
            string urlExtension = DefaultUrlValidator.NEW_API_EXTENSION;
            if (!url.EndsWith(urlExtension))
            {
                url += urlExtension;
            }
            return url;
        }

        #endregion

    }
}
