using System;
using System.Globalization;
using System.Windows.Data;

namespace Tuner.Core.Converters
{
    [ValueConversion(typeof(int), typeof(bool))]
    public class VolumeToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
        {
            // True only at -2000, the lowest volume the loader allows.
            var flag = value is int intValue && intValue == -2000;
            return flag;
        }
        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        {
            var flag = value is bool boolValue && boolValue;
            // Unchecking sets the volume to 0, not to its previous value.
            return flag ? -2000 : 0;
        }
    }
}
