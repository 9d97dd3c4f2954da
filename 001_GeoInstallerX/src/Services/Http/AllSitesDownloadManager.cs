/*
 * Declares the element names used when reading a server's XML listing of an account's loggers and
 * the sites they are placed at. Subclasses decide how GetAllSiteDetails fetches that listing from
 * a URL, given a header string, and turns it into a DownloadResult.
 */
using System.Threading.Tasks;

namespace GeoInstallerX.Services.Http
{
    internal abstract class AllSitesDownloadManager
    {
        #region Xml Server Element Constants

        internal const string ELEMENT_SUMMARY_LOGGER_COUNT = "accountNumLoggers";

        internal const string ELEMENT_LOGGER = "logger";
        internal const string ELEMENT_LOGGER_LOGGERID = "loggerid";
        internal const string ELEMENT_LOGGER_SMS = "mobileNumber";
        internal const string ELEMENT_LOGGER_LASTCALL = "dateLastMessageReceived";
        internal const string ELEMENT_LOGGER_TYPE = "type";
        internal const string ELEMENT_LOGGER_SERIAL = "serialNumber";
        internal const string ELEMENT_LOGGER_OWNER = "loggerOwner";

        internal const string ELEMENT_LOGGER_SITE_DBID = "id";
        internal const string ELEMENT_LOGGER_SITE_OWNER = "owner";
        internal const string ELEMENT_LOGGER_SITE_SITEID = "siteId";
        internal const string ELEMENT_LOGGER_SITE_NAME = "siteName";
        /// <summary>
        /// XML element names are case-sensitive, so this capitalised name must match the server's
        /// element exactly.
        /// </summary>
        internal const string ELEMENT_LOGGER_SITE_NOTES = "SiteNotes";
        internal const string ELEMENT_LOGGER_SITE_LATITUDE = "latitude";
        internal const string ELEMENT_LOGGER_SITE_LONGITUDE = "longitude";

        #endregion

        public abstract Task<DownloadResult> GetAllSiteDetails(string url, string header);
    }
}
