/*
 * Encodes a single-band frequency change as a four-byte EQUALIZER_FREQUENCY payload: channel, band
 * index, then the low 16 bits of Frequency, high byte first, so 1000 sends 0x03, 0xE8.
 */
namespace Tuner.Core.Messages
{
    internal class FrequencyMessage : Message
    {
        public int Channel { get; set; }

        public int Index { get; set; }

        public int Frequency { get; set; }

        public override byte[] Encode()
        {
            Code = MessageCode.EQUALIZER_FREQUENCY;
            return Pack(new byte[] {
                (byte)Channel, (byte)Index,
                (byte)(Frequency >> 8), (byte)(Frequency & 0xFF)
            });
        }

        public override string ToString()
        {
            return $"FrequencyMessage(Channel:{Channel} Index:{Index} Frequency:{Frequency})";
        }
    }
}
