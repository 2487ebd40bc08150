using System;
using System.Globalization;
using System.Windows.Data;

namespace Tuner.Core.Converters
{
    /// <summary>
    /// Q 值转换器，将整数 Q 值（十倍值）转换为一位小数的字符串，反之亦然。
    /// </summary>
    [ValueConversion(typeof(int), typeof(string))]
    public class QValueConverter : IValueConverter
    {
        /// <summary>
        /// 将整数 Q 值转换为一位小数的字符串。
        /// </summary>
        /// <param name="value"><see langword="int"/>，Q 值的十倍。</param>
        /// <param name="targetType">预计输出类型。</param>
        /// <param name="parameter">参数。</param>
        /// <param name="culture">区域化设定。</param>
        /// <returns><see langword="string"/>。</returns>
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is int q)
            {
                // For example, 25 is shown as "2.5". Formatting uses the invariant culture, the same
                // one ConvertBack parses with.
                return (q / 10.0).ToString("F1", CultureInfo.InvariantCulture);
            }

            return "0.0";
        }

        /// <summary>
        /// 反转换，将小数字符串转换为整数 Q 值。
        /// </summary>
        /// <param name="value"><see langword="string"/>，Q 值。</param>
        /// <param name="targetType">预计输出类型。</param>
        /// <param name="parameter">参数。</param>
        /// <param name="culture">区域化设定。</param>
        /// <returns><see langword="int"/>。</returns>
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Parsing uses the invariant culture, so the decimal separator must be '.'. Text that
            // fails to parse gives 0.
            if (value is string str
                && double.TryParse(str, NumberStyles.Any,
                             CultureInfo.InvariantCulture, out double d))
            {
                // For example, "0.25" becomes 3, because midpoints round away from zero.
                return (int)Math.Round(d * 10, MidpointRounding.AwayFromZero);
            }

            return 0;
        }
    }
}
