using CommunityToolkit.Mvvm.ComponentModel;

namespace Tuner.Core.Models
{
    /// <summary>
    /// 输入数据
    /// </summary>
    public partial class Input : ObservableObject
    {
        /// <summary>
        /// 正相
        /// </summary>
        public const int PhaseNormal = 0;

        /// <summary>
        /// 反相
        /// </summary>
        public const int PhaseInverted = 1;

        /// <summary>
        /// 极性
        /// </summary>
        [ObservableProperty]
        private int _phase;

        /// <summary>
        /// 是否反相
        /// </summary>
        public bool IsInverted => Phase == PhaseInverted;

        /// <summary>
        /// 是否允许输入
        /// </summary>
        [ObservableProperty]
        private bool _enabled = true;

        /// <inheritdoc/>
        public override string ToString()
        {
            // Any phase other than 0 prints as inverted, while IsInverted is true only for exactly
            // 1, so an out-of-range value such as 2 reads inverted here but not through
            // IsInverted.
            var phaseText = Phase == PhaseNormal ? "正相" : "反相";
            return $"Input [Enabled={Enabled}, Phase={phaseText}]";
        }
    }
}
