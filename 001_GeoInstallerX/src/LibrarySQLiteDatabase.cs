/*
 * Keeps one shared SQLite connection to a database file in the user's personal folder and offers
 * static helpers that create, migrate, read, write and clear tables for scanned logger
 * deployments, logger swaps, downloaded site records and per-user settings; photo storage is
 * handed to a photo repository on the same connection. Writes follow an update-then-insert
 * pattern: an UPDATE keyed by the table's primary key runs first, and an INSERT runs only when it
 * changed zero rows. Deployment and swap writes reset Uploaded to 0, the "for upload" queries
 * select on that flag, and UpdateUploadSuccess sets it to 1. Tables must exist, through
 * CreateTable, before other helpers touch them; most helpers catch SQLiteException, log it and
 * return -1 or null instead of throwing.
 */
using GeoInstallerX.Services.Photo;
using SQLite;
using System;
using System.Collections.Generic;
using System.IO;
using Xamarin.Forms;

namespace GeoInstallerX
{
    /// <summary>
    /// Every member is static, so all callers share the same lazily opened connection and
    /// DatabasePath.
    /// </summary>
    public class LibrarySQLiteDatabase
    {
        // Database constants
        public const string DatabaseName = "GeoInstallerLoggerTable.db";
        /// <summary>
        /// These names are the switch labels in CreateTable and UpdateUploadSuccess and the filters
        /// in GetItemsFromTable, so a caller must pass these constants exactly.
        /// </summary>
        public const string TableNameLoggers = "ScannedLoggers";
        public const string TableNamePhotos = "ScannedLoggersPhotos";
        public const string TableNameSwaps = "SwappedLoggers";
        public const string TableNameSites = "DatabaseLoggers";
        public const string TableNameUserSettings = "UserSettings";

        /// <summary>
        /// Passed as the source name to every error report raised by this class.
        /// </summary>
        private const string ClassName = "LibrarySQLiteDatabase";

        // Database query string constants
        private const string CREATE_DEPLOYED_LOGGERS_TABLE = 
            "CREATE TABLE IF NOT EXISTS " +
            $"{TableNameLoggers}" +
                "(PartNumber VARCHAR(25), " +
                "SerialNumber VARCHAR(10), " +
                "SmsNumber VARCHAR(15), " +
                "Network VARCHAR(15), " +
                "SiteId VARCHAR(20), " + 
                "SiteIdDatabase INT, " +
                "DmaId INT, " +
                "InstallAccountId INT, " +
                "Latitude FLOAT(64), " + 
                "Longitude FLOAT(64), " +
                "Address VARCHAR(128), " +
                "Notes VARCHAR(512), " +
                "PipeMaterial INT, " +
                "PipeDiameter INT, " +
                "ChamberType INT, " +
                "PosixTime INT, " +
                "IsFromSwap BOOLEAN, " +
                "IsFromMove BOOLEAN, " +
                "IsNewSite BOOLEAN, " +
                "Uploaded BOOLEAN, " +
                "PRIMARY KEY(SmsNumber));";

        /// <summary>
        /// The key is the pair of numbers, so swapping the same old logger for the same new logger
        /// again overwrites the earlier row instead of adding one.
        /// </summary>
        private const string CREATE_SWAPS_TABLE = 
            "CREATE TABLE IF NOT EXISTS " +
            $"{TableNameSwaps}" +
                "(OldSmsNumber VARCHAR(15), " +
                "NewSmsNumber VARCHAR(15), " +
                "InstallAccountId INT, " +
                "UpdateSite BOOLEAN, " +
                "PosixTime INT, " +
                "SiteIdDatabase INT, " +
                "IsOldRemoved BOOLEAN, " +
                "IsNewDeployed BOOLEAN, " +
                "Uploaded BOOLEAN, " +
                "PRIMARY KEY(OldSmsNumber, NewSmsNumber));";

        /// <summary>
        /// Keyed by SiteIdDatabase, so each site holds a single row and a later write for that site
        /// replaces its logger details.
        /// </summary>
        private const string CREATE_SITES_TABLE =
            $"CREATE TABLE IF NOT EXISTS " +
            $"{TableNameSites}" +
                "(LoggerId INTEGER, " +
                "SmsNumber VARCHAR(15), " +
                "SerialNumber VARCHAR(10), " +
                "LoggerType VARCHAR(20), " +
                "SiteId VARCHAR(20), " +
                "SiteIdDatabase INTEGER, " +
                "OwnerId INT, " +
                "SiteAddress VARCHAR(256), " +
                "SiteLatitude FLOAT(64), " +
                "SiteLongitude FLOAT(64), " +
                "SiteNotes VARCHAR(128), " +
                "LastCallIn VARCHAR(64), " +
                "PRIMARY KEY(SiteIdDatabase));";

