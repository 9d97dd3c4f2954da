/*
 * One-time migration that rebuilds the ScannedLoggersPhotos table with four added columns.
 * CheckShouldProceedWithMigration compares the table's column names with the new ones. OnMigrate
 * runs in one transaction: it loads every photo row and all deployments, fills the new fields from
 * the file path, the photo name and the best-matching deployment, drops the table, and has
 * SQLitePhotoRepository recreate it before reinserting the rows. The connection opened in the
 * constructor is closed when OnMigrate ends, so an instance can migrate only once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using GeoInstallerX.Models;
using GeoInstallerX.Services.Photo;
using GeoInstallerX.ViewModels;
using SQLite;

namespace GeoInstallerX.Migrations
{
    class Migration20200915PhotoDbSchema : Migration
    {
        private readonly SQLiteConnection _connection;

        /// <summary>
        /// Column names whose absence triggers the migration; only names are compared, not types.
        /// </summary>
        private static readonly string[] NEW_COLUMN_DEFINITIONS = new[]
        {
            "FileName",
            "PhotoTime",
            "DeploymentTime",
            "ImportType"
        };

        /// <summary>
        /// Updates photo index with new columns
        /// FileName, PhotoTime, DeploymentTime, ImportType
        /// </summary>
        public Migration20200915PhotoDbSchema()
            : base("PhotoDbSchema", new DateTime(2020, 9, 15), new Version(2, 18))
        {
            _connection = new SQLiteConnection(
                LibrarySQLiteDatabase.DatabasePath,
                SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex,
                true
            );
        }

        /// <summary>
        /// Returns true only when the table exists and at least one of the four new columns is
        /// absent. A fresh install has no table yet, so there is nothing to migrate. If the table
        /// info cannot be read, the error is logged and the migration is skipped.
        /// </summary>
        protected override bool CheckShouldProceedWithMigration()
        {
            try
            {
                var existingCols = _connection
                    .GetTableInfo("ScannedLoggersPhotos")
                    .Select(x => x.Name);

                var missing = NEW_COLUMN_DEFINITIONS.Except(existingCols);
                return existingCols.Any() && missing.Any();
            }
            catch (Exception ex)
            {
                LibraryErrorLog.GenerateErrorReport(nameof(Migration20200915PhotoDbSchema), ex);
                return false;
            }
        }

        protected override void OnMigrate()
        {
            try
            {
                _connection.BeginTransaction();
                // Rows must be in memory before the DROP below, since the table and its data are
                // gone afterwards; nothing is committed until the end.
                var existingRows = _connection.Query<ViewModelPhotoList>(
                    @"SELECT * FROM ScannedLoggersPhotos;");

                // Ascending PosixTime order matters, because GetDeploymentBestMatch relies on
                // Last() returning the most recent deployment.
                var allDeployments = _connection.Query<LoggerInfo>(
                    @"SELECT * FROM ScannedLoggers ORDER BY PosixTime ASC;");

                foreach (var photo in existingRows)
                {
                    photo.FileName = Path.GetFileName(photo.PhotoPath);
                    photo.ImportType = Services.Photo.PhotoImportType.NotSpecified;

                    var (siteId, time, idx) = ParseSiteIdAndTimeFromPhoto(photo);
                    // PhotoTime is stored in milliseconds while the deployment match uses seconds,
                    // so a name time of 1600000000 gives PhotoTime 1600000000000.
                    photo.PhotoTime = time.ToUnixTimeMilliseconds();

                    var bestMatchingDeployment = GetDeploymentBestMatch(photo.SmsNumber, siteId, (uint)time.ToUnixTimeSeconds(), allDeployments);
                    // For a synthesized deployment this PosixTime is the photo's own time in
                    // seconds.
                    photo.DeploymentTime = bestMatchingDeployment.PosixTime;
                }

                _connection.Execute("DROP TABLE ScannedLoggersPhotos;");
                var repository = new SQLitePhotoRepository(_connection);
                if (repository.CreateRepositoryIfNotExists() == false)
                    throw new Exception("Unable to create update schema");

                int inserted = 0;
                existingRows.ForEach(x =>
                {
                    if (repository.Add(x))
                        inserted++;
                });

                // Any failed Add throws here, which sends control to the catch and rolls back the
                // drop as well as the inserts.
                if (inserted != existingRows.Count)
                    throw new Exception($"Expected {existingRows.Count} but only inserted {inserted}");


                _connection.Commit();
            }
            catch
            {
                _connection.Rollback();
                throw;
            }
            finally
            {
                _connection.Close();
                _connection.Dispose();
            }
        }

        /// <summary>
        /// When the name does not match the pattern, falls back to the file's creation time with a
        /// null siteId; idx is parsed but not used by OnMigrate.
        /// </summary>
        private (string siteId, DateTimeOffset time, int idx) ParseSiteIdAndTimeFromPhoto(ViewModelPhotoList photo)
        {
            string siteId = null;
            DateTimeOffset time;
            int idx = 0;

            // Newer files SiteId_epochtime_idx
            var match = new Regex(@"^(?<siteid>.*?)_(?<time>\d+)_(?<idx>\d+)$").Match(photo.PhotoName);
            // The lazy siteid group stretches only as far as needed, so "AB_C_1600000000_2" gives
            // siteid "AB_C", time 1600000000 and idx 2.
            if (match.Success)
            {
                var parsedSiteId = match.Groups["siteid"].Value;
                var parsedTime = match.Groups["time"].Value;
                var parsedIdx = match.Groups["idx"].Value;

                siteId = parsedSiteId;

                // If the digits overflow a uint, TryParse leaves timeInt at 0 and the time becomes
                // the Unix epoch.
                uint.TryParse(parsedTime, out var timeInt);
                time = DateTimeOffset.FromUnixTimeSeconds(timeInt);
                int.TryParse(parsedIdx, out idx);
                return (siteId, time, idx);
            }

            // As a worst option, take the creation time of file
            var fileCreationTime = File.GetCreationTimeUtc(photo.PhotoPath);
            time = new DateTimeOffset(fileCreationTime);
            return (siteId, time, idx);
        }

        /// <summary>
        /// Narrows deployments by SMS, then by site id when one is known, then to those before the
        /// photo. A step that leaves exactly one candidate returns it, and an empty SMS or site
        /// step yields a new unsaved LoggerInfo stamped with the photo time.
        /// </summary>
        private LoggerInfo GetDeploymentBestMatch(string sms, string siteId, uint photoTime, List<LoggerInfo> allDeployments)
        {
            var allMatchingSmsDeployments = allDeployments
                .Where(x => x.SmsNumber == sms)
                .ToList();

            // No deployments with this sms, Create one so we can refer to it
            if (allMatchingSmsDeployments.Count < 1)
            {
                return new LoggerInfo
                {
                    SmsNumber = sms,
                    SiteId = siteId,
                    PosixTime = photoTime,
                    Uploaded = true
                };
            }

            if (allMatchingSmsDeployments.Count == 1)
                return allMatchingSmsDeployments.First();

            // Filter by siteid 
            List<LoggerInfo> filtered = allMatchingSmsDeployments;
            if (siteId != null)
            {
                filtered = allMatchingSmsDeployments.Where(x => x.SiteId == siteId).ToList();
                if (filtered.Count < 1)
                    return new LoggerInfo
                    {
                        SmsNumber = sms,
                        SiteId = siteId,
                        PosixTime = photoTime,
                        Uploaded = true
                    };

                if (filtered.Count == 1)
                    return filtered.First();
            }

            // Filter by the latest that is older than photo time. 
            var deploymentsLessThanPhoto = filtered
                .Where(x => x.PosixTime < photoTime)
                .ToList();


            // No deployment predates the photo, so the latest one in the filtered set is taken
            // instead.
            if (deploymentsLessThanPhoto.Count < 1)
                return filtered.Last();

            if (deploymentsLessThanPhoto.Count == 1)
                return deploymentsLessThanPhoto.First();

            // Because the list is in ascending time order, Last() is the deployment closest before
            // the photo: deployments at 100 and 200 with a photo at 250 pick 200.
            return deploymentsLessThanPhoto.Last();
        }
    }
}
