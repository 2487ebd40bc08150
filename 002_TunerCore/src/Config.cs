/*
 * Reads and writes the tuner's binary settings file directly against the shared Repository
 * instance. Load walks the byte array with one running offset and assigns each field into the
 * repository as it goes. Save builds the same layout in a MemoryStream and writes it to disk in
 * one call. The layout is a five-byte ASCII header, a version byte, 16 EqValidNumbers bytes, six
 * per-mode effect blocks, three global bytes, and then fixed 10-byte names. Version 8 adds a
 * crossover type byte per channel and a trailer of effect names and sound-follow bytes. The read
 * and write sequences mirror each other field by field, so any change must be made to both in the
 * same order.
 */
using System.IO;
using System.Text;
using Tuner.Core.Models;

namespace Tuner.Core
{
    /// <summary>
    /// Handles parsing and serializing the binary config file.
    /// </summary>
    public static class Config
    {
        /// <summary>
        /// Five ASCII bytes at offset 0; Load rejects any file whose first five bytes differ from
        /// these.
        /// </summary>
        private const string Head = "TUNER";
        /// <summary>
        /// Save always writes this version, so a version 7 file that is loaded and saved again
        /// comes out in the version 8 layout, with the extra crossover and trailer bytes.
        /// </summary>
        private const int Version = 8;
        private const int ModeCount = 6;
        private const int ChannelCount = 16;
        /// <summary>
        /// The 36 enable flags fit in the 40 bits of the five bytes stored per channel.
        /// </summary>
        private const int EqBandCount = 36;
        /// <summary>
        /// Every name slot is exactly this many bytes, padded with zeros.
        /// </summary>
        private const int NameLength = 10;

        /// <summary>
        /// Loads settings from a binary config file path.
        /// Returns false on IO or parsing errors.
        /// </summary>
        public static bool Load(string path)
        {
            // Any exception, including an index running past the end of a truncated array, becomes
            // false here. Repository fields assigned before the exception keep their new values.
            try
            {
                return LoadInternal(path);
            }
            catch
            {
                return false;
            }
        }

