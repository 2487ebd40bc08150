/*
 * Decodes a reply frame: the base constructor receives the frame, and Value takes the first byte
 * ParsePayload returns, so it lies in 0 to 255.
 */
namespace Tuner.Core.Messages
{
    using System;

    internal class ReplyMessage : Message
    {
        public int Value { get; set; }

        public ReplyMessage()
        {
        }

        public ReplyMessage(byte[] frame)
            : base(frame)
        {
            ReadOnlySpan<byte> payload = ParsePayload(frame);
            Value = payload[0];
        }

        public override string ToString() => $"ReplyMessage(Value:{Value})";

        public static ReplyMessage Decode(byte[] frame)
        {
            return new ReplyMessage(frame);
        }
    }
}
