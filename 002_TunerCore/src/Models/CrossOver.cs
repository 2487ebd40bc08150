/*
 * Holds two observable groups of integer settings (frequency, slope and type), with frequencies
 * starting at 20 and 20000.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Tuner.Core.Models
{
    public partial class CrossOver : ObservableObject
    {
        [ObservableProperty]
        private int _highFrequency = 20, _highSlope, _highType;
        [ObservableProperty]
        private int _lowFrequency = 20000, _lowSlope, _lowType;
    }
}
