using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Tuner.Core.Converters
{
    /// <summary>
    /// 延时转距离（厘米）：一个延时单位 0.02 ms，声速按 34.3 cm/ms 计，如 50 显示为 "34.3"。
    /// </summary>
    [ValueConversion(typeof(int), typeof(string))]
    public class DelayToCmConverter : IValueConverter
    {
        private const double CmPerMs = 34.3;

        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is int delay)
                return string.Format("{0:F1}", delay * 0.02 * CmPerMs);

            return "";
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // The cm box is read-only, so nothing is written back.
            return DependencyProperty.UnsetValue;
        }
    }
}
