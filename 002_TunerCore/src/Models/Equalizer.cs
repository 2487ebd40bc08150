/*
 * Gives each equalizer its own 36 bands, each Band built with its index.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Linq;

namespace Tuner.Core.Models
{
    public partial class Equalizer : ObservableObject
    {
        [ObservableProperty]
        private Band[] _bands = Enumerable.Range(0, 36).Select(i => new Band(i)).ToArray();
    }
}
