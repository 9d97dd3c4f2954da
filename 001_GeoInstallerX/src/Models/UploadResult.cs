/*
 * Immutable outcome of one upload, carrying the server's reply and an UploadType derived from the
 * LoggerInfo's flags.
 */
using GeoInstallerX.Services.Http;
using LANLAVIO.DataCore.Resources.Deployment;

namespace GeoInstallerX.Models
{
    public class UploadResult
    {
        /// <summary>
        /// A const is needed because default parameter values must be compile-time constants, which
        /// string.Empty is not.
        /// </summary>
        const string EMPTY = "";

        public bool Success { get; }
        public LoggerInfo Logger { get; }
        public string ServerVersion { get; }
        public string ServerMessage { get; }
        public string SmsNumber { get; }
        public string DeviceAddress { get; }
        public string TranslatedMessage { get; }

        public ItemType UploadType { get; }

        /// <summary>
        /// Only success and smsNumber are required; omitted text fields default to empty strings
        /// and logger defaults to null.
        /// </summary>
        public UploadResult(bool success,
            string smsNumber,
            LoggerInfo logger = null,
            string deviceAddress = EMPTY,
            string serverVersion = EMPTY,
            string serverMessage = EMPTY,
            string translatedMessage = EMPTY)
        {
            Success = success;
            Logger = logger;
            ServerVersion = serverVersion;
            ServerMessage = serverMessage;
            SmsNumber = smsNumber;
            DeviceAddress = deviceAddress;
            TranslatedMessage = translatedMessage;
            
            // No logger means the result is for a photo upload.
            if (logger == null)
            {
                UploadType = ItemType.Photo;
                return;
            }
            // The checks run in priority order: a new site (marked on the lift-and-shift map, so
            // also a move) comes first, and a logger flagged as both moved and swapped is
            // reported as LiftAndShift.
            if (logger.IsNewSite)
                UploadType = ItemType.NewSite;
            else if (logger.IsFromMove)
                UploadType = ItemType.LiftAndShift;
            else if (logger.IsFromSwap)
                UploadType = ItemType.Swap;
            else
                UploadType = ItemType.NewInstall;
        }

        /// <summary>
        /// Byte-backed with explicit values, so the numbers stay fixed even if members are
        /// reordered.
        /// </summary>
        public enum ItemType : byte
        {
            NewInstall = 0x0,
            LiftAndShift = 0x1,
            Swap = 0x2,
            NewSite = 0x3,
            Photo = 0x4
        }
    }
}
