/*
 * Encodes a single-band Q change as a three-byte EQUALIZER_Q_VALUE payload: channel, band index
 * and Q, each cut to one byte, so a QValue of 300 sends 44.
 */
namespace Tuner.Core.Messages
{
    internal class QValueMessage : Message
    {
        public int Channel { get; set; }

        public int Index { get; set; }

        public int QValue { get; set; }

        public override byte[] Encode()
        {
            Code = MessageCode.EQUALIZER_Q_VALUE;
            return Pack(new byte[] {
                (byte)Channel, (byte)Index,
                (byte)QValue
            });
        }

        public override string ToString()
        {
            return $"QValueMessage(Channel:{Channel} Index:{Index} QValue:{QValue})";
        }
    }
}
