using System;
using System.IO;
using LANLAVIO.MobileStorage;
using Xamarin.Forms;

namespace GeoInstallerX.Migrations
{
    /// <summary>
    /// Moves the app directory into scoped storage through the storage library, then deletes the
    /// old directory.
    /// </summary>
    class ScopedStorageMigration : Migration
    {
        static readonly IMobileStorage MobileStorage = CrossMobileStorage.Current;

        public ScopedStorageMigration() : base("ScopedStorageMigration",
            new DateTime(2021, 1, 18),
            new Version(2,19,0))
        {

        }

        protected override bool CheckShouldProceedWithMigration()
        {
            // On other platforms this always returns false and no key is stored, so the check
            // repeats on each run.
            if (Device.RuntimePlatform != Device.Android)
                return false;

            bool shouldMigrate = MobileStorage.RequiresMigration(LibraryErrorLog.AppDirectory);
            System.Console.WriteLine($"Should we migrate for scoped storage: {shouldMigrate}");
            if (shouldMigrate)
                return true;

            // Could be that the app crashed before deleting the old directory
            // Which was successful, so will always try to migrate, so lets check for
            // the old directory.
            var storagePath = MobileStorage.GetFolderPath(LibraryErrorLog.AppDirectory, true);
            // Finding the old directory alone is enough to trigger a run, so a delete interrupted
            // by a crash gets finished.
            return Directory.Exists(storagePath);
        }

        protected override void OnMigrate()
        {
            System.Console.WriteLine($"ScopedStorageMigration:OnMigrate");
            MobileStorage.Migrate(LibraryErrorLog.AppDirectory, true);

            var storagePath = MobileStorage.GetFolderPath(LibraryErrorLog.AppDirectory, true);
            if (Directory.Exists(storagePath))
            {
                System.Console.WriteLine($"The old path ({storagePath}) still exists, so delete it");
                var allFiles = Directory.GetFiles(storagePath);
                if (allFiles.Length != 0)
                {
                    foreach (var file in allFiles)
                    {
                        // GetFiles returns full paths, and Path.Combine returns the second
                        // argument when it is rooted, so this deletes the file itself.
                        File.Delete(Path.Combine(storagePath, file));
                    }
                }
                // Subfolders can still hold old copies of files the app's folder already has,
                // so they go with it.
                Directory.Delete(storagePath, true);
            }
        }
    }
}
