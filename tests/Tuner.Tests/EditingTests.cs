/*
 * Calls the view models, ChannelMenuHelper, Repository and Messenger the way the editing pages do,
 * then checks the exact frames written to PseudoDsp. Per-channel commands fold the channel into
 * the code: 0x10 + channel for volume, 0x20 + channel for delay and 0x30 + channel for phase.
 * Tests restore any groups, names or mode they change on the shared Repository.
 */
using System;
using System.Linq;
using Tuner.Core;
using Tuner.UI.B.ViewModels;
using Tuner.UI.B.Views;
using Xunit;

namespace Tuner.Tests;

/// <summary>Each edit reaches the DSP as the pages send it.</summary>
public class EditingTests
{
    private static readonly Repository Repo = Repository.Instance;

    private static byte[] Sent(byte code, params byte[] data) => PseudoDsp.Frame(0xEF, code, data);

    [Fact]
    public void MuteAndPhaseToggleAndSendTheChannel()
    {
        using var dsp = new PseudoDsp();
        var vm = new EqualizerDelayViewModel();
        Repo.ActiveEffect.Volumes[3] = -375;
        Repo.ActiveEffect.Phases[2] = 0;

        vm.DoMuteCommand.Execute(3);
        // Muting channel 3 sends -80 under code 0x13.
        Assert.Equal(Sent(0x13, unchecked((byte)-80)), dsp.Next());
        vm.DoMuteCommand.Execute(3);
        Assert.Equal(-375, Repo.ActiveEffect.Volumes[3]);
        // Unmuting restores -375 and sends it divided by 25, which is -15.
        Assert.Equal(Sent(0x13, unchecked((byte)-15)), dsp.Next());

        vm.DoPhaseCommand.Execute(2);
        // The phase flips from 0 to 1 and goes out as code 0x32 for channel 2.
        Assert.Equal(Sent(0x32, 1), dsp.Next());
        vm.Dispose();
    }

    [Fact]
    public void LinkedVolumeSetsTheGroupAndSendsEachOtherChannel()
    {
        using var dsp = new PseudoDsp();
        var vm = new EqualizerDelayViewModel();
        Repo.OutputGroups[6] = Repo.OutputGroups[7] = 2;
        vm.IsLinked = true;
        vm.SelectChannel(6);

        // Channels 6 and 7 share group 2, so the value 250 is copied to channel 7 and sent there
        // as 250 / 25 = 10. Channel 6 itself gets no frame within 200 ms.
        vm.SetVolume(6, 250);
        Assert.Equal(250, Repo.ActiveEffect.Volumes[7]);
        Assert.Equal(Sent(0x17, 10), dsp.Next());
        Assert.Null(dsp.Next(200));
        Repo.OutputGroups[6] = Repo.OutputGroups[7] = -1;
        vm.Dispose();
    }

    [Fact]
    public void MarkedDelaysStepTogetherWithinRangeAndAreAllSent()
    {
        using var dsp = new PseudoDsp();
        var vm = new EqualizerDelayViewModel();
        Repo.ActiveEffect.Delays[1] = 10;
        Repo.ActiveEffect.Delays[4] = 999;
        vm.DoSelectCommand.Execute(Tuple.Create(1, true));
        vm.DoSelectCommand.Execute(Tuple.Create(4, true));

        // Each step moves every marked channel by one. Channel 1 goes from 10 to 12, while channel
        // 4 goes from 999 to 1000 and then holds at that 1000 limit.
        vm.DoStepCommand.Execute(Tuple.Create(1, 1));
        vm.DoStepCommand.Execute(Tuple.Create(4, 1));
        Assert.Equal(12, Repo.ActiveEffect.Delays[1]);
        Assert.Equal(1000, Repo.ActiveEffect.Delays[4]);

        vm.DoDelayCommand.Execute(4);
        Assert.Equal(Sent(0x21, 0, 12), dsp.Next());
        Assert.Equal(Sent(0x24, 0x03, 0xE8), dsp.Next());
        vm.Dispose();
    }

