/*
 * Encodes a single-band gain change as a four-byte EQUALIZER_GAIN payload: channel, band index,
 * then Gain as 16-bit two's complement, high byte first, so -300 sends 0xFE, 0xD4.
 */
namespace Tuner.Core.Messages
{
    internal class GainMessage : Message
    {
        public int Channel { get; set; }

        public int Index { get; set; }

        public int Gain { get; set; }

        public override byte[] Encode()
        {
            Code = MessageCode.EQUALIZER_GAIN;
            return Pack(new byte[] {
                (byte)Channel, (byte)Index,
                (byte)(Gain >> 8), (byte)(Gain & 0xFF)
            });
        }

        public override string ToString()
        {
            return $"GainMessage(Channel:{Channel} Index:{Index} Gain:{Gain})";
        }
    }
}