        private static bool LoadInternal(string path)
        {
            var repo = Repository.Instance;
            byte[] bytes = File.ReadAllBytes(path);
            int idx = 0;

            // The header and version byte need six bytes. Later reads are bounded only by the
            // array itself.
            if (bytes.Length < 6) return false;

            string head = Encoding.ASCII.GetString(bytes, 0, 5);
            if (head != Head)
            {
                return false;
            }

            idx = 5;
            // Only versions 7 and 8 are accepted. The value also gates the crossover type byte and
            // the trailer further down.
            int version = bytes[idx++];
            if (version != 7 && version != 8)
            {
                return false;
            }

            for (int i = 0; i < ChannelCount; i++)
            {
                repo.EqValidNumbers[i] = bytes[idx++];
            }

            // The active mode is remembered before the effect blocks are overwritten and passed
            // back to SwitchModeTo at the end.
            int currentModeIdx = repo.CurrentMode;

            for (int i = 0; i < ModeCount; i++)
            {
                // Each block names its own target slot, so blocks may come in any order. An index
                // of 6 or more aborts the load, and a repeated index makes the later block
                // overwrite the earlier one.
                int modeIndex = bytes[idx++];
                if (modeIndex >= ModeCount) return false; 
                var effect = repo.Effects[modeIndex];

                for (int ch = 0; ch < ChannelCount; ch++)
                {
                    // Signed big-endian values, so the bytes FF 38 read as -200.
                    effect.Volumes[ch] = ReadBigEndianInt16(bytes, ref idx);
                }

                for (int ch = 0; ch < ChannelCount; ch++)
                {
                    effect.Delays[ch] = ReadBigEndianUInt16(bytes, ref idx);
                }

                for (int ch = 0; ch < ChannelCount; ch++)
                {
                    effect.Phases[ch] = bytes[idx++];
                }

                for (int ch = 0; ch < ChannelCount; ch++)
                {
                    // The five bytes are assembled most significant first, and bit b is the enable
                    // flag of band b, so bits 36 to 39 are ignored. With the first four bytes
                    // zero, a last byte of 0x05 enables bands 0 and 2.
                    long bits = 0;
                    for (int k = 4; k >= 0; k--)
                    {
                        bits = (bits << 8) | bytes[idx++];
                    }
                    for (int b = 0; b < EqBandCount; b++)
                    {
                        effect.Equalizers[ch].Bands[b].IsEnabled = ((bits >> b) & 1) > 0;
                    }
                }

                for (int ch = 0; ch < ChannelCount; ch++)
                {
                    effect.CrossOvers[ch].HighFrequency = ReadBigEndianUInt16(bytes, ref idx);
                    // Slopes are stored as signed bytes, so 0xE8 reads back as -24.
                    effect.CrossOvers[ch].HighSlope = (sbyte)bytes[idx++];
                    effect.CrossOvers[ch].LowFrequency = ReadBigEndianUInt16(bytes, ref idx);
                    effect.CrossOvers[ch].LowSlope = (sbyte)bytes[idx++];
                    // Version 7 files have no type byte, so the crossover types keep whatever
                    // values they held before the load.
                    if (version >= 8)
                    {
                        // The high type is in the upper nibble and the low type in the lower
                        // nibble: 0x21 gives HighType 2 and LowType 1.
                        byte combo = bytes[idx++];
                        effect.CrossOvers[ch].HighType = (combo >> 4) & 0x0F;
                        effect.CrossOvers[ch].LowType = combo & 0x0F;
                    }
                }

                // For each channel, all 36 gains come first, then all 36 Q bytes, then all 36
                // frequencies; the fields are not interleaved per band.
                for (int ch = 0; ch < ChannelCount; ch++)
                {
                    for (int b = 0; b < EqBandCount; b++)
                    {
                        effect.Equalizers[ch].Bands[b].Gain = ReadBigEndianInt16(bytes, ref idx);
                    }
                    for (int b = 0; b < EqBandCount; b++)
                    {
                        effect.Equalizers[ch].Bands[b].Q = bytes[idx++];
                    }
                    for (int b = 0; b < EqBandCount; b++)
                    {
                        effect.Equalizers[ch].Bands[b].Frequency = ReadBigEndianUInt16(bytes, ref idx);
                    }
                }

                for (int i2 = 0; i2 < 4; i2++)
                {
                    effect.Basses[i2] = bytes[idx++];
                }

                effect.MasterVolume = (sbyte)bytes[idx++];
                // Skips four unused bytes, which Save writes as zero.
                idx += 4; // Dummy bytes

                for (int ch = 0; ch < ChannelCount; ch++)
                {
                    for (int inCh = 0; inCh < ChannelCount; inCh++)
                    {
                        // Each route byte packs a phase flag in bit 7 and a percentage from 0 to
                        // 127 in bits 0 to 6, so 0x85 means phase 1 and 5 percent. The phase is
                        // assigned on every inner pass, so the last byte of the group decides it;
                        // Save writes the same phase into every byte of the group.
                        int val = bytes[idx++];
                        effect.HighInputs[ch].Phase = (val >> 7) & 1;
                        effect.HighRoutes[inCh].Percentages[ch] = val & 0x7F;
                    }
                }

                // Four low inputs by 16 channels. Here the outer loop indexes the input, and
                // Percentages is indexed by that input.
                for (int inCh = 0; inCh < 4; inCh++)
                {
                    for (int ch = 0; ch < ChannelCount; ch++)
                    {
                        int val = bytes[idx++];
                        effect.LowInputs[inCh].Phase = (val >> 7) & 1;
                        effect.LowRoutes[ch].Percentages[inCh] = val & 0x7F;
                    }
                }

                for (int inCh = 0; inCh < 2; inCh++)
                {
                    for (int ch = 0; ch < ChannelCount; ch++)
                    {
                        int val = bytes[idx++];
                        effect.DigitInputs[inCh].Phase = (val >> 7) & 1;
                        effect.DigitRoutes[ch].Percentages[inCh] = val & 0x7F;
                    }
                }

                for (int i2 = 0; i2 < 6; i2++)
                {
                    effect.MixMap[i2] = bytes[idx++];
                }

                // Bits 0 to 2 are the enabled flags of noise units 0 to 2, and bits 3 to 5 are
                // their standby flags. For example, 0x0A enables unit 1 and puts unit 0 on
                // standby.
                int noiseFlags = bytes[idx++];
                for (int i2 = 0; i2 < 3; i2++)
                {
                    effect.Noises[i2].IsEnabled = ((noiseFlags >> i2) & 1) > 0;
                }
                for (int i2 = 0; i2 < 3; i2++)
                {
                    effect.Noises[i2].IsStandby = ((noiseFlags >> (i2 + 3)) & 1) > 0;
                }
                for (int i2 = 0; i2 < 3; i2++)
                {
                    // Threshold and release time are signed bytes, in the range -128 to 127.
                    effect.Noises[i2].Threshold = (sbyte)bytes[idx++];
                    effect.Noises[i2].ReleaseTime = (sbyte)bytes[idx++];
                }

                for (int i2 = 0; i2 < 3; i2++)
                {
                    effect.Mixes[i2] = bytes[idx++];
                }

                // Six mix outputs, each with one byte per input channel, packed like the route
                // bytes above.
                for (int ch = 0; ch < 6; ch++)
                {
                    for (int inCh = 0; inCh < ChannelCount; inCh++)
                    {
                        int val = bytes[idx++];
                        effect.MixInputs[ch].Phase = (val >> 7) & 1;
                        effect.MixRoutes[inCh].Percentages[ch] = val & 0x7F;
                    }
                }

                var dbass = effect.Panoramic.Dbass;
                dbass.IsEnabled = bytes[idx++];
                dbass.Ch1 = bytes[idx++];
                dbass.Ch2 = bytes[idx++];
                // Center is the only 16-bit field in this block.
                dbass.Center = ReadBigEndianUInt16(bytes, ref idx);
                dbass.Strength = bytes[idx++];
                dbass.Limit = (sbyte)bytes[idx++];
                dbass.Lp = bytes[idx++];
                dbass.Hp = bytes[idx++];
                dbass.Harm = bytes[idx++];
                dbass.Mode = bytes[idx++];
                dbass.HarmState = bytes[idx++];

                var sur = effect.Panoramic.Surround;
                sur.IsEnabled = bytes[idx++];
                for (int ch = 0; ch < ChannelCount; ch++)
                {
                    sur.Channels[ch] = bytes[idx++];
                }
                sur.Input = bytes[idx++];
                sur.CenterOutput = bytes[idx++];
                sur.SurroundOutput = bytes[idx++];
                sur.Effect = bytes[idx++];
                sur.Strength = bytes[idx++];
                sur.Gain = bytes[idx++];
                sur.Mode = bytes[idx++];
            }

            // These global fields follow the last of the six mode blocks.
            repo.Source = bytes[idx++];
            repo.BluetoothSlave = bytes[idx++];
            repo.ModeMask = bytes[idx++];

            for (int i = 0; i < ChannelCount; i++)
            {
                repo.InputNames[i] = ReadName(bytes, ref idx);
            }

            for (int i = 0; i < ChannelCount; i++)
            {
                repo.OutputNames[i] = ReadName(bytes, ref idx);
            }

            // This is the version 8 trailer. Version 7 files end after the output names, and the
            // effect names and sound-follow values keep their previous contents.
            if (version >= 8)
            {
                for (int i = 0; i < ModeCount; i++)
                {
                    repo.EffectNames[i] = ReadName(bytes, ref idx);
                }
                repo.SoundFollowEnabled = bytes[idx++];
                repo.SoundFollowInputEffects[0] = bytes[idx++];
                repo.SoundFollowInputEffects[1] = bytes[idx++];
                repo.SoundFollowInputEffects[2] = bytes[idx++];
                repo.SoundFollowInputEffects[3] = bytes[idx++];
            }

            // Reselects the mode index captured before parsing, now backed by the freshly loaded
            // effect data.
            repo.SwitchModeTo(currentModeIdx, false);
            return true;
        }

