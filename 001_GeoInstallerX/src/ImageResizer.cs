using System;
using System.Threading.Tasks;
using GeoInstallerX.Services.Photo;
using SkiaSharp;

namespace GeoInstallerX
{
    /// <summary>
    /// Scales a stored photo down for display, so a full camera image is not loaded at full size.
    /// </summary>
    public static class ImageResizer
    {
        /// <summary>
        /// Returns the image at path scaled to fit within width x height, keeping its aspect
        /// ratio. An image that already fits is not enlarged. PNG stays PNG and everything else is
        /// encoded as JPEG. Returns null when the file is missing or cannot be decoded.
        /// </summary>
        public static Task<byte[]> ResizeImage(float width, float height, string path)
        {
            return Task.Run(() =>
            {
                try
                {
                    using (var codec = SKCodec.Create(path))
                    {
                        if (codec == null)
                        {
                            return null;
                        }

                        using (var original = SKBitmap.Decode(codec))
                        {
                            if (original == null)
                            {
                                return null;
                            }

                            // For example, a 4000 x 3000 photo for a 1080 x 2220 screen is scaled
                            // by 0.27 to 1080 x 810.
                            var scale = 1f;
                            if (width > 0 && height > 0)
                            {
                                scale = Math.Min(1f, Math.Min(width / original.Width, height / original.Height));
                            }

                            var format = codec.EncodedFormat == SKEncodedImageFormat.Png
                                ? SKEncodedImageFormat.Png
                                : SKEncodedImageFormat.Jpeg;

                            if (scale >= 1f)
                            {
                                return Encode(original, format);
                            }

                            var info = new SKImageInfo(
                                Math.Max(1, (int)Math.Round(original.Width * scale)),
                                Math.Max(1, (int)Math.Round(original.Height * scale)));

                            using (var resized = original.Resize(info, new SKSamplingOptions(SKCubicResampler.Mitchell)))
                            {
                                return resized == null ? null : Encode(resized, format);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    LibraryErrorLog.GenerateErrorReport(nameof(ImageResizer), e, $"Unable to resize photo {path}");
                    return null;
                }
            });
        }

        private static byte[] Encode(SKBitmap bitmap, SKEncodedImageFormat format)
        {
            using (var image = SKImage.FromBitmap(bitmap))
            using (var data = image.Encode(format, PhotoManager.COMPRESSION_QUALITY))
            {
                return data?.ToArray();
            }
        }
    }
}
