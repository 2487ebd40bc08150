using System.Collections.ObjectModel;
using System.Linq;

using CommunityToolkit.Mvvm.ComponentModel;

namespace Tuner.Core.Models
{
    /// <summary>
    /// 虚拟环绕声
    /// </summary>
    public partial class Surround : ObservableObject
    {
        /// <summary>
        /// 是否启用
        /// </summary>
        [ObservableProperty]
        private int _isEnabled;

        /// <summary>
        /// 声道
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<int> _channels = new ObservableCollection<int>(Enumerable.Repeat(255, 16));

        /// <summary>
        /// 输入
        /// </summary>
        [ObservableProperty]
        private int _input;

        /// <summary>
        /// 中置输出
        /// </summary>
        [ObservableProperty]
        private int _centerOutput;

        /// <summary>
        /// 环绕输出
        /// </summary>
        [ObservableProperty]
        private int _surroundOutput;

        /// <summary>
        /// 音效
        /// </summary>
        [ObservableProperty]
        private int _effect;

        /// <summary>
        /// 音效强度
        /// </summary>
        [ObservableProperty]
        private int _strength;

        /// <summary>
        /// 音效增益
        /// </summary>
        [ObservableProperty]
        private int _gain;

        /// <summary>
        /// 模式
        /// </summary>
        [ObservableProperty]
        private int _mode;
    }
}
