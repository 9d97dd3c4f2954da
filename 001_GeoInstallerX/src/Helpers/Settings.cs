using Plugin.Settings;
using Plugin.Settings.Abstractions;
using System;

namespace GeoInstallerX.Helpers
{
    /// <summary>
    /// This is the Settings static class that can be used in your Core solution or in any
    /// of your client applications. All settings are laid out the same exact way with getters
    /// and setters.
    /// </summary>
    public static class Settings
    {
        private static readonly string SettingsDefault = string.Empty;

        #region Setting Constants

        /// <summary>
        /// Each key names an entry in Application.Properties. Renaming a key loses the value
        /// already stored under the old name.
        /// </summary>
        private const string SettingsKey = "settings_key";
        private const string UploadOnSave = "UploadOnSave";
        private const bool UploadOnSaveDefault = true;
        private const string UploadByMobileData = "UploadByMobileData";
        private const bool UploadByMobileDataDefault = true;
        private const string SetAddressAutomatically = "SetAddressAutomatically";
        private const bool SetAddressAutomaticallyDefault = true;
        private const string AddressPrefix = "AddressPrefix";
        private static readonly string AddressPrefixDefault = string.Empty;
        private const string SiteIdPrefix = "SiteIdPrefix";
        private static readonly string SiteIdPrefixDefault = string.Empty;
        private const string SiteIdGenerate = "SiteIdGenerate";
        private const bool SiteIdGenerateDefault = false;
        private const string LastSynchronise = "LastSynchronise";
        /// <summary>
        /// 0 is both the default and what a missing entry reads as, so it stands for no recorded
        /// synchronisation.
        /// </summary>
        private const int LastSynchroniseDefault = 0;
        private const string AppLanguage = "AppLanguage";
        private static readonly string AppLanguageDefault = string.Empty;
        private const string ShowDevTools = "ShowDevTools";
        private const bool ShowDevToolsDefault = false;
        private const string SimulateCustomSim = "SimulateCustomSim";
        private const bool SimulateCustomSimDefault = false;

        #endregion

        /// <summary>
        /// Only the app version, build and environment values go through the Plugin.Settings store.
        /// Every other setting here lives in Xamarin.Forms Application.Properties, so the two
        /// groups are kept apart.
        /// </summary>
        private static ISettings AppSettings => CrossSettings.Current;

        #region Setting DLLs Constants

        private const string APP_VERSION_STRING_KEY = "appVersion";
        private const string APP_BUILD_KEY = "appBuild";
        private const string ENVIRONMENT_KEY = "environment";
        public const int ENVIRONMENT_DEFAULT = 0;

		#endregion

        /// <summary>
        /// The values EnvironmentType holds once an environment is chosen. They match
        /// PageTabs.EnvironmentType, so the setting can be cast to that enum; 0 is no choice yet.
        /// </summary>
        public static class EnvironmentTypes
        {
            public const int CLEAN = 1;
            public const int SEWER = 2;
            public const int ENERGY = 3;
            public const int OTHER = 4;
        }

		/// <summary>
		/// Gets or sets the general settings string.
		/// There is no data initially for this property.
		/// </summary>
		/// <value>The value of the setting.</value>
		public static String GeneralSettings  
        {
            get { return GetSettingFromKey(SettingsKey, SettingsDefault); }
            set { AddOrUpdateSettingForKey(SettingsKey, value); }
        }
        
        /// <summary>
        /// Get or sets the if the data should automatically be uploaded when the logger data is saved.
        /// Default Value: true
        /// </summary>
        public static bool UploadOnSaveSettings
        {
            get { return GetSettingFromKey(UploadOnSave, UploadOnSaveDefault); }
            set { AddOrUpdateSettingForKey(UploadOnSave, value); }
        }

        /// <summary>
        /// Gets or sets if the mobile data should be allowed to be uploaded.
        /// Default Value: true
        /// </summary>
        public static bool UploadByMobileDataSettings
        {
            get { return GetSettingFromKey(UploadByMobileData, UploadByMobileDataDefault); }
            set { AddOrUpdateSettingForKey(UploadByMobileData, value); }
        }

        /// <summary>
        /// Gets or sets if the logger address should be automatically set if
        /// a response was loaded.
        /// </summary>
        public static bool SetAddressAutomaticallySettings
        {
            get { return GetSettingFromKey(SetAddressAutomatically, SetAddressAutomaticallyDefault); }
            set { AddOrUpdateSettingForKey(SetAddressAutomatically, value); }
        }

