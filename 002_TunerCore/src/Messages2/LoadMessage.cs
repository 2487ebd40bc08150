/*
 * Decodes the FA00 load frame, the device's full settings snapshot, into plain properties that
 * LoadHandler copies into the repository. The constructor reads the payload strictly in wire order
 * using one running offset, so each field's position depends on the lengths of everything before
 * it. Multi-byte numbers are big-endian. Most values are clamped as they are read, so out-of-range
 * bytes are limited rather than rejected. Version 1 frames differ: they carry a test block instead
 * of masks, and they have no mix groups, mix routes or reserve-button byte.
 */
using System;
using System.Collections.Generic;
using Tuner.Core.Models;

namespace Tuner.Core.Messages2;

internal class LoadMessage : Message2
{
    /// <summary>
    /// Limits value to the range [min, max]. For example, Clamp(40, 0, 36) is 36 and Clamp(-3, 0,
    /// 36) is 0.
    /// </summary>
    private static int Clamp(int value, int min, int max)
    {
        return value < min ? min : value > max ? max : value;
    }

    public int ProtocolVersion { get; set; }

    public bool MixEnabled { get; set; }

    public bool BassEnabled { get; set; }

    public bool LinkEnabled { get; set; }

    public bool SurroundEnabled { get; set; }

    public bool DBassEnabled { get; set; }

    public bool FilterTypeEnabled { get; set; }

    public int DeviceId { get; set; }

    public DateTime ActivationDate { get; set; }

    public int AreaCode { get; set; }

    public int LockCode { get; set; }

    public int[] Mutes { get; set; } = new int[16];

    /// <summary>
    /// A frame only replaces the array for the block it carries. Tests keeps its default for
    /// versions other than 1, and Masks keeps its default for version 1.
    /// </summary>
    public int[] Tests { get; set; } = new int[16];

    public int[] Masks { get; set; } = new int[8];

    public int EqTotal { get; set; }

    public int[] EqValidNumbers { get; set; } = new int[16];

    /// <summary>
    /// One effect per mode 0–5. The frame constructor rebuilds this array and places each block by
    /// its mode byte.
    /// </summary>
    public Effect[] Effects { get; set; } = new[]
    {
        new Effect(), new Effect(), new Effect(),
        new Effect(), new Effect(), new Effect(),
    };

    public int Source { get; set; }

    public int BluetoothSlave { get; set; }

    public int ModeMask { get; set; }

    public string[] InputNames { get; set; } = new string[16];

    public string[] OutputNames { get; set; } = new string[16];

    public string[] EffectNames { get; set; } = new string[6];

    public int SoundFollowEnabled { get; set; }

    public int SoundFollowDigit { get; set; }

    public int SoundFollowHigh { get; set; }

    public int SoundFollowLow { get; set; }

    public int SoundFollowBluetooth { get; set; }

    /// <summary>
    /// Stays all false for version 1 frames, which have no reserve-button byte.
    /// </summary>
    public bool[] ReserveFlags { get; set; } = new bool[3];

    public int CurrentMode { get; set; }

    public LoadMessage() { }