        /// <summary>
        /// The three-column key gives each user one stored value per setting key.
        /// </summary>
        private const string CREATE_USER_SETTINGS_TABLE =
            "CREATE TABLE IF NOT EXISTS " +
            $"{TableNameUserSettings}" +
                "(Username VARCHAR(64), " +
                "UsernameId INT, " +
                "Key VARCHAR(64), " +
                "Value VARCHAR(64), " +
                "DateSet INT, " +
                "Uploaded BOOLEAN, " +
                "PRIMARY KEY(Username, UsernameId, Key));";

        /// <summary>
        /// Nineteen placeholders plus a literal 0 for Uploaded, so every newly inserted deployment
        /// starts out waiting for upload.
        /// </summary>
        private const string INSERT_LOGGER_INFO = "INSERT INTO " +
            TableNameLoggers + " (PartNumber, SerialNumber, SmsNumber, Network, SiteId, SiteIdDatabase, DmaId, InstallAccountId, Latitude, Longitude, Address, Notes, PipeMaterial, PipeDiameter, ChamberType, PosixTime, IsFromSwap, IsFromMove, IsNewSite, Uploaded) " +
            "VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, 0);";

        /// <summary>
        /// Arguments must follow this column list, where PosixTime comes before InstallAccountId,
        /// not the table's declared order; Uploaded is fixed at 0.
        /// </summary>
        private const string INSERT_SWAP = "INSERT INTO " +
            TableNameSwaps + " (OldSmsNumber, NewSmsNumber, PosixTime, InstallAccountId, SiteIdDatabase, IsOldRemoved, IsNewDeployed, UpdateSite, Uploaded) " +
            "VALUES (?, ?, ?, ?, ?, ?, ?, ?, 0);";

        /// <summary>
        /// Twelve placeholders bound in the order of the column list, with SiteIdDatabase sixth.
        /// </summary>
        private const string INSERT_SITE_DETAILS = "INSERT INTO " +
            TableNameSites + " (LoggerId, SmsNumber, SerialNumber, LoggerType, SiteId, SiteIdDatabase, OwnerId, SiteAddress, SiteLatitude, SiteLongitude, SiteNotes, LastCallIn) " +
            "VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?);";

        /// <summary>
        /// Unlike the other inserts, Uploaded is a parameter, so the caller decides whether a new
        /// setting still needs uploading.
        /// </summary>
        private const string INSERT_USER_SETTINGS = "INSERT INTO " +
            TableNameUserSettings + " (Username, UsernameId, Key, Value, DateSet, Uploaded) " +
            "VALUES (?, ?, ?, ?, ?, ?);";

        /// <summary>
        /// SmsNumber is only in the WHERE clause and is bound last; Uploaded is reset so an edited
        /// deployment is sent again.
        /// </summary>
        private const string UPDATE_LOGGER_INFO = 
            $"UPDATE {TableNameLoggers} " +
            "SET PartNumber=?, SerialNumber=?, Network=?, SiteId=?, SiteIdDatabase=?, DmaId=?, InstallAccountId=?, Latitude=?, Longitude=?, Address=?, Notes=?, PipeMaterial=?, PipeDiameter=?, ChamberType=?, PosixTime=?, IsFromSwap=?, IsFromMove=?, IsNewSite=?, Uploaded=0 " +
            "WHERE SmsNumber=?;";

        /// <summary>
        /// The two key numbers are the last two parameters; Uploaded is reset to 0 as for
        /// deployments.
        /// </summary>
        private const string UPDATE_SWAP = 
            $"UPDATE {TableNameSwaps} " +
            "SET PosixTime=?, InstallAccountId=?, SiteIdDatabase=?, IsOldRemoved=?, IsNewDeployed=?, UpdateSite=?, Uploaded=0 " +
            "WHERE OldSmsNumber=? AND NewSmsNumber=?;";

