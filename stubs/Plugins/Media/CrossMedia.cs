// Stand-in for Plugin.Media (Xam.Plugin.Media), written from the app's caller (PagePhotos).
// There is no camera or gallery here; both are served from a folder of images.
// Setting: GEOX_PHOTOS, a folder of images (unset or missing: no camera and no gallery).
//   TakePhotoAsync copies the folder's next image to <MyPictures>/<Directory>/<Name>, as a camera
//   would write it; PickPhotosAsync offers the first MaximumImagesCount images, each as the app's own
//   copy (the app deletes what it imports). The images are handed on as they are: no resizing,
//   compression or rotation is applied.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;

namespace Plugin.Media
{
    public static class CrossMedia
    {
        public static bool IsSupported => true;

        public static IMedia Current { get; } = new MediaImplementation();
    }

    internal class MediaImplementation : IMedia
    {
        private static readonly string[] IMAGE_EXTENSIONS = { ".jpg", ".jpeg", ".png", ".bmp", ".gif" };
        private readonly object _lock = new object();
        private int _nextPhoto;

        private static string PhotoFolder
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable("GEOX_PHOTOS");
                return !string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder) ? folder : null;
            }
        }

        public bool IsTakePhotoSupported => PhotoFolder != null;

        public bool IsPickPhotoSupported => PhotoFolder != null;

        public Task<bool> Initialize() => Task.FromResult(PhotoFolder != null);

        public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options)
        {
            var images = Images();
            if (images.Length == 0)
                return Task.FromResult<MediaFile>(null);

            string source;
            lock (_lock)
            {
                source = images[_nextPhoto % images.Length];
                _nextPhoto++;
            }

            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures, Environment.SpecialFolderOption.Create),
                options?.Directory ?? string.Empty);
            Directory.CreateDirectory(directory);

            var name = string.IsNullOrWhiteSpace(options?.Name) ? Path.GetFileName(source) : options.Name;
            if (!Path.HasExtension(name))
                name += Path.GetExtension(source);

            var path = Path.Combine(directory, name);
            File.Copy(source, path, true);
            return Task.FromResult(new MediaFile(path));
        }

        public Task<List<MediaFile>> PickPhotosAsync(PickMediaOptions options, MultiPickerOptions pickerOptions)
        {
            var images = Images();
            if (images.Length == 0)
                return Task.FromResult<List<MediaFile>>(null);

            var count = pickerOptions != null && pickerOptions.MaximumImagesCount > 0 ? pickerOptions.MaximumImagesCount : images.Length;
            var cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.Create), ".cache", "picked");
            Directory.CreateDirectory(cache);

            var picked = new List<MediaFile>();
            foreach (var source in images.Take(count))
            {
                var path = Path.Combine(cache, $"{Path.GetFileNameWithoutExtension(source)}_{Guid.NewGuid():N}{Path.GetExtension(source)}");
                File.Copy(source, path);
                picked.Add(new MediaFile(path));
            }

            return Task.FromResult(picked);
        }

        private static string[] Images()
        {
            var folder = PhotoFolder;
            if (folder == null)
                return new string[0];

            return Directory.GetFiles(folder)
                .Where(f => IMAGE_EXTENSIONS.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .OrderBy(f => f, StringComparer.Ordinal)
                .ToArray();
        }
    }
}

namespace Plugin.Media.Abstractions
{
    public interface IMedia
    {
        bool IsTakePhotoSupported { get; }

        bool IsPickPhotoSupported { get; }

        Task<bool> Initialize();

        /// <summary>
        /// Null when no photo was taken.
        /// </summary>
        Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options);

        /// <summary>
        /// Null when nothing was picked.
        /// </summary>
        Task<List<MediaFile>> PickPhotosAsync(PickMediaOptions options, MultiPickerOptions pickerOptions);
    }

    public class MediaFile : IDisposable
    {
        private bool _disposed;

        public MediaFile(string path)
        {
            Path = path;
        }

        public string Path { get; }

        /// <summary>
        /// A new read stream over the file; the caller disposes it.
        /// </summary>
        public Stream GetStreamWithImageRotatedForExternalStorage()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(MediaFile));

            return File.OpenRead(Path);
        }

        public void Dispose()
        {
            _disposed = true;
        }
    }

    public enum PhotoSize
    {
        MaxWidthHeight
    }

    public class StoreCameraMediaOptions
    {
        public bool AllowCropping { get; set; }

        public int CompressionQuality { get; set; } = 100;

        public PhotoSize PhotoSize { get; set; }

        public int MaxWidthHeight { get; set; }

        /// <summary>
        /// The folder under the Pictures folder the photo is written to.
        /// </summary>
        public string Directory { get; set; }

        /// <summary>
        /// The photo's file name; the image's own extension is added when it has none.
        /// </summary>
        public string Name { get; set; }

        public bool SaveToAlbum { get; set; }

        public bool RotateImage { get; set; }

        public bool SaveMetaData { get; set; }
    }

    public class PickMediaOptions
    {
        public int CompressionQuality { get; set; } = 100;

        public PhotoSize PhotoSize { get; set; }

        public int MaxWidthHeight { get; set; }

        public bool RotateImage { get; set; }

        public bool SaveMetaData { get; set; }
    }

    public class MultiPickerOptions
    {
        public int MaximumImagesCount { get; set; }
    }
}