    [Fact]
    public void EqGainSendsTheBandOrTheWholeChannelByProtocol()
    {
        using var dsp = new PseudoDsp();
        var vm = new EqualizerDelayViewModel();
        vm.SelectChannel(0);
        Repo.ProtocolVersion = 2;
        // Protocol 2 sends a single band: channel, band, and -300 as the 16-bit two's complement
        // 0xFED4.
        vm.SetGain(5, -300);
        Assert.Equal(Sent(0xE0, 0, 5, 0xFE, 0xD4), dsp.Next());

        Repo.ProtocolVersion = 1;
        // Protocol 1 sends channel 0's whole EQ under code 0x40. That is 77 data bytes, 36
        // two-byte bands plus five more, with band 5 at data offset 10, which is frame bytes 15
        // and 16.
        vm.SetGain(5, 200);
        var whole = dsp.Next()!;
        Assert.Equal(0x40, whole[4]);
        Assert.Equal(new byte[] { 0, 200 }, whole[15..17]);
        Assert.Equal(36 * 2 + 5, whole.Length - 6);
        vm.Dispose();
    }

    [Fact]
    public void ZeroGainTurnsABandOffAndOnlyAllowedBandsTurnBackOn()
    {
        using var dsp = new PseudoDsp();
        var vm = new EqualizerDelayViewModel();
        vm.SelectChannel(0);
        Repo.ProtocolVersion = 2;
        var bands = Repo.ActiveEffect.Equalizers[0].Bands;
        foreach (var b in bands) b.IsEnabled = true;

        vm.SetGain(8, 0);
        Assert.False(bands[8].IsEnabled);
        // With EqValidNumbers[0] at 35, band 8 stays off when given a new gain; at 36, it turns
        // back on.
        Repo.EqValidNumbers[0] = 35;
        vm.SetGain(8, 100);
        Assert.False(bands[8].IsEnabled);
        Repo.EqValidNumbers[0] = 36;
        vm.SetGain(8, 100);
        Assert.True(bands[8].IsEnabled);
        vm.Dispose();
    }

    [Fact]
    public void LinkedEqEditsTheWholeGroupAndResetSendsEachChannel()
    {
        using var dsp = new PseudoDsp();
        var vm = new EqualizerDelayViewModel();
        Repo.ProtocolVersion = 2;
        Repo.OutputGroups[0] = Repo.OutputGroups[1] = 0;
        vm.IsLinked = true;
        vm.SelectChannel(0);

        // Grouped channels 0 and 1 each get the edit, the other channel first; 1000 goes out as
        // 0x03E8.
        vm.SetFrequency(3, 1000);
        Assert.Equal(Sent(0xE2, 1, 3, 0x03, 0xE8), dsp.Next());
        Assert.Equal(Sent(0xE2, 0, 3, 0x03, 0xE8), dsp.Next());
        vm.SetQValue(3, 14);
        Assert.Equal(Sent(0xE1, 1, 3, 14), dsp.Next());
        Assert.Equal(Sent(0xE1, 0, 3, 14), dsp.Next());

        // Reset writes whole-channel frames, 0x41 then 0x40, even under protocol 2, and it zeroes
        // the linked channel's gains as well.
        vm.ResetCurrentChannel();
        Assert.Equal(0x41, dsp.Next()![4]);
        Assert.Equal(0x40, dsp.Next()![4]);
        Assert.All(Repo.ActiveEffect.Equalizers[1].Bands, b => Assert.Equal(0, b.Gain));

        // Unlinking shrinks the selection to the channel chosen with SelectChannel.
        vm.IsLinked = false;
        Assert.Equal(new[] { 0 }, vm.SelectedChannels);
        Repo.OutputGroups[0] = Repo.OutputGroups[1] = -1;
        vm.Dispose();
    }

    [Fact]
    public void CrossoverSlopeAndTypeAreSent()
    {
        using var dsp = new PseudoDsp();
        var vm = new EqualizerDelayViewModel();
        vm.SelectChannel(2);
        var xo = Repo.ActiveEffect.CrossOvers[2];
        xo.HighFrequency = 80;
        xo.LowFrequency = 3150;
        xo.LowSlope = -12;
        xo.HighType = 1;

        vm.SetHighSlope(-24);
        // The data is channel 2, high frequency 80 as two bytes, the new high slope, low frequency
        // 3150 as 0x0C4E, and the low slope.
        Assert.Equal(Sent(0x51, 2, 0, 80, unchecked((byte)-24), 0x0C, 0x4E, unchecked((byte)-12)), dsp.Next());
        vm.SetLowType(2);
        // Filter types share code 0xE4 with the sound-follow messages, here under first byte 3.
        Assert.Equal(Sent(0xE4, 3, 1, 2, 1, 2), dsp.Next());
        vm.Dispose();
    }

