/*
 * Round-trips settings through Config.Save and Config.Load on temporary files and checks that
 * damaged files are refused. It also drives the import that writes loaded settings into PseudoDsp
 * slice by slice, each slice waiting for a 0xFA 0x01 ack.
 */
using System.IO;
using System.Linq;
using Tuner.Core;
using Xunit;

namespace Tuner.Tests;

/// <summary>Settings files, and writing a loaded file into the DSP.</summary>
public class FileTests
{
    private static readonly Repository Repo = Repository.Instance;

    [Fact]
    public void SavedFileLoadsBackTheChangedValues()
    {
        // Path.GetTempFileName creates the file, so each test deletes it at the end.
        var path = Path.GetTempFileName();
        var effect = Repo.Effects[4];
        effect.Volumes[5] = -250;
        effect.CrossOvers[3].HighType = 2;
        effect.CrossOvers[3].LowType = 1;
        effect.HighRoutes[6].Percentages[9] = 70;
        effect.HighInputs[9].Phase = 1;
        effect.Equalizers[15].Bands[35].Gain = -1200;
        effect.Equalizers[15].Bands[35].IsEnabled = false;
        effect.Noises[2].Threshold = -80;
        Repo.OutputNames[3] = "前右高";
        Repo.EffectNames[1] = "Jazz";
        Repo.SoundFollowInputEffects[2] = 4;
        Config.Save(path);

        // Every saved value is overwritten, so only a successful Load can bring it back.
        effect.Volumes[5] = 0;
        effect.CrossOvers[3].HighType = 0;
        effect.HighRoutes[6].Percentages[9] = 0;
        effect.HighInputs[9].Phase = 0;
        effect.Equalizers[15].Bands[35].Gain = 0;
        effect.Equalizers[15].Bands[35].IsEnabled = true;
        effect.Noises[2].Threshold = -65;
        Repo.OutputNames[3] = "OUT4";
        Repo.EffectNames[1] = "MODE2";
        Repo.SoundFollowInputEffects[2] = 0;

        Assert.True(Config.Load(path));
        Assert.Equal(-250, effect.Volumes[5]);
        Assert.Equal((2, 1), (effect.CrossOvers[3].HighType, effect.CrossOvers[3].LowType));
        Assert.Equal(70, effect.HighRoutes[6].Percentages[9]);
        Assert.Equal(1, effect.HighInputs[9].Phase);
        Assert.Equal(-1200, effect.Equalizers[15].Bands[35].Gain);
        Assert.False(effect.Equalizers[15].Bands[35].IsEnabled);
        Assert.Equal(-80, effect.Noises[2].Threshold);
        Assert.Equal("前右高", Repo.OutputNames[3]);
        Assert.Equal("Jazz", Repo.EffectNames[1]);
        Assert.Equal(4, Repo.SoundFollowInputEffects[2]);
        // Loading also reselects the active effect from CurrentMode.
        Assert.Same(Repo.Effects[Repo.CurrentMode], Repo.ActiveEffect);
        Repo.OutputNames[3] = "OUT4";
        Repo.EffectNames[1] = "MODE2";
        File.Delete(path);
    }

    [Fact]
    public void ShortWrongHeadWrongVersionOrTruncatedFilesAreRefused()
    {
        var path = Path.GetTempFileName();
        Config.Save(path);
        var good = File.ReadAllBytes(path);

        // Five bytes are too short. The next cases swap the first five bytes, change byte 5 and
        // cut the file at 1000 bytes.
        File.WriteAllBytes(path, good[..5]);
        Assert.False(Config.Load(path));
        File.WriteAllBytes(path, "TUNEX"u8.ToArray().Concat(good[5..]).ToArray());
        Assert.False(Config.Load(path));
        File.WriteAllBytes(path, good[..5].Append((byte)9).Concat(good[6..]).ToArray());
        Assert.False(Config.Load(path));
        File.WriteAllBytes(path, good[..1000]);
        Assert.False(Config.Load(path));
        // A missing file returns false rather than throwing.
        Assert.False(Config.Load(path + ".missing"));
        File.Delete(path);
    }

    [Fact]
    public void ImportSendsSlicesZeroToSixAsAcksArrive()
    {
        using var dsp = new PseudoDsp();
        Repo.ProtocolVersion = 2;
        Repo.Effects[3].Volumes[0] = -100;
        Repo.EffectNames[0] = "Pop";
        Repo.IsImporting = true;
        Repo.ImportProgress = 0;

        Messenger.SendImportMessage(0);
        var slice = dsp.Next()!;
        // The expected start is length 0x0BCC (3020), then the header check 0xFA + 0x0B + 0xCC =
        // 0x1D1 kept as 0xD1, then code 0x02, then slice number 0.
        Assert.Equal(new byte[] { 0xFA, 0x0B, 0xCC, 0xD1, 0x02, 0 }, slice[..6]);
        for (int i = 1; i <= 6; i++)
        {
            // Each ack brings the next slice; slice 3 carries Effects[3]'s -100 volume as -4.
            dsp.Write(PseudoDsp.Frame(0xFA, 0x01));
            slice = dsp.Next()!;
            Assert.Equal(i, slice[5]);
            if (i == 3) Assert.Equal(unchecked((byte)-4), slice[6]);
        }
        // Six acks for seven slices leave the progress at 6/7.
        Assert.Equal(6.0 / 7, Repo.ImportProgress, 3);
        Assert.Equal("Pop\0", System.Text.Encoding.UTF8.GetString(slice, 9 + 320, 4));

        // The seventh ack finishes the import, so progress reaches 1 and no further frame follows.
        dsp.Write(PseudoDsp.Frame(0xFA, 0x01));
        Assert.True(PseudoDsp.Until(() => !Repo.IsImporting));
        Assert.Equal(1, Repo.ImportProgress);
        Assert.Null(dsp.Next(200));
    }
}
