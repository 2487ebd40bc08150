using System;
using System.Globalization;
using System.Windows.Data;

namespace Tuner.Core.Converters
{
    public class IntToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any positive value is true; zero, negatives and non-int values are false.
            var flag = value is int intValue && intValue > 0;
            return flag;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var flag = value is bool boolValue && boolValue;
            // True maps back to exactly 1.
            return flag ? 1 : 0;
        }
    }
}