    [Fact]
    public void RouteCarriesInputPhaseAndPercentageAndMixGoesOutAsDigitalSlot()
    {
        using var dsp = new PseudoDsp();
        var e = Repo.ActiveEffect;
        e.HighRoutes[5].Percentages[2] = 50;
        e.HighInputs[2].Phase = 1;
        Messenger.SendRouteMessage(0, 2, 5);
        // Phase 1 sets the top bit of the percentage: 0x80 | 50 = 0xB2.
        Assert.Equal(Sent(0x0D, 0, 2, 5, 0xB2), dsp.Next());

        e.LowRoutes[9].Percentages[1] = 0;
        // First byte 1 marks the low route, and a percentage of 0 is sent as 0.
        Messenger.SendRouteMessage(1, 1, 9);
        Assert.Equal(Sent(0x0D, 1, 1, 9, 0), dsp.Next());

        for (int i = 0; i < 6; i++) e.MixMap[i] = i == 0 ? 3 : 255;
        e.MixRoutes[7].Percentages[0] = 40;
        Messenger.SendMixMaskMessage();
        Assert.Equal(Sent(0xF8, 3, 255, 255, 255, 255, 255), dsp.Next());
        // A route of type 3 goes out as type 2, with input byte 2 and the mix percentage of 40.
        Messenger.SendRouteMessage(3, 0, 7);
        Assert.Equal(Sent(0x0D, 2, 2, 7, 40), dsp.Next());
        e.MixMap[0] = 255;
    }

    [Fact]
    public void LocaleSwitchRenamesKnownOutputsAndRegroupsThem()
    {
        using var dsp = new PseudoDsp();
        Repo.OutputNames[0] = "前左高";
        Repo.OutputNames[1] = "Tweeter";
        Repo.OutputNames[2] = "RRH";

        // The English locale turns "前左高" into "FLH" and keeps "Tweeter" and "RRH". It sends a
        // rename frame for output 0 with a 10-byte zero-padded name, then one for output 2. It
        // then regroups by name, so the custom "Tweeter" gets -1.
        ChannelMenuHelper.SetLocale("en");
        Assert.Equal(new[] { "FLH", "Tweeter", "RRH" }, Repo.OutputNames.Take(3));
        Assert.Equal(Sent(0xF4, 1, 0, (byte)'F', (byte)'L', (byte)'H', 0, 0, 0, 0, 0, 0, 0), dsp.Next());
        Assert.Equal(2, dsp.Next()![6]);
        Assert.Equal(new[] { 0, -1, 5 }, Repo.OutputGroups.Take(3));
        Assert.Equal("Notice", ChannelMenuHelper.L("提示"));
        // The menu asks with the short name; the English ID stored now still counts as used.
        Assert.True(ChannelMenuHelper.IsOutputNameUsed("前左高", 5));

        ChannelMenuHelper.SetLocale("zh");
        Assert.Equal(new[] { "前左高", "Tweeter", "后右高" }, Repo.OutputNames.Take(3));
        Assert.Equal("提示", ChannelMenuHelper.L("提示"));
        for (int i = 0; i < 3; i++) Repo.OutputNames[i] = $"OUT{i + 1}";
        ChannelMenuHelper.ApplyOutputGroups();
    }

