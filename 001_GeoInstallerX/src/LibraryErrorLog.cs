using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace GeoInstallerX
{
    /// <summary>
    /// The app's event log and error reports, kept as files in the app folder. Events go into one
    /// .csv log per day ("log_yyyy-MM-dd.csv"); each crash or error report is a .txt file
    /// ("crash_..." / "error_...") whose fields are separated by tabs. The login sends both to the
    /// server and deletes them.
    /// </summary>
    public static class LibraryErrorLog
    {
        private const string LOG_PREFIX = "log_";
        private const string LOG_DATE_FORMAT = "yyyy-MM-dd";
        private const string LOG_EXTENSION = ".csv";
        private const string CRASH_PREFIX = "crash_";
        private const string ERROR_PREFIX = "error_";
        private const string REPORT_EXTENSION = ".txt";

        private static readonly object FileLock = new object();

        /// <summary>
        /// The app's own folder, the one the database lives in.
        /// </summary>
        public static string AppDirectory => Environment.GetFolderPath(Environment.SpecialFolder.Personal);

        /// <summary>
        /// For example "Android Phone (Unix 6.8.0.1)".
        /// </summary>
        public static string DeviceInfo => $"{Device.RuntimePlatform} {Device.Idiom} ({Environment.OSVersion.VersionString})";

        private static string TodaysLogPath => Path.Combine(AppDirectory, LOG_PREFIX + DateTime.Now.ToString(LOG_DATE_FORMAT, CultureInfo.InvariantCulture) + LOG_EXTENSION);

        #region Log

        /// <summary>
        /// Adds a line to today's log: time, event name, then one "key=value" field per property.
        /// </summary>
        public static void LogEvent(string name, params KeyValuePair<string, string>[] properties)
        {
            var fields = new List<string> { DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), name };
            fields.AddRange(properties.Select(p => p.Key + "=" + p.Value));
            string line = string.Join(",", fields.Select(CsvField)) + Environment.NewLine;

            lock (FileLock)
            {
                OpenTodaysLog();
                File.AppendAllText(TodaysLogPath, line);
            }
        }

        /// <summary>
        /// Asks for the storage permission the files need, and creates today's log if it does not
        /// exist yet. Without the permission the page tells the user.
        /// </summary>
        public static async Task CreateOrOpenFile(Page page)
        {
            var permissions = await ClassSharedCode.ValidatePermissionsAsync(storage: true);
            if (!permissions.HasFlag(PermissionState.StorageEnabled))
            {
                Dialogs.InfoDialogShow(page, TranslatedText.genericTitleStorage, TranslatedText.genericInfoStorage);
                return;
            }
            lock (FileLock)
            {
                OpenTodaysLog();
            }
        }

        /// <summary>
        /// The date in a log's name, for example 2024-01-31 for "log_2024-01-31.csv". A .csv without
        /// a date in its name gives the time it was last written.
        /// </summary>
        public static DateTime GetDateTimeFromLogFile(string path)
        {
            string name = Path.GetFileNameWithoutExtension(path);
            if (name.StartsWith(LOG_PREFIX) &&
                DateTime.TryParseExact(name.Substring(LOG_PREFIX.Length), LOG_DATE_FORMAT, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
            {
                return date;
            }
            return File.GetLastWriteTime(path);
        }

        private static void OpenTodaysLog()
        {
            if (!File.Exists(TodaysLogPath))
            {
                File.WriteAllText(TodaysLogPath, "Time,Event,Properties" + Environment.NewLine);
            }
        }

        /// <summary>
        /// Quoted, with inner quotes doubled, so commas and line breaks stay inside the field.
        /// </summary>
        private static string CsvField(string value)
        {
            return "\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\"";
        }

        #endregion

        #region Reports

        /// <summary>
        /// Writes a report of an exception the app caught and carried on from.
        /// </summary>
        public static void GenerateErrorReport(string source, Exception e, string detail = null)
        {
            WriteReport(ERROR_PREFIX,
                "Username: " + Credentials.username,
                "App version: " + Credentials.appVersionNumber,
                "Source: " + source,
                "Detail: " + detail,
                "Exception: " + e);
        }

        public static void GenerateCrashReport(string username, string appVersionNumber, string usernameId, UnobservedTaskExceptionEventArgs args)
        {
            GenerateCrashReport(username, appVersionNumber, usernameId, "Unobserved task exception: " + args.Exception);
        }

        public static void GenerateCrashReport(string username, string appVersionNumber, string usernameId, UnhandledExceptionEventArgs args)
        {
            GenerateCrashReport(username, appVersionNumber, usernameId,
                "Unhandled exception (terminating: " + args.IsTerminating + "): " + args.ExceptionObject);
        }

        public static void GenerateCrashReport(string username, string appVersionNumber, string usernameId, string detail)
        {
            WriteReport(CRASH_PREFIX,
                "Username: " + username,
                "Username id: " + usernameId,
                "App version: " + appVersionNumber,
                "Detail: " + detail);
        }

        /// <summary>
        /// One new file per report, named by the time to the millisecond, for example
        /// "crash_20240131-120000-123.txt".
        /// </summary>
        private static void WriteReport(string prefix, params string[] fields)
        {
            var now = DateTime.Now;
            var content = new StringBuilder();
            content.Append("Time: ").Append(now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            content.Append("\tDevice: ").Append(DeviceInfo);
            foreach (string field in fields)
            {
                content.Append('\t').Append(field);
            }

            lock (FileLock)
            {
                string path = Path.Combine(AppDirectory, prefix + now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + REPORT_EXTENSION);
                File.AppendAllText(path, content.ToString() + Environment.NewLine);
            }
        }

        #endregion

        #region Files

        /// <summary>
        /// The names of the logs and reports in the app folder.
        /// </summary>
        public static IEnumerable<string> GetFilesInFolder()
        {
            return Directory.GetFiles(AppDirectory)
                .Select(Path.GetFileName)
                .Where(name => name.StartsWith(LOG_PREFIX) || name.StartsWith(CRASH_PREFIX) || name.StartsWith(ERROR_PREFIX))
                .ToList();
        }

        /// <summary>
        /// The file's text; deleteAfterReading removes the file once it is read.
        /// </summary>
        public static string ReadFromFile(string path, bool deleteAfterReading)
        {
            lock (FileLock)
            {
                string content = File.ReadAllText(path);
                if (deleteAfterReading)
                {
                    File.Delete(path);
                }
                return content;
            }
        }

        #endregion
    }
}
