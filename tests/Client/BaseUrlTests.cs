/*
 * Checks base-URL handling by sending GetStatusAsync through a handler that records the request
 * URI and answers 200 with an empty JSON object. Malformed bases throw UriFormatException, and
 * valid bases join the status path with exactly one slash.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using LANLAVIO.DataCore.Client.Authentication;
using Xunit;

namespace GeoInstallerX.Tests.Client
{
    /// <summary>Base-URL rules of the client library, seen through GetStatusAsync.</summary>
    public class BaseUrlTests
    {
        private class RecordingHandler : HttpMessageHandler
        {
            /// <summary>
            /// Holds the URI of the most recent request, for the path assertion.
            /// </summary>
            public Uri LastUri;
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
            {
                LastUri = request.RequestUri;
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{}") });
            }
        }

        /// <summary>
        /// A non-HTTP scheme and a base with no scheme must both throw before any request is sent.
        /// </summary>
        [Theory]
        [InlineData("ftp://host")]
        [InlineData("host/path")]
        public async Task BadBaseUrlIsRefused(string baseUrl)
        {
            var client = new HttpClient(new RecordingHandler());
            await Assert.ThrowsAsync<UriFormatException>(() => client.GetStatusAsync(baseUrl));
        }

        /// <summary>
        /// A base with or without a trailing slash must give the same status URI.
        /// </summary>
        [Theory]
        [InlineData("http://host/")]
        [InlineData("http://host")]
        public async Task PathIsJoinedWithOneSlash(string baseUrl)
        {
            var handler = new RecordingHandler();
            await new HttpClient(handler).GetStatusAsync(baseUrl);
            Assert.Equal("http://host/api/status", handler.LastUri.AbsoluteUri);
        }
    }
}