        /// <summary>
        /// SiteIdDatabase is not updated, only matched, and is bound as the last parameter.
        /// </summary>
        private const string UPDATE_SITE_WITH_ID =
            $"UPDATE {TableNameSites} " +
            "SET LoggerId=?, SmsNumber=?, SerialNumber=?, LoggerType=?, SiteId=?, OwnerId=?, SiteAddress=?, SiteLatitude=?, SiteLongitude=?, SiteNotes=?, LastCallIn=? " +
            "WHERE SiteIdDatabase=?;";

        private const string UPDATE_USER_SETTINGS =
            $"UPDATE {TableNameUserSettings} " +
            $"SET Value=?, DateSet=?, Uploaded=? " +
            $"WHERE Username=? AND UsernameId=? AND Key=?;";

        /// <summary>
        /// Matching on PosixTime as well as SmsNumber means that if the row was rewritten with a
        /// different PosixTime after it was read for upload, nothing matches and it stays pending.
        /// </summary>
        private const string UPDATE_UPLOADED_LOGGERS =
            $"UPDATE {TableNameLoggers} " +
            "SET Uploaded=1 " +
            "WHERE SmsNumber=? AND PosixTime=?;";

        /// <summary>
        /// The swap's NewSmsNumber is matched here, so UpdateUploadSuccess receives the new
        /// logger's number for swaps.
        /// </summary>
        private const string UPDATE_UPLOADED_WITH_NEW_SMS =
            $"UPDATE {TableNameSwaps} " +
            "SET Uploaded=1 " +
            "WHERE NewSmsNumber=? AND PosixTime=?;";

        /// <summary>
        /// The {0} and {1} slots are filled with string.Format rather than bound as parameters,
        /// because table names cannot be SQL parameters.
        /// </summary>
        private const string SELECT_ALL_FROM_TABLE = "SELECT * FROM {0};";

        private const string SELECT_ALL_FOR_UPLOAD = "SELECT * FROM {0} WHERE Uploaded=0;";

        private const string SELECT_ALL_WITH_ACC_ID = "SELECT * FROM {0} WHERE InstallAccountId={1};";

        /// <summary>
        /// A serial number may match several site rows, so callers receive a list.
        /// </summary>
        private const string SELECT_SITE_WITH_SERIAL_NUMBER = 
            "SELECT * FROM " +
            TableNameSites +
            " WHERE SerialNumber=?;";

        private const string SELECT_LOGGERS_WITH_SMS_NUMBER =
            "SELECT * FROM " +
            TableNameLoggers +
            " WHERE SmsNumber=?;";

        private const string SELECT_SITES_WITH_SMS_NUMBER =
           "SELECT * FROM " +
           TableNameSites +
           " WHERE SmsNumber=?;";

        private const string SELECT_SWAPS_WITH_NEW_SMS_NUMBER =
           "SELECT * FROM " +
           TableNameSwaps +
           " WHERE NewSmsNumber=?;";

        /// <summary>
        /// Matches one swap by new number, site and timestamp; used to find the swap that shares
        /// those values with a deployment.
        /// </summary>
        private const string SELECT_SINGLE_SWAP =
           "SELECT * FROM " +
           TableNameSwaps +
           " WHERE NewSmsNumber=? AND SiteIdDatabase=? AND PosixTime=?;";

        private const string SELECT_SITE_WITH_DB_ID =
            "SELECT * FROM " +
            TableNameSites +
            " WHERE SiteIdDatabase=?;";

        private const string SELECT_ALL_USER_SETTINGS = 
            "SELECT * FROM " +
            TableNameUserSettings +
            ";";

        private const string SELECT_ALL_FOR_UPLOAD_WITH_ACC_ID = "SELECT * FROM {0} WHERE Uploaded=0 AND InstallAccountId={1};";

        /// <summary>
        /// Removes every row but leaves the table and its schema in place.
        /// </summary>
        private const string DELETE_ALL_FROM_TABLE = "DELETE FROM {0};";

        private const string DELETE_LOGGER =
            "DELETE FROM " +
            $"{TableNameLoggers}" +
            " WHERE SmsNumber=?;";

        private const string DELETE_SWAP =
            "DELETE FROM " +
            $"{TableNameSwaps}" +
            " WHERE OldSmsNumber=? AND NewSmsNumber=?;";