    /// <summary>
    /// There is no length check before reading, so a payload shorter than this layout makes an
    /// index read throw out of the constructor.
    /// </summary>
    public LoadMessage(byte[] frame) : base(frame)
    {
        var payload = ParsePayload(frame);
        var offset = 1; // 跳过 Root

        // 版本号
        ProtocolVersion = payload[offset++];

        // 功能标志
        var flagsData = BigEndian.ToInt16(payload, offset);
        offset += 2;
        // Bits 0–5 of the 16-bit flag word are read lowest first. For example, 0x0018 sets only
        // SurroundEnabled and DBassEnabled.
        MixEnabled = (flagsData & (1 << 0)) > 0;
        BassEnabled = (flagsData & (1 << 1)) > 0;
        LinkEnabled = (flagsData & (1 << 2)) > 0;
        SurroundEnabled = (flagsData & (1 << 3)) > 0;
        DBassEnabled = (flagsData & (1 << 4)) > 0;
        FilterTypeEnabled = (flagsData & (1 << 5)) > 0;

        // 设备 ID
        DeviceId = BigEndian.ToInt16(payload, offset);
        offset += 2;

        // 激活日期
        var year = BigEndian.ToInt16(payload, offset);
        offset += 2;
        var month = payload[offset++];
        var day = payload[offset++];
        var hour = payload[offset++];
        var minute = payload[offset++];
        var second = payload[offset++];
        // A year of zero or less leaves the default date. An impossible date, such as month 13,
        // throws inside DateTime, and the catch also leaves the default.
        if (year > 0)
        {
            try
            {
                ActivationDate = new DateTime(year, month, day, hour, minute, second);
            }
            catch
            {
                // 忽略错误的日期
            }
        }
        else
        {
            ActivationDate = default;
        }

        // 区域编号
        AreaCode = BigEndian.ToInt32(payload, offset);
        offset += 4;

        // 锁定密码
        LockCode = BigEndian.ToInt32(payload, offset);
        offset += 4;

        // 静音状态
        Mutes = new int[16];
        for (var i = 0; i < 16; i++)
        {
            Mutes[i] = payload[offset++];
        }

        // 测试状态 / 屏蔽状态
        if (ProtocolVersion == 1)
        {
            Tests = new int[16];
            for (var i = 0; i < 16; i++)
            {
                Tests[i] = payload[offset++];
            }
        }
        else
        {
            Masks = new int[8];
            for (var i = 0; i < 8; i++)
            {
                Masks[i] = BigEndian.ToInt16(payload, offset);
                offset += 2;
            }
        }

        // 最大 EQ 数
        EqTotal = Clamp(payload[offset++], 0, 36);
        EqValidNumbers = new int[16];
        // Each of the 8 bytes covers a pair of channels: byte i fills entries 2i and 2i+1. For
        // example, the second byte sets channels 2 and 3.
        for (var i = 0; i < 8; i++)
        {
            var validNumber = Clamp(payload[offset++], 0, 36);
            EqValidNumbers[i * 2] = validNumber;
            EqValidNumbers[i * 2 + 1] = validNumber;
        }

        Effects = new[]
            { new Effect(), new Effect(), new Effect(), new Effect(), new Effect(), new Effect() };
        // 模式数据
        for (var i = 0; i < 6; i++)
        {
            // Each of the six blocks names its own mode, clamped to 0–5, and is stored by that
            // byte rather than by arrival order. A repeated mode byte overwrites the earlier block
            // and leaves some other mode at its defaults.
            var mode = Clamp(payload[offset++], 0, 5);
            var effect = Effects[mode];
            // 音量
            for (var j = 0; j < 16; j++)
            {
                // A signed byte in steps of 25, clamped to ±2000. For example, 0xF6 is -10, which
                // gives -250.
                effect.Volumes[j] = Clamp((sbyte)payload[offset++] * 25, -2000, 2000);
            }

            // 延时补正
            for (var j = 0; j < 16; j++)
            {
                // The value is read as unsigned before clamping, so 0xFFFF becomes 65535 and
                // clamps to 1000 instead of going negative.
                effect.Delays[j] = Clamp((ushort)BigEndian.ToInt16(payload, offset), 0, 1000);
                offset += 2;
            }

            // 极性
            for (var j = 0; j < 16; j++)
            {
                effect.Phases[j] = Clamp(payload[offset++], 0, 1);
            }

            // EQ band 激活状态
            for (var j = 0; j < 16; j++)
            {
                // Each channel's 36 band switches take 5 bytes: one high byte plus a 32-bit word.
                // The cast to uint stops sign extension from filling the upper bits. Bit k enables
                // band k, so a high byte of 0x01 enables band 32.
                var left = payload[offset++];
                var right = BigEndian.ToInt32(payload, offset);
                offset += 4;
                var data = (((long)left) << 32) | (uint)right;
                for (var k = 0; k < 36; k++)
                {
                    effect.Equalizers[j].Bands[k].IsEnabled = ((data >> k) & 1) > 0;
                }
            }

            // 分频频率
            for (var j = 0; j < 16; j++)
            {
                // Each channel takes 6 bytes in this order: high frequency (2), high slope
                // (signed, -48 to 0), low frequency (2), low slope.
                effect.CrossOvers[j].HighFrequency = Clamp((ushort)BigEndian.ToInt16(payload, offset), 20, 20000);
                offset += 2;
                effect.CrossOvers[j].HighSlope = Clamp((sbyte)payload[offset++], -48, 0);
                effect.CrossOvers[j].LowFrequency = Clamp((ushort)BigEndian.ToInt16(payload, offset), 20, 20000);
                offset += 2;
                effect.CrossOvers[j].LowSlope = Clamp((sbyte)payload[offset++], -48, 0);
            }

            // EQ 增益
            for (var j = 0; j < 16; j++)
            {
                for (var k = 0; k < 36; k++)
                {
                    effect.Equalizers[j].Bands[k].Gain = Clamp((sbyte)payload[offset++] * 25, -3000, 1000);
                }
            }

            // EQ Q 值
            for (var j = 0; j < 16; j++)
            {
                for (var k = 0; k < 36; k++)
                {
                    effect.Equalizers[j].Bands[k].Q = Clamp(payload[offset++], 1, 200);
                }
            }

            // EQ 频率
            for (var j = 0; j < 16; j++)
            {
                for (var k = 0; k < 36; k++)
                {
                    effect.Equalizers[j].Bands[k].Frequency
                        = Clamp((ushort)BigEndian.ToInt16(payload, offset), 20, 20000);
                    offset += 2;
                }
            }

            // 低频补正
            for (var j = 0; j < 4; j++)
            {
                effect.Basses[j] = payload[offset++];
            }

            // 主音量
            effect.MasterVolume = Clamp((sbyte)payload[offset++], -30, 5);

            // 预留
            offset += 4;

            // 输入通道
            ParseRoute(payload, ref offset, effect.HighInputs, effect.HighRoutes, 16);
            // Route blocks come in the order high (16 inputs), low (4 inputs), digital (2 inputs).
            // Each input takes 16 bytes, one per output, so these three blocks use 352 bytes.
            ParseRoute(payload, ref offset, effect.LowInputs, effect.LowRoutes, 4);
            ParseRoute(payload, ref offset, effect.DigitInputs, effect.DigitRoutes, 2);

            // 噪点发生器
            var flags = payload[offset++];
            // The flag byte holds three enable bits in bits 0–2 and three standby bits in bits
            // 3–5. Each gate then reads two signed bytes, threshold and release time.
            for (var j = 0; j < 3; j++)
            {
                effect.Noises[j].IsEnabled = ((flags >> j) & 1) > 0;
                effect.Noises[j].Threshold = Clamp((sbyte)payload[offset++], NoiseGate.ThresholdMin, NoiseGate.ThresholdMax);
                effect.Noises[j].ReleaseTime = Clamp((sbyte)payload[offset++], NoiseGate.ReleaseTimeMin, NoiseGate.ReleaseTimeMax);
            }

            for (var j = 0; j < 3; j++)
            {
                effect.Noises[j].IsStandby = ((flags >> (j + 3)) & 1) > 0;
            }

            // 混音
            for (var j = 0; j < 3; j++)
            {
                effect.Mixes[j] = payload[offset++];
            }

            // 混音分组
            if (ProtocolVersion != 1)
            {
                // The 6 mix-group bytes and the 6-input mix routes exist only when the version is
                // not 1. For version 1 the offset does not advance past them.
                for (var j = 0; j < 6; j++)
                {
                    effect.MixMap[j] = payload[offset++];
                }
            }

            // 混音输入
            if (ProtocolVersion != 1)
            {
                ParseRoute(payload, ref offset, effect.MixInputs, effect.MixRoutes, 6);
            }
        }

        // 输入信号源
        Source = Clamp(payload[offset++], 0, 14);

        // 蓝牙从机
        BluetoothSlave = Clamp(payload[offset++], 0, 1);

        // 模式屏蔽
        ModeMask = Clamp(payload[offset++], 0, 0b_0011_1111);

        // 输入标签
        InputNames = ParseNames(payload, ref offset, 16);

        // 输出标签
        OutputNames = ParseNames(payload, ref offset, 16);

        // 模式标签
        EffectNames = ParseNames(payload, ref offset, 6);

        // SoundFollow
        SoundFollowEnabled = Clamp(payload[offset++], 0, 1);
        // 数字输入效果
        SoundFollowDigit = Clamp(payload[offset++], 0, 5);
        // 高电平输入效果
        SoundFollowHigh = Clamp(payload[offset++], 0, 5);
        // 低电平输入效果
        SoundFollowLow = Clamp(payload[offset++], 0, 5);
        // 蓝牙输入效果
        SoundFollowBluetooth = Clamp(payload[offset++], 0, 5);

        // 预留按钮状态
        if (ProtocolVersion != 1)
        {
            var reserveButton = payload[offset++];
            ReserveFlags = new bool[3];
            for (var i = 0; i < 3; i++)
            {
                ReserveFlags[i] = (reserveButton & (1 << i)) > 0;
            }
        }

        // 当前 EQ 号
        CurrentMode = Clamp(payload[offset], 0, 5);
    }

