using System;
using System.IO;
using System.Linq;

namespace LANLAVIO.MobileStorage
{
    public static class CrossMobileStorage
    {
        public static IMobileStorage Current { get; } = new MobileStorageImplementation();
    }

    /// <summary>
    /// The app's own storage is the Personal folder. The shared storage is the root that the
    /// platform names in EXTERNAL_STORAGE (Android sets it for every app, for example
    /// "/storage/emulated/0"); without it there is no shared storage and nothing to migrate.
    /// A folder given as a full path is matched in the other storage by its last name.
    /// </summary>
    internal class MobileStorageImplementation : IMobileStorage
    {
        private const string SHARED_STORAGE_VARIABLE = "EXTERNAL_STORAGE";

        public bool RequiresMigration(string folder)
        {
            var legacyPath = GetFolderPath(folder, true);
            if (string.IsNullOrEmpty(legacyPath) || !Directory.Exists(legacyPath))
            {
                return false;
            }

            return Directory.EnumerateFileSystemEntries(legacyPath).Any();
        }

        public string GetFolderPath(string folder, bool legacyStorage)
        {
            if (string.IsNullOrWhiteSpace(folder))
            {
                throw new ArgumentException("Value cannot be null or whitespace.", nameof(folder));
            }

            var name = Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            var appPath = Path.IsPathRooted(folder)
                ? folder
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), name);

            if (!legacyStorage)
            {
                return appPath;
            }

            var sharedRoot = Environment.GetEnvironmentVariable(SHARED_STORAGE_VARIABLE);
            if (string.IsNullOrWhiteSpace(sharedRoot))
            {
                return string.Empty;
            }

            // When the shared root holds the app's own folder there is no separate old folder, and
            // the app's folder must never be taken for it.
            var legacyPath = Path.Combine(sharedRoot, name);
            return SamePath(legacyPath, appPath) ? string.Empty : legacyPath;
        }

        public void Migrate(string folder, bool legacyStorage)
        {
            var source = GetFolderPath(folder, legacyStorage);
            var target = GetFolderPath(folder, !legacyStorage);
            if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(target) || !Directory.Exists(source))
            {
                return;
            }

            MoveContents(source, target);
        }

        /// <summary>
        /// File by file, because the two storages can be different volumes, where a directory
        /// cannot be moved in one step. A file that already exists in the target is newer and is
        /// kept; its old copy stays in the source.
        /// </summary>
        private static void MoveContents(string source, string target)
        {
            Directory.CreateDirectory(target);

            foreach (var file in Directory.GetFiles(source))
            {
                var destination = Path.Combine(target, Path.GetFileName(file));
                if (!File.Exists(destination))
                {
                    File.Move(file, destination);
                }
            }

            foreach (var directory in Directory.GetDirectories(source))
            {
                MoveContents(directory, Path.Combine(target, Path.GetFileName(directory)));
                if (!Directory.EnumerateFileSystemEntries(directory).Any())
                {
                    Directory.Delete(directory);
                }
            }
        }

        private static bool SamePath(string first, string second)
        {
            return string.Equals(Path.GetFullPath(first).TrimEnd(Path.DirectorySeparatorChar),
                                 Path.GetFullPath(second).TrimEnd(Path.DirectorySeparatorChar),
                                 StringComparison.Ordinal);
        }
    }
}
