using System;
using System.Globalization;
using System.Windows.Data;

namespace Flasher.UI.Converters
{
    public class IntValueConverter: IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Unboxes the value, which throws if it is not a boxed int, such as null or a long.
            return (int)value;
        }

        public object? ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Converting back always yields null.
            return null;
        }
    }
}
