/*
 * Three encoders each send one whole equalizer channel of the active effect: band gains, band
 * frequencies or band Q values. Each adds Channel to a front-left base code, reads 36 bands from
 * Repository.Instance.ActiveEffect, writes one value per band, appends the 36 enable flags packed
 * into five bytes, and passes the list to Pack. An active effect whose channel has at least 36
 * bands must be set before Encode.
 */
namespace Tuner.Core.Messages
{
    using System.Collections.Generic;
    using Tuner.Core.Models;

    internal class EqualizerGainMessage : Message
    {
        public int Channel { get; set; }

        public override byte[] Encode()
        {
            Code = MessageCode.EQUALIZER_FRONT_LEFT + Channel;
            Equalizer equalizer = Repository.Instance.ActiveEffect!.Equalizers[Channel];
            var data = new List<byte>();

            for (int i = 0; i < 36; i++)
            {
                // Gain is cut to 16 bits and sent high byte first in two's complement, so -300
                // goes out as 0xFE, 0xD4, and the gain part totals 72 bytes.
                short gain = (short)equalizer.Bands[i].Gain;
                data.Add((byte)(gain >> 8));
                data.Add((byte)(gain & 0xFF));
            }

            // Bit i of flags is set when band i is enabled, so bits 0 to 35 are used.
            long flags = 0;
            for (int i = 0; i < 36; i++)
            {
                flags |= (long)(equalizer.Bands[i].IsEnabled ? 1 : 0) << i;
            }

            // The five low bytes of flags go out most significant first, so bands 0 and 35 enabled
            // give 0x08 0x00 0x00 0x00 0x01.
            for (int i = 4; i >= 0; i--)
            {
                data.Add((byte)((flags >> (i * 8)) & 0xFF));
            }

            return Pack(data.ToArray());
        }

        public override string ToString()
        {
            return $"EqualizerGainMessage(Channel:{Channel})";
        }
    }

    internal class EqualizerFrequencyMessage : Message
    {
        public int Channel { get; set; }

        public override byte[] Encode()
        {
            Code = MessageCode.EQUALIZER_FREQUENCY_FRONT_LEFT + Channel;
            Equalizer equalizer = Repository.Instance.ActiveEffect!.Equalizers[Channel];
            var data = new List<byte>();

            for (int i = 0; i < 36; i++)
            {
                int freq = equalizer.Bands[i].Frequency;
                data.Add((byte)(freq >> 8));
                data.Add((byte)(freq & 0xFF));
            }

            long flags = 0;
            for (int i = 0; i < 36; i++)
            {
                flags |= (long)(equalizer.Bands[i].IsEnabled ? 1 : 0) << i;
            }

            for (int i = 4; i >= 0; i--)
            {
                data.Add((byte)((flags >> (i * 8)) & 0xFF));
            }

            return Pack(data.ToArray());
        }

        public override string ToString()
        {
            return $"EqualizerFrequencyMessage(Channel:{Channel})";
        }
    }

    internal class EqualizerQValueMessage : Message
    {
        public int Channel { get; set; }

        public override byte[] Encode()
        {
            Code = MessageCode.EQUALIZER_Q_VALUE_FRONT_LEFT + Channel;
            Equalizer equalizer = Repository.Instance.ActiveEffect!.Equalizers[Channel];
            var data = new List<byte>();

            for (int i = 0; i < 36; i++)
            {
                // One byte per Q makes this payload 41 bytes, against 77 for gains or frequencies.
                data.Add((byte)equalizer.Bands[i].Q);
            }

            long flags = 0;
            for (int i = 0; i < 36; i++)
            {
                flags |= (long)(equalizer.Bands[i].IsEnabled ? 1 : 0) << i;
            }

            for (int i = 4; i >= 0; i--)
            {
                data.Add((byte)((flags >> (i * 8)) & 0xFF));
            }

            return Pack(data.ToArray());
        }

        public override string ToString()
        {
            return $"EqualizerQValueMessage(Channel:{Channel})";
        }
    }
}