        // Database connection
        static SQLiteConnection _connection;
        /// <summary>
        /// Opened on first access: the path is computed, then the file is opened read-write,
        /// created if missing, with FullMutex so the one connection serializes calls from several
        /// threads; the final true is sqlite-net's storeDateTimeAsTicks.
        /// </summary>
        private static SQLiteConnection DatabaseConnection
        {
            get
            {
                if (_connection == null)
                {
                    string folderPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                    // DatabasePath is set only here, so it reads null until the connection has
                    // been used once.
                    DatabasePath = System.IO.Path.Combine(folderPath, DatabaseName);

                    _connection = new SQLiteConnection(DatabasePath,
                        SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex, true);
                }
                return _connection;
            }
        }
        public static string DatabasePath
        {
            get; private set;
        }
        /// <summary>
        /// Builds a new repository on each call, all sharing the single connection.
        /// </summary>
        public static IPhotoRepository CreatePhotoRepository() => new SQLitePhotoRepository(DatabaseConnection);

        /// <summary>
        /// Returns Execute's result for the CREATE statements, 1 or 0 for the photo repository, and
        /// -1 for an unknown table name or a SQLite error, so only -1 signals failure; existing
        /// tables are left untouched by IF NOT EXISTS.
        /// </summary>
        public static int CreateTable(string tableName)
        {
            try
            {
                switch (tableName)
                {
                    case TableNameLoggers:
                        return DatabaseConnection.Execute(CREATE_DEPLOYED_LOGGERS_TABLE);
                    case TableNamePhotos:
                        return CreatePhotoRepository().CreateRepositoryIfNotExists() ? 1 : 0;
                    case TableNameSwaps:
                        return DatabaseConnection.Execute(CREATE_SWAPS_TABLE);
                    case TableNameSites:
                        return DatabaseConnection.Execute(CREATE_SITES_TABLE);
                    case TableNameUserSettings:
                        return DatabaseConnection.Execute(CREATE_USER_SETTINGS_TABLE);
                    default:
                        return -1;
                }
            }
            catch (SQLiteException e)
            {
                LibraryErrorLog.GenerateErrorReport(ClassName, e, "Creating table error");
            }
            return -1;
        }
        /// <summary>
        /// Probes for the column by selecting it; any exception from the probe is taken to mean the
        /// column is absent, and ALTER TABLE ADD COLUMN is tried. For example, (TableNameLoggers,
        /// "IsFromMove", "BOOLEAN") on a database made before that column existed makes the probe
        /// throw and the column is added. Returns -1 for empty name or type, or when both
        /// statements fail.
        /// </summary>
        public static int AddNewColumnIfNotExist(string tableName, string columnName, string columnType) 
        {
            if (string.IsNullOrEmpty(columnType) || string.IsNullOrEmpty(columnName))
                return -1;

            try
            {
                string query = "SELECT " + columnName + " FROM " + tableName + ";";
                return DatabaseConnection.Execute(query);
            }
            catch (Exception)
            {
                try
                {
                    string query = "ALTER TABLE " + tableName + " ADD COLUMN " + columnName + " " + columnType + ";";
                    return DatabaseConnection.Execute(query);
                }
                catch (Exception)
                {
                    return -1;
                }
            }
        }

        public static List<string> CheckPrimaryKeys(string tableName)
        {
            if (string.IsNullOrWhiteSpace(tableName))
                return null;
            List<ColumnInfoExt> tableInfo = DatabaseConnection.Query<ColumnInfoExt>("PRAGMA table_info(" + tableName + ");");
            if (tableInfo == null || tableInfo.Count == 0)
                return null;

            List<string> keyList = new List<string>();
            foreach (ColumnInfoExt column in tableInfo)
            {
                if (!string.IsNullOrWhiteSpace(column.Name) && column.Pk > 0)
                    keyList.Add(column.Name);
            }

            return keyList.Count == 0 ? null : keyList;
        }

