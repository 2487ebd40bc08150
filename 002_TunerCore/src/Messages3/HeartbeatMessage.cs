/*
 * Decodes a heartbeat frame for the Message3 protocol: the base constructor receives the frame,
 * and Value takes the first byte ParsePayload returns, so it lies in 0 to 255.
 */
namespace Tuner.Core.Messages3
{
    using System;

    public class HeartbeatMessage : Message3
    {
        public int Value { get; set; }

        public HeartbeatMessage()
        {
        }

        public HeartbeatMessage(byte[] frame)
            : base(frame)
        {
            ReadOnlySpan<byte> payload = ParsePayload(frame);
            Value = payload[0];
        }

        public static HeartbeatMessage Decode(byte[] frame)
        {
            return new HeartbeatMessage(frame);
        }

        public override string ToString()
        {
            return $"HeartbeatMessage(Value:{Value})";
        }
    }
}