        /// <summary>
        /// Gets or sets what prefix should be made on logger addresses.
        /// Default Value: empty string
        /// </summary>
        public static string AddressPrefixSettings
        {
            get { return GetSettingFromKey(AddressPrefix, AddressPrefixDefault); }
            set { AddOrUpdateSettingForKey(AddressPrefix, value); }
        }

        /// <summary>
        /// Gets or sets what SiteIdPrefix should be used if
        /// a prefix does not exist in the server response.
        /// </summary>
        public static string SiteIdPrefixSettings
        {
            get { return GetSettingFromKey(SiteIdPrefix, SiteIdPrefixDefault); }
            set { AddOrUpdateSettingForKey(SiteIdPrefix, value); }
        }

        /// <summary>
        /// Gets or sets if a new SiteId should automatically be
        /// generated or left empty on a new deployment entry.
        /// Default Value: false
        /// </summary>
        public static bool SiteIdGenerateSettings
        {
            get { return GetSettingFromKey(SiteIdGenerate, SiteIdGenerateDefault); }
            set { AddOrUpdateSettingForKey(SiteIdGenerate, value); }
        }

        /// <summary>
        /// Gets or sets the language of the app.
        /// Default Value: empty string
        /// </summary>
        public static string AppLanguageSettings
        {
            get { return GetSettingFromKey(AppLanguage, AppLanguageDefault); }
            set { AddOrUpdateSettingForKey(AppLanguage, value); }
        }

        /// <summary>
        /// Gets or sets the server download logger information last time
        /// when logger data and details where synchronised.
        /// <para>
        /// Default value is 0, which represents UNIX seconds time when synchronised
        /// </para>
        /// </summary>
        /// <value>The time of last server sync.</value>
        public static Int32 TimeOfLastServerSync
        {
            // Write this only as an Int32 of UNIX seconds. Reading casts the stored object
            // straight to Int32.
            get { return GetSettingFromKey(LastSynchronise, LastSynchroniseDefault); }
            set { AddOrUpdateSettingForKey(LastSynchronise, value); }
        }

        /// <summary>
        /// Gets or sets if the app is required to show developer tools.
        /// </summary>
        public static bool ShowDevToolsSettings
        {
            get { return false; }
            set { AddOrUpdateSettingForKey(ShowDevTools, value); }
        }

        /// <summary>
        /// Gets or sets if the app is required to simulate a Custom SIM Number.
        /// </summary>
        public static bool SimulateCustomSimSettings
        {
            get { return false; }
            set { AddOrUpdateSettingForKey(SimulateCustomSim, value); }
        }

        /// <summary>
        /// Version, build and environment bypass the helper pair below and its blank-key check.
        /// They read Plugin.Settings with their own defaults: an empty string, 0 and
        /// ENVIRONMENT_DEFAULT.
        /// </summary>
        public static String AppVersionString
        {
            get { return AppSettings.GetValueOrDefault(APP_VERSION_STRING_KEY, string.Empty); }
            set { AppSettings.AddOrUpdateValue(APP_VERSION_STRING_KEY, value); }
        }

        public static Int32 AppBuild
        {
            get { return AppSettings.GetValueOrDefault(APP_BUILD_KEY, 0); }
            set { AppSettings.AddOrUpdateValue(APP_BUILD_KEY, value); }
        }

        public static Int32 EnvironmentType
        {
            get { return AppSettings.GetValueOrDefault(ENVIRONMENT_KEY, ENVIRONMENT_DEFAULT); }
            set { AppSettings.AddOrUpdateValue(ENVIRONMENT_KEY, value); }
        }

        /// <summary>
        /// A null or blank key is ignored silently, and Application.Current must already exist.
        /// Xamarin.Forms persists Application.Properties when the app goes to sleep or
        /// SavePropertiesAsync is called, not at the moment of assignment.
        /// </summary>
        public static void AddOrUpdateSettingForKey<T>(string key, T value)
        {
            if (String.IsNullOrWhiteSpace(key))
            {
                return;
            }

            Xamarin.Forms.Application.Current.Properties[key] = value;
        }

        /// <summary>
        /// A blank key or an absent entry returns defaultReturn. A stored entry is unboxed with a
        /// direct cast, so it must have exactly type T. For example, an int stored under a key that
        /// is later read as long throws InvalidCastException.
        /// </summary>
        public static T GetSettingFromKey<T>(string key, T defaultReturn)
        {
            if (String.IsNullOrWhiteSpace(key))
            {
                return defaultReturn;
            }

            if(Xamarin.Forms.Application.Current.Properties.ContainsKey(key))
            {
                return (T)Xamarin.Forms.Application.Current.Properties[key];
            }

            return defaultReturn;

        }

    }
}
