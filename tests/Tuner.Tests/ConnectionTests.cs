/*
 * Drives the program's receive path through PseudoDsp and checks either the shared Repository or
 * the frames the program sends back. A frame runs header, two-byte length, header check, code,
 * data and checksum, so byte 4 of a frame is its code. Handlers run on the port's receive thread,
 * so the tests wait for state with PseudoDsp.Until and read replies in order with Next.
 * Repository.Instance outlives each test, so tests first set the flags they rely on.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Tuner.Core;
using Xunit;

namespace Tuner.Tests;

/// <summary>Connect and load, unlock, and the frame rules under them.</summary>
public class ConnectionTests
{
    private static readonly Repository Repo = Repository.Instance;

    private const int ModeBlockLength = 3018; // one mode's settings in a protocol-2 load

    /// <summary>A protocol-2 LOAD reply: mode 1 gets channel 0 at -1 dB and is current.</summary>
    private static byte[] LoadFrame(int featureFlags)
    {
        // Protocol version 2 and device ID 7 sit on either side of the feature byte; bit 3 of that
        // byte makes the program ask for surround data.
        var data = new List<byte> { 2, 0, (byte)featureFlags, 0, 7 };
        data.AddRange(new byte[] { 0x07, 0xE9, 3, 14, 9, 30, 0 }); // activated 2025-03-14 09:30:00
        // These 49 zero bytes are fields no test inspects, and they place the mode blocks after
        // them.
        data.AddRange(new byte[4 + 4 + 16 + 16 + 1 + 8]);
        for (byte mode = 0; mode < 6; mode++)
        {
            var block = new byte[ModeBlockLength];
            block[0] = mode;
            // The raw -4 is expected to load as a Volumes[0] of -100, a factor of 25.
            if (mode == 1) block[1] = unchecked((byte)-4);
            data.AddRange(block);
        }
        data.AddRange(new byte[] { 3, 0, 0x3F });
        // Text at offset 160 of this 380-byte area is expected to become OutputNames[0].
        var names = new byte[380];
        Encoding.UTF8.GetBytes("前左高").CopyTo(names, 160);
        data.AddRange(names);
        data.AddRange(new byte[] { 0, 0, 0, 0, 0 });
        data.Add(0b101); // reserve switches 1 and 3
        data.Add(1); // current mode
        return PseudoDsp.Frame(0xFA, 0x00, data.ToArray());
    }

    [Fact]
    public void LoadFrameInTwoPiecesFillsRepositoryAndConnects()
    {
        using var dsp = new PseudoDsp();
        // The state is preset as a connect leaves it, so finishing the load is what sets Connected
        // and clears IsLoading.
        Repo.ConnectionState = ConnectionState.Connecting;
        Repo.IsLoading = true;
        var frame = LoadFrame(0);
        // Splitting the frame at byte 700 forces the program to reassemble it from two reads.
        dsp.Write(frame[..700]);
        dsp.Write(frame[700..]);

        Assert.True(PseudoDsp.Until(() => Repo.ConnectionState == ConnectionState.Connected));
        Assert.False(Repo.IsLoading);
        Assert.Equal(2, Repo.ProtocolVersion);
        Assert.Equal(7, Repo.DeviceId);
        Assert.Equal(new System.DateTime(2025, 3, 14, 9, 30, 0), Repo.ActivationDate);
        Assert.Equal(1, Repo.CurrentMode);
        Assert.Same(Repo.Effects[1], Repo.ActiveEffect);
        Assert.Equal(-100, Repo.ActiveEffect.Volumes[0]);
        Assert.Equal("前左高", Repo.OutputNames[0]);
        Assert.Equal(3, Repo.Source);
        Assert.Equal(new[] { true, false, true }, Repo.ReserveFlags);
    }

    [Fact]
    public void SurroundDeviceIsAskedForItsDataAndTheReplyFillsTheLoadedEffects()
    {
        using var dsp = new PseudoDsp();
        dsp.Write(LoadFrame(1 << 3));
        Assert.Equal(PseudoDsp.Frame(0xEF, 0xE3, 3, 0, 0), dsp.Next());

        var data = new List<byte> { };
        for (int mode = 0; mode < 6; mode++)
        {
            // Each mode takes 36 bytes. Bytes 3 and 4 give Dbass.Center big-endian, which is
            // 0x0115 for mode 5, and 0xFF at byte 6 reads as a signed Limit of -1. The 16 bytes
            // after byte 12 carry the mode number, and the last byte is Surround.Mode.
            data.AddRange(new byte[] { 1, 2, 3, 0x01, (byte)(0x10 + mode), 5, 0xFF, 7, 8, 9, 10, 11 });
            data.Add(1);
            data.AddRange(Enumerable.Repeat((byte)mode, 16));
            data.AddRange(new byte[] { 20, 21, 22, 23, 24, 25, 26 });
        }
        var effect = Repo.Effects[5];
        dsp.Write(PseudoDsp.Frame(0xFA, 0x03, data.ToArray()));

        Assert.True(PseudoDsp.Until(() => effect.Panoramic.Dbass.Center == 0x0115));
        Assert.Equal(-1, effect.Panoramic.Dbass.Limit);
        Assert.Equal(5, effect.Panoramic.Surround.Channels[15]);
        Assert.Equal(26, effect.Panoramic.Surround.Mode);
    }

    [Fact]
    public void HeartbeatAsksForTheLoadOnceAndAnswersValueTwoWithAck33()
    {
        using var dsp = new PseudoDsp();
        Repo.NeedLoad = true;
        Repo.IsLoading = false;
        // With NeedLoad set, a value-2 heartbeat gets ack 33 and then a 0xF7 frame that carries
        // the year big-endian in bytes 6 and 7.
        dsp.Write(PseudoDsp.Frame(0xFC, 0x02, 2));
        Assert.Equal(PseudoDsp.Frame(0xEF, 0x00, 33), dsp.Next());
        var sync = dsp.Next();
        Assert.Equal(0xF7, sync![4]);
        Assert.Equal(System.DateTime.Now.Year, (sync[6] << 8) | sync[7]);
        Assert.True(Repo.IsLoading);
        Assert.False(Repo.NeedLoad);

        dsp.Write(PseudoDsp.Frame(0xFC, 0x02, 2));
        Assert.Equal(PseudoDsp.Frame(0xEF, 0x00, 33), dsp.Next());
        // NeedLoad is cleared by now, so only the ack follows.
        Assert.Null(dsp.Next(300));

        // Value 3 asks for a reload without an ack.
        dsp.Write(PseudoDsp.Frame(0xFC, 0x02, 3));
        Assert.Equal(0xF7, dsp.Next()![4]);
    }

    [Fact]
    public void DisconnectDropsThePortAndAsksForALoadOnTheNextConnection()
    {
        using var dsp = new PseudoDsp();
        Repo.NeedLoad = false;
        SerialService.Disconnect();

        Assert.False(SerialService.IsConnected);
        Assert.Equal(ConnectionState.Disconnected, Repo.ConnectionState);
        Assert.True(Repo.NeedLoad);
        // With the port dropped, nothing is written.
        Messenger.SendResetMessage();
        Assert.Null(dsp.Next(300));
    }

    [Fact]
    public void LockedDeviceAsksForPasswordAndDeviceInfoUnlocks()
    {
        using var dsp = new PseudoDsp();
        dsp.Write(PseudoDsp.Frame(0xEF, 0xF6, 1));
        Assert.True(PseudoDsp.Until(() => Repo.IsPasswordRequired));
        // 123456 is 0x0001E240, and it is sent big-endian after a leading 0.
        Messenger.SendAuthenticateMessage(123456);
        Assert.Equal(PseudoDsp.Frame(0xEF, 0xF0, 0, 0x00, 0x01, 0xE2, 0x40, 1, 2, 0, 0), dsp.Next());

        dsp.Write(PseudoDsp.Frame(0xEF, 0xF6, 2));
        Assert.True(PseudoDsp.Until(() => Repo.IsPasswordWrong));

        var info = new byte[29];
        info[0] = 2;
        // Byte 2 becomes DeviceDataLength, model text starts at byte 3 and firmware text at byte
        // 13.
        info[2] = 29;
        Encoding.ASCII.GetBytes("DSP-16").CopyTo(info, 3);
        Encoding.ASCII.GetBytes("V1.2.3").CopyTo(info, 13);
        dsp.Write(PseudoDsp.Frame(0xEF, 0x09, info));

        Assert.True(PseudoDsp.Until(() => Repo.FirmwareVersion == "V1.2.3"));
        Assert.Equal("DSP-16", Repo.DeviceModel);
        Assert.Equal(29, Repo.DeviceDataLength);
        // Receiving device info also clears both password flags.
        Assert.False(Repo.IsPasswordRequired);
        Assert.False(Repo.IsPasswordWrong);
    }

    [Fact]
    public void UnlockReplyClearsThePasswordFlags()
    {
        using var dsp = new PseudoDsp();
        Repo.IsPasswordRequired = true;
        Repo.IsPasswordWrong = true;
        dsp.Write(PseudoDsp.Frame(0xEF, 0xF6, 0));
        Assert.True(PseudoDsp.Until(() => !Repo.IsPasswordRequired && !Repo.IsPasswordWrong));
    }

    [Fact]
    public void BadFramesAreDroppedAndTheNextGoodOneIsHandled()
    {
        using var dsp = new PseudoDsp();
        Repo.Source = 0;
        var badChecksum = PseudoDsp.Frame(0xEF, 0x05, 9);
        // This breaks the checksum, which for code 5 and data 9 is 14.
        badChecksum[^1] = 0;
        var badHeaderCheck = PseudoDsp.Frame(0xEF, 0x05, 8);
        // This breaks the header check, which should be 0xEF + 0 + 3 = 0xF2.
        badHeaderCheck[3] = 0;
        // The reader must skip the leading junk and both broken frames before the good frame can
        // set Source to 4.
        dsp.Write(new byte[] { 0x13, 0x37 }.Concat(badChecksum).Concat(badHeaderCheck)
            .Concat(PseudoDsp.Frame(0xEF, 0x05, 4)).ToArray());

        Assert.True(PseudoDsp.Until(() => Repo.Source == 4));
    }

    [Fact]
    public void ReserveButtonNamesComeFromTheDevice()
    {
        using var dsp = new PseudoDsp();
        // Names use 20-byte slots, so offsets 0 and 40 fill buttons 0 and 2, and the untouched
        // middle slot reads as "".
        var data = new byte[60];
        Encoding.UTF8.GetBytes("Fan").CopyTo(data, 0);
        Encoding.UTF8.GetBytes("Light").CopyTo(data, 40);
        dsp.Write(PseudoDsp.Frame(0xEF, 0xFE, data));

        Assert.True(PseudoDsp.Until(() => Repo.ReserveButtons[2] == "Light"));
        Assert.Equal(new[] { "Fan", "", "Light" }, Repo.ReserveButtons);
    }
}
