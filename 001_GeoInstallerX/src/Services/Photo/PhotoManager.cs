using GeoInstallerX.ViewModels;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Environment = System.Environment;

namespace GeoInstallerX.Services.Photo
{
    /// <summary>
    /// Owns the photo folder and repository shared by the photo managers.
    /// </summary>
    public class PhotoManager
    {
        // The a stripped down SMS number for all SMS options.
        internal const string SMS_OPTION_ALL = "all";
        internal const string PHOTO_DIRECTORY = "LANLAVIOGeoInstaller";
        internal const int COMPRESSION_QUALITY = 75;
        internal const int MAX_IMAGE_WIDTH_HEIGHT = 1024;

        protected readonly bool isOnIos;

        public string PicturesRoot { get; }

        protected IPhotoRepository PhotoRepository { get; }

        public PhotoManager(IPhotoRepository photoRepository, bool isOnIos)
        {
            PhotoRepository = photoRepository ?? throw new ArgumentNullException(nameof(photoRepository));
            
            this.isOnIos = isOnIos;

            // iOS uses the app's Personal folder; other platforms use the shared Pictures folder.
            var specialFolder = isOnIos ? Environment.SpecialFolder.Personal : Environment.SpecialFolder.MyPictures;
            PicturesRoot = Path.Combine(Environment.GetFolderPath(specialFolder), PHOTO_DIRECTORY);
            Directory.CreateDirectory(PicturesRoot);
        }

        public void RemoveAllPhotos()
        {
            // DeleteAll reports false on an empty table, and in that case the files in the folder
            // are not touched.
            if (PhotoRepository.DeleteAll())
            {
                // DeleteFile catches its own errors, so one failed file neither stops the others
                // nor raises an AggregateException.
                Parallel.ForEach(Directory.GetFiles(PicturesRoot), DeleteFile);
            }
        }

        /// <summary>
        /// Failures are logged, not thrown, so callers check File.Exists afterwards. A missing file
        /// does not throw.
        /// </summary>
        protected void DeleteFile(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception e)
            {
                LibraryErrorLog.GenerateErrorReport(nameof(PhotoManager), e, $"Unable to delete photo {path}");
            }
        }

        // Checks if the picture exists and sets the exists flag
        // If the picture is an ios simulator picture, it will attempt to point it at Pictures
        public void CheckPhotoPaths(ObservableCollection<ViewModelPhotoList> photos)
        {
            if (photos == null || !photos.Any())
                return;

            foreach (var viewModelPhotoList in photos)
            {
                // IOS simulator adds a prefix that has an unconventional directory
                if (isOnIos && !viewModelPhotoList.PhotoPath.StartsWith(PicturesRoot))
                {
                    // Replace that with the conventional directory path so we can open, upload, display it properly
                    var newFilePath = Path.Combine(PicturesRoot, viewModelPhotoList.FileName);

                    // PhotoPath is only rewritten when the file is found, so a missing photo keeps
                    // its stored path.
                    viewModelPhotoList.PhotoExists = File.Exists(newFilePath);
                    if (viewModelPhotoList.PhotoExists)
                        viewModelPhotoList.PhotoPath = newFilePath;
                }
                else
                {
                    viewModelPhotoList.PhotoExists = File.Exists(viewModelPhotoList.PhotoPath);
                }
            }
        }
    }
}
