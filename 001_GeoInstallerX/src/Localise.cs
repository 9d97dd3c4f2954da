/*
 * Chooses the UI language and resolves localized text. Initialise takes an explicit language, else
 * the saved app setting, else the device culture from the platform's ILocalise service, falling
 * back to "en", then has TranslatedText load its strings. TextString reads keys from a
 * platform-specific ResX resource set, created on first use, in the current language.
 */
using System;
using System.Reflection;
using System.Resources;
using Xamarin.Forms;

[assembly: Dependency(typeof(GeoInstallerX.Localise))]
namespace GeoInstallerX
{
    public class Localise
    {
        private static string netLanguage = string.Empty;

        private static ResourceManager manager = null;

        public static void Initialise(string language = null)
        {
            if (language == null)
                netLanguage = !string.IsNullOrWhiteSpace(Helpers.Settings.AppLanguageSettings) ? Helpers.Settings.AppLanguageSettings : GetCurrentDeviceLanguage();
            else
                netLanguage = language;
            if (string.IsNullOrWhiteSpace(netLanguage))
                netLanguage = "en";
            TranslatedText.GetStringsForLanguage();
        }

        public static string GetCurrentDeviceLanguage()
        {
            return DependencyService.Get<ILocalise>(DependencyFetchTarget.GlobalInstance).GetCurrentCultureInfo();
        }

        /// <summary>
        /// A blank key falls back to the device language. The language stays switched even when
        /// this returns false; true only if "TestString" resolves to "TestIsValid".
        /// </summary>
        public static bool SetLanguage(string languageKey)
        {
            if (string.IsNullOrWhiteSpace(languageKey))
                languageKey = GetCurrentDeviceLanguage();
            netLanguage = languageKey;
            try
            {
                if (TextString("TestString") == "TestIsValid")
                    return true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e?.Message);
            }
            return false;
        }

        public static string TextString(string key)
        {
            if (manager == null)
            {
                if (Device.RuntimePlatform == Device.Android)
                {
                    manager = new ResourceManager("GeoInstallerX.Droid.ResX.AppResources", typeof(Localise).GetTypeInfo().Assembly);
                }
                else if (Device.RuntimePlatform == Device.iOS)
                {
                    manager = new ResourceManager("GeoInstallerX.iOS.ResX.AppResources", typeof(Localise).GetTypeInfo().Assembly);
                }
            }

            // A key with no text gives "[MISSING TEXT] key" instead of null.
            string rString = manager.GetString(key, new System.Globalization.CultureInfo(netLanguage));

            if (string.IsNullOrWhiteSpace(rString))
            {
                return $"[MISSING TEXT] {key}";
            }
            // Turns the two-character text \n into a real line break and \" into a quote, so
            // "A\nB" shows on two lines.
            return rString.Replace("\\n", Environment.NewLine).Replace("\\\"", "\"");
        }
    }
}