        /// <summary>
        /// Rebuilds the sites table so it carries the schema of CREATE_SITES_TABLE, whose single
        /// INTEGER primary key SQLite uses as the rowid. Rows are copied with SELECT *, so the old
        /// table must have the same column count and order. The old table is dropped before the
        /// rename because the target name must be free. There is no try here, so exceptions, such
        /// as a duplicate SiteIdDatabase during the copy, reach the caller.
        /// </summary>
        public static bool CreateNewDatabaseTableWithSiteIdAsRowId()
        {
            SQLiteConnection tableConnection = DatabaseConnection;
            string createTempTableQuery = CREATE_SITES_TABLE.Replace(
                TableNameSites, 
                "TempTable"
            );
            if (tableConnection.Execute(createTempTableQuery) < 0)
                return false;
            if (tableConnection.Execute(
                "INSERT INTO TempTable SELECT * FROM " + TableNameSites + ";"
            )  < 0)
                return false;
            if (tableConnection.Execute(
                "DROP TABLE " + TableNameSites + ";"
            ) < 0)
                return false;
            return tableConnection.Execute(
                "ALTER TABLE TempTable RENAME TO " + TableNameSites + ";"
            ) >= 0;
        }

        /// <summary>
        /// Whitespace-only strings also become "". Swap key numbers are stored as "" instead of
        /// NULL so the UPDATE's equality test can match them later, since NULL never equals
        /// anything.
        /// </summary>
        private static string NullToEmpty(string str) => string.IsNullOrWhiteSpace(str) ? "" : str;

        /// <summary>
        /// Insert or update a single logger to the database. Consider the logger info object as updated and 
        /// overwrite any existing object in the database with the same SMS number that was added at an older time.
        /// </summary>
        /// <param name="logger"> LoggerInfo item that was scanned (or swapped). </param>
        /// <returns> Number of rows that were updated. If insertion was given, this means a new element was
        /// successfully added while an integer above 0 means a copy in the database that was overwritten. </returns>
        public static int InsertOrUpdateLoggerInfo(Models.LoggerInfo logger)
        {
            try
            {
                var conn = DatabaseConnection;
                // The update overwrites any row with this SmsNumber whatever its PosixTime; zero
                // rows means no deployment exists for that number yet.
                int rows = conn.Execute(UPDATE_LOGGER_INFO,
                        logger.PartNumber, logger.SerialNumber,
                        logger.Network, logger.SiteId, logger.SiteIdDatabase, logger.DmaId, logger.InstallAccountId,
                        logger.Latitude, logger.Longitude, logger.Address, logger.Notes, logger.PipeMaterial, logger.PipeDiameter,
                        logger.ChamberType, logger.PosixTime, logger.IsFromSwap, logger.IsFromMove, logger.IsNewSite,
                        logger.SmsNumber);
                if (rows == 0)
                {
                    // The insert normally reports 1, so callers cannot tell an insert from an
                    // update of a single row by the count.
                    rows = conn.Execute(INSERT_LOGGER_INFO,
                        logger.PartNumber, logger.SerialNumber, logger.SmsNumber,
                        logger.Network, logger.SiteId, logger.SiteIdDatabase, logger.DmaId, logger.InstallAccountId,
                        logger.Latitude, logger.Longitude, logger.Address, logger.Notes, logger.PipeMaterial, logger.PipeDiameter,
                        logger.ChamberType, logger.PosixTime, logger.IsFromSwap ? 1 : 0, logger.IsFromMove ? 1 : 0, logger.IsNewSite ? 1 : 0);
                }
                return rows;
            }
            catch (SQLiteException e)
            {
                LibraryErrorLog.GenerateErrorReport(ClassName, e, "Logger insert/update error");
                Console.WriteLine(e.Message);
            }
            catch (Exception e)
            {
                LibraryErrorLog.GenerateErrorReport(ClassName, e, "Logger insert/update error");
                Console.WriteLine(e.Message);
            }
            // Reached after either catch block has logged the error.
            return -1;
        }

        public static int InsertOrUpdateSwap(Models.LoggerSwapItem logger)
        {
            try
            {
                // Normalizes the caller's object in place, so the item keeps the "" values after
                // the call.
                logger.OldSmsNumber = NullToEmpty(logger.OldSmsNumber);
                logger.NewSmsNumber = NullToEmpty(logger.NewSmsNumber);
                var conn = DatabaseConnection;
                // Flags are bound as "1"/"0" strings; the key numbers are the final two arguments.
                var rows = conn.Execute(UPDATE_SWAP,
                        logger.PosixTime, logger.InstallAccountId, logger.SiteIdDatabase, 
                        logger.IsOldRemoved ? "1" : "0", logger.IsNewDeployed ? "1" : "0",
                        logger.UpdateSite ? "1" : "0", logger.OldSmsNumber, logger.NewSmsNumber);
                if (rows == 0)
                {
                    rows = conn.Execute(INSERT_SWAP,
                        logger.OldSmsNumber, logger.NewSmsNumber,
                        logger.PosixTime, logger.InstallAccountId, logger.SiteIdDatabase,
                        logger.IsOldRemoved ? "1" : "0", logger.IsNewDeployed ? "1" : "0", logger.UpdateSite ? "1" : "0");
                }
                // Only SQLiteException is caught here, so other exceptions reach the caller.
                return rows;
            }
            catch (SQLiteException e)
            {
                LibraryErrorLog.GenerateErrorReport(ClassName, e, "Site swap error");
            }
            return -1;
        }

