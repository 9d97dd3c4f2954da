// Stand-in for Xamarin.Essentials.SecureStorage, written from the app's callers (PageLogIn, Credentials).
// The served Xamarin.Essentials throws here. The values are kept in a JSON file in the app's data
// folder (Environment.SpecialFolder.Personal); there is no KeyStore on this machine, so they are not
// encrypted.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class SecureStorage
    {
        private const string FILE_NAME = "SecureStorage.json";
        private static readonly object _lock = new object();

        // The folder is looked up on each access, so a change of HOME is followed.
        private static string FilePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.Create), FILE_NAME);

        /// <summary>
        /// Null when nothing is stored under the key.
        /// </summary>
        public static Task<string> GetAsync(string key)
        {
            lock (_lock)
            {
                return Task.FromResult(Load().TryGetValue(key, out string value) ? value : null);
            }
        }

        public static Task SetAsync(string key, string value)
        {
            lock (_lock)
            {
                var values = Load();
                values[key] = value;
                Save(values);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns whether the key was there.
        /// </summary>
        public static bool Remove(string key)
        {
            lock (_lock)
            {
                var values = Load();
                if (!values.Remove(key))
                    return false;

                Save(values);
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

        private static void Save(Dictionary<string, string> values)
        {
            File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
        }
    }
}
