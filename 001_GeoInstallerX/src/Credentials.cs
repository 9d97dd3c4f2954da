using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Xamarin.Essentials;

namespace GeoInstallerX
{
	class Credentials
	{
		public struct ChamberType
		{
			public String id;
			public String code;
			public String description;
		}

		public struct PipeDiameter
		{
			public String id;
			public String diameterMetric;
			public String diameterImperial;
		}

		public struct PipeMaterial
		{
			public String id;
			public String materialName;
		}

		public struct SoftwareLookup
		{
			public string id;
			public string firmware;
			public string product;
			public string alarmCode;
		}

		public class DmaAccountContent
		{
			public String id;
			public string name;
			public string description;
			public string latitude;
			public string longitude;
			public float distanceFromCurrentLocation;
			public string dmaNumber;
		}
        /// <summary>
        /// These indexes select entries in KEYS and must stay in step with its order.
        /// </summary>
        internal const int KEY_IDX_INSTALL_ACC = 0;
        internal const int KEY_IDX_STORAGE_ACC = 1;
        internal const int KEY_IDX_SERVER_URL = 2;

        internal static readonly string[] KEYS = new string[] { "InstallAccount", "StorageLocation", "ServerUrl" };

        // Logon details
        public static string username = "";
		public static string password = "";

		// Region server details
		public static string serverUrl = "";
		public static string newApiUrl = "";
		public static string serverUrlDisplay = "";

		// Industry account from the DMA list
		public static string installAccountName = "";
		public static string storageAccountName = "";
		public static string installAccountNameDisplay = "";
		public static string storageAccountNameDisplay = "";

		public static String deviceId = "";

		public static String appVersionNumber = "";

		public static String serverVersion = "";
        public static float serverVersionFloat = 0;
        public static int serverDateEpoch = 0;

		public static int usernameId = 0;
		public static int parentAccountId = 0;
		public static string parentAccountName = "";
		public static string token = "";
        internal const string TOKEN_KEY = "TokenKey";
        internal const string TOKEN_EXPIRY_KEY = "TokenExpiryKey";
        public static DateTime tokenExpiryDate;

		public static List<DmaAccountContent> listOfDmas = new List<DmaAccountContent>();
		public static List<DmaAccountContent> listOfStorageLocationAccounts = new List<DmaAccountContent>();
		public static string[] arrayOfDmaNameAndDesc;

		public static PipeDiameter[] arrayOfPipeDiameters;
		public static string[] arrayOfPipeDiametersMetricImperial;
		public static PipeMaterial[] arrayOfPipeMaterial;
		public static ChamberType[] arrayOfChamberType;
		public static string[] arrayOfChamberTypeCodeAndDesc;
		public static SoftwareLookup[] arrayOfSoftwareLookup;

		public static int installAccountNameId = 0;

		public static string receivedPhoneNumber = string.Empty;


		// If the app is started directly from IDT
		// idtGuid will be used to call the IDT api
		internal static Guid idtGuid = Guid.Empty;

        // Used to remove the need to login at startup as long as the token & expiry have remained in the secure store
        internal static bool NeedLoginAtStartup { get; set; } = true;
        internal static bool UsingNewApi { get; set; } = false;

		/// <summary>
		/// Private so the class is only used through its static members.
		/// </summary>
		private Credentials() {
		}

		/// <summary>
		/// Checks if this session is from IDT
		/// </summary>
		internal static bool IsFromIdt => idtGuid != Guid.Empty;

        /// <summary>
        /// Additional server data will be required when running on a staging/test server
        /// Checks if the Beta server is being used
        /// </summary>
        public static bool IsServerBeta
        {
            get
            {
                var x = serverUrlDisplay.Replace("://", "").Trim().ToLower().Split('/');
                if (x.Length < 2)
                {
                    return false;
                }
                return x[1].Contains("beta");
            }
        }

        /// <summary>
        /// async void, so callers cannot await the load. Token and expiry are only read from secure
        /// storage when not already set in memory. An unparseable expiry leaves tokenExpiryDate at
        /// default, so the next call tries again.
        /// </summary>
        public static async void Initialise()
        {
            if (string.IsNullOrEmpty(token))
            {
                token = await SecureStorage.GetAsync(TOKEN_KEY);
            }
            if (tokenExpiryDate == default)
            {
                var expiryString = await SecureStorage.GetAsync(TOKEN_EXPIRY_KEY);
                if (expiryString != null)
                {
                    var parsed = DateTime.TryParse(expiryString, out DateTime date);
                    tokenExpiryDate = date;
                }
            }
        }

        /// <summary>
        /// Check if the server is older than the date supplied
        /// If the datestring is unable to be parsed, assume false
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        public static bool IsServerVersionOlderThan(string date)
        {
            // Blank or unparseable dates return false.
            if (string.IsNullOrWhiteSpace(date))
            {
                return false;
            }
            return DateTime.TryParse(date, out DateTime serverDate) && IsServerVersionOlderThan(serverDate);
        }

        private static bool IsServerVersionOlderThan(DateTime date)
        {
            var serverDateTime = serverDateEpoch;
            // DateTimeOffset treats a date of unspecified kind as local time, so the cutoff moves
            // by the device's UTC offset.
            var releaseDate = (int)new DateTimeOffset(date).ToUnixTimeSeconds();
            return serverDateTime >= releaseDate;
        }

        /// <summary>
        /// Checks for whether to login at startup or just go to the main page
        /// </summary>
        internal static async Task<bool> NeedStartupLoginAsync()
        {
            // will go through to login page in case token has expired
            var result = await HasTokenExpiredAsync() || NeedLoginAtStartup;
            return result;
        }

        internal static async Task<bool> HasTokenExpiredAsync()
        {
            var expiryString = await SecureStorage.GetAsync(TOKEN_EXPIRY_KEY);
            // A missing or blank expiry counts as expired. Unlike Initialise, DateTime.Parse
            // throws on a malformed stored value.
            return string.IsNullOrWhiteSpace(expiryString) || DateTime.UtcNow > DateTime.Parse(expiryString);
        }

        /// <summary>
        /// Clears the secure store as well as memory, so the next startup finds no expiry and goes
        /// to the login page.
        /// </summary>
        internal static void OnLoggedOut()
        {
            password = string.Empty;
            idtGuid = Guid.Empty;

            username = string.Empty;
            token = string.Empty;
            tokenExpiryDate = default;
            SecureStorage.Remove(TOKEN_KEY);
            SecureStorage.Remove(TOKEN_EXPIRY_KEY);
        }
    }
}
