/*
 * Calls each public method of the client library against a data server started once for the class
 * on a loopback port. Each test gets a fresh HttpClient and a three-byte temporary file for
 * uploads, both disposed after the test. Calls that need a token log in first. Assertions check
 * the reply contents, the HTTP status and error codes, and for message data, the server's stored
 * state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using LANLAVIO.DataCore.Client.Authentication;
using LANLAVIO.DataCore.Client.Deployment;
using LANLAVIO.DataCore.Client.DXmic;
using LANLAVIO.DataCore.Client.Logging;
using LANLAVIO.DataCore.Client.WebCorr;
using LANLAVIO.DataCore.Resources;
using LANLAVIO.DataCore.Resources.Accounts;
using LANLAVIO.DataCore.Resources.Authentication;
using LANLAVIO.DataCore.Resources.Deployment;
using LANLAVIO.DataCore.Resources.DXmic;
using LANLAVIO.DataCore.Resources.Message;
using LANLAVIO.DataCore.Resources.PCorr;
using LANLAVIO.DataCore.Resources.Recording;
using LANLAVIO.DataCore.Resources.Site;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace GeoInstallerX.Tests.Client
{
    /// <summary>
    /// Each public call of the client library against the data server stand-in, started once for these
    /// tests on a free loopback port with the seeded data (user alice of account northwater). Tests that
    /// change the server's state each use their own sites and loggers, so their order does not matter.
    /// </summary>
    public class ServerTests : IClassFixture<ServerTests.Started>, IDisposable
    {
        /// <summary>
        /// Class fixture: the server is built and started once before the tests and disposed after
        /// them. Port 0 lets the system choose a free port, which Urls then reports.
        /// </summary>
        public class Started : IAsyncLifetime
        {
            public WebApplication Server { get; private set; }

            public async Task InitializeAsync()
            {
                Server = global::Server.DataServer.Build(new[] { "--urls", "http://127.0.0.1:0" });
                await Server.StartAsync();
            }

            public async Task DisposeAsync() => await Server.DisposeAsync();
        }

        /// <summary>
        /// The test class is created anew for each test, so each test gets its own client and
        /// temporary file.
        /// </summary>
        private readonly HttpClient client = new HttpClient();
        private readonly Started started;
        private readonly string url;
        private readonly string file = Path.GetTempFileName();

        public ServerTests(Started started)
        {
            this.started = started;
            url = started.Server.Urls.First();
            File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
        }

        public void Dispose()
        {
            client.Dispose();
            File.Delete(file);
        }

        private static LoginRequest Alice => new LoginRequest { Username = "alice", Password = "alice123" };

        /// <summary>
        /// Logs in on every call, so each test that needs a token makes its own login request.
        /// </summary>
        private async Task<string> Token() => (await client.LoginAsync(url, Alice)).Result.Token;

        /// <summary>
        /// Builds a deployment that names only the site and logger ids, stamped with the current
        /// UTC time.
        /// </summary>
        private static Deployment Move(int siteId, int loggerId) =>
            new Deployment { SiteInfo = new DeploymentSite { Id = siteId }, LoggerInfo = new DeploymentLogger { Id = loggerId }, Timestamp = DateTime.UtcNow };

        [Fact]
        public async Task GetStatusAsync_GivesTheServerVersion()
        {
            var result = await client.GetStatusAsync(url);
            Assert.True(result.IsSuccessful);
            Assert.Equal("2.23", result.Result.Version);
        }

        [Fact]
        public async Task LoginAsync_GivesATokenForTheUsersAccount()
        {
            var result = await client.LoginAsync(url, Alice);
            Assert.False(string.IsNullOrEmpty(result.Result.Token));
            Assert.True(result.Result.Expiry > DateTime.UtcNow);
            Assert.Equal(100, result.Result.AccountId);
        }

        [Fact]
        public async Task GetTokenAsync_GivesAnAccessTokenUnderDeployment()
        {
            // Access tokens are issued under the /deployment path, and the swap calls use this
            // path as their base.
            var result = await client.GetTokenAsync(url + "/deployment", Alice);
            Assert.False(string.IsNullOrEmpty(result.Result.AccessToken));
            Assert.Equal("northwater", result.Result.AccountName);
        }

        [Fact]
        public async Task PostSwapAsync_PutsTheNewLoggerOnTheSiteAndMovesTheOldOne()
        {
            var token = (await client.GetTokenAsync(url + "/deployment", Alice)).Result.AccessToken;
            var swap = new SwapRequest
            {
                SwapTime = DateTime.UtcNow,
                CurrentLogger = new SwapLogger { Id = 502, Sms = "447700900002", Action = LoggerAction.LiftAndReinstall },
                NewLogger = new SwapLogger { Id = 504, Sms = "447700900004", Action = LoggerAction.Install },
                DummySiteAssociateAccounts = new[] { 111 }
            };
            // The new logger is placed on site 1002 and the old one is moved to a dummy site. The
            // moved logger's owner comes from DummySiteAssociateAccounts, here 111.
            var result = await client.PostSwapAsync(url + "/deployment", token, swap, 1002);
            Assert.Equal("447700900004", result.Result.Updated.Sms);
            Assert.Equal(1002, result.Result.Updated.SiteId);
            Assert.Equal("447700900002", result.Result.Moved.Sms);
            Assert.Equal(111, result.Result.Moved.OwnerId);
        }

        [Fact]
        public async Task PostSwapAsync_RefusedSwap_GivesTheServersError()
        {
            var token = (await client.GetTokenAsync(url + "/deployment", Alice)).Result.AccessToken;
            var swap = new SwapRequest
            {
                CurrentLogger = new SwapLogger { Id = 503, Action = LoggerAction.LiftAndReinstall },
                NewLogger = new SwapLogger { Id = 504, Action = LoggerAction.Install }
            };
            // Logger 503 is not on site 1001, so the server answers 400 and the result carries its
            // error code and message.
            var result = await client.PostSwapAsync(url + "/deployment", token, swap, 1001);
            Assert.False(result.IsSuccessful);
            Assert.Equal(HttpStatusCode.BadRequest, result.HttpStatus);
            Assert.Equal(Server.JsonApi.LOGGER_NOT_ON_SITE, result.Error.ErrorCode);
            Assert.Equal("Logger 447700900003 is not on site NW-001", result.Error.Status);
        }

        [Fact]
        public async Task GetSitesAsync_ListsTheAccountsSites()
        {
            var result = await client.GetSitesAsync(url, await Token());
            Assert.Contains(result.Result, s => s.SiteId == "NW-001" && s.Address == "12 Station Road");
            Assert.Contains(result.Result, s => s.SiteId == "NW-003");
            Assert.DoesNotContain(result.Result, s => s.SiteId == "SW-001");
        }

        [Fact]
        public async Task PostSiteAsync_CreatesTheSite()
        {
            var site = new SiteCreation { SiteInfo = new SiteBase { SiteId = "NW-100", Address = "5 New Road", LatEast = "51.5", LongNorth = "-0.1" } };
            // This site records leaks only; the next site still starts with every default channel.
            site.ChannelList.RemoveWhere(channel => channel.ChannelNumber != ChannelNumber.Leak);
            var result = await client.PostSiteAsync(url, await Token(), site);
            Assert.Equal("NW-100", result.Result.SiteId);
            Assert.True(result.Result.Id > 0);
            // Removing channels from one SiteCreation must leave a new instance with its three
            // default channels.
            Assert.Equal(3, new SiteCreation().ChannelList.Count);
        }

        [Fact]
        public async Task PostRecordingAsync_StoresTheSitesRecording()
        {
            var meta = new RecordingUpload { Timestamp = DateTime.UtcNow, SiteInfo = new RecordingSite { Id = 1001 }, LoggerInfo = new RecordingLogger { Id = 501 } };
            var result = await client.PostRecordingAsync(url, await Token(), file, meta);
            Assert.True(result.Result.RecId > 0);
            Assert.Equal("stored", result.Result.Status);
        }

        [Fact]
        public async Task PostLiftAsync_LiftsTheLoggerFromItsSite()
        {
            var result = await client.PostLiftAsync(url, await Token(), Move(1001, 501));
            Assert.Equal(DeploymentResult.STATUS_LIFTED, result.Result.StatusCode);
        }

        [Fact]
        public async Task PostShiftAsync_DeploysTheLoggerOnTheSite()
        {
            var result = await client.PostShiftAsync(url, await Token(), Move(1003, 503));
            Assert.Equal(DeploymentResult.STATUS_COMPLETED, result.Result.StatusCode);
            Assert.Equal("Logger 447700900003 deployed on site NW-003", result.Result.Status);
        }

        [Fact]
        public async Task PostMessageDataAsync_IsAcceptedWithoutABodyAndSetsTheLoggersLastCallIn()
        {
            // One data message for serial 1193046, timestamped 30 January at 08:30.
            var message = new MessageData { new DataMessage { LoggerSerial = 1193046, LeakLevel = 20, Time = new DateTime(2024, 1, 30, 8, 30, 0) } };
            var result = await client.PostMessageDataAsync(url, await Token(), message);
            Assert.True(result.IsSuccessful);
            Assert.Equal(HttpStatusCode.NoContent, result.HttpStatus);
            Assert.False(result.HasContent);
            // The server's state is read from its service container to check that the call updated
            // the logger's last call-in time.
            var state = (global::Server.ServerState)started.Server.Services.GetService(typeof(global::Server.ServerState));
            Assert.Equal("2024-01-30 08:30:00", state.Loggers.Single(l => l.Serial == "1193046").LastCallIn);
        }

        [Fact]
        public async Task GetLoggersAsync_ListsTheAccountsLoggers()
        {
            var result = await client.GetLoggersAsync(url, await Token());
            Assert.Contains(result.Result, l => l.Sms == "447700900003");
            Assert.DoesNotContain(result.Result, l => l.Sms == "447700900101");
        }

        [Fact]
        public async Task GetAccountsAsync_ListsTheAccountAndItsSubAccounts()
        {
            var result = await client.GetAccountsAsync(url, await Token());
            Assert.Contains(result.Result, a => a.Name == "DMA12");
            Assert.DoesNotContain(result.Result, a => a.Name == "southwater");
        }

        [Fact]
        public async Task PostAccountAsync_CreatesTheAccount()
        {
            var account = new AccountCreation { AccountUserName = "DMA30", AccountName = "Valley", Parent = 100 };
            var result = await client.PostAccountAsync(url, await Token(), account);
            Assert.True(result.Result.AccountId > 200);
        }

        [Fact]
        public async Task PostSurveyAsync_GivesTheNewSurveysId()
        {
            var result = await client.PostSurveyAsync(url, await Token(), new SurveyCreation { Name = "Main street", DeviceSerial = "1193046" });
            Assert.True(result.Result.SurveyId > 0);
        }

        [Fact]
        public async Task PostMeasurementsAsync_IsAcceptedForTheSurvey()
        {
            var token = await Token();
            var survey = (await client.PostSurveyAsync(url, token, new SurveyCreation { Name = "Main street" })).Result.SurveyId;
            var result = await client.PostMeasurementsAsync(url, token, survey, new[] { new MeasurementValue { Time = DateTime.UtcNow, Value = 42.5 } });
            Assert.True(result.IsSuccessful);
        }

        [Fact]
        public async Task PostRecordingAsync_IsAcceptedForTheSurvey()
        {
            var token = await Token();
            var survey = (await client.PostSurveyAsync(url, token, new SurveyCreation { Name = "Main street" })).Result.SurveyId;
            var result = await client.PostRecordingAsync(url, token, survey, 1717230600000, file);
            Assert.True(result.IsSuccessful);
        }

        [Fact]
        public async Task PostLogAsync_StoresTheLog()
        {
            var result = await client.PostLogAsync(url, await Token(), file);
            Assert.Equal("stored", result.Result.Status);
        }

        [Fact]
        public async Task UnknownToken_GivesUnauthorisedWithTheDefaultError()
        {
            // An unknown token gives 401 and, with no error body to read, the default error.
            var result = await client.GetSitesAsync(url, "not-a-token");
            Assert.Equal(HttpStatusCode.Unauthorized, result.HttpStatus);
            Assert.Equal(ApplicationError.Default, result.Error);
        }

        [Fact]
        public async Task UnreachableServer_GivesAClientError()
        {
            // Binding to port 0 and stopping the listener at once yields a port that nothing
            // listens on.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var result = await client.GetStatusAsync($"http://127.0.0.1:{port}");
            Assert.False(result.IsSuccessful);
            // A connection failure is returned as a result carrying Gone and the client error
            // code, rather than being thrown.
            Assert.Equal(HttpStatusCode.Gone, result.HttpStatus);
            Assert.Equal(ApplicationError.CLIENT_ERROR_CODE, result.Error.ErrorCode);
        }
    }
}
