using System;

namespace GeoInstallerX.Migrations
{
    /// <summary>
    /// Base for one-shot upgrade steps. MigrationKey is both the settings key and the equality key,
    /// so migrations with the same version and name are treated as the same migration.
    /// </summary>
    abstract class Migration
    {
        public string Name { get; }
        public DateTime Created { get; }
        public Version VersionCreated { get; }
        /// <summary>
        /// Version 2.18 with the name "PhotoDbSchema" gives "Migration:2.18:PhotoDbSchema". Version
        /// prints only the parts it was built with, so 2.19.0 prints as "2.19.0". Renaming a
        /// migration or changing its version makes the runner treat it as not yet done.
        /// </summary>
        public string MigrationKey => $"Migration:{VersionCreated}:{Name}";

        /// <summary>
        /// Constructs a new migration, should be used by children to create their migration.
        /// </summary>
        /// <param name="name">The name of the migration, hard coded for now</param>
        /// <param name="created">The date the migration was created</param>
        /// <param name="versionCreated">Probably should be called the version it should perform on, or in which it will be added to perform on</param>
        protected Migration(string name, DateTime created, Version versionCreated)
        {
            // Whitespace-only names are rejected as well, since the name is part of the key.
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentNullException(nameof(name));

            Name = name;
            Created = created;
            VersionCreated = versionCreated ?? throw new ArgumentNullException(nameof(versionCreated));
        }


        /// <summary>
        /// Controls whether this migration should be run or not
        /// </summary>
        /// <returns></returns>
        public bool ShouldPerformMigration()
        {
            return CheckShouldProceedWithMigration();
        }

        /// <summary>
        /// Runs the migration and stores any error message. 
        /// </summary>
        /// <param name="error"></param>
        /// <returns>true on success, else false</returns>
        public bool Migrate(out Exception error)
        {
            error = null;
            // Exceptions from OnMigrate come back through error instead of being thrown, so
            // callers must check the returned bool.
            try
            {
                OnMigrate();
                return true;
            }
            catch (Exception ex)
            {
                error = ex;
                return false;
            }
        }

        /// <summary>
        /// Control whether this migration should proceed
        /// </summary>
        /// <returns></returns>
        protected abstract bool CheckShouldProceedWithMigration();

        /// <summary>
        /// Throw an exception if there is an issue
        /// </summary>
        protected abstract void OnMigrate();

        /// <summary>
        /// Object .Equals override
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            if (!(obj is Migration migration))
                return false;

            // Equality ignores Created, but the runner's sorted set orders and deduplicates by
            // Created alone.
            return this.MigrationKey == migration.MigrationKey;
        }

        /// <summary>
        /// Overriden .GetHashCode
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode() => MigrationKey.GetHashCode();

        /// <summary>
        /// Overriden .ToString
        /// </summary>
        /// <returns></returns>
        public override string ToString() => $"{MigrationKey}";
    }
}
