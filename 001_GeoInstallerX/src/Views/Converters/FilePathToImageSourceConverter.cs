using Xamarin.Forms;

namespace GeoInstallerX.Views.Converters
{

    // Turns a file path into an image source for an Image,
    // and a file image source back into its path
    public class FilePathToImageSourceConverter : IValueConverter
    {
        public object Convert(object value, System.Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            // No path gives no image.
            var path = value as string;
            return string.IsNullOrWhiteSpace(path) ? null : ImageSource.FromFile(path);
        }

        public object ConvertBack(object value, System.Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            return (value as FileImageSource)?.File;
        }
    }
}
