/*
 * Builds one Message2 IMPORT frame that holds either a full preset or the global settings, read
 * from Repository.Instance when Encode runs. The payload starts with the code byte. BuildPreset
 * then writes effect Index for indexes below 6, and BuildGlobalSettings handles any larger Index.
 * PackMessage2 adds a four-byte header and a trailing checksum. Optional preset sections depend on
 * ProtocolVersion, so the preset size varies with the version.
 */
namespace Tuner.Core.Messages2
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using Tuner.Core.Models;

    internal class ImportMessage : Message2
    {
        public int Index { get; }

        public ImportMessage(int index)
        {
            Index = index;
            Code = MessageCodeV2.IMPORT;
        }

        public override byte[] Encode()
        {
            var payload = new List<byte> { (byte)Code };

            if (Index < 6)
            {
                BuildPreset(payload, Index);
            }
            else
            {
                BuildGlobalSettings(payload);
            }

            return PackMessage2(payload.ToArray());
        }

        private static byte[] PackMessage2(byte[] payload)
        {
            // Length counts the payload plus the checksum byte, and the fourth byte is the low
            // byte of Header plus both length bytes. A version-1 preset payload of 2917 bytes
            // gives length 2918, sent as 0x0B, 0x66.
            int length = payload.Length + 1;
            var res = new List<byte> { Header, (byte)(length >> 8), (byte)(length & 0xFF), (byte)((Header + (length >> 8) + (length & 0xFF)) & 0xFF) };
            res.AddRange(payload);
            res.Add(Core.Messages.Message.CalculateChecksum(payload));
            return res.ToArray();
        }

        private static void BuildPreset(List<byte> b, int idx)
        {
            Repository r = Repository.Instance;
            Effect e = r.Effects[idx];

            // The preset index goes right after the code byte, in the position where
            // BuildGlobalSettings writes 6.
            b.Add((byte)idx);

            // Volumes
            for (int i = 0; i < 16; i++)
            {
                // Volumes are divided by 25 and rounded half away from zero, where VolumeMessage
                // truncates, so 262 sends 10 and 263 sends 11.
                b.Add((byte)Round(e.Volumes[i] / 25.0));
            }

            // Delays
            for (int i = 0; i < 16; i++)
            {
                b.Add((byte)(e.Delays[i] >> 8));
                b.Add((byte)(e.Delays[i] & 0xFF));
            }

            // Phases
            for (int i = 0; i < 16; i++)
            {
                b.Add((byte)e.Phases[i]);
            }

            // Equalizers Flags
            for (int i = 0; i < 16; i++)
            {
                // Each channel's 36 band flags pack into five bytes, most significant first, as in
                // the single-channel equalizer messages, giving 80 bytes for 16 channels.
                long flags = 0;
                for (int j = 0; j < 36; j++)
                {
                    flags |= (long)(e.Equalizers[i].Bands[j].IsEnabled ? 1 : 0) << j;
                }
                for (int j = 4; j >= 0; j--)
                {
                    b.Add((byte)((flags >> (j * 8)) & 0xFF));
                }
            }

            // CrossOvers
            for (int i = 0; i < 16; i++)
            {
                CrossOver x = e.CrossOvers[i];
                // Each crossover takes six bytes (high frequency in two bytes, high slope, low
                // frequency in two bytes, low slope) without the channel byte that
                // CrossOverMessage adds.
                b.Add((byte)(x.HighFrequency >> 8));
                b.Add((byte)(x.HighFrequency & 0xFF));
                b.Add((byte)x.HighSlope);
                b.Add((byte)(x.LowFrequency >> 8));
                b.Add((byte)(x.LowFrequency & 0xFF));
                b.Add((byte)x.LowSlope);
            }

            // Equalizers Gains
            for (int i = 0; i < 16; i++)
            {
                for (int j = 0; j < 36; j++)
                {
                    // Gains are divided by 25 and rounded to one byte, where EqualizerGainMessage
                    // sends them unscaled in two bytes; 16 channels of 36 bands give 576 bytes.
                    b.Add((byte)Round(e.Equalizers[i].Bands[j].Gain / 25.0));
                }
            }

            // Equalizers Qs
            for (int i = 0; i < 16; i++)
            {
                for (int j = 0; j < 36; j++)
                {
                    b.Add((byte)e.Equalizers[i].Bands[j].Q);
                }
            }

            // Equalizers Frequencies
            for (int i = 0; i < 16; i++)
            {
                for (int j = 0; j < 36; j++)
                {
                    // Frequencies keep two bytes each, high byte first, which makes this the
                    // largest section at 1152 bytes.
                    int freq = e.Equalizers[i].Bands[j].Frequency;
                    b.Add((byte)(freq >> 8));
                    b.Add((byte)(freq & 0xFF));
                }
            }

            // Basses
            for (int i = 0; i < 4; i++)
            {
                b.Add((byte)e.Basses[i]);
            }

            // MasterVolume
            b.Add((byte)e.MasterVolume);

            // Padding 0x00 x 4
            b.Add(0x00);
            b.Add(0x00);
            b.Add(0x00);
            b.Add(0x00);

            // High Routes grid
            for (int i = 0; i < 16; i++)
            {
                for (int j = 0; j < 16; j++)
                {
                    // The grid runs input by input, with all 16 outputs for each input; each byte
                    // is that route's percentage with the input's phase in bit 7, as in
                    // RouteMessage.
                    b.Add((byte)(e.HighRoutes[j].Percentages[i] | (e.HighInputs[i].Phase << 7)));
                }
            }

            // Low Routes grid
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 16; j++)
                {
                    b.Add((byte)(e.LowRoutes[j].Percentages[i] | (e.LowInputs[i].Phase << 7)));
                }
            }

            // Digital Routes grid
            for (int i = 0; i < 2; i++)
            {
                for (int j = 0; j < 16; j++)
                {
                    b.Add((byte)(e.DigitRoutes[j].Percentages[i] | (e.DigitInputs[i].Phase << 7)));
                }
            }

            // Noise mask: enabled bits + standby bits
            int mask = 0;
            // Exactly three gates are written, with the same enabled and standby bit layout as
            // NoiseMessage.
            for (int i = 0; i < 3; i++) mask |= (e.Noises[i].IsEnabled ? 1 : 0) << i;
            for (int i = 0; i < 3; i++) mask |= (e.Noises[i].IsStandby ? 1 : 0) << (i + 3);
            b.Add((byte)mask);

            // Noises
            for (int i = 0; i < 3; i++)
            {
                b.Add((byte)e.Noises[i].Threshold);
                b.Add((byte)e.Noises[i].ReleaseTime);
            }

            // Mixes
            for (int i = 0; i < 3; i++)
            {
                b.Add((byte)e.Mixes[i]);
            }

            // Protocol version 1 stops after the mixes, so its preset is 2916 bytes after the code
            // byte; any other version adds the 102-byte mix map and mix route grid.
            if (r.ProtocolVersion != 1)
            {
                // Mix map
                for (int i = 0; i < 6; i++)
                {
                    b.Add((byte)e.MixMap[i]);
                }

                // Mix Routes grid
                for (int i = 0; i < 6; i++)
                {
                    for (int j = 0; j < 16; j++)
                    {
                        b.Add((byte)(e.MixRoutes[j].Percentages[i] | (e.MixInputs[i].Phase << 7)));
                    }
                }
            }

            // Versions above 2 append 52 more bytes: 12 for dbass, 24 for surround and 16
            // filter-type bytes.
            if (r.ProtocolVersion > 2)
            {
                // Dbass
                DBass dbass = e.Panoramic.Dbass;
                b.Add((byte)dbass.IsEnabled);
                b.Add((byte)dbass.Ch1);
                b.Add((byte)dbass.Ch2);
                b.Add((byte)(dbass.Center >> 8));
                b.Add((byte)(dbass.Center & 0xFF));
                b.Add((byte)dbass.Strength);
                b.Add((byte)dbass.Limit);
                b.Add((byte)dbass.Lp);
                b.Add((byte)dbass.Hp);
                b.Add((byte)dbass.Harm);
                b.Add((byte)dbass.Mode);
                b.Add((byte)dbass.HarmState);

                // Surround
                Surround surround = e.Panoramic.Surround;
                b.Add((byte)surround.IsEnabled);
                for (int i = 0; i < 16; i++)
                {
                    b.Add((byte)surround.Channels[i]);
                }
                b.Add((byte)surround.Input);
                b.Add((byte)surround.CenterOutput);
                b.Add((byte)surround.SurroundOutput);
                b.Add((byte)surround.Effect);
                b.Add((byte)surround.Strength);
                b.Add((byte)surround.Gain);
                b.Add((byte)surround.Mode);

                // Crossover Filter Types
                for (int i = 0; i < 16; i++)
                {
                    CrossOver x = e.CrossOvers[i];
                    // High type fills the upper nibble and low type the lower one, so HighType 2
                    // with LowType 3 gives 0x23.
                    b.Add((byte)((x.HighType << 4) | (x.LowType & 0x0F)));
                }
            }
        }

        private static void BuildGlobalSettings(List<byte> b)
        {
            Repository r = Repository.Instance;
            // The byte 6, one past the last preset index, fills the index position.
            b.Add(6);
            b.Add((byte)r.Source);
            b.Add((byte)r.BluetoothSlave);
            b.Add((byte)r.ModeMask);

            // Names take fixed 10-byte slots, 380 bytes for the 38 names, so the global payload is
            // always 390 bytes including the code byte.
            WriteNames(b, r.InputNames, 16);
            WriteNames(b, r.OutputNames, 16);
            WriteNames(b, r.EffectNames, 6);

            b.Add((byte)r.SoundFollowEnabled);
            b.Add((byte)r.SoundFollowInputEffects[0]);
            b.Add((byte)r.SoundFollowInputEffects[1]);
            b.Add((byte)r.SoundFollowInputEffects[2]);
            b.Add((byte)r.SoundFollowInputEffects[3]);
        }

        private static void WriteNames(List<byte> b, ObservableCollection<string> names, int count)
        {
            for (int i = 0; i < count; i++)
            {
                // A null name counts as empty and yields ten zero bytes, and a UTF-8 encoding
                // longer than 10 bytes is cut to 10.
                byte[] data = System.Text.Encoding.UTF8.GetBytes(names[i] ?? "");
                if (data.Length > 10) Array.Resize(ref data, 10);
                b.AddRange(data);
                for (int j = data.Length; j < 10; j++)
                {
                    b.Add(0x00); // Zero padding remaining length of its 10-byte array block
                }
            }
        }

        private static int Round(double v)
        {
            // Rounds half away from zero by adding or subtracting 0.5 before truncating, so 12.5
            // gives 13 and -12.5 gives -13.
            return (int)(v >= 0.0 ? v + 0.5 : v - 0.5);
        }

        public override string ToString()
        {
            return $"ImportMessage(Index:{Index})";
        }
    }
}
