/*
 * State of one logger swap between two SMS numbers at a site, with progress flags.
 */
namespace GeoInstallerX.Models
{
    public class LoggerSwapItem
    {
        public string OldSmsNumber { get; set; } = "";
        public string NewSmsNumber { get; set; } = "";
        public bool UpdateSite { get; set; }
        public int InstallAccountId { get; set; }
        public uint PosixTime { get; set; }
        public int SiteIdDatabase { get; set; }
        /**
         * state data
         */
        public bool IsOldRemoved { get; set; }
        /// <summary>
        /// Set together with IsOldRemoved only after the server accepts the swap.
        /// </summary>
        public bool IsNewDeployed { get; set; }
        public bool Uploaded { get; set; }
    }
}
