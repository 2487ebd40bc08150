/*
 * Encodes one channel's crossover settings as a CROSS_OVER frame: a seven-byte payload passed to
 * Pack, with the channel and both slopes as single bytes.
 */
namespace Tuner.Core.Messages
{
    internal class CrossOverMessage : Message
    {
        public int Channel { get; set; }

        public int HighFrequency { get; set; }

        public int HighSlope { get; set; }

        public int LowFrequency { get; set; }

        public int LowSlope { get; set; }

        public override byte[] Encode()
        {
            Code = MessageCode.CROSS_OVER;
            // Each frequency is sent as its low 16 bits, high byte first, so a HighFrequency of
            // 1000 becomes 0x03, 0xE8.
            return Pack(new byte[] {
                (byte)Channel,
                (byte)(HighFrequency >> 8), (byte)(HighFrequency & 0xFF),
                (byte)HighSlope,
                (byte)(LowFrequency >> 8), (byte)(LowFrequency & 0xFF),
                (byte)LowSlope
            });
        }

        public override string ToString()
        {
            return $"CrossOverMessage(Channel:{Channel} HF:{HighFrequency} HS:{HighSlope} LF:{LowFrequency} LS:{LowSlope})";
        }
    }
}
