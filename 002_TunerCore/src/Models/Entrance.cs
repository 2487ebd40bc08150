using CommunityToolkit.Mvvm.ComponentModel;

namespace Tuner.Core.Models
{
    /// <summary>
    /// 输入百分比
    /// </summary>
    public partial class Entrance : ObservableObject
    {
        /// <summary>
        /// 输入通道
        /// </summary>
        [ObservableProperty]
        private int _input;

        /// <summary>
        /// 百分比
        /// </summary>
        [ObservableProperty]
        private int _percentage;
    }
}
