using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace GeoInstallerX.Tests.App
{
    /// <summary>The start: the host starts the app, which decides between login and the main tabs and asks for the privacy notice once.</summary>
    [Collection("App")]
    public class StartTests
    {
        [Fact]
        public async Task FirstStartShowsLoginAndAcceptedNoticeDoesNotReturn()
        {
            await using var app = await AppDriver.Start();
            await app.WaitForPage<PageLogIn>();
            await app.WaitForDialog("Privacy");

            await app.OnMain(() => app.App.SendSleep());
            await app.Launch();
            await app.WaitForPage<PageLogIn>();
            await Task.Delay(500);
            Assert.Single(app.Dialogs, d => d.Title.Contains("Privacy"));
        }

        /// <summary>
        /// The host as a program of its own: the notice accepted before a stop (the SIGTERM that dotnet run passes on)
        /// does not come back at the next start, and a start whose properties cannot be read prints why and ends.
        /// </summary>
        [Fact]
        public async Task HostKeepsTheAcceptedNoticeAcrossAStopAndAFailedStartEnds()
        {
            var home = Path.Combine(Path.GetTempPath(), "geox-test-" + Guid.NewGuid().ToString("N"));
            Assert.Contains("Privacy", await RunHost(home, "-> Accept"));
            Assert.DoesNotContain("Privacy", await RunHost(home, "(NavigationPage)"));

            File.WriteAllText(Path.Combine(home, "Documents", "properties.json"), "");
            Assert.Contains("[error]", await RunHost(home, null));
        }

        /// <summary>Runs the built host in HOME with its input ended (a dialog gets its first button) and gives what it printed:
        /// it is stopped a second after it prints the line given, or, with none, left to end by itself.</summary>
        private static async Task<string> RunHost(string home, string stopAfter)
        {
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Host.dll")) { RedirectStandardInput = true, RedirectStandardOutput = true };
            start.Environment["HOME"] = home;
            using var host = Process.Start(start);
            host.StandardInput.Close();
            var output = "";
            while (stopAfter != null && await host.StandardOutput.ReadLineAsync() is string line && !line.Contains(stopAfter))
                output += line + "\n";
            if (stopAfter != null)
            {
                await Task.Delay(1000);
                Process.Start("kill", "-TERM " + host.Id).WaitForExit();
            }
            var rest = host.StandardOutput.ReadToEndAsync();
            var ended = host.WaitForExit(30000);
            if (!ended) host.Kill();
            Assert.True(ended, "the host ended");
            return output + await rest;
        }

        [Fact]
        public async Task ViewPolicyOpensTheLinkAndTheNoticeComesBack()
        {
            await using var app = AppDriver.Prepare();
            app.Answer("View policy");
            await app.Launch();
            await app.WaitUntil(() => app.Console.ToString().Contains("privacy-policy"), "the policy link");

            await app.OnMain(() => app.App.SendSleep());
            await app.Launch();
            await app.WaitUntil(() => app.Dialogs.Count(d => d.Title.Contains("Privacy")) == 2, "the notice again");
        }

        [Fact]
        public async Task ViewPolicyOfflineShowsTheNoInternetError()
        {
            await using var app = AppDriver.Prepare(("GEOX_NETWORK", "none"));
            app.Answer("View policy");
            await app.Launch();
            await app.WaitUntil(() => app.Dialogs.Count > 1, "a second dialog");
            Assert.DoesNotContain("privacy-policy", app.Console.ToString());
        }

        [Fact]
        public async Task StoredTokenThatHasNotExpiredSkipsLogin()
        {
            await using var app = AppDriver.Prepare();
            await Xamarin.Essentials.SecureStorage.SetAsync(Credentials.TOKEN_EXPIRY_KEY, DateTime.Now.AddHours(1).ToString());
            Credentials.NeedLoginAtStartup = false;
            await app.Launch();
            await app.WaitForPage<PageInstall>();
        }

        [Fact]
        public void DeepLinkSetsThePhoneNumberAndLoginOnlyForANewTokenAndAMalformedOneFallsBack()
        {
            const string link = "geox://open?token=0f8fad5b-d9cb-469f-a165-70867728950e/SMS=447700900001";
            AppLink.ParseUriScheme(link);
            Assert.Equal("447700900001", Credentials.receivedPhoneNumber);
            Assert.True(Credentials.NeedLoginAtStartup);
            AppLink.ParseUriScheme(link);
            Assert.False(Credentials.NeedLoginAtStartup);

            AppLink.ParseUriScheme("geox://open?token=not-a-guid/SMS=447700900001");
            Assert.True(Credentials.NeedLoginAtStartup);
            Assert.Equal("", Credentials.receivedPhoneNumber);
        }
    }
}
