using SQLite;

namespace GeoInstallerX
{
    /// <summary>
    /// One row of the UserSettings table, keyed on Username, UsernameId and Key. DateSet is in
    /// Unix seconds.
    /// </summary>
    [Table(LibrarySQLiteDatabase.TableNameUserSettings)]
    public class UserSetting
    {
        public string Username { get; set; }
        public int UsernameId { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public uint DateSet { get; set; }
        public bool Uploaded { get; set; }
    }
}