        private static string ReadName(byte[] bytes, ref int idx)
        {
            // Decodes the whole 10-byte slot as UTF-8 and trims only trailing zero bytes, so zeros
            // inside the name are kept.
            string s = Encoding.UTF8.GetString(bytes, idx, NameLength).TrimEnd('\0');
            idx += NameLength;
            return s;
        }

        private static int ReadBigEndianInt16(byte[] bytes, ref int idx)
        {
            // The cast to short sign-extends, so 0x80 0x00 becomes -32768.
            short val = (short)((bytes[idx] << 8) | bytes[idx + 1]);
            idx += 2;
            return val;
        }

        private static int ReadBigEndianUInt16(byte[] bytes, ref int idx)
        {
            // The result is unsigned, from 0 to 65535.
            int val = (bytes[idx] << 8) | bytes[idx + 1];
            idx += 2;
            return val;
        }

        /// <summary>
        /// Serializes current dynamic settings to a binary configuration file path.
        /// </summary>
        public static void Save(string path)
        {
            // Unlike Load, this method does not catch exceptions, so they reach the caller. The
            // file is written only after the whole image has been built in memory, so a failure
            // while serializing leaves the existing file unchanged.
            var repo = Repository.Instance;
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true))
            {
                // Write(byte[]) emits raw bytes with no length prefix, matching the fixed
                // five-byte header that Load compares.
                w.Write(Encoding.ASCII.GetBytes(Head)); // "TUNER"
                w.Write((byte)Version); // Version 8

                for (int i = 0; i < ChannelCount; i++)
                {
                    w.Write((byte)repo.EqValidNumbers[i]);
                }

                for (int i = 0; i < ModeCount; i++)
                {
                    var effect = repo.Effects[i];
                    // Blocks are written in slot order, each tagged with its own index, which Load
                    // uses to choose the target slot.
                    w.Write((byte)i);

                    for (int ch = 0; ch < ChannelCount; ch++)
                    {
                        // The cast keeps only the low 16 bits of each stored value.
                        WriteBigEndianInt16(w, (short)effect.Volumes[ch]);
                    }
                    for (int ch = 0; ch < ChannelCount; ch++)
                    {
                        WriteBigEndianUInt16(w, (ushort)effect.Delays[ch]);
                    }
                    for (int ch = 0; ch < ChannelCount; ch++)
                    {
                        w.Write((byte)effect.Phases[ch]);
                    }

                    for (int ch = 0; ch < ChannelCount; ch++)
                    {
                        // Band b goes into bit b, and the bytes are emitted from bits 32 to 39
                        // down to bits 0 to 7, which is the order Load reassembles. With only band
                        // 0 enabled, the output is 00 00 00 00 01.
                        long bits = 0;
                        for (int b = 0; b < EqBandCount; b++)
                        {
                            bits |= (long)(effect.Equalizers[ch].Bands[b].IsEnabled ? 1 : 0) << b;
                        }
                        for (int k = 4; k >= 0; k--)
                        {
                            w.Write((byte)((bits >> (8 * k)) & 0xFF));
                        }
                    }

                    for (int ch = 0; ch < ChannelCount; ch++)
                    {
                        var xo = effect.CrossOvers[ch];
                        WriteBigEndianUInt16(w, (ushort)xo.HighFrequency);
                        w.Write((byte)xo.HighSlope);
                        WriteBigEndianUInt16(w, (ushort)xo.LowFrequency);
                        w.Write((byte)xo.LowSlope);
                        // The type byte is written unconditionally because the output is always
                        // version 8.
                        w.Write((byte)((xo.HighType << 4) | (xo.LowType & 0x0F)));
                    }

                    for (int ch = 0; ch < ChannelCount; ch++)
                    {
                        for (int b = 0; b < EqBandCount; b++)
                        {
                            WriteBigEndianInt16(w, (short)effect.Equalizers[ch].Bands[b].Gain);
                        }
                        for (int b = 0; b < EqBandCount; b++)
                        {
                            w.Write((byte)effect.Equalizers[ch].Bands[b].Q);
                        }
                        for (int b = 0; b < EqBandCount; b++)
                        {
                            WriteBigEndianUInt16(w, (ushort)effect.Equalizers[ch].Bands[b].Frequency);
                        }
                    }

                    for (int i2 = 0; i2 < 4; i2++)
                    {
                        w.Write((byte)effect.Basses[i2]);
                    }

                    w.Write((byte)effect.MasterVolume);
                    w.Write((byte)0); // dummy
                    w.Write((byte)0); // dummy
                    w.Write((byte)0); // dummy
                    w.Write((byte)0); // dummy

                    for (int ch = 0; ch < ChannelCount; ch++)
                    {
                        for (int inCh = 0; inCh < ChannelCount; inCh++)
                        {
                            // Each byte recombines the percentage with the input's phase in bit 7,
                            // reversing Load's unpacking. All 16 bytes of one input carry the same
                            // phase bit.
                            w.Write((byte)(effect.HighRoutes[inCh].Percentages[ch] | (effect.HighInputs[ch].Phase << 7)));
                        }
                    }
                    for (int inCh = 0; inCh < 4; inCh++)
                    {
                        for (int ch = 0; ch < ChannelCount; ch++)
                        {
                            w.Write((byte)(effect.LowRoutes[ch].Percentages[inCh] | (effect.LowInputs[inCh].Phase << 7)));
                        }
                    }
                    for (int inCh = 0; inCh < 2; inCh++)
                    {
                        for (int ch = 0; ch < ChannelCount; ch++)
                        {
                            w.Write((byte)(effect.DigitRoutes[ch].Percentages[inCh] | (effect.DigitInputs[inCh].Phase << 7)));
                        }
                    }

                    for (int ch = 0; ch < 6; ch++)
                    {
                        w.Write((byte)effect.MixMap[ch]);
                    }

                    // Uses the same bit layout that Load reads: enabled flags in bits 0 to 2 and
                    // standby flags in bits 3 to 5.
                    int noiseFlags = 0;
                    for (int n = 0; n < 3; n++)
                    {
                        noiseFlags |= (effect.Noises[n].IsEnabled ? 1 : 0) << n;
                    }
                    for (int n = 0; n < 3; n++)
                    {
                        noiseFlags |= (effect.Noises[n].IsStandby ? 1 : 0) << (n + 3);
                    }
                    w.Write((byte)noiseFlags);
                    for (int n = 0; n < 3; n++)
                    {
                        w.Write((byte)effect.Noises[n].Threshold);
                        w.Write((byte)effect.Noises[n].ReleaseTime);
                    }

                    for (int mx = 0; mx < 3; mx++)
                    {
                        w.Write((byte)effect.Mixes[mx]);
                    }

                    for (int ch = 0; ch < 6; ch++)
                    {
                        for (int inCh = 0; inCh < ChannelCount; inCh++)
                        {
                            w.Write((byte)(effect.MixRoutes[inCh].Percentages[ch] | (effect.MixInputs[ch].Phase << 7)));
                        }
                    }

                    var dbass = effect.Panoramic.Dbass;
                    w.Write((byte)dbass.IsEnabled);
                    w.Write((byte)dbass.Ch1);
                    w.Write((byte)dbass.Ch2);
                    WriteBigEndianUInt16(w, (ushort)dbass.Center);
                    w.Write((byte)dbass.Strength);
                    w.Write((byte)dbass.Limit);
                    w.Write((byte)dbass.Lp);
                    w.Write((byte)dbass.Hp);
                    w.Write((byte)dbass.Harm);
                    w.Write((byte)dbass.Mode);
                    w.Write((byte)dbass.HarmState);

                    var sur = effect.Panoramic.Surround;
                    w.Write((byte)sur.IsEnabled);
                    for (int ch = 0; ch < ChannelCount; ch++)
                    {
                        w.Write((byte)sur.Channels[ch]);
                    }
                    w.Write((byte)sur.Input);
                    w.Write((byte)sur.CenterOutput);
                    w.Write((byte)sur.SurroundOutput);
                    w.Write((byte)sur.Effect);
                    w.Write((byte)sur.Strength);
                    w.Write((byte)sur.Gain);
                    w.Write((byte)sur.Mode);
                }

                w.Write((byte)repo.Source);
                w.Write((byte)repo.BluetoothSlave);
                w.Write((byte)repo.ModeMask);

                // Names are always written as fixed 10-byte slots. The effect names and the five
                // sound-follow bytes form the version 8 trailer.
                WriteNames(w, repo.InputNames, ChannelCount);
                WriteNames(w, repo.OutputNames, ChannelCount);
                WriteNames(w, repo.EffectNames, ModeCount);
                w.Write((byte)repo.SoundFollowEnabled);
                w.Write((byte)repo.SoundFollowInputEffects[0]);
                w.Write((byte)repo.SoundFollowInputEffects[1]);
                w.Write((byte)repo.SoundFollowInputEffects[2]);
                w.Write((byte)repo.SoundFollowInputEffects[3]);

                // Flushes any buffered bytes into the MemoryStream before its contents are copied
                // out.
                w.Flush();
                File.WriteAllBytes(path, ms.ToArray());
            }
        }

        /// <summary>
        /// Writes the first count names as at most 10 UTF-8 bytes each, followed by zero padding up
        /// to 10. A null entry is written as ten zero bytes, and the collection must hold at least
        /// count entries.
        /// </summary>
        private static void WriteNames(BinaryWriter w, System.Collections.ObjectModel.ObservableCollection<string> names, int count)
        {
            for (int i = 0; i < count; i++)
            {
                byte[] nameBytes = TruncateUtf8(names[i] ?? "", NameLength);
                w.Write(nameBytes);
                for (int k = nameBytes.Length; k < NameLength; k++)
                {
                    w.Write((byte)0);
                }
            }
        }

        /// <summary>
        /// Returns the UTF-8 bytes unchanged when they fit. Otherwise it steps the cut point back
        /// while the byte at the cut is a continuation byte (10xxxxxx), so no character is split.
        /// Example: nine ASCII letters followed by é make 11 bytes; all[10] is a continuation byte,
        /// so cut moves to 9, and WriteNames pads with one zero.
        /// </summary>
        private static byte[] TruncateUtf8(string s, int maxBytes)
        {
            byte[] all = Encoding.UTF8.GetBytes(s);
            if (all.Length <= maxBytes) return all;
            int cut = maxBytes;
            while (cut > 0 && (all[cut] & 0xC0) == 0x80) cut--;
            byte[] r = new byte[cut];
            System.Array.Copy(all, r, cut);
            return r;
        }

        private static void WriteBigEndianInt16(BinaryWriter w, short value)
        {
            // Writes the high byte first. The byte cast keeps the low eight bits of each shifted
            // value, so -200 is written as FF 38.
            w.Write((byte)(value >> 8));
            w.Write((byte)(value & 0xFF));
        }

        private static void WriteBigEndianUInt16(BinaryWriter w, ushort value)
        {
            w.Write((byte)(value >> 8));
            w.Write((byte)(value & 0xFF));
        }
    }
}
