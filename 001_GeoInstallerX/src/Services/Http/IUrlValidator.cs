using System.Threading.Tasks;

namespace GeoInstallerX.Services.Http
{
    /// <summary>
    /// Checks a server address typed by the user.
    /// </summary>
    internal interface IUrlValidator
    {
        Task<UrlResult> ValidateUrlAsync(string url);
    }
}
