/*
 * Holds one band's gain, frequency, Q and enabled flag as change-notifying properties, with
 * defaults for a numbered band drawn from two parallel tables.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Tuner.Core.Models
{
    public partial class Band : ObservableObject
    {
        [ObservableProperty]
        private int _gain;

        [ObservableProperty]
        private int _frequency;

        [ObservableProperty]
        private int _q;

        /// <summary>
        /// New bands start enabled, while gain starts at zero.
        /// </summary>
        [ObservableProperty]
        private bool _isEnabled = true;


        private static readonly int[] DefaultFrequencies =
        {
            20,25,31,40,50,63,80,100,125,160,200,250,315,400,500,
            565,630,715,800,1000,1250,1425,1600,2000,2500,3150,
            4000,5000,6300,6800,7300,8000,10000,12500,16000,20000
        };

        /// <summary>
        /// Parallel to DefaultFrequencies: each table holds 36 entries, and entry i of each
        /// describes the same band.
        /// </summary>
        private static readonly int[] DefaultQValues =
{
            70,70,70,70,70,70,70,70,70,70,70,70,70,70,70,
            90,70,90,70,70,70,90,70,70,70,70,70,70,70,100,
            100,70,70,70,70,70
        };


        public Band() { }

        /// <summary>
        /// Index must be 0 to 35, or array indexing throws. Gain stays zero; for example, index 19
        /// gives frequency 1000 and Q 70.
        /// </summary>
        public Band(int index)
        {
            Frequency = DefaultFrequencies[index];
            Q = DefaultQValues[index];
        }
    }
}
