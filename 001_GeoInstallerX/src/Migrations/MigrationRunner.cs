/*
 * Process-wide runner that walks the registered migrations in order of creation date. It records
 * each success in the app settings, so a migration that has succeeded is skipped on later runs.
 */
using System;
using System.Collections.Generic;
using Plugin.Settings;
using Plugin.Settings.Abstractions;

namespace GeoInstallerX.Migrations
{
    class MigrationRunner
    {
        private static readonly Lazy<MigrationRunner> _instance = new Lazy<MigrationRunner>(() => new MigrationRunner());

        private readonly SortedSet<Migration> _migrations;

        internal static MigrationRunner Instance => _instance.Value;

        private MigrationRunner()
        {
            // The comparer orders by Created only, so two migrations sharing a date compare equal
            // and the second is not added to the set.
            _migrations = new SortedSet<Migration>(new ByCreationDate())
            {
                new Migration20200915PhotoDbSchema(),
                new ScopedStorageMigration()
            };
        }


        public void Run()
        {
            var settings = CrossSettings.Current;

            foreach (var migration in _migrations)
            {
                // The settings key is MigrationKey, so a changed Name or version makes the
                // migration run again.
                if (settings.GetValueOrDefault(migration.MigrationKey, false))
                    continue;

                if (!migration.ShouldPerformMigration())
                    continue;

                if (migration.Migrate(out var ex))
                {
                    settings.AddOrUpdateValue(migration.MigrationKey, true);
                    LibraryErrorLog.LogEvent("MigrationComplete",
                            new KeyValuePair<string, string>("MigrationKey", migration.MigrationKey)
                        );
                }
                else
                {
                    // No setting is written on failure, so the migration is retried on the next
                    // Run.
                    LibraryErrorLog.GenerateErrorReport(nameof(MigrationRunner), ex, $"MigrationKey: {migration.MigrationKey}");
                }
            }
        }

        private class ByCreationDate : IComparer<Migration>
        {
            public int Compare(Migration x, Migration y)
            {
                return x.Created.CompareTo(y.Created);
            }
        }
    }
}
