using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Tuner.Core.Converters
{
    /// <summary>
    /// 音量（百分之一 dB）与 dB 文本互转，如 -375 显示为 "-3.75"。
    /// </summary>
    [ValueConversion(typeof(int), typeof(string))]
    public class VolumeToDbConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Invariant culture keeps the dot separator, so -375 shows as "-3.75" and parses back
            // the same way.
            if (value is int volume)
                return (volume / 100.0).ToString("F2", CultureInfo.InvariantCulture);

            return "";
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is string str
                && double.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out double db))
            {
                // Rounds to whole hundredths of a dB: "-3.754" gives -375. Math.Round sends exact
                // halves to the even neighbour.
                return (int)Math.Round(db * 100);
            }
            // UnsetValue leaves the source unchanged when the text fails to parse.
            return DependencyProperty.UnsetValue;
        }
    }
}
