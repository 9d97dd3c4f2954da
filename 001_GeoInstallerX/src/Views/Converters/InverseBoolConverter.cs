using Xamarin.Forms;

namespace GeoInstallerX.Views.Converters
{

    // This is the simple converter class 
    // to reverse boolean true - false
    public class InverseBoolConverter : IValueConverter
    {
        public object Convert(object value, System.Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            // The value must be a boxed bool; null or any other type throws.
            return !(bool)value;
        }

        public object ConvertBack(object value, System.Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            // Negation undoes itself, so two-way bindings use the same rule in both directions.
            return !(bool)value;
        }
    }
}
