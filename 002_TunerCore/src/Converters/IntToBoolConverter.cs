/*
 * Shows an integer as true only when it is positive, and turns a bool back into 1 or 0. Non-int
 * input reads as false, and non-bool input writes 0.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Tuner.Core.Converters
{
    public class IntToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is int intValue && intValue > 0;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool boolValue && boolValue ? 1 : 0;
        }
    }
}
