/*
 * Stores deployment photos in one SQLite table, turning each ViewModelPhotoList into a
 * ScannedLoggersPhotos row on the way in and back on the way out. Rows are keyed by an Id built
 * from SmsNumber, DeploymentTime and PhotoTime. FromViewModel never sets that Id, so Insert,
 * Update and Delete all find a row by the composite string. The table has to exist before the
 * query methods run, and CreateRepositoryIfNotExists creates it.
 */
using GeoInstallerX.ViewModels;
using SQLite;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace GeoInstallerX.Services.Photo
{
    internal class SQLitePhotoRepository : IPhotoRepository
    {
        private readonly SQLiteConnection _db;

        public SQLitePhotoRepository(SQLiteConnection db)
        {
            _db = db;
        }

        /// <summary>
        /// Returns true both when the table is created and when it already existed; only a new
        /// table is logged as an event. Any exception is logged and returns false.
        /// </summary>
        public bool CreateRepositoryIfNotExists()
        {
            try
            {
                if (_db.CreateTable<ScannedLoggersPhotos>() == CreateTableResult.Created)
                    LibraryErrorLog.LogEvent("TableCreated", new System.Collections.Generic.KeyValuePair<string, string>("TableName", nameof(ScannedLoggersPhotos)));
                return true;
            }
            catch (Exception e)
            {
                LibraryErrorLog.GenerateErrorReport(nameof(SQLitePhotoRepository), e, "CreateTable");
                return false;
            }
        }

        public ObservableCollection<ViewModelPhotoList> GetAll()
        {
            return new ObservableCollection<ViewModelPhotoList>(_db.Table<ScannedLoggersPhotos>().Select(x => x.ToViewModel()));
        }

        public bool DeleteAll()
        {
            // True only when at least one row was deleted, so on an empty table
            // PhotoManager.RemoveAllPhotos leaves the files alone.
            return _db.DeleteAll<ScannedLoggersPhotos>() > 0;
        }

        public ObservableCollection<ViewModelPhotoList> GetPhotosForUpload(string smsNumber = PhotoManager.SMS_OPTION_ALL)
        {
            var allPhotos = _db.Table<ScannedLoggersPhotos>().Where(x =>
                    x.Uploaded == false);

            // "all" skips the SMS filter; any other value must equal the stored SmsNumber exactly.
            if (smsNumber != PhotoManager.SMS_OPTION_ALL)
                allPhotos = allPhotos.Where(x => x.SmsNumber == smsNumber);

            return new ObservableCollection<ViewModelPhotoList>(allPhotos.Select(x => x.ToViewModel()));
        }

        public ObservableCollection<ViewModelPhotoList> GetPhotosForDeployment(string smsNumber, uint deploymentTime)
        {
            return new ObservableCollection<ViewModelPhotoList>(_db.Table<ScannedLoggersPhotos>().Where(x => x.SmsNumber == smsNumber && x.DeploymentTime == deploymentTime).Select(x => x.ToViewModel()));
        }

        public int GetPhotoCountByFilename(string fileName)
        {
            // DeploymentPhotoManager uses this count to tell whether rows share a file before
            // deleting it.
            return _db.Table<ScannedLoggersPhotos>().Count(x => x.FileName == fileName);
        }

        public bool Add(ViewModelPhotoList photo)
        {
            return _db.Insert(ScannedLoggersPhotos.FromViewModel(photo)) > 0;
        }

        public bool Update(ViewModelPhotoList photo)
        {
            return _db.Update(ScannedLoggersPhotos.FromViewModel(photo)) > 0;
        }

        public bool Delete(ViewModelPhotoList photo)
        {
            return _db.Delete(ScannedLoggersPhotos.FromViewModel(photo)) > 0;
        }

        private class ScannedLoggersPhotos
        {
            private string _id;

            [PrimaryKey]
            public string Id
            {
                // Without an explicit Id the key is derived: SmsNumber "abc", DeploymentTime 12
                // and PhotoTime 5000 give "abc-12-5000".
                get => _id ?? $"{SmsNumber}-{DeploymentTime}-{PhotoTime}";
                set => _id = value;
            }

            [MaxLength(15)]
            [Indexed]
            public string SmsNumber { get; set; }

            [Indexed]
            public uint DeploymentTime { get; set; }

            public long PhotoTime { get; set; }

            [MaxLength(100)]
            [Indexed]
            public string FileName { get; set; }

            public PhotoImportType ImportType { get; set; }

            [MaxLength(32)]
            public string PhotoName { get; set; }

            [MaxLength(255)]
            public string PhotoPath { get; set; }

            public bool Uploaded { get; set; }

            public static ScannedLoggersPhotos FromViewModel(ViewModelPhotoList model)
            {
                return new ScannedLoggersPhotos
                {
                    SmsNumber = model.SmsNumber,
                    DeploymentTime = model.DeploymentTime,
                    PhotoTime = model.PhotoTime,
                    FileName = model.FileName,
                    ImportType = model.ImportType,
                    PhotoName = model.PhotoName,
                    PhotoPath = model.PhotoPath,
                    Uploaded = model.Uploaded,
                };
            }

            /// <summary>
            /// PhotoExists and ImageSrc are not stored, so they come back at their defaults until
            /// something like CheckPhotoPaths sets PhotoExists.
            /// </summary>
            public ViewModelPhotoList ToViewModel()
            {
                return new ViewModelPhotoList
                {
                    SmsNumber = SmsNumber,
                    DeploymentTime = DeploymentTime,
                    PhotoTime = PhotoTime,
                    FileName = FileName,
                    ImportType = ImportType,
                    PhotoName = PhotoName,
                    PhotoPath = PhotoPath,
                    Uploaded = Uploaded
                };
            }
        }
    }
}
