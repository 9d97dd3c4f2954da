using System.Threading.Tasks;
using Xunit;

namespace GeoInstallerX.Tests.App
{
    [Collection("App")]
    public class LoginTests
    {
        [Fact]
        public async Task LoginOnTheJsonApiServerOpensTheMainTabs()
        {
            await using var app = await AppDriver.Start();
            await app.LogIn();
            Assert.True(Credentials.UsingNewApi);
        }
    }
}
