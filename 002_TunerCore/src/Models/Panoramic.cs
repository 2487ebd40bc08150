using CommunityToolkit.Mvvm.ComponentModel;

namespace Tuner.Core.Models
{
    /// <summary>
    /// 全景音效
    /// </summary>
    public partial class Panoramic : ObservableObject
    {
        /// <summary>
        /// 增强低频
        /// </summary>
        [ObservableProperty]
        private DBass _dbass = new();

        /// <summary>
        /// 虚拟环绕声
        /// </summary>
        [ObservableProperty]
        private Surround _surround = new();
    }
}