        public static int InsertOrUpdateSiteWithId(SiteDetails siteDetails)
        {
            try
            {
                var conn = DatabaseConnection;
                // Latitude and longitude are bound as the strings DoubleToUniversalString returns
                // rather than as doubles.
                int rows = conn.Execute(UPDATE_SITE_WITH_ID,
                    siteDetails.LoggerId, siteDetails.SmsNumber, siteDetails.SerialNumber, siteDetails.LoggerType,
                    siteDetails.SiteId, siteDetails.OwnerId, siteDetails.SiteAddress, DoubleToUniversalString(siteDetails.SiteLatitude),
                    DoubleToUniversalString(siteDetails.SiteLongitude), siteDetails.SiteNotes, siteDetails.LastCallIn,
                    siteDetails.SiteIdDatabase);
                if (rows == 0)
                {
                    rows = conn.Execute(INSERT_SITE_DETAILS,
                        siteDetails.LoggerId, siteDetails.SmsNumber, siteDetails.SerialNumber, siteDetails.LoggerType,
                        siteDetails.SiteId, siteDetails.SiteIdDatabase, siteDetails.OwnerId, siteDetails.SiteAddress, 
                        DoubleToUniversalString(siteDetails.SiteLatitude), DoubleToUniversalString(siteDetails.SiteLongitude),
                        siteDetails.SiteNotes, siteDetails.LastCallIn);
                }
                return rows;
            }
            catch (SQLiteException e)
            {
                LibraryErrorLog.GenerateErrorReport(ClassName, e, "Site sync error");
                Console.WriteLine(e.Message);
            }
            return -1;
        }

        /// <summary>
        /// Same update-then-insert pattern keyed by Username, UsernameId and Key; the setting's own
        /// Uploaded value is written in both paths.
        /// </summary>
        public static int InsertOrUpdate(UserSetting userSetting)
        {
            try
            {
                int rows = DatabaseConnection.Execute(UPDATE_USER_SETTINGS, userSetting.Value, userSetting.DateSet, 
                    userSetting.Uploaded, userSetting.Username, userSetting.UsernameId, userSetting.Key);
                if (rows == 0)
                {
                    rows = DatabaseConnection.Execute(INSERT_USER_SETTINGS, userSetting.Username, userSetting.UsernameId,
                        userSetting.Key, userSetting.Value, userSetting.DateSet, userSetting.Uploaded);
                }
                return rows;
            }
            catch (SQLiteException e)
            {
                LibraryErrorLog.GenerateErrorReport(ClassName, e, "Adding user settings error");
                return -1;
            }
        }

        /// <summary>
        /// For loggers smsNumber is the row's SmsNumber, and for swaps it is NewSmsNumber; returns
        /// the rows flagged, 0 when nothing matches, and -1 for other tables or an error.
        /// </summary>
        public static int UpdateUploadSuccess(string tableName, string smsNumber, int timestamp)
        {
            try
            {
                switch (tableName)
                {
                    case TableNameLoggers:
                        return DatabaseConnection.Execute(UPDATE_UPLOADED_LOGGERS, smsNumber, timestamp);
                    case TableNameSwaps:
                        return DatabaseConnection.Execute(UPDATE_UPLOADED_WITH_NEW_SMS, smsNumber, timestamp);
                    default:
                        return -1;
                }
            }
            catch (SQLiteException e)
            {
                LibraryErrorLog.GenerateErrorReport(ClassName, e, "Update upload error");
                return -1;
            }
        }

