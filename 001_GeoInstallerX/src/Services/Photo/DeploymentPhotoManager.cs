/*
 * Keeps an editable list of the photos for one logger deployment, keyed by the cleaned SMS number
 * and the deployment time, and holds back database changes until the caller decides.
 * ImportNewPhoto and RemovePhoto only change Photos and the _added and _removed trackers. Commit
 * then writes to the repository, Revert drops pending edits and reloads, and CommitPhotosToSwap
 * copies the list under a new key and returns a fresh manager for it. Imported files are written
 * under PicturesRoot with the source image's EXIF data. One file can be named by several rows, so
 * deletions first count the rows that still use it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ExifLibrary;
using System.IO;
using Xamarin.Forms;
using GeoInstallerX.ViewModels;
using GeoInstallerX.Services.Photo;

namespace GeoInstallerX.Services.Photo
{
    public class DeploymentPhotoManager : PhotoManager
    {
        /// <summary>
        /// Orientation is the only tag not copied from the source image onto the saved file.
        /// </summary>
        private static readonly HashSet<ExifTag> EXIF_TAG_EXCLUSIONS = new HashSet<ExifTag>() { ExifTag.Orientation };

        private readonly string _loggerSms;
        private readonly uint _deploymentTime;

        // Trackers to determine if no photos have been added and or removed
        private readonly HashSet<ViewModelPhotoList> _added;
        /// <summary>
        /// Both trackers compare by SmsNumber, DeploymentTime and PhotoTime, so a photo object
        /// reloaded from the repository matches a tracked one with the same key even when it is a
        /// different instance.
        /// </summary>
        private readonly HashSet<ViewModelPhotoList> _removed;

        /// <summary>
        /// Its current value starts each new PhotoName and is passed on to the manager that
        /// CommitPhotosToSwap returns.
        /// </summary>
        public string SiteId { get; set; }

        // FOR DEPLOYMENT PHOTO VIEW ONLY.
        public ObservableCollection<ViewModelPhotoList> Photos { get; }

        public DeploymentPhotoManager(IPhotoRepository photoRepository, string loggerSms, uint deploymentTime, string siteId, bool isOnIos)
            : base(photoRepository, isOnIos)
        {
            if (string.IsNullOrWhiteSpace(loggerSms))
                throw new ArgumentException($"Value cannot be null or whitespace.", nameof(loggerSms));

            SiteId = siteId;
            _loggerSms = ClassSharedCode.TextClean(loggerSms);
            _deploymentTime = deploymentTime;
            // Photos starts as the stored rows for this key; CheckPhotoPaths then sets PhotoExists
            // from the file system and may repoint paths on iOS.
            Photos = PhotoRepository.GetPhotosForDeployment(_loggerSms, _deploymentTime);

            CheckPhotoPaths(Photos);

            _added = new HashSet<ViewModelPhotoList>(new PrimaryKeyComparer());
            _removed = new HashSet<ViewModelPhotoList>(new PrimaryKeyComparer());
        }

        /// <summary>
        /// Copies the picture into PicturesRoot under a fresh name and, only if the new file exists
        /// afterwards, lists it as a pending import. Returns false when saving failed; the
        /// exception is logged, not thrown.
        /// </summary>
        public bool ImportNewPhoto(string path, Func<Stream> getOrientatedStream, PhotoImportType importType)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentNullException(nameof(path));
            if (getOrientatedStream == null)
                throw new ArgumentNullException(nameof(getOrientatedStream));

            var extension = System.IO.Path.GetExtension(path);
            // For example, a path ending in ".jpg" becomes "LANLAVIO_{timestamp}_{guid}.jpg" under
            // PicturesRoot.
            var fileName = $"{GenerateFileName()}{extension}";

            var filePath = System.IO.Path.Combine(PicturesRoot, fileName);

            var fileCreated = false;
            try
            {
                SaveOrientatedFileWithExifData(path, filePath, getOrientatedStream);
                fileCreated = File.Exists(filePath);
            }
            catch (Exception e)
            {
                LibraryErrorLog.GenerateErrorReport(nameof(PhotoManager), e, $"Unable to import photo {path} to {filePath}");
            }
            finally
            {
                // The file at path is deleted whether the copy succeeded or not.
                DeleteFile(path);
            }

            if (!fileCreated)
                return false;

            var photoView = CreateNewPhotoView(filePath, importType);
            _added.Add(photoView);
            Photos.Add(photoView);

            return true;
        }

        /// <summary>
        /// The photo leaves Photos now, but its row and file are handled later by PurgeRemoved, or
        /// it comes back on Revert.
        /// </summary>
        public void RemovePhoto(ViewModelPhotoList photo)
        {
            _removed.Add(photo);
            Photos.Remove(photo);
        }

        /// <summary>
        /// Purges removals first, then inserts each listed import and updates every other listed
        /// photo. Any failure makes the result false, but the loop goes on, so the remaining photos
        /// are still written.
        /// </summary>
        public bool Commit()
        {
            var success = PurgeRemoved();

            foreach (var photo in Photos)
            {
                if (_added.Contains(photo))
                {
                    if (PhotoRepository.Add(photo))
                        _added.Remove(photo);
                    else
                        success = false;
                }
                else
                {
                    success &= PhotoRepository.Update(photo);
                }
            }

            // Imports whose row could not be added stay tracked, so a later Commit adds them and
            // Revert still deletes their files.
            _added.IntersectWith(Photos);
            return success;
        }

        /// <summary>
        /// Files of unsaved imports are deleted without touching rows. Removed photos come back,
        /// because their rows were never deleted. Photos is refilled in place, so holders of this
        /// collection see the reload.
        /// </summary>
        public void Revert()
        {
            foreach (var photo in _added)
                DeletePhoto(photo, fileOnly: true);

            _added.Clear();
            _removed.Clear();

            Photos.Clear();
            foreach (var photo in PhotoRepository.GetPhotosForDeployment(_loggerSms, _deploymentTime))
                Photos.Add(photo);

            CheckPhotoPaths(Photos);
        }

        // Used for transferring dirty photo data to a different key in the sqlite database
        public DeploymentPhotoManager CommitPhotosToSwap(string newLoggerSms, uint newDeploymentTime)
        {
            // With fromSwap set, removed photos that were never committed still lose their files,
            // but removed stored photos keep their rows and files under the old key.
            PurgeRemoved(fromSwap: true);

            foreach (var photo in Photos)
            {
                if (photo.DoesntExist)
                {
                    continue;
                }

                // The copy keeps FileName and PhotoPath, so a stored photo's old and new rows then
                // name the same file. This is why DeletePhoto counts rows per file.
                var asNewPhoto = new ViewModelPhotoList
                {
                    PhotoExists = photo.PhotoExists,
                    SmsNumber = newLoggerSms,
                    DeploymentTime = newDeploymentTime,
                    PhotoTime = photo.PhotoTime,
                    ImportType = photo.ImportType,
                    FileName = photo.FileName,
                    PhotoName = photo.PhotoName,
                    PhotoPath = photo.PhotoPath,
                    Uploaded = photo.Uploaded
                };

                // A copy that fails to insert is not reported and will not appear in the manager
                // returned below.
                PhotoRepository.Add(asNewPhoto);
            }

            _added.Clear();
            Photos.Clear();

            // The new manager reads its list back from the repository under the new key.
            return new DeploymentPhotoManager(PhotoRepository, newLoggerSms, newDeploymentTime, SiteId, isOnIos);
        }

        /// <summary>
        /// A removed photo that was an uncommitted import only has its file deleted and is dropped
        /// from _added, so Commit will not insert it. Any other removed photo also loses its row
        /// unless fromSwap is set.
        /// </summary>
        private bool PurgeRemoved(bool fromSwap = false)
        {
            var success = true;
            foreach (var photo in _removed)
            {
                if (_added.Contains(photo))
                {
                    success &= DeletePhoto(photo, fileOnly: true);
                    _added.Remove(photo);
                    continue;
                }

                if (!fromSwap)
                    success &= DeletePhoto(photo, fileOnly: false);
            }

            _removed.Clear();
            return success;
        }

        // If the data should be deleted but leave file intact:
        // - First attempt to delete, if the file count is greater than one
        // - do delete from db and return true
        // else
        // - do delete from Db, and return true if that is successful
        // - delete the file, return true if successful and file doesn't exist
        //
        // If just the file should be deleted:
        // - delete file and return true if file doesn't exist, else false
        private bool DeletePhoto(ViewModelPhotoList photo, bool fileOnly)
        {
            // The bytes are read beforehand so that they can be written back to the file if the
            // row delete fails.
            var bytes = File.Exists(photo.PhotoPath) ? File.ReadAllBytes(photo.PhotoPath) : null;

            // The count includes this photo's own row if it is stored, so 0 or 1 means no other
            // row needs the file. For example, after a swap, the old row and the new row give a
            // count of 2, and the file is kept.
            var photoIsUnique = PhotoRepository.GetPhotoCountByFilename(photo.FileName) < 2;

            if (fileOnly)
            {
                if (photoIsUnique)
                {
                    // Delete file
                    DeleteFile(photo.PhotoPath);
                    return !File.Exists(photo.PhotoPath);
                }

                return true;
            }

            var dbDelete = PhotoRepository.Delete(photo);
            if (dbDelete && photoIsUnique && File.Exists(photo.PhotoPath))
            {
                DeleteFile(photo.PhotoPath);
            }

            // A shared file counts as handled, because it has to stay on disk.
            var success = !photoIsUnique || !File.Exists(photo.PhotoPath);

            var successLogic = dbDelete && success;

            // Puts row and file back in step. If the row delete failed for a unique file, the
            // saved bytes are rewritten; if the row was deleted but the file is still there, the
            // row is added again.
            if(successLogic == false)
            {
                if(dbDelete == false && photoIsUnique == true)
                {
                    if (bytes != null)
                        File.WriteAllBytes(photo.PhotoPath, bytes);
                }
                else if (dbDelete)
                {
                    PhotoRepository.Add(photo);
                }
            }

            return successLogic;
        }

        private void SaveOrientatedFileWithExifData(string sourceFilePath, string destinationFilePath, Func<Stream> getOrientatedStream)
        {
            if (string.IsNullOrWhiteSpace(sourceFilePath))
                throw new ArgumentNullException(nameof(sourceFilePath));
            if (string.IsNullOrWhiteSpace(destinationFilePath))
                throw new ArgumentNullException(nameof(destinationFilePath));
            if (getOrientatedStream == null)
                throw new ArgumentNullException(nameof(getOrientatedStream));


            // EXIF properties come from the original file, and pixel data from the delegate's
            // stream. FileMode.Create replaces any existing destination file.
            var sourceFile = ImageFile.FromFile(sourceFilePath);

            using (var orientatedStream = getOrientatedStream())
            using (var fileStream = new FileStream(destinationFilePath, FileMode.Create, FileAccess.Write))
            {
                // Decoding starts at the first byte even when the delegate returns a stream left
                // at its end.
                orientatedStream.Position = 0;
                fileStream.Position = 0;

                var destinationFile = ImageFile.FromStream(orientatedStream);

                CopyExifData(sourceFile, destinationFile, EXIF_TAG_EXCLUSIONS);
                destinationFile.Save(fileStream);
            }
        }

        /// <summary>
        /// Tries every ExifTag value. Tags the source lacks leave the destination's value as it
        /// was.
        /// </summary>
        private void CopyExifData(ImageFile source, ImageFile destination, HashSet<ExifTag> exclusions)
        {
            var sourceValues = Enum.GetValues(typeof(ExifTag)).Cast<ExifTag>();
            foreach (var o in sourceValues)
            {
                if (exclusions.Contains(o))
                    continue;

                var tagInfo = source.Properties.Get(o);
                if (tagInfo != null)
                    destination.Properties.Set(tagInfo);
            }
        }

        public string GenerateFileName()
        {
            var utcNow = ClassSharedCode.GetUtcUnixTimestamp();
            var guid = Guid.NewGuid();

            return string.Format("LANLAVIO_{0}_{1}", utcNow, guid);
        }

        private ViewModelPhotoList CreateNewPhotoView(string filePath, PhotoImportType importType)
        {
            var time = DateTimeOffset.UtcNow;

            var timestamp = time.ToUnixTimeSeconds();
            // PhotoTime in milliseconds is part of the key, so an import in the same millisecond as
            // another photo of this deployment takes the next free millisecond.
            var milliseconds = time.ToUnixTimeMilliseconds();
            // Removed photos are checked as well, because a removed stored row keeps its key until
            // Commit deletes it. Example: with PhotoTimes 5000 and 5001 already taken and a clock
            // reading of 5000, the loop settles on 5002.
            while (Photos.Concat(_removed).Any(x => x.PhotoTime == milliseconds))
                milliseconds++;

            // Generate the photoName
            var index = Photos.Count + _removed.Count;

            // With two photos listed and one removed, the index is 3, giving
            // "{SiteId}_{seconds}_3" before TextClean.
            return new ViewModelPhotoList
            {
                PhotoExists = true,
                ImageSrc = ImageSource.FromFile(filePath),
                SmsNumber = _loggerSms,
                DeploymentTime = _deploymentTime,
                PhotoTime = milliseconds,
                ImportType = importType,
                FileName = System.IO.Path.GetFileName(filePath),
                PhotoName = ClassSharedCode.TextClean($"{SiteId}_{timestamp}_{index}"),
                PhotoPath = filePath,
                Uploaded = false
            };
        }

        /// <summary>
        /// Compares the same three fields that make up the SQLite row's Id.
        /// </summary>
        private class PrimaryKeyComparer : EqualityComparer<ViewModelPhotoList>
        {
            public override bool Equals(ViewModelPhotoList x, ViewModelPhotoList y)
            {
                if (x == null)
                {
                    return y == null;
                }

                if (y == null)
                    return false;

                return x.SmsNumber == y.SmsNumber
                       && x.DeploymentTime == y.DeploymentTime
                       && x.PhotoTime == y.PhotoTime;
            }

            public override int GetHashCode(ViewModelPhotoList obj)
            {
                // Photos that are equal under Equals always hash the same. SmsNumber must not be
                // null here.
                return 41 ^ (3 + obj.SmsNumber.GetHashCode()) ^ (3 + obj.DeploymentTime.GetHashCode()) ^ (3 + obj.PhotoTime.GetHashCode());
            }
        }
    }
}
