/*
 * Static, process-wide holder for the swap being entered. Every field lives on the type and the
 * private constructor prevents instances. Reset returns all fields to their empty values between
 * swaps.
 */
using System;

namespace GeoInstallerX.Models
{
    public class SwapModel
    {
        /// <summary>
        /// Initialised when the type is first used, not when a swap starts, unless Reset is called.
        /// </summary>
        public static DateTime SwapTime { get; set; } = DateTime.UtcNow;
        public static int SiteDbId { get; set; }

        public static int OldLoggerId { get; set; }
        /// <summary>
        /// Null until the first Reset, which sets both SMS fields to an empty string instead.
        /// </summary>
        public static string OldLoggerSms { get; set; }
        public static int NewLoggerId { get; set; }
        public static string NewLoggerSms { get; set; }
        /// <summary>
        /// Overwritten by SwapManager while it builds a swap request, then sent as the request's
        /// dummy-site accounts.
        /// </summary>
        public static int[] DummySiteAssociations { get; set; } = Array.Empty<int>();
        public static int[] NewAssociations { get; set; } = Array.Empty<int>();
        public static int[] Disassociations { get; set; } = Array.Empty<int>();

        public static bool UpdateSiteDetails { get; set; } = false;
        public static string SiteName { get; set; } = string.Empty;
        public static string SiteAddress { get; set; } = string.Empty;

        private static decimal siteLatitude = default;
        private static decimal siteLongitude = default;

        public static decimal SiteLatitude
        {
            get => siteLatitude;
            set => siteLatitude = value;
        }

        public static decimal SiteLongitude
        {
            get => siteLongitude;
            set => siteLongitude = value;
        }

        public static string SiteNotes { get; set; } = string.Empty;

        private SwapModel() { }

        public static void Reset()
        {
            SwapTime = DateTime.UtcNow;
            SiteDbId = 0;
            OldLoggerId = 0;
            OldLoggerSms = string.Empty;
            NewLoggerId = 0;
            NewLoggerSms = string.Empty;
            DummySiteAssociations = Array.Empty<int>();
            NewAssociations = Array.Empty<int>();
            Disassociations = Array.Empty<int>();
            UpdateSiteDetails = false;
            SiteName = string.Empty;
            SiteAddress = string.Empty;
            SiteLatitude = 0;
            SiteLongitude = 0;
            SiteNotes = string.Empty;
        }
    }
}