        /// <summary>
        /// Returns null rather than an empty list when no site has this serial number.
        /// </summary>
        public static List<SiteDetails> GetSiteDetailsFromSerialNumber(string serialNumber)
        {
            try
            {
                List<SiteDetails> list = DatabaseConnection.Query<SiteDetails>(
                    SELECT_SITE_WITH_SERIAL_NUMBER, serialNumber);
                if (list.Count > 0)
                    return list;
            }
            catch (SQLiteException e)
            {
                LibraryErrorLog.GenerateErrorReport(ClassName, e, "Get item by Serial error");
            }
            return null;
        }

        /// <summary>
        /// The query is chosen from T: sites and deployments are looked up by SmsNumber, swaps by
        /// NewSmsNumber. Only the first matching row is returned; an unknown type, no match or a
        /// SQLite error gives default, which is null for these classes.
        /// </summary>
        public static T GetItemFromTable<T>(string smsNumber) where T : new()
        {
            string selectQuery;
            if (typeof(T) == typeof(SiteDetails))
                selectQuery = SELECT_SITES_WITH_SMS_NUMBER;
            else if (typeof(T) == typeof(Models.LoggerInfo))
                selectQuery = SELECT_LOGGERS_WITH_SMS_NUMBER;
            else if (typeof(T) == typeof(Models.LoggerSwapItem))
                selectQuery = SELECT_SWAPS_WITH_NEW_SMS_NUMBER;
            else
            {
                Console.WriteLine("Error: GetItemFromTable given an unknown object type");
                return default;
            }
            
            try
            {
                List<T> list = DatabaseConnection.Query<T>(selectQuery, smsNumber);
                if (list.Count > 0)
                {
                    return list[0];
                }
            }
            catch (SQLiteException e)
            {
                LibraryErrorLog.GenerateErrorReport(ClassName, e, "Get item error");
            }
            return default;
        }

        /// <summary>
        /// Finds the swap whose NewSmsNumber, SiteIdDatabase and PosixTime equal the deployment's
        /// SmsNumber, SiteIdDatabase and PosixTime; null if none.
        /// </summary>
        public static Models.LoggerSwapItem GetSwapItemFromLoggerInfo(Models.LoggerInfo info)
        {
            try
            {
                List<Models.LoggerSwapItem> list = DatabaseConnection.Query<Models.LoggerSwapItem>(
                    SELECT_SINGLE_SWAP, info.SmsNumber, info.SiteIdDatabase, info.PosixTime);
                if (list.Count > 0)
                {
                    return list[0];
                }
            }
            catch (SQLiteException e)
            {
                LibraryErrorLog.GenerateErrorReport(ClassName, e, "Get item error");
            }
            return null;
        }

        /// <summary>
        /// Looks up a site by its primary key, so at most one row matches; null when absent.
        /// </summary>
        public static SiteDetails GetSiteDetailsWithId(int siteIdDatabase)
        {
            try
            {
                List<SiteDetails> list = DatabaseConnection.Query<SiteDetails>(SELECT_SITE_WITH_DB_ID, siteIdDatabase);
                if (list.Count > 0)
                {
                    return list[0];
                }
            }
            catch (SQLiteException e)
            {
                LibraryErrorLog.GenerateErrorReport(ClassName, e, "Get item error");
            }
            return null;
        }

        /// <summary>
        /// Never filters by Uploaded; the account filter applies only when tableName is the loggers
        /// or swaps table.
        /// </summary>
        public static List<Models.LoggerInfo> GetLoggersFromTable(string tableName, int installAccId = 0)
        {
            return GetItemsFromTable<Models.LoggerInfo>(tableName, false, installAccId);
        }
        /// <summary>
        /// Always reads the deployments table.
        /// </summary>
        public static List<Models.LoggerInfo> GetLoggersFromTable(bool forUpload, int installAccId = 0)
        {
            return GetItemsFromTable<Models.LoggerInfo>(TableNameLoggers, forUpload, installAccId);
        }

        /// <summary>
        /// Returns an empty list when no settings exist and null only on a SQLite error.
        /// </summary>
        public static List<UserSetting> GetAllUserSettings()
        {
            try
            {
                return DatabaseConnection.Query<UserSetting>(SELECT_ALL_USER_SETTINGS);
            }
            catch (SQLiteException e)
            {
                LibraryErrorLog.GenerateErrorReport(ClassName, e, "Download from table error");
            }
            return null;
        }

