// Stand-in for ExifLibrary (ExifLibNet), written from the app's caller
// (Services/Photo/DeploymentPhotoManager.SaveOrientatedFileWithExifData / CopyExifData).
// No served package writes EXIF, so this is a plain stand-in: it reads no EXIF from the image, keeps
// the properties set on it in memory, and Save writes the image bytes unchanged.
using System;
using System.Collections.Generic;
using System.IO;

namespace ExifLibrary
{
    public class ImageFile
    {
        private readonly byte[] _imageData;

        private ImageFile(byte[] imageData)
        {
            _imageData = imageData;
        }

        public ExifPropertyCollection Properties { get; } = new ExifPropertyCollection();

        public static ImageFile FromFile(string filename) => new ImageFile(File.ReadAllBytes(filename));

        /// <summary>
        /// Reads the stream from its current position to its end.
        /// </summary>
        public static ImageFile FromStream(Stream stream)
        {
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return new ImageFile(memory.ToArray());
            }
        }

        public void Save(Stream stream)
        {
            stream.Write(_imageData, 0, _imageData.Length);
        }
    }

    public class ExifProperty
    {
        public ExifProperty(ExifTag tag, object value)
        {
            Tag = tag;
            Value = value;
        }

        public ExifTag Tag { get; }

        public object Value { get; set; }
    }

    public class ExifPropertyCollection
    {
        private readonly Dictionary<ExifTag, ExifProperty> _properties = new Dictionary<ExifTag, ExifProperty>();

        /// <summary>
        /// Null when the image has no such tag.
        /// </summary>
        public ExifProperty Get(ExifTag tag) => _properties.TryGetValue(tag, out var property) ? property : null;

        /// <summary>
        /// Adds the property, or replaces the one with the same tag.
        /// </summary>
        public void Set(ExifProperty property)
        {
            if (property == null)
                throw new ArgumentNullException(nameof(property));

            _properties[property.Tag] = property;
        }
    }

    public enum ExifTag
    {
        Make,
        Model,
        Orientation,
        DateTime,
        DateTimeOriginal,
        GPSLatitude,
        GPSLongitude
    }
}
