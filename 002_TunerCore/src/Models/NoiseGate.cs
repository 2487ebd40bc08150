using CommunityToolkit.Mvvm.ComponentModel;

namespace Tuner.Core.Models
{
    /// <summary>
    /// 噪声门
    /// </summary>
    public partial class NoiseGate : ObservableObject
    {
        /// <summary>
        /// 采集阈值最小值
        /// </summary>
        public const int ThresholdMin = -90;

        /// <summary>
        /// 采集阈值最大值
        /// </summary>
        public const int ThresholdMax = -50;

        /// <summary>
        /// 采集阈值默认值
        /// </summary>
        public const int ThresholdDefault = -65;

        /// <summary>
        /// 释放时间最小值
        /// </summary>
        public const int ReleaseTimeMin = 1;

        /// <summary>
        /// 释放时间最大值
        /// </summary>
        public const int ReleaseTimeMax = 20;

        /// <summary>
        /// 释放时间默认值
        /// </summary>
        public const int ReleaseTimeDefault = 10;

        /// <summary>
        /// 是否启用
        /// </summary>
        [ObservableProperty]
        private bool _isEnabled;

        /// <summary>
        /// 采集阈值
        /// </summary>
        [ObservableProperty]
        private int _threshold = ThresholdDefault;

        /// <summary>
        /// 释放时间
        /// </summary>
        [ObservableProperty]
        private int _releaseTime = ReleaseTimeDefault;

        /// <summary>
        /// 是否待机
        /// </summary>
        [ObservableProperty]
        private bool _isStandby;

        /// <inheritdoc/>
        public override string ToString()
        {
            // Units are only added for display. The setters do not clamp to the Min/Max constants,
            // so an out-of-range threshold or release time shows here unchanged.
            return $"NoiseGate [Enabled={IsEnabled}, Threshold={Threshold}dB, Release={ReleaseTime}s, Standby={IsStandby}]";
        }
    }
}