        public static List<T> GetItemsFromTable<T>(string tableName, bool forUpload = false, int installAccountId = 0) where T : new()
        {
            try
            {
                string selectQuery;
                // The upload flag is honored only for the loggers, photos and swaps tables, and
                // the account filter only for loggers and swaps with an id above 0. For example,
                // (TableNameSwaps, true, 42) gives "SELECT * FROM SwappedLoggers WHERE Uploaded=0
                // AND InstallAccountId=42;", while (TableNameSites, true, 42) drops both and
                // selects every row.
                if (forUpload && tableName != TableNameLoggers && tableName != TableNamePhotos && tableName != TableNameSwaps)
                    forUpload = false;

                bool canFillterAcc = false;
                if (installAccountId > 0)
                {
                    if (tableName == TableNameLoggers || tableName == TableNameSwaps)
                        canFillterAcc = true;
                }

                if (forUpload && canFillterAcc)
                    selectQuery = string.Format(SELECT_ALL_FOR_UPLOAD_WITH_ACC_ID, tableName, installAccountId);
                else if (forUpload)
                    selectQuery = string.Format(SELECT_ALL_FOR_UPLOAD, tableName);
                else if (canFillterAcc)
                    selectQuery = string.Format(SELECT_ALL_WITH_ACC_ID, tableName, installAccountId);
                else
                    selectQuery = string.Format(SELECT_ALL_FROM_TABLE, tableName);

                return DatabaseConnection.Query<T>(selectQuery);
            }
            catch (SQLiteException e)
            {
                LibraryErrorLog.GenerateErrorReport(ClassName, e, "Download from table error");
            }
            catch (Exception e)
            {
                LibraryErrorLog.GenerateErrorReport(ClassName, e, "Download from table generic error");
            }
            // Any exception, not only SQLiteException, ends here with null.
            return null;
        }

        public static int DeleteSwapFromTable(Models.LoggerSwapItem logger)
        {
            // Both key numbers are required because the DELETE matches the pair; returns rows
            // deleted, 0 when the pair is absent.
            if (logger == null || string.IsNullOrEmpty(logger.OldSmsNumber) || string.IsNullOrEmpty(logger.NewSmsNumber))
                return -1;

            try
            {
                return DatabaseConnection.Execute(DELETE_SWAP, logger.OldSmsNumber, logger.NewSmsNumber);
            }
            catch (SQLiteException e)
            {
                LibraryErrorLog.GenerateErrorReport(ClassName, e, "Clear swap item error");
            }
            catch (Exception e)
            {
                LibraryErrorLog.GenerateErrorReport(ClassName, e, "Clear swap item generic error");
            }
            return -1;
        }

        public static int DeleteDeploymentFromTable(string smsNumber)
        {
            // Returns the rows deleted, 0 when no deployment has this number, and -1 for an empty
            // number or an error.
            if (string.IsNullOrEmpty(smsNumber))
                return -1;

            try
            {
                return DatabaseConnection.Execute(DELETE_LOGGER, smsNumber);
            }
            catch (SQLiteException e)
            {
                LibraryErrorLog.GenerateErrorReport(ClassName, e, "Clear item error");
            }
            catch (Exception e)
            {
                LibraryErrorLog.GenerateErrorReport(ClassName, e, "Clear item generic error");
            }
            return -1;
        }

        public static int DeleteAllItemsFromTable(string tableName)
        {
            // The photos table is refused here and returns -1; other names are formatted straight
            // into the DELETE.
            if (string.IsNullOrEmpty(tableName) || tableName == TableNamePhotos)
                return -1;

            try
            {
                return DatabaseConnection.Execute(string.Format(DELETE_ALL_FROM_TABLE, tableName));
            }
            catch (SQLiteException e)
            {
                LibraryErrorLog.GenerateErrorReport(ClassName, e, "Clear table " + tableName + " error");
            }
            catch (Exception e)
            {
                LibraryErrorLog.GenerateErrorReport(ClassName, e, "Clear table " + tableName + " generic error");
            }
            return -1;
        }

        static string DoubleToUniversalString(double number)
        {
            return ClassSharedCode.FloatToUniversalString(number);
        }
    }

    public class ColumnInfoExt
    {
        public int Cid { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }

        public int Pk { get; set; }

        /// <summary>
        /// Returns the column name, so a list of these shows as column names.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