    [Fact]
    public void EffectModesSwitchRenameAndFollowTheSource()
    {
        using var dsp = new PseudoDsp();
        // Passing true writes the 0x01 mode frame that the next assertion expects.
        Repo.SwitchModeTo(2, true);
        Assert.Same(Repo.Effects[2], Repo.ActiveEffect);
        Assert.Equal(Sent(0x01, 2), dsp.Next());

        Repo.EffectNames[2] = "Rock";
        Messenger.SendRenameEffectMessage(2);
        // Mode names go out under 0xF4 with first byte 2 and a 10-byte zero-padded name, as output
        // names do with first byte 1.
        Assert.Equal(Sent(0xF4, 2, 2, (byte)'R', (byte)'o', (byte)'c', (byte)'k', 0, 0, 0, 0, 0, 0), dsp.Next());

        // Sound-follow messages use code 0xE4 with subcommands 0 to 2, each padded to five data
        // bytes.
        Messenger.SendSoundFollowMask(0b011110);
        Assert.Equal(Sent(0xE4, 0, 0b011110, 0, 0, 0), dsp.Next());
        Messenger.SendSoundFollowSwitch(true);
        Assert.Equal(Sent(0xE4, 1, 1, 0, 0, 0), dsp.Next());
        Messenger.SendSoundFollowInput(1, 4);
        Assert.Equal(Sent(0xE4, 2, 1, 4, 0, 0), dsp.Next());
        Repo.EffectNames[2] = "MODE3";
        Repo.SwitchModeTo(0, false);
    }

    [Fact]
    public void ModeThatTheDspAnnouncesBecomesCurrent()
    {
        using var dsp = new PseudoDsp();
        // The DSP reports a mode change with the same 0x01 code the program sends.
        dsp.Write(Sent(0x01, 4));
        Assert.True(PseudoDsp.Until(() => Repo.CurrentMode == 4));
        Assert.Same(Repo.Effects[4], Repo.ActiveEffect);
        Repo.SwitchModeTo(0, false);
    }

    [Fact]
    public void SwitchingToTheSameModeStillAnnouncesTheActiveEffect()
    {
        Repo.SwitchModeTo(0, false);
        int raised = 0;
        System.ComponentModel.PropertyChangedEventHandler handler = (_, e) =>
        {
            if (e.PropertyName == nameof(Repository.ActiveEffect)) raised++;
        };
        Repo.PropertyChanged += handler;
        // Both calls raise ActiveEffect, including the one that keeps mode 0.
        Repo.SwitchModeTo(0, false);
        Repo.SwitchModeTo(1, false);
        Repo.PropertyChanged -= handler;
        Assert.Equal(2, raised);
        Repo.SwitchModeTo(0, false);
    }

    [Fact]
    public void DashboardMasterVolumeSourceAndSaveAreSent()
    {
        using var dsp = new PseudoDsp();
        Repo.ActiveEffect.MasterVolume = -12;
        Messenger.SendMasterVolumeMessage();
        Assert.Equal(Sent(0x07, unchecked((byte)-12)), dsp.Next());
        Repo.Source = 8;
        Messenger.SendSourceMessage();
        Assert.Equal(Sent(0x05, 8), dsp.Next());
        Messenger.SendSaveMessage(4);
        Assert.Equal(Sent(0xF3, 4), dsp.Next());
    }

    [Fact]
    public void DeviceSettingsAreSent()
    {
        using var dsp = new PseudoDsp();
        Messenger.SendReserveMessage(1, 1);
        Assert.Equal(Sent(0xFB, 1), dsp.Next());
        Messenger.SendPasswordMessage(123456);
        // The password is sent as four big-endian bytes, without the leading 0 that authentication
        // sends.
        Assert.Equal(Sent(0xF1, 0x00, 0x01, 0xE2, 0x40), dsp.Next());
        Messenger.SendResetMessage();
        Assert.Equal(Sent(0x0F, 0), dsp.Next());

        var noises = Repo.ActiveEffect.Noises;
        foreach (var n in noises)
        {
            n.IsStandby = true;
            n.IsEnabled = n == noises[1];
            n.Threshold = -65;
            n.ReleaseTime = 10;
        }
        noises[1].Threshold = -70;
        Messenger.SendNoiseMessage();
        // The first byte packs standby flags in bits 3 to 5 and enabled flags in bits 0 to 2, so
        // all on standby with only noise 1 enabled gives 0b111010. After it, each noise adds its
        // threshold and release time.
        Assert.Equal(Sent(0x0E, 0b111010, unchecked((byte)-65), 10, unchecked((byte)-70), 10, unchecked((byte)-65), 10), dsp.Next());
    }
}
