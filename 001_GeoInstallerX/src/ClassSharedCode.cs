/*
 * Shared helpers for the installer app: they turn SMS numbers and lookup data into device types,
 * check connectivity and runtime permissions, reverse-geocode a position into an address, and find
 * site records in the local SQLite store before asking the server. Site lookups share one pattern.
 * They try the recent deployments and stored sites through GetCurrentLoggerLocation, then, if
 * online, post to the server, parse each logger element with SetSiteDetails and the
 * GetInnerTextFor helpers, and write the results back to the database. A full sync clears the site
 * table, sizes a download timeout from the server's site count and runs a static timer that
 * rewrites the loading dialog while the download runs. Replies and geocoder errors that start with
 * "::" are treated as error text throughout, and scanner and map helpers report back through
 * callbacks or awaited task sources.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using GeoInstallerX.Models;
using GeoInstallerX.Services.Http;
using GeoInstallerX.Services.Photo;
using GeoInstallerX.ViewModels;
using Lamp.Plugin;
using Lamp.Plugin.Abstractions;
using Plugin.CrossPlatformTintedImage.Abstractions;
using Plugin.Geolocator.Abstractions;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Xamarin.Forms;
using ZXing.Net.Mobile.Forms;
using Command = Xamarin.Forms.Command;
using Exception = System.Exception;

namespace GeoInstallerX
{
    /// <summary>
    /// This is a class for code which is shared between platforms. This to remove code replication
    /// as much as possible. Security is an issue here because the shared library will be source
    /// from multiple places - the Android, iOS and Windows projects - so credentials cannot be stored
    /// here but must be stored at a higher level.
    /// </summary>
    public class ClassSharedCode
    {
        /// <summary>
        /// The two date-time formats put two spaces between the date and the time; the third format
        /// also adds seconds.
        /// </summary>
        public static readonly string DATE_FORMAT_JUST_DATE = "dd MMM yyyy";
        public static readonly string DATE_FORMAT_DATE_TIME = "dd MMM yyyy  HH:mm";
        public static readonly string DATE_FORMAT_DATE_TIME_WITH_SECS = "dd MMM yyyy  HH:mm:ss";

        /// <summary>
        /// Fetched once when the class initialises; SetFlashIcon switches the device light through
        /// this instance.
        /// </summary>
        private static readonly ILamp lamp = CrossLamp.Current;
        /// <summary>
        /// SynchroniseTheDatabase asks the user to confirm before downloading more sites than this.
        /// </summary>
        private const int LARGE_DOWNLOAD_NUMBER_OF_SITES = 300;
        /// <summary>
        /// SynchroniseTheDatabase allows this many seconds per site, plus ten, when it sizes the
        /// download timeout. With SECOND_TO_MS, 100 sites become (100 × 20 + 10) × 1000 = 2,010,000
        /// ms.
        /// </summary>
        private const int DOWNLOAD_SECONDS_PER_SITE = 20;
        private const int SECOND_TO_MS = 1000;
        /// <summary>
        /// GetAllSiteDetails uses the large-download manager only for timeouts above this value. At
        /// 20 seconds per site plus 10, 300 sites give 6,010,000 ms and take the large path, while
        /// 299 sites give 5,990,000 ms and take the standard one.
        /// </summary>
        private const int LARGE_DOWNLOAD_START_TIMEOUT_MILLISECONDS = 6000000;

        // This is a map of China and the western territory India below Kashmir. Chinese routing requires the map to be converted to the Chinese ('GCJ-02') format.
        private static readonly Position[] ChinaGeofence = new Position[]
        {
            new Position(39, 070), // Left extent of normal India - middle of the 'Stans' (North), and the leftmost edge of Kashmir China area (North)
            new Position(32, 072), // Left edge of Aksai Chin (Kashmir)
            new Position(27, 085), // Top of Nepal
            new Position(26, 096), // Top Left of Myanmar
            new Position(21, 099), // Left edge of Myanmar
            new Position(21, 108), // Saigon - bottom right of China (South)
            new Position(18, 108), // South of Hainan Island
            new Position(18, 112), // South of Hainan Island
            new Position(29, 124), // Taiwan? 
            new Position(39, 124), // Top tip of North Korea
            new Position(43, 132), // Russia
            new Position(49, 137), // Russia top right    
            new Position(55, 121), // Russia middle right
            new Position(47, 114), // Mongolia
            new Position(42, 104), // Outer Mongolia bottom left
            new Position(50, 087), // Extreme left edge of Mongolia
            new Position(40, 072), // Back to start we have walked the perimeter of China
        };

        //attempt to speed up the log since this Address string is computed a lot for the list
        private const string ADDRESS_FORMAT_WITH_PREFIX = "{0} | {1}";

        /// <summary>
        /// This enum defines the various device types
        /// </summary>
        public enum DeviceType
        {
            //GSM devices (span 0 to 999
            NO_DEVICE = -1,
            /// <summary>
            /// GetDeviceType returns UNKNOWN for recognised prefixes that have no member of their
            /// own and when nothing matches at all. A lookup id that fails to parse also casts to
            /// this value, 0.
            /// </summary>
            UNKNOWN = 0,
            SENATOR = 1,
            MULTILOG_LXS = 2,
            GPRS_TEST_1 = 3,
            MULTILOG_LX = 4,
            CONTROLLER_COM_LX = 5,
            CONTROLLER_COM = 6,
            PERMANET_COMLOG_MK1_1 = 7,
            PERMANET_COMLOG_MK1_2 = 8,
            CRITICAL_POINT_1 = 9,
            CRITICAL_POINT_2 = 10,
            SMARTLOG = 11,
            LOLOG_R = 12,
            PEGASUS_PLUS = 13,
            RTL_PULSE_TX_1 = 14,
            RTL_PRESSURE_TX = 15,
            RTL_TEMP_TX_1 = 16,
            MULTILOG = 17,
            GPRS_TEST_2 = 18,

            //Satellite devices (span 1000 to 1999)
            INTELLIGENS = 1000,
            PERMANET_COMLOG_MK1_3 = 1001,
            MULTILOG_LX2 = 1002,
            PERMALOG = 1003,
            RTL_TEMP_TX_2 = 1004,
            RTL_SERIAL_TX = 1005,
            RTL_PERMALOG_AMR = 1006,
            RTL_PULSE_TX_2 = 1007,
            WI5D = 1008,
            PERMANET_F_SPIDER = 1009,
            RTL_PPLUS_BOOSTER = 1010,
            PERMANET_COMLOG_MK2 = 1011,
            MULTILOG2 = 1012,
            SENTINEL_PLUS = 1013,
            SENTINEL_PLUS_VALVE = 1014,
            SMS_LITE = 1015,
            DXMIC = 1016
        }

        /// <summary>
        /// There are no explicit values, so SMS_NUMBER, SERIAL_NUMBER and UNKNOWN are 0, 1 and 2 in
        /// declaration order.
        /// </summary>
        public enum ScanType
        {
            SMS_NUMBER,
            SERIAL_NUMBER,
            UNKNOWN
        }

        /// <summary>
        /// TextClean replaces every occurrence of each of these characters with '_'. It does this
        /// before its separate pass over control characters.
        /// </summary>
        private static readonly char[] RemovableChars =
        {
            '!', '#', '%', '&', '*', '+', ':', ';', '<', '>', '?', '@'
        };

        /// <summary>
        /// Labels each recognised site and appends one entry per site to deviceTypes, a list the
        /// caller must already have created. The prefix tests run in the same order as in
        /// GetDeviceType. A number that matches no prefix falls back to the first lookup entry
        /// whose firmware or product appears in the site's logger type. Sites that match nothing
        /// add no entry. Several sites of one kind add one entry each, so the list can hold
        /// repeated product names.
        /// </summary>
        protected internal static void AddSiteDeviceTypesToList(List<SiteDetails> sites, ref List<ListItemDeviceType> deviceTypes)
        {
            foreach (SiteDetails site in sites)
            {
                // Sites without an SMS number are skipped entirely, even when their logger type
                // would match a lookup entry.
                if (!string.IsNullOrWhiteSpace(site.SmsNumber))
                {
                    string smsNumber = site.SmsNumber;

                    if (smsNumber.StartsWith("4406400"))
                        AddDeviceTypeToList(ref deviceTypes, "Permalog+ / PCorr+", smsNumber);
                    else if (smsNumber.StartsWith("4454900"))
                        AddDeviceTypeToList(ref deviceTypes, "Smartlog / LoLogR", smsNumber);
                    else if (smsNumber.StartsWith("44110450"))
                        AddDeviceTypeToList(ref deviceTypes, "LoLog", smsNumber);
                    else if (smsNumber.StartsWith("4414300"))
                        AddDeviceTypeToList(ref deviceTypes, "Pressure Transient / Enhanced Network", smsNumber);
                    else if (smsNumber.StartsWith("4413800"))
                        AddDeviceTypeToList(ref deviceTypes, "COMLog", smsNumber);
                    else if (smsNumber.StartsWith("4410200"))
                        AddDeviceTypeToList(ref deviceTypes, "MultiLog LX", smsNumber);
                    else if (smsNumber.StartsWith("4410300"))
                        AddDeviceTypeToList(ref deviceTypes, "MultiLog", smsNumber);
                    else if (smsNumber.StartsWith("4456700"))
                        AddDeviceTypeToList(ref deviceTypes, "Wi5 Concentrator", smsNumber);
                    else if (smsNumber.StartsWith("4420829"))
                        AddDeviceTypeToList(ref deviceTypes, "Type 81/F1 (Pulse/Direct Read Transmitter)", smsNumber);
                    else if (smsNumber.StartsWith("4420830"))
                        AddDeviceTypeToList(ref deviceTypes, "Type 82 (Temp Transmitter)", smsNumber);
                    else if (smsNumber.StartsWith("4420831"))
                        AddDeviceTypeToList(ref deviceTypes, "Type 83 (Temp/RH Transmitter)", smsNumber);
                    else if (smsNumber.StartsWith("4420832"))
                        AddDeviceTypeToList(ref deviceTypes, "Type 84 (Static Pulse Transmitter)", smsNumber);
                    else if (smsNumber.StartsWith("4420833"))
                        AddDeviceTypeToList(ref deviceTypes, "Type 85 (Voltage/CO2 Transmitter)", smsNumber);
                    else if (smsNumber.StartsWith("4420834"))
                        AddDeviceTypeToList(ref deviceTypes, "Type 86 (Thermocouple Transmitter)", smsNumber);
                    else if (smsNumber.StartsWith("4420836"))
                        AddDeviceTypeToList(ref deviceTypes, "Type 88 (Alarm Monitor Transmitter)", smsNumber);
                    else if (smsNumber.StartsWith("4420822"))
                        AddDeviceTypeToList(ref deviceTypes, "Type 7A (Legionella Flushing Unit Transmitter)", smsNumber);
                    else if (smsNumber.StartsWith("4420841"))
                        AddDeviceTypeToList(ref deviceTypes, "Type F1 (Temperature Transmitter)", smsNumber);
                    else if (smsNumber.StartsWith("4420842"))
                        AddDeviceTypeToList(ref deviceTypes, "Type F2 (Pressure/Pulse Transmitter)", smsNumber);
                    else if (!string.IsNullOrWhiteSpace(site.LoggerType) && Credentials.arrayOfSoftwareLookup != null)
                    {
                        // Reached only when no prefix matched. The first lookup entry whose
                        // firmware text, or non-blank product name, occurs inside the logger type
                        // wins. The break stops later entries from adding a second row for the
                        // same site.
                        string logger = site.LoggerType;
                        foreach (Credentials.SoftwareLookup lookup in Credentials.arrayOfSoftwareLookup)
                        {
                            if (logger.Contains(lookup.firmware)
                                || (!string.IsNullOrWhiteSpace(lookup.product) && logger.Contains(lookup.product)))
                            {
                                // The product name is the preferred label; the firmware string is
                                // used when the product is blank.
                                AddDeviceTypeToList(ref deviceTypes,
                                                    !string.IsNullOrWhiteSpace(lookup.product)
                                                        ? lookup.product
                                                        : lookup.firmware,
                                                    smsNumber);
                                break;
                            }
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Builds one list item from the label and SMS number and adds it to the caller's list in
        /// place.
        /// </summary>
        private static void AddDeviceTypeToList(ref List<ListItemDeviceType> listToAddTo, string productName, string smsNumber)
        {
            listToAddTo.Add(new ListItemDeviceType
            {
                smsNumber = smsNumber,
                productName = productName
            });
        }

        /// <summary>
        /// Checks the network connection available for wifi or cellular data connections.
        /// </summary>
        /// <returns></returns>
        public static bool IsConnectionWifiOrCellular()
        {
            // A null result from DetectNetwork counts as no connection. Otherwise the sequence is
            // turned into a list once, so both Contains checks read the same values.
            IEnumerable<Plugin.Connectivity.Abstractions.ConnectionType> Connections = Network.DetectNetwork();

            if (null == Connections)
                return false;

            List<Plugin.Connectivity.Abstractions.ConnectionType> connections = Connections.ToList();

        return connections.Contains(Plugin.Connectivity.Abstractions.ConnectionType.WiFi)
               || connections.Contains(Plugin.Connectivity.Abstractions.ConnectionType.Cellular);
        }

        /// <summary>
        /// Checks if the current network connection is wifi.
        /// </summary>
        /// <returns></returns>
        public static bool IsConnectionWifi()
        {
            // Uses the same null handling as IsConnectionWifiOrCellular, but only Wi-Fi counts. A
            // device reporting both Wi-Fi and cellular still returns true.
            IEnumerable<Plugin.Connectivity.Abstractions.ConnectionType> Connections = Network.DetectNetwork();

            if (null == Connections)
                return false;

            List<Plugin.Connectivity.Abstractions.ConnectionType> connections = Connections.ToList();

            return connections.Contains(Plugin.Connectivity.Abstractions.ConnectionType.WiFi);
        }

        /// <summary>
        /// Checks if the current network connection is cellular.
        /// </summary>
        /// <returns></returns>
        public static bool IsConnectionCellular()
        {
        // Returns true whenever cellular is among the reported connections, even if Wi-Fi is
        // present too. This is why SynchroniseTheDatabase prompts about mobile data on a device
        // that has both.
        IEnumerable<Plugin.Connectivity.Abstractions.ConnectionType> Connections = Network.DetectNetwork();
            
        if (null == Connections)
        return false;

        List<Plugin.Connectivity.Abstractions.ConnectionType> connections = Connections.ToList();

            return connections.Contains(Plugin.Connectivity.Abstractions.ConnectionType.Cellular);
        }

        /// <summary>
        /// Normalises an SMS number read from text. Once the number starts with '+', every '+' in
        /// it is removed, and carriage returns and line feeds are stripped, so "+12345\r\n" becomes
        /// "12345". The lower-casing happens only when a line break was found, and it leaves digits
        /// unchanged. The argument must not be null.
        /// </summary>
        public static string SmsCheck(string smsNumber)
        {
            //trim leading '+' 
            if (smsNumber.StartsWith("+"))
                smsNumber = smsNumber.Replace("+", "");

            //bugfix for txt files delivered from bit9 servers having \n and \r characters in them - sigh!
            if (smsNumber.ToLower().Contains("\r") ||
                smsNumber.ToLower().Contains("\n"))
            {
                smsNumber = smsNumber.ToLower().Replace("\r", "");
                smsNumber = smsNumber.ToLower().Replace("\n", "");
            }

            return smsNumber;
        }

        /// <summary>
        /// Takes input string and replaces chars which we don't want with '_', e.g. those that break xml ( i.e. &lt; and &amp; ) and chars below space
        /// </summary>
        /// <param name="textToClean"></param>
        /// <returns></returns>
        public static string TextClean(string textToClean)
        {
            // Null, empty and whitespace-only input is returned exactly as given, so callers can
            // still get null back. TextCheck turns that case into the default marker.
            if (string.IsNullOrWhiteSpace(textToClean))
                return textToClean;

            string textResult = textToClean;

            //remove badArrayChars
            foreach (char badChar in RemovableChars)
            {
                // Each pass replaces every occurrence of one character, so "A&B#" becomes "A_B_"
                // after this loop.
                textResult = textResult.Replace(badChar, '_');
            }

            //remove chars below space (prevents use of string as filename)
            foreach (char c in textResult)
                if (c < 32)
                    textResult = textResult.Replace(c, '_');

            // The control-character loop walks the string as it was when that loop began.
            // Replacing inside the loop reassigns textResult but does not disturb the enumeration,
            // and a tab becomes '_' like any other code below 32.
            return textResult;
        }

        public const string PRIVACY_POLICY_URI = "https://www.vendor.example/privacy-policy-mobile-apps/";
        public const string SUPPORT_DOCUMENT_URI = "https://www.vendor.example/uploads/manuals/App Support/MAN-2002-0001-UsedByMobileApp.pdf";

        /// <summary>
        /// Cleans the text and substitutes PreferenceDefaultValue when only whitespace is left, so
        /// the result is never blank. TextCheck("  ") and TextCheck(null) both give "---".
        /// </summary>
        public static string TextCheck(string text)
        {
            text = TextClean(text);

            if (!string.IsNullOrWhiteSpace(text))
                return text;

            return PreferenceDefaultValue;
        }

        /// <summary>
        /// Marks a value that was never set. IsStringNullOrDefault treats it the same as a blank
        /// string.
        /// </summary>
        public const string PreferenceDefaultValue = "---";

        /// <summary>
        /// Accepts digits plus '.' and '-' in any position, so "51.38" and "-0.5" pass while "1e5"
        /// and "1,200" fail. Order is not checked, so "1-2.3." also passes and is left for the
        /// parse step to reject. An empty string passes. The XML getters call this only after
        /// ruling out blank text.
        /// </summary>
        public static bool IsStringDigitsOnly(string str)
        {
            foreach (char c in str)
                if (c < '0' || c > '9')
                    if (c != '.' && c != '-')
                        return false;

            return true;
        }

        /// <summary>
        /// Keeps the first length characters and appends " ..." when the text is longer. A
        /// 40-character name with the default 30 comes back as 30 characters plus the suffix, 34 in
        /// all. Text of 30 or fewer characters is returned unchanged.
        /// </summary>
        public static string ShortenText(string longText, int length = 30)
        {
            string shortText = longText;
            if (shortText.Length > length)
            {
                string text = "";

                char[] chars = shortText.ToCharArray();
                for (byte i = 0; i < length; i++)
                    text += chars[i];
                text += " ...";
                shortText = text;
            }
            return shortText;
        }
        
        /// <summary>
        /// True for null, empty or whitespace-only text and for the "---" marker set by TextCheck.
        /// The site lookups use it to reject SMS and serial numbers before any database or server
        /// call.
        /// </summary>
        public static bool IsStringNullOrDefault(string text)
        {
            return string.IsNullOrWhiteSpace(text) || text == PreferenceDefaultValue;
        }
        
        /// <summary>
        /// Accepts only a boxed double, float or int and throws for anything else, such as decimal
        /// or long. The accepted value is then widened to double.
        /// </summary>
        public static double FloatToUniversalDouble(object numberObject)
        {
            if (!(numberObject is double) && !(numberObject is float) && !(numberObject is int))
                throw new Exception("FloatToUniversalDecimal needs to be a number of type double, float, or int");
            return Convert.ToDouble(numberObject, new CultureInfo("en-GB"));
        }

        /// <summary>
        /// Formats through the en-GB culture so the decimal separator is '.', and 51.5 becomes
        /// "51.5" even on a device whose culture writes "51,5". A comma separator would clash with
        /// the comma that joins latitude and longitude in GetAddressInfo.
        /// </summary>
        public static string FloatToUniversalString(object numberObject)
        {
            return FloatToUniversalDouble(numberObject).ToString(new CultureInfo("en-GB"));
        }

        /// <summary>
        /// Function to validate android permissions on device
        /// </summary>
        public static async Task<PermissionState> ValidatePermissionsAsync(bool storage = false, bool location = false, bool camera = false, bool photos =false)
        {
            // Each flag argument adds one permission to the set and a matching Requested bit to
            // the result. The Enabled bits are added below only for permissions that end up
            // granted, and callers test them with HasFlag; OpenScanPage asks for the camera only
            // and checks CameraEnabled. With every flag false the set is empty, the private
            // overload returns null and the result is PermissionState.None.
            HashSet<Permission> permissions = new HashSet<Permission>(4);
            PermissionState requested = PermissionState.None;

            if(storage)
            {
                permissions.Add(Permission.Storage);
                requested |= PermissionState.StorageRequested;
            }

            if(location)
            {
                permissions.Add(Permission.Location);
                requested |= PermissionState.LocationRequested;
            }

            if(camera)
            {
                permissions.Add(Permission.Camera);
                requested |= PermissionState.CameraRequested;
            }

            if (photos)
            {
                permissions.Add(Permission.Photos);
                requested |= PermissionState.PhotosRequested;
            }

            // The private overload checks each permission and, where needed, requests it. A null
            // dictionary means nothing was asked for.
            Dictionary<Permission, bool> permissionResults = await ValidatePermissionsAsync(permissions.ToArray());
            if(permissionResults == null)
            {
                return requested;
            }

            // Deconstructs each key-value pair. A permission that stayed denied adds None, which
            // leaves the bits unchanged.
            foreach ((Permission permission, bool status) in permissionResults)
            {
                switch(permission)
                {
                    case Permission.Camera:
                        requested |= status ? PermissionState.CameraEnabled : PermissionState.None;
                        break;
                    case Permission.Photos:
                        requested |= status ? PermissionState.PhotosEnabled : PermissionState.None;
                        break;
                    case Permission.Location:
                        requested |= status ? PermissionState.LocationEnabled : PermissionState.None;
                        break;
                    case Permission.Storage:
                        requested |= status ? PermissionState.StorageEnabled : PermissionState.None;
                        break;
                }
            }

            return requested;
        }

        /// <summary>
        /// Returns null for an empty request. Otherwise it records whether each permission is
        /// already granted, returns at once when all are, and asks the user for only the missing
        /// ones in a single request. Permissions the user still refuses keep false. If a check or
        /// the request throws, the error is logged and the entries filled so far are returned, so
        /// some permissions may be absent from the dictionary.
        /// </summary>
        private static async Task<Dictionary<Permission, bool>> ValidatePermissionsAsync(params Permission[] permissions)
        {
            if(permissions == null || permissions.Length == 0)
            {
                return null;
            }

            var permStatus = new Dictionary<Permission, bool>(permissions.Length);

            try
            {
                foreach(Permission permission in permissions)
                {
                    // Compared against Granted, so any other status counts as not granted.
                    permStatus[permission] = await CrossPermissions.Current.CheckPermissionStatusAsync(permission) == PermissionStatus.Granted;
                }

                if(permStatus.All(x => x.Value))
                {
                    return permStatus;
                }

                // Only the permissions not yet granted go into the request, so the user is not
                // prompted again for ones already granted.
                var missingPermissions = permStatus.Where(x => !x.Value).Select(x => x.Key).ToList();

                // Only results reported as Granted flip their entry to true; every other entry
                // keeps false.
                foreach((Permission permission, PermissionStatus status) in (await CrossPermissions.Current.RequestPermissionsAsync(missingPermissions.ToArray())).Where(x => x.Value == PermissionStatus.Granted))
                {
                    permStatus[permission] = true;
                    missingPermissions.Remove(permission);
                }

                return permStatus;
            }
            catch(Exception ex)
            {
                // The permissions are joined with ", " so the report names every permission that
                // was asked for.
                LibraryErrorLog.GenerateErrorReport(nameof(ValidatePermissionsAsync), ex, "Error requesting permissions: " + string.Join(", ", permissions));
                return permStatus;
            }
        }

        /// <summary>
        /// Reverse-geocodes a position into an address, but only when the automatic-address setting
        /// is on and a Wi-Fi or cellular connection exists; otherwise the address stays empty.
        /// Positions inside ChinaGeofence go to the alternative geocoder and all others to the
        /// Google geocoding XML endpoint. Either base can be replaced through the GEOX_GEOCODER_URL
        /// environment variable. The second element is filled only when shortForm is set and the
        /// first request succeeds. Service errors come back as a "::"-prefixed address, while
        /// network or XML failures give two empty strings.
        /// </summary>
        public static (string address, string activationCode) GetAddressInfo(Position location, bool shortForm = false)
        {
            if(location == null)
            {
                return (string.Empty, string.Empty);
            }

            string address = string.Empty;
            string activationCode = string.Empty;

            //Use Network.CheckXmlStringValidity(xml) to check correct format of file from google.

            if (Helpers.Settings.SetAddressAutomaticallySettings && IsConnectionWifiOrCellular())
            {
                // This is the new  Google way to make the call 'https://maps.googleapis.com/maps/api/geocode/xml?latlng=51.3865313,0.0181682&key=<API_KEY>'
                // Note the KEY provides a free level (with a limit) of service up to 2,500 per day so 1 every 30 seconds. 
                // If this is exceeded, you will need to pay a fee periodically. See Google website for details
                bool isFromGoogle = true;
                string urlBase;
                string urlLocation;
                string key;
                // Trailing slashes are trimmed so the '/' and path appended below never double up.
                // The result is null when the variable is unset, which selects the built-in hosts.
                string geocoderBase = Environment.GetEnvironmentVariable("GEOX_GEOCODER_URL")?.TrimEnd('/');

                // Inside the geofence the position is sent as "lat,lon?geoit=xml" with no key.
                // isFromGoogle then steers the response checks and the parsing to that service's
                // element names.
                if(IsInChinaArea(location))
                {
                    urlBase = (geocoderBase ?? "https://geocode.xyz") + "/";
                    urlLocation = FloatToUniversalString(location.Latitude) + "," + FloatToUniversalString(location.Longitude) + "?geoit=xml";
                    key = string.Empty;
                    isFromGoogle = false;
                }
                else
                {
                    urlBase = (geocoderBase ?? "https://maps.googleapis.com") + "/maps/api/geocode/xml?";
                    // FloatToUniversalString keeps '.' as the decimal separator, so the pair reads
                    // like "latlng=51.5,0.02" whatever the device culture.
                    urlLocation = "latlng=" + FloatToUniversalString(location.Latitude) + "," + FloatToUniversalString(location.Longitude);
                    key = "&key=YOUR_GOOGLE_GEOCODING_API_KEY";
                }

                try
                {
                    // WebClient.DownloadString blocks until the reply arrives. Any exception from
                    // the download or parsing is caught below and yields two empty strings.
                    using(WebClient client = new WebClient())
                    {
                        string xml = client.DownloadString(urlBase + urlLocation + key);

                        if(string.IsNullOrWhiteSpace(xml))
                        {
                            return (string.Empty, string.Empty);
                        }

                        // Both checks return an empty string on success and a "::"-prefixed
                        // message otherwise.
                        string serverResponse = isFromGoogle ? CheckGoogleResponse(xml) : CheckOthersResponse(xml);

                        if(string.IsNullOrWhiteSpace(serverResponse))
                        {
                            // Loading the reply into a document throws on malformed XML. That
                            // sends control to the catch below, which returns empty strings before
                            // any field is read.
                            new XmlDocument().LoadXml(xml);

                            address = GetAddressFromXml(isFromGoogle, xml);

                            if(shortForm)
                            {
                                activationCode = GetAddressFromXml(isFromGoogle, xml, true);
                            }
                        }
                        else
                        {
                            // The first failure is logged as a non-crash report with the keyless
                            // URL, the status and the raw reply. The same request is then sent
                            // again without the key part. For positions inside the geofence the
                            // key is already empty, so the retry repeats the identical URL.
                            LibraryErrorLog.GenerateCrashReport(Credentials.username, Credentials.appVersionNumber, Credentials.usernameId.ToString(),
                                                                "[NOT A CRASH] There was an issue with the Google addressestimation.\n\n [URL]: " + urlBase + urlLocation + "\n[Status]: " + serverResponse + "\n[Response]: " + xml + "\n\n\n");

                            //fallback
                            xml = client.DownloadString(urlBase + urlLocation);

                            if(string.IsNullOrWhiteSpace(xml))
                            {
                                return (string.Empty, string.Empty);
                            }

                            serverResponse = isFromGoogle ? CheckGoogleResponse(xml) : CheckOthersResponse(xml);

                            // A successful retry fills only the address. The short-form street
                            // text is read only on the first attempt.
                            if(string.IsNullOrWhiteSpace(serverResponse))
                            {
                                new XmlDocument().LoadXml(xml);

                                address = GetAddressFromXml(isFromGoogle, xml);
                            }
                            else
                            {
                                LibraryErrorLog.GenerateCrashReport(Credentials.username, Credentials.appVersionNumber, Credentials.usernameId.ToString(),
                                                                    "[NOT A CRASH] There was an issue with the Google address estimation.\n\n [URL]: " + urlBase + urlLocation + "\n[Status]: " + serverResponse + "\n[Response]: " + xml);

                                // The status keeps its "::" marker and is followed by the
                                // translated advice to enter the address by hand. The marker also
                                // stops the prefix step below from decorating this message.
                                return (serverResponse + " " + TranslatedText.serverResponseGoogleEnterAddressManually, string.Empty);
                            }
                        }
                    }
                }
                catch(Exception exception)
                {
                    LibraryErrorLog.GenerateErrorReport(nameof(ClassSharedCode), exception, "Reverse Geocode");
                    return (string.Empty, string.Empty);
                }
            }

            // A configured prefix is joined as "prefix | address", for example "Zone A | 12 High
            // Street". Empty addresses and "::" error messages are left alone. This branch returns
            // an empty second element.
            if(!string.IsNullOrWhiteSpace(Helpers.Settings.AddressPrefixSettings) && !string.IsNullOrWhiteSpace(address) && !address.StartsWith("::"))
            {
                return (string.Format(ADDRESS_FORMAT_WITH_PREFIX, Helpers.Settings.AddressPrefixSettings, address), string.Empty);
            }

            return (address, activationCode);
        }

        /// <summary>
        /// Uses even-odd ray casting with latitude as x and longitude as y. Each edge whose
        /// latitude range contains the point's latitude, and which crosses that latitude at a
        /// larger longitude, toggles isInside; an odd number of crossings means inside. j trails i
        /// by one vertex and starts at the last vertex, so the closing edge back to the first
        /// vertex is tested too.
        /// </summary>
        public static bool IsInChinaArea(Position position)
        {
            // Ray casting (even-odd rule) test of the point against the geofence polygon
            double x = position.Latitude;
            double y = position.Longitude;

            bool isInside = false;

            int i = 0, j = ChinaGeofence.Length - 1;
            while(i < ChinaGeofence.Length)
            {
                double xi = ChinaGeofence[i].Latitude, yi = ChinaGeofence[i].Longitude;
                double xj = ChinaGeofence[j].Latitude, yj = ChinaGeofence[j].Longitude;

                // The half-open test counts a vertex lying exactly on the point's latitude for
                // only one of its two edges. It also excludes flat edges, so xj - xi below is
                // never zero.
                if(xi <= x && x < xj || xj <= x && x < xi) // only edges spanning the point's latitude can be crossed
                {
                    // Take the edge from (39, 70) to (32, 72) and a point at latitude 35. The
                    // crossing longitude is (70 - 72) × (35 - 32) / (39 - 32) + 72 ≈ 71.14, so a
                    // point at longitude 80 is not below it and does not toggle.
                    if(y < (yj - yi) * (x - xi) / (xj - xi) + yi) // the edge lies beyond the point's longitude
                        isInside = !isInside;
                }

                j = i++;
            }

            // The vertices run from latitude 18 to 55. A point at latitude 10 or 60 therefore
            // meets no spanning edge, toggles nothing and returns false.
            return isInside;
        }

        /// <summary>
        /// Maps a Google reply to an empty string for status OK, or to a "::"-prefixed translated
        /// message otherwise. A reply that fails the GeocodeResponse validity check gets the
        /// no-response text. A missing or blank status element gets the no-status text. Any status
        /// not listed becomes the internal-error text.
        /// </summary>
        private static string CheckGoogleResponse(string xml)
        {
            bool result3 = Network.CheckXmlStringValidity(xml, "GeocodeResponse");

            if(!result3)
            {
                return "::" + TranslatedText.serverResponseGoogleNoResponse;
            }

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xml);
            XmlNodeList statusList = xmlDoc.GetElementsByTagName("status");

            if(statusList.Count == 0)
            {
                return "::" + TranslatedText.serverResponseGoogleNoStatus;
            }

            // The first status element in document order is taken.
            string serverStatus = statusList.Item(0).InnerText;

            if(string.IsNullOrWhiteSpace(serverStatus))
            {
                return "::" + TranslatedText.serverResponseGoogleNoStatus;
            }

            return serverStatus switch
            {
                "OK" => "",
                "ZERO_RESULTS" => "::" + TranslatedText.serverResponseGoogleZeroResults,
                "OVER_QUERY_LIMIT" => "::" + TranslatedText.serverResponseGoogleOverQueryLimit,
                "REQUEST_DENIED" => "::" + TranslatedText.serverResponseGoogleRequestDenied,
                "INVALID_REQUEST" => "::" + TranslatedText.serverResponseGoogleInvalidRequest,
                _ => "::" + TranslatedText.ServerResponseInternalError
            };
        }

        /// <summary>
        /// For the alternative geocoder, a reply that passes the geodata validity check and holds
        /// no error element counts as success. Otherwise the no-status message is returned,
        /// followed by a blank line and the text of the first description element when there is
        /// one.
        /// </summary>
        private static string CheckOthersResponse(string xml)
        {
            bool result3 = Network.CheckXmlStringValidity(xml, "geodata");

            if(!result3)
            {
                return "::" + TranslatedText.serverResponseGoogleNoResponse;
            }

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xml);
            XmlNodeList errorList = xmlDoc.GetElementsByTagName("error");

            if(errorList.Count == 0)
            {
                //success
                return string.Empty;
            }

            XmlNodeList descriptinList = xmlDoc.GetElementsByTagName("description");
            string serverStatus = "::" + TranslatedText.serverResponseGoogleNoStatus;
            if(descriptinList.Count > 0) serverStatus = serverStatus + Environment.NewLine + Environment.NewLine + descriptinList.Item(0)?.InnerText;
            return serverStatus;
        }

        /// <summary>
        /// Parses the reply again and picks fields by service. For Google, the short form joins
        /// street_number and route and drops the number and its space when the number is missing;
        /// otherwise the first formatted_address is used. The other service builds "stnumber
        /// staddress, city, prov, country, postal". With number 12, street "High St", city "Town"
        /// and country "Land" only, the result is "12 High St, Town, , Land, ".
        /// </summary>
        private static string GetAddressFromXml(bool isFromGoogle, string xml, bool shortForm = false)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xml);

            if(isFromGoogle)
            {
                if(shortForm)
                {
                    var streetNumber = GetAddressComponentForType(ref xmlDoc, "street_number");
                    var route = GetAddressComponentForType(ref xmlDoc, "route");

                    return !string.IsNullOrEmpty(streetNumber) ? streetNumber + " " + route : route;
                }

                return GetInnerTextForTagString(ref xmlDoc, "formatted_address");
            }

            string city = GetInnerTextForTagString(ref xmlDoc, "city");
            string state = GetInnerTextForTagString(ref xmlDoc, "prov");
            string country = GetInnerTextForTagString(ref xmlDoc, "country");
            string postCode = GetInnerTextForTagString(ref xmlDoc, "postal");
            string streetNumber2 = GetInnerTextForTagString(ref xmlDoc, "stnumber");
            string street = GetInnerTextForTagString(ref xmlDoc, "staddress");

            if(!string.IsNullOrWhiteSpace(streetNumber2))
                streetNumber2 = streetNumber2 + " ";

            return streetNumber2 + street + ", " + city + ", " + state + ", " + country + ", " + postCode;
        }

        /// <summary>
        /// function to check if an install page has been accessed via qr code or serial-number.
        /// It calls the server and checks if the site has the correct username, and returns true of false depending on correct username.
        /// On error it provides a dialog to the user on the relevant page, calls an action where necessary and also returns false.
        /// </summary>
        public static bool CanAccess(Page page, ref SiteDetails siteDetails, Action actionOnFail)
        {
            // Turns the private result into a bool. 1 grants access, and siteDetails may then hold
            // the stored record. 0 means the server answered without success, so actionOnFail
            // runs. byte.MaxValue means a dialog was already shown and nothing more is done.
            // actionOnFail must not be null whenever 0 can come back.
            switch(CanAccess(page, ref siteDetails))
            {
                case 1:

                    return true;

                case 0:

                    actionOnFail.Invoke();
                    return false;

                default:

                    return false;
            }
        }

        /// <summary>
        /// Returns 1, 0 or byte.MaxValue. If a recent or stored local record exists and the server
        /// version is above 2.14, access is decided locally by comparing its owner with the parent
        /// account. Otherwise a connection is needed and loggerupdateapi is asked about the SMS
        /// number. A "success" result grants access, and a non-success result carrying a message
        /// shows the upload-failure dialog. A missing number, wrong owner, no connection or an
        /// empty or "::" reply show a dialog and return byte.MaxValue.
        /// </summary>
        private static byte CanAccess(Page page, ref SiteDetails siteDetails)
        {
            if(siteDetails == null || IsStringNullOrDefault(siteDetails.SmsNumber))
            {
                InfoDialogShow(page, TranslatedText.genericTitleError, TranslatedText.dialogErrorSmsNotRecognised);
                return byte.MaxValue;
            }

            SiteDetails tempDeployment = new SiteDetails();

            // The server version is tested only after the local lookup. With a server at 2.14 or
            // below, a local match is ignored and the server decides.
            if(GetCurrentLoggerLocation(ref tempDeployment, smsNumber: siteDetails.SmsNumber) &&
               Credentials.serverVersionFloat > 2.14f)
            {
                if(tempDeployment.OwnerId == Credentials.parentAccountId)
                {
                    // Replaces the caller's object with the local record, so later steps use its
                    // stored id and position.
                    siteDetails = tempDeployment;
                    return 1;
                }

                InfoDialogShow(page, TranslatedText.genericTitleError, TranslatedText.dialogErrorInvalidCredentials);

                LibraryErrorLog.LogEvent("SharedCanAccessSMSFailInvalidCredentials",
                                         new KeyValuePair<string, string>("SMS", tempDeployment.SmsNumber));
                return byte.MaxValue;
            }

            if(!IsConnectionWifiOrCellular())
            {
                InfoDialogShow(page, TranslatedText.genericTitleError, TranslatedText.dialogErrorNoSiteDetailsOffline);
                return byte.MaxValue;
            }

            string message = "&number=" + Network.PrepareUrl(siteDetails.SmsNumber);
            string url = Credentials.serverUrl + "loggerupdateapi.ashx";
            string header = Network.mainUniversalUrlHeader + message;
            string xml = Network.UploadToServer(url, header);

            if(string.IsNullOrWhiteSpace(xml) || xml.StartsWith("::"))
            {
                // An empty reply shows an empty message. A "::" reply has every "::" removed
                // before it is shown.
                InfoDialogShow(page, TranslatedText.genericTitleError, string.IsNullOrWhiteSpace(xml) ? xml : xml.Replace("::", ""));

                LibraryErrorLog.LogEvent("SharedCanAccessSMSFail", new KeyValuePair<string, string>("Url", url),
                                         new KeyValuePair<string, string>("Header", header),
                                         new KeyValuePair<string, string>("Xml", xml));
                return byte.MaxValue;
            }

            // Both checks must pass: one on the reply as XML and one for a result element.
            if(Network.CheckXmlStringValidity(xml) && Network.CheckXmlStringValidity(xml, "result"))
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xml);
                string result = GetInnerTextForTagString(ref doc, "result");

                // A non-success result that carries a message element is decoded by Network into a
                // server response and its definition. PageTabs then shows these together with the
                // APIVersion text.
                if(result != "success" && doc.GetElementsByTagName("message").Count > 0)
                {
                    GetInnerTextForTagString(ref doc, "APIVersion");
                    string apiVersion = GetInnerTextForTagString(ref doc, "APIVersion");
                    var serverResponse = Network.ProcessXmlResponse(xml);
                    result = Network.GetMessageDefinitionFromServerResponse(serverResponse);

                    PageTabs.UploadFailDialog(TranslatedText.genericTitleError, apiVersion,
                                              serverResponse, result);

                    return byte.MaxValue;
                }

                // A result of "success" grants access. Any other result without a message element
                // falls through to 0, which makes the public overload run actionOnFail.
                if(result == "success")
                    return 1;
            }

            return 0;
        }

        /// <summary>
        /// Gets the sites for a serial number, first from the local database and otherwise from the server.
        /// Sites downloaded from the server are stored in the local database.
        /// </summary>
        public static bool GetSiteDetailsBySerialNumber(Page page, string serialNumber, ref List<SiteDetails> siteDetailsList)
        {
            // A blank or "---" serial returns false and leaves the caller's list untouched. Past
            // this check the list is reused, or created when null, and is cleared in both cases.
            if(IsStringNullOrDefault(serialNumber))
            {
                return false;
            }

            if(siteDetailsList == null)
            {
                siteDetailsList = new List<SiteDetails>();
            }
            else
            {
                siteDetailsList.Clear();
            }

            SiteDetails localSite = new SiteDetails();

            // A recent local deployment or stored site with this serial ends the search with that
            // one result, without asking the server.
            if(GetCurrentLoggerLocation(ref localSite, serialNumber))
            {
                siteDetailsList.Add(localSite);
                return true;
            }

            if(!IsConnectionWifiOrCellular())
            {
                return false;
            }

            string message;
            string options;

            //older servers only know how to search by number
            if(Credentials.serverVersionFloat < 2.16 && !Credentials.IsServerBeta)
            {
                // For these servers the serial is sent as "&number=" with partial SMS matching
                // switched on. Version 2.15 takes this branch unless the server is marked beta,
                // while 2.16 sends "&serial=".
                message = "&number=" + Network.PrepareUrl(serialNumber);
                options = "&summaryonly=false&GetAccessableDevices=true&SearchPartialSms=true";
            }
            else
            {
                message = "&serial=" + Network.PrepareUrl(serialNumber);
                options = "&summaryonly=false&GetAccessableDevices=true";
            }

            string url = Credentials.serverUrl + "loggerapi.ashx";
            string header = Network.mainUniversalUrlHeader + message + options;
            string xml = Network.UploadToServer(url, header);

            if(string.IsNullOrWhiteSpace(xml) || xml.StartsWith("::"))
            {
                InfoDialogShow(page, TranslatedText.genericTitleError, string.IsNullOrWhiteSpace(xml) ? xml : xml.Replace("::", ""));

                LibraryErrorLog.LogEvent("SharedGetSiteDetailsFail", new KeyValuePair<string, string>("Url", url),
                                         new KeyValuePair<string, string>("Header", header),
                                         new KeyValuePair<string, string>("Xml", xml));
                return false;
            }

            if(!Network.CheckXmlStringValidity(xml) || !Network.CheckXmlStringValidity(xml, "logger"))
            {
                return false;
            }

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            XmlNodeList loggerNodes = doc.GetElementsByTagName("logger");

            // A valid reply with no logger elements is logged and reported as finding no sites.
            if(loggerNodes.Count == 0)
            {
                LibraryErrorLog.LogEvent("SharedGetSiteDetailsNoSitesLoggers", new KeyValuePair<string, string>("Url", url),
                                         new KeyValuePair<string, string>("Header", header));
                return false;
            }

            for(int index = 0; index < loggerNodes.Count; index++)
            {
                XmlNode loggerNode = loggerNodes.Item(index);

                if(loggerNode == null || string.IsNullOrWhiteSpace(loggerNode.InnerXml))
                {
                    continue;
                }

                XmlDocument loggerDoc = new XmlDocument();
                // Each logger's inner XML is wrapped in a fresh <logger> element. The document
                // overload of SetSiteDetails takes the first element of each name, so it then
                // reads only this logger's fields.
                loggerDoc.LoadXml("<logger>" + loggerNode.InnerXml + "</logger>");

                SiteDetails site = new SiteDetails();
                SetSiteDetails(ref loggerDoc, ref site);

                // Only sites with a positive database id are kept and saved; a logger without an
                // id element parses to 0 and is skipped. The method still returns true when every
                // logger was skipped, which leaves the list empty.
                if(site.SiteIdDatabase > 0)
                {
                    siteDetailsList.Add(site);

                    // A result below 1 from InsertOrUpdateSiteWithId is reported only on the
                    // console, and the site stays in the returned list.
                    if(LibrarySQLiteDatabase.InsertOrUpdateSiteWithId(site) < 1)
                    {
                        Console.WriteLine("ERROR! failed to insert/update record for site (" + site.SiteId + ") obtained from DG.");
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Gets the site for a sms number, first from the local database and otherwise from the server.
        /// </summary>
        public static bool GetSiteDetails(Page page, string smsNumber, ref SiteDetails siteDetails)
        {
            // Follows the serial lookup's order: a blank or "---" number returns false, a local
            // match wins, and the server is asked only over Wi-Fi or cellular. From a server reply
            // only the first logger becomes the result, though GetSiteDetailsFromServer stores
            // them all.
            if(IsStringNullOrDefault(smsNumber))
            {
                return false;
            }

            SiteDetails localSite = new SiteDetails();

            if(GetCurrentLoggerLocation(ref localSite, smsNumber: smsNumber))
            {
                siteDetails = localSite;
                return true;
            }

            if(!IsConnectionWifiOrCellular())
            {
                return false;
            }

            List<SiteDetails> serverSites = GetSiteDetailsFromServer(page, smsNumber);

            if(serverSites != null && serverSites.Count > 0)
            {
                siteDetails = serverSites[0];
                return true;
            }

            return false;
        }

        /// <summary>
        /// Downloads the sites for a sms number from the server and stores them in the local database.
        /// </summary>
        public static List<SiteDetails> GetSiteDetailsFromServer(Page page, string smsNumber)
        {
            // Returns null for a blank number, and for an empty or "::" reply after its message is
            // shown. It also returns null for a reply that fails either validity check or has no
            // logger element. Otherwise it returns one SiteDetails per logger, each also written
            // to the database.
            if(IsStringNullOrDefault(smsNumber))
            {
                return null;
            }

            string url = Credentials.serverUrl + "loggerapi.ashx";
            string message = "&number=" + Network.PrepareUrl(smsNumber);
            string header = Network.mainUniversalUrlHeader + message + "&summaryonly=false&GetAccessableDevices=true";
            string xml = Network.UploadToServer(url, header);

            if(string.IsNullOrWhiteSpace(xml) || xml.StartsWith("::"))
            {
                InfoDialogShow(page, TranslatedText.genericTitleError, string.IsNullOrWhiteSpace(xml) ? xml : xml.Replace("::", ""));

                LibraryErrorLog.LogEvent("SharedGetSiteDetailsFail", new KeyValuePair<string, string>("Url", url),
                                         new KeyValuePair<string, string>("Header", header),
                                         new KeyValuePair<string, string>("Xml", xml));
                return null;
            }

            if(!Network.CheckXmlStringValidity(xml) || !Network.CheckXmlStringValidity(xml, "logger"))
            {
                return null;
            }

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);

            List<SiteDetails> sites = new List<SiteDetails>();
            XmlNodeList loggerNodes = doc.GetElementsByTagName("logger");

            if(loggerNodes.Count == 0)
            {
                LibraryErrorLog.LogEvent("SharedGetSiteDetailsNoSitesLoggers", new KeyValuePair<string, string>("Url", url),
                                         new KeyValuePair<string, string>("Header", header));
                return null;
            }

            for(int index = 0; index < loggerNodes.Count; index++)
            {
                XmlNode loggerNode = loggerNodes.Item(index);
                SiteDetails site = new SiteDetails();
                // Uses the XmlNode overload, whose SelectSingleNode lookups by plain name read
                // only direct children of this logger, so no wrapping document is needed. Unlike
                // the serial lookup, this keeps sites even when their database id is 0.
                SetSiteDetails(ref loggerNode, ref site);
                sites.Add(site);

                if(LibrarySQLiteDatabase.InsertOrUpdateSiteWithId(site) < 1)
                {
                    Console.WriteLine("ERROR! failed to insert/update record for site (" + site.SiteId + ") obtained from DG.");
                }
            }

            return sites;
        }

        /// <summary>
        /// Looks up the most recent local deployment since the last server sync for a serial or sms number,
        /// falling back to the locally stored sites.
        /// </summary>
        public static bool GetCurrentLoggerLocation(ref SiteDetails siteDetails, string serialNumber = null, string smsNumber = null)
        {
            // Both numbers null means there is nothing to match. When both are given a row may
            // match either, but the stored-site fallback below uses only the serial.
            if(serialNumber == null && smsNumber == null)
            {
                return false;
            }

            // Keeps the local logger rows saved since the last server sync whose serial or SMS
            // matches, newest first. GetUtcTimestampAsLocal shifts PosixTime to the local epoch,
            // the form SynchroniseTheDatabase writes into TimeOfLastServerSync from
            // GetLocalUnixTimestamp. While that setting is 0, every matching row passes.
            List<LoggerInfo> recentDeployments = LibrarySQLiteDatabase.GetLoggersFromTable(false, 0)
                                                                      .Where(item => GetUtcTimestampAsLocal(item.PosixTime) >= (uint)Helpers.Settings.TimeOfLastServerSync &&
                                                                                     (serialNumber != null && item.SerialNumber == serialNumber ||
                                                                                      smsNumber != null && item.SmsNumber == smsNumber))
                                                                      .OrderByDescending(item => item.PosixTime)
                                                                      .ToList();

            if(recentDeployments.Any())
            {
                // The newest deployment is copied into a fresh SiteDetails, with the install
                // account as owner, replacing whatever the caller passed in.
                LoggerInfo deployment = recentDeployments[0];

                siteDetails = new SiteDetails
                {
                    SmsNumber = deployment.SmsNumber,
                    SerialNumber = deployment.SerialNumber,
                    SiteIdDatabase = deployment.SiteIdDatabase,
                    SiteId = deployment.SiteId,
                    OwnerId = deployment.InstallAccountId,
                    SiteAddress = deployment.Address,
                    SiteLatitude = deployment.Latitude,
                    SiteLongitude = deployment.Longitude,
                    SiteNotes = deployment.Notes,
                    PosixTime = deployment.PosixTime
                };

                // A deployment saved without a database id borrows one from the first stored site
                // that EqualsLoggerInfo reports as the same logger. If none matches, the id stays
                // 0.
                if(siteDetails.SiteIdDatabase == 0)
                {
                    List<SiteDetails> matchingSites = LibrarySQLiteDatabase.GetItemsFromTable<SiteDetails>("DatabaseLoggers", false, 0)
                                                                           .Where(site => site.EqualsLoggerInfo(deployment))
                                                                           .ToList();

                    if(matchingSites.Any())
                    {
                        siteDetails.SiteIdDatabase = matchingSites[0].SiteIdDatabase;
                    }
                }

                return true;
            }

            // With no recent deployment, the synced site table is searched instead. The serial is
            // used when given, otherwise the SMS number through the table's key lookup, and the
            // first stored site is taken when a serial has several.
            if(serialNumber != null)
            {
                List<SiteDetails> storedSites = LibrarySQLiteDatabase.GetSiteDetailsFromSerialNumber(serialNumber);

                if(storedSites != null && storedSites.Count > 0)
                {
                    siteDetails = storedSites.First();
                    return true;
                }
            }
            else
            {
                SiteDetails storedSite = LibrarySQLiteDatabase.GetItemFromTable<SiteDetails>(smsNumber);

                if(storedSite != null)
                {
                    siteDetails = storedSite;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Downloads all sites from the server
        /// </summary>
        /// <param name="page"></param>
        /// <returns></returns>
        public static async Task<bool> GetAllSiteDetails(Page page, Action actionOnFail, int timeout)
        {
            // A null page runs actionOnFail and returns false without any download, so
            // actionOnFail must not be null.
            if(page == null)
            {
                actionOnFail.Invoke();
                return false;
            }

            AllSitesDownloadManager downloadManager;

            //If the user chooses to download a large number of sites we should already want to ensure a stable connection
            //Therefore we choose a more reliable (but slightly slower) method of downloading from DG.
            if(timeout > LARGE_DOWNLOAD_START_TIMEOUT_MILLISECONDS)
            {
                // Timeouts above LARGE_DOWNLOAD_START_TIMEOUT_MILLISECONDS use the large manager
                // with the shared HttpClient factory; SynchroniseTheDatabase reaches them from 300
                // sites upward. Smaller timeouts use the standard manager. Both receive the same
                // URL and header.
                downloadManager = new LargeAllSitesDownloadManager(HttpClientFactory.Instance, timeout);
            }
            else
            {
                downloadManager = new StandardAllSitesDownloadManager(timeout);
            }

            string url = Credentials.serverUrl + "loggerapi.ashx";
            // Asks for full details of every accessible device, marks the request as coming from a
            // sync, and includes sites without loggers through the AllowNullLoggerID mode.
            string header = Network.mainUniversalUrlHeader + "&summaryonly=false&GetAccessableDevices=true&hasComeFromSync=true&IncludeSitesWithoutLoggers=true&mode=AllowNullLoggerID";

            DownloadResult result;

            try
            {
                // An exception is logged and turned into a byte.MaxValue result that carries the
                // exception message.
                result = await downloadManager.GetAllSiteDetails(url, header);
            }
            catch(Exception ex)
            {
                LibraryErrorLog.GenerateErrorReport(nameof(ClassSharedCode), ex, $"Get all site details: {url}{header}");

                result = new DownloadResult(byte.MaxValue, ex.Message);
            }
            finally
            {
                // The finally block stops SyncTimer, zeroes its count and dismisses the loading
                // dialog, whether the download succeeded, failed or threw.
                ResetTimerProperties(dismissLoadingDialog: true);
            }

            // The result codes follow CanAccess. 1 is success and 0 runs actionOnFail. Any other
            // code shows the custom error when there is one, otherwise the partial-failure text.
            switch(result.ResultCode)
            {
                case 1:
                    return true;

                case 0:
                    actionOnFail.Invoke();
                    return false;

                default:
                    string message = result.HasCustomError
                                         ? result.Error
                                         : TranslatedText.settingsSyncErrorPartialFail;
                    InfoDialogShow(page, TranslatedText.genericTitleError, message);
                    return false;
            }
        }

        /// <summary>
        /// Asks the server for an account summary and returns the accountNumLoggers count. It
        /// returns -1 for a null page, for an empty or "::" reply after an error dialog, and for a
        /// reply without that element. A count that is not plain digits reads as 0.
        /// </summary>
        public static int GetNumberOfDownloads(Page page)
        {
            if(page == null)
            {
                return -1;
            }

            string url = Credentials.serverUrl + "loggerapi.ashx";
            string header = Network.mainUniversalUrlHeader + "&summaryonly=true&GetAccessableDevices=true&hasComeFromSync=true";

            //get the original timeout period, check only takes 2 seconds under good conditions so increase timeout to try to get the info the first time.
            int originalNetworkTimeOut = Network.GetTimeoutPeriod();
            int newNetworkTimeout = 30000;
            // The shared Network timeout is raised to 30 s for this one request and set back to
            // its earlier value right after the call returns.
            Network.SetTimeoutPeriod(ref newNetworkTimeout);

            string xml = Network.UploadToServer(url, header);

            //reset the timeout period
            Network.SetTimeoutPeriod(ref originalNetworkTimeOut);

            //Action showing an error popup upon any bad output
            if(string.IsNullOrWhiteSpace(xml) || xml.StartsWith("::"))
            {
                // Network.ProcessXmlResponse turns the reply into a response value whose
                // translated definition becomes the dialog text.
                var response = Network.ProcessXmlResponse(xml);

                //show dialog
                InfoDialogShow(page, TranslatedText.genericTitleError, Network.GetMessageDefinitionFromServerResponse(response));

                LibraryErrorLog.LogEvent("GetNumberOfDownloadsFail", new KeyValuePair<string, string>("Url", url),
                                         new KeyValuePair<string, string>("Header", header),
                                         new KeyValuePair<string, string>("Xml", xml));

                return -1;
            }

            if(Network.CheckXmlStringValidity(xml) && Network.CheckXmlStringValidity(xml, "accountNumLoggers"))
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xml);
                GetInnerTextForTagInt(ref doc, "accountNumLoggers", out int loggerCount);

                return loggerCount;
            }

            LibraryErrorLog.LogEvent("MissingAccountNumLoggerElement", new KeyValuePair<string, string>("Url", url),
                                     new KeyValuePair<string, string>("Header", header),
                                     new KeyValuePair<string, string>("Xml", xml));
            return -1;
        }

        /// <summary>
        /// Fills a site from a document built around one logger. Each value comes from the first
        /// element of that name anywhere in the document, so the document should hold a single
        /// logger. loggerOwner is read only when owner is missing, not plain digits or 0. The id
        /// element becomes SiteIdDatabase, separate from loggerid; missing numbers become 0 and
        /// missing strings empty.
        /// </summary>
        public static void SetSiteDetails(ref XmlDocument xmlDoc, ref SiteDetails siteDetails)
        {
            siteDetails.LastCallIn = GetInnerTextForTagString(ref xmlDoc, "dateLastMessageReceived");

            // Element names match case-sensitively: loggerid and id are different elements, and
            // SiteNotes must keep its capitals.
            GetInnerTextForTagInt(ref xmlDoc, "loggerid", out int logId);
            siteDetails.LoggerId = logId;

            siteDetails.LoggerType = GetInnerTextForTagString(ref xmlDoc, "type");
            siteDetails.SerialNumber = GetInnerTextForTagString(ref xmlDoc, "serialNumber");
            siteDetails.SmsNumber = GetInnerTextForTagString(ref xmlDoc, "mobileNumber");

            // GetInnerTextForTagInt returns the parsed value as well as writing it out. A 0 return
            // therefore covers a missing owner, a non-numeric owner and a real zero alike.
            if(GetInnerTextForTagInt(ref xmlDoc, "owner", out int ownerId) == 0)
            {
                GetInnerTextForTagInt(ref xmlDoc, "loggerOwner", out ownerId);
            }

            siteDetails.SiteAddress = GetInnerTextForTagString(ref xmlDoc, "siteName");
            siteDetails.SiteId = GetInnerTextForTagString(ref xmlDoc, "siteId");

            GetInnerTextForTagInt(ref xmlDoc, "id", out int siteIdDatabase);

            GetInnerTextForTagDouble(ref xmlDoc, "latitude",  out double siteLatitude);
            GetInnerTextForTagDouble(ref xmlDoc, "longitude", out double siteLongitude);

            siteDetails.SiteNotes = GetInnerTextForTagString(ref xmlDoc, "SiteNotes");

            //Set the fields
            siteDetails.OwnerId = ownerId;
            siteDetails.SiteIdDatabase = siteIdDatabase;
            siteDetails.SiteLatitude = siteLatitude;
            siteDetails.SiteLongitude = siteLongitude;
        }


        /// <summary>
        /// Uses the same field mapping as the document overload, read from a logger node.
        /// SelectSingleNode with a plain name matches only direct child elements, so nested
        /// elements of the same name are not picked up.
        /// </summary>
        public static void SetSiteDetails(ref XmlNode xmlNode, ref SiteDetails siteDetails)
        {
            siteDetails.LastCallIn = GetInnerTextForTagString(ref xmlNode, "dateLastMessageReceived");

            GetInnerTextForTagInt(ref xmlNode, "loggerid", out int logId);
            siteDetails.LoggerId = logId;

            siteDetails.LoggerType = GetInnerTextForTagString(ref xmlNode, "type");
            siteDetails.SerialNumber = GetInnerTextForTagString(ref xmlNode, "serialNumber");
            siteDetails.SmsNumber = GetInnerTextForTagString(ref xmlNode, "mobileNumber");

            if(GetInnerTextForTagInt(ref xmlNode, "owner", out int ownerId) == 0)
            {
                GetInnerTextForTagInt(ref xmlNode, "loggerOwner", out ownerId);
            }

            siteDetails.SiteAddress = GetInnerTextForTagString(ref xmlNode, "siteName");
            siteDetails.SiteId = GetInnerTextForTagString(ref xmlNode, "siteId");

            GetInnerTextForTagInt(ref xmlNode, "id", out int siteIdDatabase);

            GetInnerTextForTagDouble(ref xmlNode, "latitude", out double siteLatitude);
            GetInnerTextForTagDouble(ref xmlNode, "longitude", out double siteLongitude);

            siteDetails.SiteNotes = GetInnerTextForTagString(ref xmlNode, "SiteNotes");

            //Set the fields
            siteDetails.OwnerId = ownerId;
            siteDetails.SiteIdDatabase = siteIdDatabase;
            siteDetails.SiteLatitude = siteLatitude;
            siteDetails.SiteLongitude = siteLongitude;
        }


        /// <summary>
        /// Tries to get inner text of all xml of specified tag (element) and convert it to integer.
        /// </summary>
        private static int GetInnerTextForTagInt(ref XmlNode xmlDoc, string elementTag, out int output)
        {
            // Returns the parsed value and writes the same value to output. 0 stands for a null
            // node, a blank tag name, a missing or blank child, or text that is not only digits,
            // '.' and '-'. The parse uses the current culture's plain integer rules, so "12.0"
            // passes the digit check but fails to parse and gives 0.
            if(xmlDoc == null || string.IsNullOrWhiteSpace(elementTag))
            {
                //Value to return if function is unsuccessful
                output = 0;
                return 0;
            }

            // The tag name is used as an XPath expression relative to this node, so it must be a
            // plain element name.
            XmlNode itemNode = xmlDoc.SelectSingleNode(elementTag);

            if(itemNode == null || string.IsNullOrWhiteSpace(itemNode.InnerText))
            {
                //Value to return if function is unsuccessful
                output = 0;
                return 0;
            }

            //Return value if it is a valid input
            if(IsStringDigitsOnly(itemNode.InnerText))
            {
                int.TryParse(itemNode.InnerText, out output);
                return output;
            }

            //Value to return if function is unsuccessful
            output = 0;
            return 0;
        }

        /// <summary>
        /// Tries to get inner text of all xml of specified tag (element) and convert it to double.
        /// </summary>
        private static void GetInnerTextForTagDouble(ref XmlNode xmlDoc, string elementTag, out double output)
        {
            // Uses the same fallbacks as the integer version, each leaving output at 0.
            if(xmlDoc == null || string.IsNullOrWhiteSpace(elementTag))
            {
                //Value to return if function is unsuccessful
                output = 0;
                return;
            }

            XmlNode itemNode = xmlDoc.SelectSingleNode(elementTag);

            if(itemNode == null || string.IsNullOrWhiteSpace(itemNode.InnerText))
            {
                //Value to return if function is unsuccessful
                output = 0;
                return;
            }

            //Return value if it is a valid input
            if(IsStringDigitsOnly(itemNode.InnerText))
            {
                // The server writes '.' decimals whatever the device's culture.
                _ = double.TryParse(itemNode.InnerText, NumberStyles.Float, CultureInfo.InvariantCulture, out output);
                return;
            }

            //Value to return if function is unsuccessful
            output = 0;
        }

        /// <summary>
        /// Tries to get inner text of all xml of specified tag (element).
        /// </summary>
        private static string GetInnerTextForTagString(ref XmlNode xmlDoc, string elementTag)
        {
            // A null node, a blank tag, or a child whose text is only whitespace gives an empty
            // string. Any other text is returned untrimmed.
            if(xmlDoc == null || string.IsNullOrWhiteSpace(elementTag))
            {
                return string.Empty;
            }

            XmlNode itemNode = xmlDoc.SelectSingleNode(elementTag);

            if(itemNode == null || string.IsNullOrWhiteSpace(itemNode.InnerText))
            {
                return string.Empty;
            }

            return itemNode.InnerText;
        }

        /// <summary>
        /// This function gets the value of an XmlNode based on an elementTag (&lt;elementTag_Here&gt;) for the first matching element in the XML file.
        /// </summary>
        /// <returns></returns>
        internal static int GetInnerTextForTagInt(ref XmlDocument xmlDoc, string elementTag, out int output)
        {
            // This document version takes the first element of that name anywhere in the document,
            // in document order. It parses with en-US and NumberStyles.Number, which allows a
            // decimal point when the fraction is zero, so "12.0" gives 12 while "12.5" fails and
            // gives 0.
            if(xmlDoc == null || string.IsNullOrWhiteSpace(elementTag))
            {
                //Value to return if function is unsuccessful
                output = 0;
                return 0;
            }

            XmlNodeList itemNode = xmlDoc.GetElementsByTagName(elementTag);

            //List has no items to retrieve value from
            if(itemNode.Count == 0 || itemNode.Item(0) == null || string.IsNullOrWhiteSpace(itemNode.Item(0).InnerText))
            {
                //Value to return if function is unsuccessful
                output = 0;
                return 0;
            }

            //Return value if it is a valid input
            if(IsStringDigitsOnly(itemNode.Item(0).InnerText))
            {
                _ = int.TryParse(itemNode.Item(0).InnerText, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CreateSpecificCulture("en-US"), out output);
                return output;
            }

            //Value to return if function is unsuccessful
            output = 0;
            return 0;
        }

        /// <summary>
        /// Parses the first element of that name with en-GB rules, allowing only a decimal point
        /// and a leading sign. "-0.5" and "51.38" parse; "1-2" passes the digit check but fails
        /// here and gives 0.
        /// </summary>
        private static void GetInnerTextForTagDouble(ref XmlDocument xmlDoc, string elementTag, out double output)
        {
            if(xmlDoc == null || string.IsNullOrWhiteSpace(elementTag))
            {
                //Value to return if function is unsuccessful
                output = 0;
                return;
            }

            XmlNodeList itemNode = xmlDoc.GetElementsByTagName(elementTag);

            //List has no items to retrieve value from
            if(itemNode.Count == 0 || itemNode.Item(0) == null || string.IsNullOrWhiteSpace(itemNode.Item(0).InnerText))
            {
                //Value to return if function is unsuccessful
                output = 0;
                return;
            }

            //Return value if it is a valid input
            if(IsStringDigitsOnly(itemNode.Item(0).InnerText))
            {
                _ = double.TryParse(itemNode.Item(0).InnerText, System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.CreateSpecificCulture("en-GB"), out output);
                return;
            }

            //Value to return if function is unsuccessful
            output = 0;
        }

        /// <summary>
        /// Returns the first matching element's text as it is, or an empty string when that element
        /// is missing or blank.
        /// </summary>
        private static string GetInnerTextForTagString(ref XmlDocument xmlDoc, string elementTag)
        {
            if(xmlDoc == null || string.IsNullOrWhiteSpace(elementTag))
            {
                return string.Empty;
            }

            XmlNodeList itemNode = xmlDoc.GetElementsByTagName(elementTag);

            //List has no items to retrieve value from
            if(itemNode.Count == 0 || itemNode.Item(0) == null || string.IsNullOrWhiteSpace(itemNode.Item(0).InnerText))
            {
                return string.Empty;
            }

            //Return value if it is a valid input
            return itemNode.Item(0).InnerText;
        }

        /// <summary>
        /// Scans every address_component element in a Google reply and returns the long_name of the
        /// first one whose first type child equals type; later type children of a component are not
        /// compared. A null document, a blank type, no components or no matching component all give
        /// an empty string.
        /// </summary>
        public static string GetAddressComponentForType(ref XmlDocument xmlDoc, string type)
        {
            if(xmlDoc == null || string.IsNullOrWhiteSpace(type))
            {
                return string.Empty;
            }

            XmlNodeList addressComponents = xmlDoc.GetElementsByTagName("address_component");

            if(addressComponents == null || addressComponents.Count == 0 || addressComponents.Item(0) == null || string.IsNullOrWhiteSpace(addressComponents.Item(0).InnerText))
            {
                return string.Empty;
            }

            // Look through the address components (list of long_name, short_name, type)
            // return <long_name> where <type=type>
            foreach(XmlNode node in addressComponents)
            {
                if(node["type"].InnerText == type)
                {
                    return node["long_name"].InnerText;
                }
            }

            return "";
        }

        /// <summary>
        /// Replaces the local site table with all sites downloaded from the server, after asking the user
        /// to confirm mobile data use and large downloads.
        /// </summary>
        public static async Task<bool> SynchroniseTheDatabase(Page page)
        {
            // An offline device gets a message and false before anything is cleared.
            if(!IsConnectionWifiOrCellular())
            {
                InfoDialogShow(page, TranslatedText.settingsSyncTitle, TranslatedText.loginNoInternet);
                return false;
            }

            bool proceed = true;

            if(IsConnectionCellular())
            {
                // The dialog reports the answer through its yes and no callbacks. The completion
                // source turns that answer into a value this method can await.
                TaskCompletionSource<bool> tcsMobileData = new TaskCompletionSource<bool>();

                await Dialogs.YesNoDialogShow(page, TranslatedText.genericTitleWarning, TranslatedText.settingsDialogPromptSyncMobileData,
                                              () => tcsMobileData.TrySetResult(true),
                                              () => tcsMobileData.TrySetResult(false));

                proceed = await tcsMobileData.Task;
            }

            if(!proceed)
            {
                return false;
            }

            // The loading dialog stays up until ResetTimerProperties dismisses it, which every
            // return path of the background work below calls.
            Dialogs.LoadingDialogShow(TranslatedText.genericTitleDatabase, TranslatedText.settingsLoadingSyncState, null);

            // The count request, the optional prompt and the download run on a pool thread through
            // Task.Run. The returned task completes with their result.
            return await Task.Run(async () =>
            {
                DisplayUploadingMessage(TranslatedText.settingsLoadingSyncState, TranslatedText.settingsSyncLoadingDownloadSize);

                int numberOfSitesToDownload = GetNumberOfDownloads(page);

                // -1 from GetNumberOfDownloads means the count could not be read. A generic error
                // dialog follows, and the sync stops with the site table untouched.
                if(numberOfSitesToDownload < 0)
                {
                    Dialogs.InfoDialogShow(page, TranslatedText.genericTitleError, TranslatedText.genericErrorResponse);
                    ResetTimerProperties(true);
                    return false;
                }

                TaskCompletionSource<bool> tcsSiteCount = new TaskCompletionSource<bool>();

                // More than 300 sites ask the user to confirm, and the prompt shows the count. 300
                // or fewer sites go ahead without asking.
                if(numberOfSitesToDownload > LARGE_DOWNLOAD_NUMBER_OF_SITES)
                {
                    await Dialogs.YesNoDialogShow(page, TranslatedText.settingsSyncTitle, string.Format(TranslatedText.settingsSyncPromptSiteCount, numberOfSitesToDownload),
                                                  () => tcsSiteCount.TrySetResult(true),
                                                  () => tcsSiteCount.TrySetResult(false));
                }
                else
                {
                    tcsSiteCount.TrySetResult(true);
                }

                if(await tcsSiteCount.Task)
                {
                    // Once confirmed, the local site table is emptied and the sync time reset to 0
                    // before the download. While the download runs, GetCurrentLoggerLocation
                    // therefore treats every stored deployment as recent.
                    LibrarySQLiteDatabase.DeleteAllItemsFromTable("DatabaseLoggers");
                    Helpers.Settings.TimeOfLastServerSync = 0;

                    // The timeout grows with the count: 50 sites give (50 × 20 + 10) × 1000 =
                    // 1,010,000 ms. The timer starts at once and then fires every 20 seconds to
                    // update the loading text.
                    int timeout = (numberOfSitesToDownload * DOWNLOAD_SECONDS_PER_SITE + 10) * SECOND_TO_MS;
                    SyncTimer.Change(0, 20000);

                    if(await GetAllSiteDetails(page, () => Dialogs.InfoDialogShow(page, TranslatedText.genericTitleError, TranslatedText.settingsDialogErrorSyncFail), timeout))
                    {
                        ResetTimerProperties(true);
                        // Only a successful download records a new sync time, in the local-epoch
                        // form that GetCurrentLoggerLocation's filter compares against.
                        Helpers.Settings.TimeOfLastServerSync = (int)GetLocalUnixTimestamp();
                        Dialogs.InfoDialogShow(page, TranslatedText.settingsSyncTitle, TranslatedText.settingsDialogInfoSyncSuccess);
                        return true;
                    }
                }

                ResetTimerProperties(true);
                return false;
            });
        }

        /// <summary>
        /// Created stopped. SynchroniseTheDatabase starts it, and ResetTimerProperties stops it
        /// again.
        /// </summary>
        private static readonly Timer SyncTimer = new Timer(TimerCallbackSync, null, Timeout.Infinite, Timeout.Infinite);
        /// <summary>
        /// Shared lamp state, true while the light is on. ToggleLamp flips it, and the scan result
        /// handler reads it to switch the lamp off.
        /// </summary>
        private static bool toggleLamp;
        /// <summary>
        /// Counts timer ticks since the last reset; TimerCallbackSync picks its message from this
        /// count.
        /// </summary>
        private static int timerCount;
        /// <summary>
        /// With a 20-second period starting immediately, ticks 0, 1, 3 and 5 fall at 0, 20, 60 and
        /// 100 seconds, and each shows a new waiting message. Other ticks only advance the count,
        /// so the last message stays until the timer is reset.
        /// </summary>
        private static void TimerCallbackSync(object state)
        {
            switch(timerCount)
            {
                case 0:
                    DisplayUploadingMessage(TranslatedText.settingsLoadingSyncState, TranslatedText.settingsSyncLoadingAwaitingResponse);
                    break;

                case 1:
                    DisplayUploadingMessage(TranslatedText.settingsLoadingSyncState, TranslatedText.settingsSyncLoadingAwaitingResponse2);
                    break;

                case 3:
                    DisplayUploadingMessage(TranslatedText.settingsLoadingSyncState, TranslatedText.settingsSyncLoadingAwaitingResponse3);
                    break;

                case 5:
                    DisplayUploadingMessage(TranslatedText.settingsLoadingSyncState, TranslatedText.settingsSyncLoadingAwaitingResponse4);
                    break;
            }

            timerCount++;
        }

        /// <summary>
        /// Stops the sync timer and zeroes the tick count, so the next sync starts again from the
        /// first waiting message. The loading dialog is dismissed only when asked.
        /// </summary>
        private static void ResetTimerProperties(bool dismissLoadingDialog)
        {
            if(dismissLoadingDialog)
            {
                DismissLoadingDialog();
            }

            SyncTimer.Change(Timeout.Infinite, Timeout.Infinite);
            timerCount = 0;
        }

        /// <summary>
        /// Flips the shared lamp state, then applies it to the light and, when one is given, to the
        /// overlay icon.
        /// </summary>
        private static void ToggleLamp(TintedImage imageIcon = null)
        {
            toggleLamp = !toggleLamp;

            SetFlashIcon(imageIcon);
        }

        /// <summary>
        /// Switches the light to match toggleLamp. For a given icon it shows the on icon tinted
        /// gold or the off icon tinted white.
        /// </summary>
        private static void SetFlashIcon(TintedImage imageIcon = null)
        {
            if(toggleLamp)
            {
                lamp.TurnOn();

                if(imageIcon != null)
                {
                    imageIcon.Source = GetIconPath("FlashOnIcon");
                    imageIcon.TintColor = Color.Gold;
                }
            }
            else
            {
                lamp.TurnOff();

                if(imageIcon != null)
                {
                    imageIcon.Source = GetIconPath("FlashOffIcon");
                    imageIcon.TintColor = Color.White;
                }
            }
        }

        /// <summary>
        /// Builds the developer-mode scanner overlay as three rows in a 1:2:1 ratio. Translucent
        /// black bands sit above and below a clear middle row crossed by a thin red line, and each
        /// band holds one centred text. A flash icon sits at the bottom-right of the top band and
        /// is hidden unless flashButton is true.
        /// </summary>
        private static Grid SetScanPageOverlay(string topTextStr, string bottomTextStr, bool flashButton)
        {
            Grid overGrid = new Grid
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            overGrid.RowDefinitions.Add(new RowDefinition
            {
                Height = new GridLength(1, GridUnitType.Star)
            });
            overGrid.RowDefinitions.Add(new RowDefinition
            {
                Height = new GridLength(2, GridUnitType.Star)
            });
            overGrid.RowDefinitions.Add(new RowDefinition
            {
                Height = new GridLength(1, GridUnitType.Star)
            });

            overGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star)
            });

            //SIDES
            overGrid.Children.Add(new BoxView
            {
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.Black,
                Opacity = .7
            }, 0, 0);
            overGrid.Children.Add(new BoxView
            {
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.Black,
                Opacity = .7
            }, 0, 2);

            overGrid.Children.Add(new BoxView
            {
                //That red box thingy no one knows what it really does, but it makes the app feel scan-y
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HeightRequest = 3.0,
                BackgroundColor = Color.Red,
                Opacity = .6
            }, 0, 1);

            Label topText = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                Text = topTextStr,
                TextColor = Color.White
            };
            overGrid.Children.Add(topText, 0, 0);

            Label bottomText = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                Text = bottomTextStr,
                TextColor = Color.White
            };
            overGrid.Children.Add(bottomText, 0, 2);

            TintedImage flash = new TintedImage
            {
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.End,
                Source = GetIconPath("FlashOffIcon"),
                TintColor = Color.White,
                IsVisible = flashButton
            };

            // Tapping the icon toggles the lamp and updates this same icon.
            flash.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() =>
                {
                    ToggleLamp(flash);
                })
            });

            overGrid.Children.Add(flash, 0, 0);

            return overGrid;
        }

        /// <summary>
        /// Opens the barcode scanner once the camera permission is granted. Without it, a dialog is
        /// shown, the loading dialog is dismissed and no page is pushed. Developer mode uses the
        /// custom overlay with the flash button; otherwise the library's default overlay shows the
        /// same texts. Results from the camera and from the manual search page both reach
        /// onScanResult, and onPageDisappearing runs whenever the scanner page disappears.
        /// </summary>
        public static async Task OpenScanPage(Page page, Action onPageDisappearing, Action<ZXing.Result> onScanResult)
        {
            PermissionState permissions = await ValidatePermissionsAsync(false, false, true, false);

            if(!permissions.HasFlag(PermissionState.CameraEnabled))
            {
                InfoDialogShow(page, TranslatedText.genericTitleScan, TranslatedText.loginDialogErrorPermissionsRequired);
                DismissLoadingDialog();
                return;
            }

            Grid customOverlayView;

            if(Helpers.Settings.ShowDevToolsSettings)
            {
                customOverlayView = SetScanPageOverlay(TranslatedText.scanTopTextLine1 + "\n" + TranslatedText.scanTopTextLine2,
                                                       " - " + TranslatedText.scanBottomTextHelp + " -\n" + TranslatedText.scanBottomTextLine1 + "\n" +
                                                       TranslatedText.scanBottomTextLine2, true);
            }
            else
            {
                var customOverlay = new ZXingDefaultOverlay
                {
                    TopText = TranslatedText.scanTopTextLine1 + "\n" + TranslatedText.scanTopTextLine2,
                    BottomText = " - " + TranslatedText.scanBottomTextHelp + " -\n" + TranslatedText.scanBottomTextLine1 + "\n" +
                                 TranslatedText.scanBottomTextLine2
                };

                customOverlayView = customOverlay;
            }

            ZXingScannerPage scanPage = new ZXingScannerPage(
                new ZXing.Mobile.MobileBarcodeScanningOptions
                {
                    AutoRotate = true
                },
                customOverlayView)
            {
                Title = TranslatedText.genericTitleScan,
            };

            // The secondary Search item opens PageScanSearch. Its selected item is delivered
            // through the same onScanResult callback as a scan.
            ToolbarItem searchItem = new ToolbarItem("Search", GetIconPath("SearchIcon"),
                                                     () =>
                                                     {
                                                         PageScanSearch scanSearch = new PageScanSearch
                                                         {
                                                             OnItemSelected = onScanResult
                                                         };
                                                         page.Navigation.PushAsync(scanSearch);
                                                     },
                                                     ToolbarItemOrder.Secondary, 0);

            scanPage.ToolbarItems.Add(searchItem);

            NavigationPage.SetBackButtonTitle(scanPage, string.Empty);
            // Runs on every disappearance of the scanner page, including when another page is
            // pushed over it.
            scanPage.Disappearing += (o, a) =>
            {
                onPageDisappearing?.Invoke();
            };

            scanPage.OnScanResult += result1 =>
            {
                // The lamp is switched off before the result is handed on, so it does not stay lit
                // after a scan.
                if(toggleLamp)
                {
                    ToggleLamp();
                }

                onScanResult?.Invoke(result1);
            };

            await page.Navigation.PushAsync(scanPage);
        }

        /// <summary>
        /// Android uses the bare "Name.png". iOS puts each icon in a folder named after the text
        /// before "Icon", so "FlashOnIcon" becomes "FlashOn/FlashOnIcon.png". Other platforms get
        /// an empty string. Every name passed in this class contains "Icon", which the iOS branch
        /// needs.
        /// </summary>
        public static string GetIconPath(string iconName)
        {
            if(string.IsNullOrWhiteSpace(iconName))
            {
                return string.Empty;
            }

            switch(Device.RuntimePlatform)
            {
                case Device.Android:
                    return iconName + ".png";

                case Device.iOS:
                    return iconName.Substring(0, iconName.IndexOf("Icon")) + "/" + iconName + ".png";

                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Shows the map page and completes when the user picks a position, picks a site or
        /// cancels. It returns the chosen Position, the chosen SiteDetails when site selection is
        /// allowed, or null on cancel. A missing centre becomes latitude 0, longitude 0.
        /// </summary>
        public static async Task<object> DisplayMap(Page page, Position centredPosition = null, bool allowSiteSelection = false)
        {
            bool isReturnPosition = true;
            SiteDetails returnedSiteDetails = null;

            if(centredPosition == null)
            {
                centredPosition = new Position(0.0d, 0.0d);
            }

            TaskCompletionSource<bool> tcsMap = new TaskCompletionSource<bool>();

            PageMap pageMap = new PageMap(true, allowSiteSelection)
            {
                CenterPosition = new Xamarin.Forms.Maps.Position(centredPosition.Latitude, centredPosition.Longitude)
            };

            // TrySetResult keeps only the first outcome, so any later selection or cancel is
            // ignored.
            pageMap.OnPositionSelected += (lat, lon) =>
            {
                centredPosition = new Position(lat, lon);
                tcsMap.TrySetResult(true);
            };

            if(allowSiteSelection)
            {
                pageMap.MapDescription = TranslatedText.mapDescriptionSiteSelection;
                pageMap.MapInteractionType = PageMap.InteractionType.LIFT_SHIFT_SITE_POSITION_SET;
                pageMap.OnSiteSelected += siteDetails =>
                {
                    returnedSiteDetails = siteDetails;
                    isReturnPosition = false;
                    tcsMap.TrySetResult(true);
                };
            }
            else
            {
                pageMap.MapDescription = TranslatedText.mapDescriptionPosition;
                pageMap.MapInteractionType = PageMap.InteractionType.NEW_INSTALLATION_POSITION_SET;
            }

            pageMap.OnMapPageCancelled += () =>
            {
                tcsMap.TrySetResult(false);
            };

            // The page push runs on the main thread, and the loading dialog is dismissed once the
            // page is on the stack.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await page.Navigation.PushAsync(pageMap);
                DismissLoadingDialog();
            });

            // false comes only from the cancel handler.
            if(!await tcsMap.Task)
            {
                return null;
            }

            if(isReturnPosition)
            {
                return centredPosition;
            }

            return returnedSiteDetails;
        }

        /// <summary>
        /// True when the Java file object reports a file or a readable path, or failing that when
        /// System.IO finds a file at that path. Blank paths return false. The using block disposes
        /// the Java wrapper after the check.
        /// </summary>
        public static bool FileExist(string pathname)
        {
            if(string.IsNullOrWhiteSpace(pathname))
            {
                return false;
            }
            bool result;
            using(Java.IO.File file = new Java.IO.File(pathname))
            {
                result = file.IsFile || file.CanRead();
            }

            return result || System.IO.File.Exists(pathname);
        }

        /// <summary>
        /// Decodes the sms number and returns the correct device type
        /// </summary>
        /// <param name="siteDetails">Must have non-null/empty smsNumber</param>
        /// <returns></returns>
        public static DeviceType GetDeviceType(SiteDetails siteDetails)
        {
            if(siteDetails == null || string.IsNullOrWhiteSpace(siteDetails.SmsNumber))
            {
                // NO_DEVICE marks a missing site or SMS number, which keeps it apart from UNKNOWN
                // for numbers that match nothing.
                return DeviceType.NO_DEVICE;
            }

            // The prefix tests run in the same order as in AddSiteDeviceTypesToList, so a number
            // gets a matching label and type. Several recognised prefixes still map to UNKNOWN.
            // When no prefix matches, the first lookup entry whose firmware or product occurs in
            // the logger type decides: its id is parsed and cast, so "1003" gives PERMALOG.
            string sms = siteDetails.SmsNumber;
            string deviceType = siteDetails.LoggerType;

            if(sms.StartsWith("4406400")) //36 Permalog E-T  37 Permalog EM-ET
                return DeviceType.PERMALOG;
            if(sms.StartsWith("4454900")) //17 Smartlog-T (not Recorders) 18 LoLog-R (not Watertrackers)
                return DeviceType.SMARTLOG;
            if(sms.StartsWith("44110450")) //Lolog Watertrackers
                return DeviceType.LOLOG_R;
            if(sms.StartsWith("4414300")) //Permanet Hawk
                return DeviceType.UNKNOWN;
            if(sms.StartsWith("4413800")) //90 PERMANET_COMLOG_MK2 new
                return DeviceType.PERMANET_COMLOG_MK2;
            if(sms.StartsWith("4410200")) //12 Multilog LX 
                return DeviceType.MULTILOG_LX;
            if(sms.StartsWith("4410300")) //11 Multilog
                return DeviceType.MULTILOG;
            if(sms.StartsWith("4456700")) //154 Wi5D
                return DeviceType.WI5D;
            if(sms.StartsWith("4420829")) //Pulse Tx F1
                return DeviceType.RTL_PULSE_TX_1;
            if(sms.StartsWith("4420830")) //Temp Tx F1
                return DeviceType.RTL_TEMP_TX_1;
            if(sms.StartsWith("4420831")) //Pulse & Temp Tx - Mk2?
                return DeviceType.UNKNOWN;
            if(sms.StartsWith("4420832")) //Pulse Tx Mk2
                return DeviceType.RTL_PULSE_TX_2;
            if(sms.StartsWith("4420833")) //Analogue Tx Mk2
                return DeviceType.UNKNOWN;
            if(sms.StartsWith("4420834")) //Thermocouple Tx Mk2
                return DeviceType.UNKNOWN;
            if(sms.StartsWith("4420836")) //Alarm monitor Tx
                return DeviceType.UNKNOWN;
            if(sms.StartsWith("4420822")) //Legionella flushing unit Tx
                return DeviceType.UNKNOWN;
            if(sms.StartsWith("4420841")) //Mk III cell which are temp readers
                return DeviceType.RTL_TEMP_TX_2;
            if(sms.StartsWith("4420842")) //Mk III cell which are pulse readers
                return DeviceType.RTL_PULSE_TX_2;

            //logic to retrieve software which isn't one of the legacy SMS/FSEQ deployments. 
            //e.g. The software and productname recorded on the server
            if(!string.IsNullOrWhiteSpace(deviceType) && Credentials.arrayOfSoftwareLookup != null)
            {
                foreach(Credentials.SoftwareLookup lookup in Credentials.arrayOfSoftwareLookup)
                {
                    if(deviceType.Contains(lookup.firmware) ||
                       (!string.IsNullOrWhiteSpace(lookup.product) && deviceType.Contains(lookup.product)))
                    {
                        // The cast does not check for a declared member, so an id outside the enum
                        // comes back as that raw number, and an id that fails to parse gives 0.
                        _ = int.TryParse(lookup.id, out int devType);
                        return (DeviceType)devType;
                    }
                }
            }

            return DeviceType.UNKNOWN;
        }

        /// <summary>
        /// Outside developer mode every device type gets the location-access icon. In developer
        /// mode NO_DEVICE gets a cross, the four COMLog variants share one product icon, and every
        /// other type gets a tick. The cast relies on FileImageSource's conversion from a path
        /// string.
        /// </summary>
        public static FileImageSource GetIconForDeviceType(DeviceType deviceType)
        {
            if(!Helpers.Settings.ShowDevToolsSettings)
            {
                return (FileImageSource)GetIconPath("LocationAccessIcon");
            }

            if(deviceType == DeviceType.NO_DEVICE)
            {
                return (FileImageSource)GetIconPath("CrossIcon");
            }

            if(deviceType == DeviceType.PERMANET_COMLOG_MK1_2
               || deviceType == DeviceType.PERMANET_COMLOG_MK1_1
               || deviceType == DeviceType.PERMANET_COMLOG_MK1_3
               || deviceType == DeviceType.PERMANET_COMLOG_MK2)
            {
                return (FileImageSource)GetIconPath("ProductDXmicIcon");
            }

            return (FileImageSource)GetIconPath("TickIcon");
        }

        /// <summary>
        /// Gives seconds since the Unix epoch as if the local wall clock were UTC. At UTC+2, a
        /// moment of 10:00 UTC gives the value for 12:00 UTC. The sum is taken in long before the
        /// cast to uint.
        /// </summary>
        public static uint GetLocalUnixTimestamp()
        {
            DateTimeOffset currentDate = DateTimeOffset.Now;
            return (uint)(currentDate.ToUnixTimeSeconds() + currentDate.Offset.TotalSeconds);
        }
        
        /// <summary>
        /// Plain UTC seconds since the epoch, cast to uint.
        /// </summary>
        public static uint GetUtcUnixTimestamp()
        {
            return (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        /// <summary>
        /// Converts the provided utc timestamp including local time offset.
        /// This sets the returned unix epoch to the local epoch as if UTC were the local time
        /// </summary>
        /// <param name="utcTimestamp"></param>
        /// <returns></returns>
        public static uint GetUtcTimestampAsLocal(uint utcTimestamp)
        {
            // Adds the device's current UTC offset to the given stamp. With an offset of +3600 s,
            // a stamp of 1000 becomes 4600.
            return (uint)(utcTimestamp + (long)DateTimeOffset.Now.Offset.TotalSeconds);
        }

        /// <summary>
        /// Asks for confirmation, then empties the three logger tables and removes every photo. It
        /// reports success only after re-reading them: both logger lists must be non-null and empty
        /// and the photo collection empty. Any leftover row or photo shows the failure message and
        /// returns false. A cancelled prompt returns false with nothing removed.
        /// </summary>
        public static async Task<bool> ClearDatabase(Page currentPage, IPhotoRepository photoRepository)
        {
            if(!await currentPage.DisplayAlert(TranslatedText.toolbarReadClearDatabase, TranslatedText.dialogWarningDatabaseClear, TranslatedText.genericButtonOk, TranslatedText.genericButtonCancel))
            {
                return false;
            }

            LibrarySQLiteDatabase.DeleteAllItemsFromTable("DatabaseLoggers");
            LibrarySQLiteDatabase.DeleteAllItemsFromTable("ScannedLoggers");
            LibrarySQLiteDatabase.DeleteAllItemsFromTable("SwappedLoggers");

            // PhotoManager gets the repository and the iOS flag. The photos are read back through
            // the same repository afterwards to check the removal.
            PhotoManager photoManager = new PhotoManager(photoRepository, App.Instance.IsOnIOS);
            photoManager.RemoveAllPhotos();

            List<LoggerInfo> scannedLoggers = LibrarySQLiteDatabase.GetLoggersFromTable("ScannedLoggers");
            List<LoggerInfo> swappedLoggers = LibrarySQLiteDatabase.GetLoggersFromTable("SwappedLoggers");
            ObservableCollection<ViewModelPhotoList> photos = photoRepository.GetAll();

            if(scannedLoggers != null && scannedLoggers.Count == 0 && photos is { Count: 0 } && swappedLoggers is { Count: 0 })
            {
                InfoDialogShow(currentPage, TranslatedText.genericTitleDatabase, TranslatedText.dialogInfoClearSuccessful);
                return true;
            }

            InfoDialogShow(currentPage, TranslatedText.genericTitleDatabase, TranslatedText.dialogErrorClearFailed);
            return false;

        }

        /// <summary>
        /// Anything longer than eight characters counts as an SMS number: "123456789" does,
        /// "12345678" does not. The argument must not be null.
        /// </summary>
        internal static bool IsSmsNumber(string number)
        {
        return number.Length > 8;
        }

        /// <summary>
        /// A site id longer than 32 characters starts an alert and returns true. The alert is not
        /// awaited, so the caller carries on while it shows. Blank ids return false.
        /// </summary>
        internal static bool IsSiteIdTooLong(Page page, string siteId)
        {
            if(!string.IsNullOrWhiteSpace(siteId) && siteId.Length > 32)
            {
                _ = page.DisplayAlert(TranslatedText.genericTitleError, TranslatedText.DialogErrorSiteIdTooLong, TranslatedText.genericButtonOk);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Looks up the stored site keyed by this SMS number and returns its logger id, or 0 when
        /// no site is stored.
        /// </summary>
        public static int GetLoggerIdFromSms(string smsNumber)
        {
            SiteDetails tempDeployment = LibrarySQLiteDatabase.GetItemFromTable<SiteDetails>(smsNumber);

            if(tempDeployment != null)
            {
                return tempDeployment.LoggerId;
            }

            return 0;
        }

        /// <summary>
        /// function to display a message box (popup) on the page 'page' with title 'title' and message 'message'. 
        /// </summary>
        public static void InfoDialogShow(Page page, string title, string message)
        {
            Dialogs.InfoDialogShow(page, title, message);
        }

        /// <summary>
        /// function to dismiss a message box (popup) 
        /// </summary>
        private static void DismissLoadingDialog()
        {
            Dialogs.DismissLoadingDialog();
        }

        /// <summary>
        /// Puts the state and the status on separate lines of the loading dialog.
        /// SynchroniseTheDatabase's background task and the sync timer's callbacks call this off
        /// the UI thread.
        /// </summary>
        public static void DisplayUploadingMessage(string state, string status)
        {
            Dialogs.LoadingDialogSetText(state + "\n" + status);
        }
    }
}
