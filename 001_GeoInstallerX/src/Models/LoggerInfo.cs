/*
 * Data record for one logger deployment, read from the ScannedLoggers table and used to build swap
 * requests and upload results.
 */
namespace GeoInstallerX.Models
{
    public class LoggerInfo
    {
        public string PartNumber { get; set; }
        public string SerialNumber { get; set; }
        public string SmsNumber { get; set; }
        public string Network { get; set; }
        public string SiteId { get; set; }
        public int SiteIdDatabase { get; set; }
        public int DmaId { get; set; }
        public int InstallAccountId { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public string Address { get; set; }
        public string Notes { get; set; }
        public int PipeMaterial { get; set; }
        public int PipeDiameter { get; set; }
        public int ChamberType { get; set; }
        /// <summary>
        /// Seconds since the Unix epoch; the photo migration compares it with photo times in
        /// seconds.
        /// </summary>
        public uint PosixTime { get; set; }
        /// <summary>
        /// Together these three flags choose UploadResult.UploadType.
        /// </summary>
        public bool IsFromSwap { get; set; }
        public bool IsFromMove { get; set; }
        public bool IsNewSite { get; set; }
        public bool Uploaded { get; set; }
    }
}
