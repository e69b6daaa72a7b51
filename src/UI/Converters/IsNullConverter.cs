/*
 * Returns true only for a null value and false for anything else; converting back always yields
 * null.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Flasher.UI.Converters
{
    public class IsNullConverter: IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value == null;
        }

        public object? ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
