/*
 * Checks client library rules that no server reply can reach. The calls use a null HttpClient or a
 * handler that returns a fixed response, so no network is used. One test shows which argument
 * check fires first; the other shows how an error body that is not JSON is handled.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using LANLAVIO.DataCore.Client.Authentication;
using LANLAVIO.DataCore.Client.WebCorr;
using LANLAVIO.DataCore.Resources;
using LANLAVIO.DataCore.Resources.Site;
using Xunit;

namespace GeoInstallerX.Tests.Client
{
    /// <summary>
    /// Library rules no server reply reaches: the order of the argument checks, and an error body that
    /// is not JSON. The other ApiResult paths are taken in ServerTests.
    /// </summary>
    public class ApiResultTests
    {
        /// <summary>
        /// Returns the same response object for every request, whatever its URI or method.
        /// </summary>
        private class AnsweringHandler : HttpMessageHandler
        {
            private readonly HttpResponseMessage answer;

            public AnsweringHandler(HttpResponseMessage answer) => this.answer = answer;

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) => Task.FromResult(answer);
        }

        [Fact]
        public async Task ArgumentIsCheckedBeforeTokenAndTokenBeforeClient()
        {
            var site = new SiteCreation();
            // The client is null in all three calls and only one more argument is made valid each
            // time, so ParamName shows which check runs first.
            var noSite = await Assert.ThrowsAsync<ArgumentNullException>(() => WebCorrHttpExtensions.PostSiteAsync(null, "http://host", null, null));
            // A whitespace-only token is treated as missing, in the same way as null.
            var noToken = await Assert.ThrowsAsync<ArgumentNullException>(() => WebCorrHttpExtensions.PostSiteAsync(null, "http://host", " ", site));
            var noClient = await Assert.ThrowsAsync<ArgumentNullException>(() => WebCorrHttpExtensions.PostSiteAsync(null, "http://host", "t", site));
            Assert.Equal("siteCreation", noSite.ParamName);
            Assert.Equal("token", noToken.ParamName);
            Assert.Equal("client", noClient.ParamName);
        }

        [Fact]
        public async Task ErrorBodyThatIsNotJson_GivesTheDefaultError()
        {
            // A 502 reply with an HTML body must give the default error while keeping the HTTP
            // status.
            var answer = new HttpResponseMessage(HttpStatusCode.BadGateway) { Content = new StringContent("<html>Bad gateway</html>") };
            var result = await new HttpClient(new AnsweringHandler(answer)).GetStatusAsync("http://host");
            Assert.False(result.IsSuccessful);
            Assert.Equal(HttpStatusCode.BadGateway, result.HttpStatus);
            Assert.Equal(ApplicationError.Default, result.Error);
        }
    }
}
