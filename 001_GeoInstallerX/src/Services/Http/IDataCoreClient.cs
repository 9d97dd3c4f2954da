using System.Threading.Tasks;
using LANLAVIO.DataCore.Resources.Deployment;

namespace GeoInstallerX.Services.Http
{
    /// <summary>
    /// The data server's JSON API as the app uses it: status, login and swap.
    /// </summary>
    internal interface IDataCoreClient
    {
        Task<ServerResponse<GenericResult<string>>> CheckStatusAsync(string url);
        Task<ServerResponse<TokenResponse>> LoginAsync(string username, string password);
        Task<ServerResponse<SwapResponse>> PostSwapAsync(int siteId, SwapRequest request);
    }
}
