namespace LANLAVIO.MobileStorage
{
    /// <summary>
    /// Where an app folder lives: in the app's own (scoped) storage, or in the shared storage that
    /// older versions used. The flag legacyStorage picks the shared storage.
    /// </summary>
    public interface IMobileStorage
    {
        /// <summary>
        /// True while the folder still has entries in the shared storage.
        /// </summary>
        bool RequiresMigration(string folder);

        /// <summary>
        /// The path of the folder in the shared storage (legacyStorage true) or in the app's own
        /// storage (false). Empty when the device has no shared storage.
        /// </summary>
        string GetFolderPath(string folder, bool legacyStorage);

        /// <summary>
        /// Moves the folder's files out of the storage that legacyStorage names into the other one.
        /// </summary>
        void Migrate(string folder, bool legacyStorage);
    }
}
