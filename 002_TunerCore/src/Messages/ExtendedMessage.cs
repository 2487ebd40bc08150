/*
 * Encodes an EXTENDED frame with a fixed five-byte payload, a type followed by four data bytes;
 * the static factories set Type 0 to 3 and leave unset data bytes at zero.
 */
namespace Tuner.Core.Messages
{
    internal class ExtendedMessage : Message
    {
        public byte Type { get; set; }

        public byte Dat0 { get; set; }

        public byte Dat1 { get; set; }

        public byte Dat2 { get; set; }

        public byte Dat3 { get; set; }

        public override byte[] Encode()
        {
            Code = MessageCode.EXTENDED;
            return Pack(new byte[] { Type, Dat0, Dat1, Dat2, Dat3 });
        }

        public override string ToString()
        {
            return $"ExtendedMessage(Type:{Type} Dat0:{Dat0} Dat1:{Dat1} Dat2:{Dat2} Dat3:{Dat3})";
        }

        public static ExtendedMessage Mask(byte mask) => new ExtendedMessage { Type = 0, Dat0 = mask };

        public static ExtendedMessage Switch(bool enabled) => new ExtendedMessage { Type = 1, Dat0 = enabled ? (byte)1 : (byte)0 };

        public static ExtendedMessage InputEffect(byte inputType, byte effectIndex) => new ExtendedMessage { Type = 2, Dat0 = inputType, Dat1 = effectIndex };

        /// <summary>
        /// FilterType fixes Dat0 at 1 and puts the channel and the two filter types in the
        /// remaining bytes, so FilterType(2, 1, 3) encodes as 3, 1, 2, 1, 3.
        /// </summary>
        public static ExtendedMessage FilterType(byte channel, byte highType, byte lowType) => new ExtendedMessage { Type = 3, Dat0 = 1, Dat1 = channel, Dat2 = highType, Dat3 = lowType };
    }
}
