/*
 * Holds the equalizer, crossover, delay, phase, mute and volume state for the channel editor. It
 * routes every change into the repository's active effect and then sends a device message through
 * Messenger. Most edits go to every channel in SelectedChannels, which SelectChannel fills with
 * one channel or, when linked, with all channels in the same output group. Delay edits instead go
 * to the channels marked in DelaySelected. A repository PropertyChanged handler raises
 * ActiveEffectChanged, and Dispose and Resume detach and reattach it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Tuner.Core;
using Tuner.Core.Models;

namespace Tuner.UI.B.ViewModels;

internal class EqualizerDelayViewModel : ObservableObject
{
    public static Repository Repo => Repository.Instance;

    /// <summary>
    /// Kept in a field so that Dispose and Resume remove the same delegate instance that the
    /// constructor added.
    /// </summary>
    private readonly PropertyChangedEventHandler _repoHandler;

    public EqualizerDelayViewModel()
    {
        DoVolumeCommand = new RelayCommand<Tuple<int,int>>(t => SetVolume(t.Item1, t.Item2));
        DoSoloCommand = new RelayCommand<int>(channel => Messenger.SendMuteMessage(channel));
        DoDelayCommand = new RelayCommand<int>(channel => DelayTargets(channel).ForEach(Messenger.SendDelayMessage));
        DoStepCommand = new RelayCommand<Tuple<int,int>>(t => StepDelay(t.Item1, t.Item2));
        DoSelectCommand = new RelayCommand<Tuple<int,bool>>(t => DelaySelected[t.Item1] = t.Item2);
        DoPhaseCommand = new RelayCommand<int>(channel =>
        {
            // Toggles phase between 0 and 1: 0 becomes 1, and any other value, not just 1, becomes
            // 0.
            Repo.ActiveEffect.Phases[channel] = Repo.ActiveEffect.Phases[channel] == 0 ? 1 : 0;
            Messenger.SendPhaseMessage(channel);
        });
        DoMuteCommand = new RelayCommand<int>(channel =>
        {
            Repo.ActiveEffect.ToggleMute(channel);
            Messenger.SendVolumeMessage(channel);
        });
        DoCurveGainCommand = new RelayCommand<Tuple<int,int>>(t => SetGain(t.Item1, t.Item2));
        DoCurveFrequencyCommand = new RelayCommand<Tuple<int,int>>(t => SetFrequency(t.Item1, t.Item2));
        DoCurveHighPassFreqCommand = new RelayCommand<int>(freq => SetHighFrequency(freq));
        DoCurveLowPassFreqCommand = new RelayCommand<int>(freq => SetLowFrequency(freq));

        // Only a change to ActiveEffect is forwarded, and any other repository property change is
        // ignored.
        _repoHandler = (_, e) =>
        {
            if (e.PropertyName == nameof(Repository.ActiveEffect))
                ActiveEffectChanged?.Invoke();
        };
        Repository.Instance.PropertyChanged += _repoHandler;
    }

    /// <summary>
    /// One flag per channel, indices 0–15, set through DoSelectCommand; DelayTargets reads it to
    /// decide which channels a delay step or send covers.
    /// </summary>
    public bool[] DelaySelected { get; } = new bool[16];

    public ICommand DoVolumeCommand { get; }
    public ICommand DoSoloCommand { get; }
    public ICommand DoDelayCommand { get; }
    public ICommand DoStepCommand { get; }
    public ICommand DoSelectCommand { get; }
    public ICommand DoPhaseCommand { get; }
    public ICommand DoMuteCommand { get; }
    public ICommand DoCurveGainCommand { get; }
    public ICommand DoCurveFrequencyCommand { get; }
    public ICommand DoCurveHighPassFreqCommand { get; }
    public ICommand DoCurveLowPassFreqCommand { get; }

    // ── Multi-Channel Selection ──────────────────────────────────────

    public event Action? ActiveEffectChanged;

    /// <summary>EQ 频段变化通知（ViewModel → View）</summary>
    public event Action<int>? EqBandChanged;

    private int _selectedChannel = 0;

    public int SelectedChannel
    {
        get => _selectedChannel;
        set => SetProperty(ref _selectedChannel, value);
    }

    /// <summary>
    /// Starts with channel 0 so that edits have a target before any SelectChannel call.
    /// </summary>
    public ObservableCollection<int> SelectedChannels { get; } = new() { 0 };

    private bool _isLinked = false;
    public bool IsLinked
    {
        get => _isLinked;
        set
        {
            SetProperty(ref _isLinked, value);
            // Turning linking off collapses the selection back to the single current channel;
            // turning it on leaves the selection unchanged until the next SelectChannel.
            if (!value) { SelectedChannels.Clear(); SelectedChannels.Add(_selectedChannel); }
        }
    }

    public void SelectChannel(int channel)
    {
        if (IsLinked)
        {
            // A negative group means the channel belongs to no group, so only the channel itself
            // is selected, even when linked.
            int group = Repository.Instance.OutputGroups[channel];
            SelectedChannels.Clear();
            if (group >= 0)
            {
                // Example: if channels 2, 5 and 7 share group 1 and channel 5 is chosen, the
                // result is [2, 7, 5]; the chosen channel is always added last.
                for (int i = 0; i < 16; i++)
                    if (i != channel && Repository.Instance.OutputGroups[i] == group)
                        SelectedChannels.Add(i);
            }
            SelectedChannels.Add(channel);
        }
        else
        {
            SelectedChannels.Clear();
            SelectedChannels.Add(channel);
        }
        SelectedChannel = channel;
    }

    /// <summary>
    /// A new list made from the selection when the property is read, so each loop below iterates a
    /// fixed set of channels.
    /// </summary>
    private List<int> Channels => SelectedChannels.ToList();

    // ── EQ ──

    public void SetGain(int index, int gain)
    {
        foreach (var ch in Channels)
        {
            var band = Repo.ActiveEffect.Equalizers[ch].Bands[index];
            band.Gain = gain;
            // Gain 0 always disables the band. A nonzero gain enables a disabled band only while
            // the channel has fewer enabled bands than EqValidNumbers allows. Example: with a
            // limit of 10 and 10 already enabled, the gain is stored but the band stays off.
            if (gain == 0) band.IsEnabled = false;
            else if (!band.IsEnabled)
            {
                int enabled = Repo.ActiveEffect.Equalizers[ch].Bands.Count(b => b.IsEnabled);
                if (enabled < Repo.EqValidNumbers[ch])
                    band.IsEnabled = true;
            }
            // Protocol version 1 resends the whole channel's EQ gains, and any other version sends
            // just this band.
            if (Repo.ProtocolVersion == 1)
                Messenger.SendEqualizerGainMessage(ch);
            else
                Messenger.SendGainMessage(ch, index);
        }
        // Raised once after all selected channels are updated, not once per channel.
        EqBandChanged?.Invoke(index);
    }

    public void SetFrequency(int index, int frequency)
    {
        foreach (var ch in Channels)
        {
            Repo.ActiveEffect.Equalizers[ch].Bands[index].Frequency = frequency;
            if (Repo.ProtocolVersion == 1)
                Messenger.SendEqualizerFrequencyMessage(ch);
            else
                Messenger.SendFrequencyMessage(ch, index);
        }
        EqBandChanged?.Invoke(index);
    }

    public void SetQValue(int index, int qValue)
    {
        foreach (var ch in Channels)
        {
            Repo.ActiveEffect.Equalizers[ch].Bands[index].Q = qValue;
            if (Repo.ProtocolVersion == 1)
                Messenger.SendEqualizerQValueMessage(ch);
            else
                Messenger.SendQValueMessage(ch, index);
        }
    }

    // ── Filter Type / Slope ──

    public void SetHighType(int uiType)
    {
        foreach (int ch in Channels)
        {
            Repo.ActiveEffect.CrossOvers[ch].HighType = uiType;
            // The filter type message carries both high and low types, so the unchanged side is
            // read back from the model.
            Messenger.SendFilterTypeMessage(ch,
                UiTypeToProtocol(uiType),
                UiTypeToProtocol(Repo.ActiveEffect.CrossOvers[ch].LowType));
        }
    }

    public void SetLowType(int uiType)
    {
        foreach (int ch in Channels)
        {
            Repo.ActiveEffect.CrossOvers[ch].LowType = uiType;
            Messenger.SendFilterTypeMessage(ch,
                UiTypeToProtocol(Repo.ActiveEffect.CrossOvers[ch].HighType),
                UiTypeToProtocol(uiType));
        }
    }

    /// <summary>
    /// UI 滤波器类型 → 设备协议值，直接透传。
    /// </summary>
    private static byte UiTypeToProtocol(int uiType) => (byte)uiType;

    public void SetHighSlope(int slope)
    {
        foreach (int ch in Channels)
        {
            Repo.ActiveEffect.CrossOvers[ch].HighSlope = slope;
            Messenger.SendCrossOverMessage(ch);
        }
    }

    /// <summary>
    /// Changes only the model and sends no message; SetHighFrequency does both.
    /// </summary>
    public void UpdateHighFrequencyOnly(int frequency)
    {
        foreach (int ch in Channels)
            Repo.ActiveEffect.CrossOvers[ch].HighFrequency = frequency;
    }

    public void UpdateLowFrequencyOnly(int frequency)
    {
        foreach (int ch in Channels)
            Repo.ActiveEffect.CrossOvers[ch].LowFrequency = frequency;
    }

    public void SetHighFrequency(int frequency)
    {
        foreach (int ch in Channels)
        {
            Repo.ActiveEffect.CrossOvers[ch].HighFrequency = frequency;
            Messenger.SendCrossOverMessage(ch);
        }
    }

    public void SetLowSlope(int slope)
    {
        foreach (int ch in Channels)
        {
            Repo.ActiveEffect.CrossOvers[ch].LowSlope = slope;
            Messenger.SendCrossOverMessage(ch);
        }
    }

    public void SetLowFrequency(int frequency)
    {
        foreach (int ch in Channels)
        {
            Repo.ActiveEffect.CrossOvers[ch].LowFrequency = frequency;
            Messenger.SendCrossOverMessage(ch);
        }
    }

    public void ResetCurrentChannel()
    {
        foreach (var ch in Channels)
        {
            var eq = Repo.ActiveEffect.Equalizers[ch];
            // Clears the first 36 bands of each selected channel. It sends the whole-channel gain
            // message whatever the protocol version.
            for (int i = 0; i < 36; i++)
            {
                eq.Bands[i].Gain = 0;
                eq.Bands[i].IsEnabled = false;
            }
            Messenger.SendEqualizerGainMessage(ch);
        }
    }

    // ── Delay ──

    private void StepDelay(int channel, int delta)
    {
        foreach (int ch in DelayTargets(channel))
        {
            // A step that would leave 0–1000 is skipped, not clamped. Example: 998 + 5 = 1003, so
            // the delay stays 998. No message is sent here; DoDelayCommand does the sending.
            int nv = Repo.ActiveEffect.Delays[ch] + delta;
            if (nv >= 0 && nv <= 1000) Repo.ActiveEffect.Delays[ch] = nv;
        }
    }

    /// <summary>
    /// When the channel is marked, every marked channel steps and is sent together; otherwise only
    /// that channel.
    /// </summary>
    private List<int> DelayTargets(int channel) => DelaySelected[channel]
        ? Enumerable.Range(0, 16).Where(i => DelaySelected[i]).ToList()
        : new List<int> { channel };

    // ── Volume (proportional linking) ──

    public void SetVolume(int channel, int newVolume)
    {
        // Does nothing unless linking is on and the changed channel is part of the selection.
        if (!IsLinked || !SelectedChannels.Contains(channel)) return;
        foreach (var ch in Channels)
        {
            // The source channel is skipped, and every other selected channel gets the same
            // newVolume value and its own volume message.
            if (ch == channel) continue;
            Repo.ActiveEffect.Volumes[ch] = newVolume;
            Messenger.SendVolumeMessage(ch);
        }
    }

    public void Dispose()
    {
        Repository.Instance.PropertyChanged -= _repoHandler;
    }

    /// <summary>
    /// Hooks the repository handler again when the view is shown after Dispose; unhooking first
    /// keeps it from being attached twice.
    /// </summary>
    public void Resume()
    {
        Repository.Instance.PropertyChanged -= _repoHandler;
        Repository.Instance.PropertyChanged += _repoHandler;
    }
}
