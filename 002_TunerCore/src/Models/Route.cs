using System.Collections.ObjectModel;

using CommunityToolkit.Mvvm.ComponentModel;

namespace Tuner.Core.Models
{
    /// <summary>
    /// 输入路由权重
    /// </summary>
    public partial class Route : ObservableObject
    {
        /// <summary>
        /// 路由类别：高电平、低电平、数字、混音
        /// </summary>
        public enum RouteTypes
        {
            High,
            Low,
            Digit,
            Mix,
        }

        /// <summary>
        /// 百分比
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<int> _percentages = new();

        /// <summary>
        /// 构造方法
        /// </summary>
        public Route()
        {
        }

        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="count">输入通道数目</param>
        /// <param name="input">输入通道（0~count-1）</param>
        /// <param name="percentage">输出百分比</param>
        public Route(int count, int input, int percentage)
        {
            // One zero weight per input channel, so every channel except the chosen one starts
            // silent; count 0 leaves the list empty.
            for (var i = 0; i < count; i++) Percentages.Add(0);

            // An input at or beyond count is ignored and all weights stay zero; a negative input
            // would throw.
            if (input < count) Percentages[input] = percentage;
        }
    }
}
