/*
 * Holds observable integer settings for a bass effect; the toolkit generates a public property for
 * each field that raises change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Tuner.Core.Models
{
    public partial class DBass : ObservableObject
    {
        /// <summary>
        /// Kept as an int rather than a bool, so it starts at zero.
        /// </summary>
        [ObservableProperty]
        private int _isEnabled;

        [ObservableProperty]
        private int _ch1 = 255;

        [ObservableProperty]
        private int _ch2 = 255;

        [ObservableProperty]
        private int _center = 40;

        [ObservableProperty]
        private int _strength;

        [ObservableProperty]
        private int _limit;

        [ObservableProperty]
        private int _lp = 5;

        [ObservableProperty]
        private int _hp = 3;

        [ObservableProperty]
        private int _harm;

        [ObservableProperty]
        private int _mode;

        [ObservableProperty]
        private int _harmState;
    }
}
