/*
 * Holds one complete set of audio processing parameters as observable properties and collections,
 * so bound views are told when a whole collection is replaced and when its items change. Most
 * per-channel lists have sixteen entries, and the routing groups pair a list of Route objects with
 * a smaller list of Input objects. Clone makes an independent copy through a JSON round trip.
 * ToggleMute uses Volumes and TempVolumes together, with -2000 marking a muted channel.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;
using Newtonsoft.Json;

namespace Tuner.Core.Models
{
    public partial class Effect : ObservableObject
    {
        /// <summary>
        /// One volume per channel, sixteen in all; ToggleMute treats the value -2000 as muted.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<int> _volumes =
            new ObservableCollection<int>(Enumerable.Repeat(0, 16));
        /// <summary>
        /// Keeps each channel's volume from before it was muted, and goes back to 0 once the
        /// channel is unmuted.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<int> _tempVolumes =
            new ObservableCollection<int>(Enumerable.Repeat(0, 16));
        [ObservableProperty]
        private int _masterVolume;
        [ObservableProperty]
        private ObservableCollection<int> _delays =
            new ObservableCollection<int>(Enumerable.Repeat(0, 16));
        [ObservableProperty]
        private ObservableCollection<int> _phases =
            new ObservableCollection<int>(Enumerable.Repeat(0, 16));
        /// <summary>
        /// Sixteen separately constructed equalizers, so changing one channel's bands leaves the
        /// others unchanged.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<Equalizer> _equalizers =
            new ObservableCollection<Equalizer> { new Equalizer(), new Equalizer(), new Equalizer(), new Equalizer(), new Equalizer(), new Equalizer(), new Equalizer(), new Equalizer(),
                                                  new Equalizer(), new Equalizer(), new Equalizer(), new Equalizer(), new Equalizer(), new Equalizer(), new Equalizer(), new Equalizer() };
        [ObservableProperty]
        private ObservableCollection<CrossOver> _crossOvers =
            new ObservableCollection<CrossOver> { new CrossOver(), new CrossOver(), new CrossOver(), new CrossOver(), new CrossOver(), new CrossOver(), new CrossOver(), new CrossOver(),
                                                  new CrossOver(), new CrossOver(), new CrossOver(), new CrossOver(), new CrossOver(), new CrossOver(), new CrossOver(), new CrossOver() };
        /// <summary>
        /// Unlike the sixteen-entry channel lists, this list has four entries.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<int> _basses =
            new ObservableCollection<int> { 0, 0, 0, 0 };

        // Low and high route objects mix or pan different channels to one speaker to share the crossover and equalizer
        [ObservableProperty]
        private ObservableCollection<Route> _highRoutes =
            new ObservableCollection<Route> { new Route(16, 0, 100), new Route(16, 1, 100), new Route(16, 2, 100), new Route(16, 3, 100),
                                              new Route(16, 0, 100), new Route(16, 1, 100), new Route(16, 0, 100), new Route(16, 1, 100),
                                              new Route(16, 4, 100), new Route(16, 5, 100), new Route(16, 2, 100), new Route(16, 3, 100),
                                              new Route(16, 0, 100), new Route(16, 1, 100), new Route(16, 0, 100), new Route(16, 1, 100) };
        // Low and high input objects combine the outputs on each input to form stereo pairs for each additional speaker in a high crossover group
        [ObservableProperty]
        private ObservableCollection<Input> _highInputs =
            new ObservableCollection<Input> { new Input(), new Input(), new Input(), new Input(), new Input(), new Input(), new Input(), new Input(),
                                              new Input(), new Input(), new Input(), new Input(), new Input(), new Input(), new Input(), new Input() };
        [ObservableProperty]
        private ObservableCollection<Route> _lowRoutes =
            new ObservableCollection<Route> { new Route(4, 0, 100), new Route(4, 1, 100), new Route(4, 0, 100), new Route(4, 1, 100),
                                              new Route(4, 0, 100), new Route(4, 1, 100), new Route(4, 0, 100), new Route(4, 1, 100),
                                              new Route(4, 0, 100), new Route(4, 1, 100), new Route(4, 0, 100), new Route(4, 1, 100),
                                              new Route(4, 0, 100), new Route(4, 1, 100), new Route(4, 0, 100), new Route(4, 1, 100) };
        [ObservableProperty]
        private ObservableCollection<Input> _lowInputs =
            new ObservableCollection<Input> { new Input(), new Input(), new Input(), new Input() };

        [ObservableProperty]
        private ObservableCollection<Route> _digitRoutes =
            new ObservableCollection<Route> { new Route(2, 0, 100), new Route(2, 1, 100), new Route(2, 0, 100), new Route(2, 1, 100),
                                              new Route(2, 0, 100), new Route(2, 1, 100), new Route(2, 0, 100), new Route(2, 1, 100),
                                              new Route(2, 0, 100), new Route(2, 1, 100), new Route(2, 0, 100), new Route(2, 1, 100),
                                              new Route(2, 0, 100), new Route(2, 1, 100), new Route(2, 0, 100), new Route(2, 1, 100) };
        [ObservableProperty]
        private ObservableCollection<Input> _digitInputs =
            new ObservableCollection<Input> { new Input(), new Input() };

        /// <summary>
        /// Six entries, all 255 at the start, the same count as MixInputs.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<int> _mixMap =
            new ObservableCollection<int>{ 255, 255, 255, 255, 255, 255 };

        /// <summary>
        /// Unlike the other route lists, every mix route starts with 0 as its third constructor
        /// argument.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<Route> _mixRoutes =
            new ObservableCollection<Route> { new Route(6, 0, 0), new Route(6, 1, 0), new Route(6, 2, 0), new Route(6, 3, 0), new Route(6, 4, 0), new Route(6, 5, 0),
                                              new Route(6, 0, 0), new Route(6, 1, 0), new Route(6, 0, 0), new Route(6, 1, 0), new Route(6, 0, 0), new Route(6, 1, 0),
                                              new Route(6, 0, 0), new Route(6, 1, 0), new Route(6, 0, 0), new Route(6, 1, 0) };
        [ObservableProperty]
        private ObservableCollection<Input> _mixInputs =
            new ObservableCollection<Input> { new Input(), new Input(), new Input(), new Input(), new Input(), new Input() };
        /// <summary>
        /// Three noise gates here, and three entries in Mixes below, which start at 0, 50 and 50.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<NoiseGate> _noises =
            new ObservableCollection<NoiseGate> { new NoiseGate(), new NoiseGate(), new NoiseGate() };
        [ObservableProperty]
        private ObservableCollection<int> _mixes =
            new ObservableCollection<int> { 0, 50, 50 };
        [ObservableProperty]
        private Panoramic _panoramic = new Panoramic();

        /// <summary>
        /// Returns a deep copy made by serializing this object to JSON and reading it back, so the
        /// copy's collections and their items are new instances and are not shared with this one.
        /// </summary>
        public Effect Clone()
        {
            // Replace is required because every collection field has a default initializer; with
            // the default reuse behaviour, deserialized items would be added after the defaults,
            // so Volumes would end up with 32 entries instead of 16. Ignore skips a property that
            // refers back to an object already being written instead of throwing.
            JsonSerializerSettings settings = new()
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                ObjectCreationHandling = ObjectCreationHandling.Replace
            };
            var json = JsonConvert.SerializeObject(this, settings);
            return JsonConvert.DeserializeObject<Effect>(json, settings);
        }

        /// <summary>
        /// Works as a toggle: channel must be 0 to 15, or the collection indexer throws. For
        /// example, a volume of -300 is saved to TempVolumes and replaced by -2000; the next call
        /// puts -300 back and sets TempVolumes to 0.
        /// </summary>
        public void ToggleMute(int channel)
        {
            if (Volumes[channel] != -2000)
            {
                TempVolumes[channel] = Volumes[channel];
                Volumes[channel] = -2000;
            }
            else
            {
                // A channel that was set to -2000 directly, without muting, gets whatever
                // TempVolumes holds when unmuted, which is 0 by default.
                Volumes[channel] = TempVolumes[channel];
                TempVolumes[channel] = 0;
            }
        }
    }
}
