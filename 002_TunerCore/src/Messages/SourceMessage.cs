/*
 * Carries the source selection both ways: Encode sends Source as a one-byte SOURCE payload, and
 * Decode reads it back from the first payload byte.
 */
using System;

namespace Tuner.Core.Messages
{
    internal class SourceMessage : Message
    {
        public byte Source { get; set; }

        public SourceMessage()
        {
        }

        public SourceMessage(byte[] frame)
            : base(frame)
        {
            ReadOnlySpan<byte> payload = ParsePayload(frame);
            // An empty payload throws here, since byte 0 is read without a length check.
            Source = payload[0];
        }

        public static SourceMessage Decode(byte[] frame)
        {
            return new SourceMessage(frame);
        }

        public override byte[] Encode()
        {
            Code = MessageCode.SOURCE;
            return Pack(new byte[] { Source });
        }

        public override string ToString() =>
            $"SourceMessage(Source:{Source})";
    }
}