    /// <summary>
    /// Reads inputCount × 16 bytes, input by input, with one byte per output. 0xFF marks the input
    /// disabled and counts as 0. Otherwise bit 7 is the phase and bits 0–6 are the percentage,
    /// capped at 100, so 0x96 means phase 1 at 22%. Phase and Enabled are rewritten for every
    /// output, so the input keeps the values from its 16th byte.
    /// </summary>
    private static void ParseRoute(
        ReadOnlySpan<byte> payload,
        ref int offset,
        IList<Input> inputs,
        IList<Route> routes,
        int inputCount
    )
    {
        for (var inputIndex = 0; inputIndex < inputCount; inputIndex++)
        {
            for (var outputIndex = 0; outputIndex < 16; outputIndex++)
            {
                var data = payload[offset++];
                var enabled = true;
                if (data == 0xff)
                {
                    enabled = false;
                    data = 0;
                }

                inputs[inputIndex].Phase = (data >> 7) & 1;
                inputs[inputIndex].Enabled = enabled;
                routes[outputIndex].Percentages[inputIndex] = Math.Min(data & 0b_0111_1111, 100);
            }
        }
    }

    /// <summary>
    /// Each name sits in a fixed 10-byte field. The text runs to the first zero byte or to the end
    /// of the field and is decoded as UTF-8, and the offset always advances by 10. A 10-byte name
    /// therefore has no terminator.
    /// </summary>
    private static string[] ParseNames(ReadOnlySpan<byte> payload, ref int offset, int count)
    {
        var results = new string[count];
        for (var i = 0; i < count; i++)
        {
            var length = 0;
            while (length < 10 && payload[offset + length] != 0)
            {
                length++;
            }

            results[i] = System.Text.Encoding.UTF8.GetString(payload.Slice(offset, length).ToArray());
            offset += 10;
        }

        return results;
    }

    public override string ToString()
    {
        return $"LoadMessage(ProtocolVersion:{ProtocolVersion})";
    }

    public static LoadMessage Decode(byte[] frame)
    {
        return new LoadMessage(frame);
    }
}
