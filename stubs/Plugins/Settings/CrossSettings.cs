// Stand-in for Plugin.Settings (Xam.Plugins.Settings), written from the app's callers
// (Helpers/Settings.cs, Migrations/MigrationRunner.cs). The values are kept in a JSON file in the
// app's data folder (Environment.SpecialFolder.Personal), so they survive a restart.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using Plugin.Settings.Abstractions;

namespace Plugin.Settings
{
    public static class CrossSettings
    {
        public static ISettings Current { get; } = new FileSettings();
    }

    internal class FileSettings : ISettings
    {
        private const string FILE_NAME = "Plugin.Settings.json";
        private readonly object _lock = new object();

        // The folder is looked up on each access, so a change of HOME is followed.
        private static string FilePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.Create), FILE_NAME);

        public string GetValueOrDefault(string key, string defaultValue) =>
            TryGet(key, out string value) ? value : defaultValue;

        public int GetValueOrDefault(string key, int defaultValue) =>
            TryGet(key, out string value) && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result) ? result : defaultValue;

        public bool GetValueOrDefault(string key, bool defaultValue) =>
            TryGet(key, out string value) && bool.TryParse(value, out bool result) ? result : defaultValue;

        public bool AddOrUpdateValue(string key, string value) => Store(key, value);

        /// <summary>
        /// Ints and bools are kept as invariant text in the JSON file and parsed back on each read,
        /// so text that does not parse gives the default. The plugin stores them as the platform's
        /// own typed preference values.
        /// </summary>
        public bool AddOrUpdateValue(string key, int value) => Store(key, value.ToString(CultureInfo.InvariantCulture));

        public bool AddOrUpdateValue(string key, bool value) => Store(key, value.ToString());

        private bool TryGet(string key, out string value)
        {
            lock (_lock)
            {
                return Load().TryGetValue(key, out value);
            }
        }

        /// <summary>
        /// Returns true when the stored value changed.
        /// </summary>
        private bool Store(string key, string value)
        {
            lock (_lock)
            {
                var values = Load();
                if (values.TryGetValue(key, out string old) && old == value)
                    return false;

                values[key] = value;
                File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
                return true;
            }
        }

        private static Dictionary<string, string> Load()
        {
            var path = FilePath;
            if (!File.Exists(path))
                return new Dictionary<string, string>();

            return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new Dictionary<string, string>();
        }
    }
}

namespace Plugin.Settings.Abstractions
{
    public interface ISettings
    {
        string GetValueOrDefault(string key, string defaultValue);

        int GetValueOrDefault(string key, int defaultValue);

        bool GetValueOrDefault(string key, bool defaultValue);

        bool AddOrUpdateValue(string key, string value);

        bool AddOrUpdateValue(string key, int value);

        bool AddOrUpdateValue(string key, bool value);
    }
}
