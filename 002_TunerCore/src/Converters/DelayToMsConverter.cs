/*
 * Converts a delay held as a count of 0.02 ms steps into a two-decimal millisecond string and
 * parses typed text back into steps. Non-int input shows as empty, and unparsable text returns
 * UnsetValue.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Tuner.Core.Converters
{
    public class DelayToMsConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is int delay)
                return string.Format(CultureInfo.InvariantCulture, "{0:F2}", delay * 0.02);

            return "";
        }

        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is string str
                && double.TryParse(str, NumberStyles.Float,
                             CultureInfo.InvariantCulture, out double ms))
            {
                // Input is clamped to 0–20 ms before dividing, so "30" gives 1000 steps and "1.23"
                // rounds 61.5 to 62.
                ms = Math.Max(0, Math.Min(20, ms));
                return (int)Math.Round(ms / 0.02);
            }
            return DependencyProperty.UnsetValue;
        }
    }
}
