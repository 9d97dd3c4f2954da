/*
 * Sends a request built by ApiResultBuilder through an HttpClient and returns its ApiResult. Some
 * send-time exceptions are turned into a client error result instead of being thrown.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;

using Newtonsoft.Json;

using static LANLAVIO.DataCore.Client.Serialisation.Serialisers;
using LANLAVIO.DataCore.Resources;
using System.Threading.Tasks;

namespace LANLAVIO.DataCore.Client
{
    internal static class HttpClientExtensions
    {
        internal const string URL_API = "/api";

        /// <summary>
        /// The builder and the request are disposed on every exit path. BuildRequest runs before
        /// the try block, so exceptions it throws reach the caller. The URI and request body are
        /// written to the console before sending.
        /// </summary>
        internal static async Task<ApiResult<T>> SendRequest<T>(this HttpClient client, ApiResultBuilder<T> builder) where T : class
        {
            using (builder)
            using (var request = builder.BuildRequest())
            {
                try
                {
                    var requestContent = request.Content == null
                        ? "empty"
                        : await request.Content.ReadAsStringAsync();
                    Console.WriteLine($"Uri: {request.RequestUri}, Content: {requestContent}");

                    using (var response = await client.SendAsync(request))
                    {
                        return await builder.WithResponse(response).BuildResult();
                    }
                }
                catch (ArgumentNullException e)
                {
                    // Caught exceptions become a result with status Gone and the exception message
                    // as the error text.
                    return await builder.BuildClientErrorResult(e.Message);
                }
                catch (InvalidOperationException e)
                {
                    return await builder.BuildClientErrorResult(e.Message);
                }
                catch (HttpRequestException e)
                {
                    return await builder.BuildClientErrorResult(e.Message);
                }

            }
        }
    }
}
