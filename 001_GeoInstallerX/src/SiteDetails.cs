using System;
using SQLite;

namespace GeoInstallerX
{
    /// <summary>
    /// One row of the DatabaseLoggers table: a site and the device on it, as the server reports
    /// them. The column names match CREATE_SITES_TABLE in LibrarySQLiteDatabase.
    /// </summary>
    [Table(LibrarySQLiteDatabase.TableNameSites)]
    public class SiteDetails
    {
        /// <summary>
        /// Positions closer than this, in degrees, are the same place. The app keeps six decimal
        /// places of a coordinate.
        /// </summary>
        private const double LOCATION_TOLERANCE = 0.000001d;

        public int LoggerId { get; set; }
        public string SmsNumber { get; set; }
        public string SerialNumber { get; set; }
        public string LoggerType { get; set; }
        public string SiteId { get; set; }
        [PrimaryKey]
        public int SiteIdDatabase { get; set; }
        public int OwnerId { get; set; }
        public string SiteAddress { get; set; }
        public double SiteLatitude { get; set; }
        public double SiteLongitude { get; set; }
        public string SiteNotes { get; set; }
        public string LastCallIn { get; set; }

        /// <summary>
        /// Time of a local deployment copied onto the site; not stored in the table.
        /// </summary>
        [Ignore]
        public uint PosixTime { get; set; }

        /// <summary>
        /// A site with a device number has a device on it.
        /// </summary>
        [Ignore]
        public bool IsOccupied => !string.IsNullOrWhiteSpace(SmsNumber);

        public bool IsLocationMatching(double latitude, double longitude)
        {
            return Math.Abs(SiteLatitude - latitude) < LOCATION_TOLERANCE &&
                   Math.Abs(SiteLongitude - longitude) < LOCATION_TOLERANCE;
        }

        /// <summary>
        /// True when the deployment was made at this site: the same site ID at the same place.
        /// </summary>
        public bool EqualsLoggerInfo(Models.LoggerInfo loggerInfo)
        {
            return loggerInfo != null &&
                   string.Equals(SiteId, loggerInfo.SiteId) &&
                   IsLocationMatching(loggerInfo.Latitude, loggerInfo.Longitude);
        }
    }
}
