/*
 * Treats a volume of exactly -2000, the lowest channel volume LoadMessage stores, as true.
 * Converting back, true gives -2000, and false or any non-bool gives 0.
 */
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
            return value is int intValue && intValue == -2000;
        }
        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        {
            return value is bool boolValue && boolValue ? -2000 : 0;
        }
    }
}
