/*
 * Encodes a REQUEST frame carrying a handshake code and a timestamp taken from Time exactly as
 * given, with no time-zone conversion.
 */
namespace Tuner.Core.Messages
{
    using System;
    using System.Collections.Generic;

    internal class SyncMessage : Message
    {
        public byte HandshakeCode { get; set; }

        public DateTime Time { get; set; }

        public override string ToString() =>
            $"SyncMessage(HandshakeCode:{HandshakeCode} Time:{Time})";

        public override byte[] Encode()
        {
            Code = MessageCode.REQUEST;
            var payload = new List<byte>();
            payload.Add(HandshakeCode);
            // Year goes through BigEndian.FromInt16; month, day, hour, minute and second follow as
            // one byte each, in that order.
            payload.AddRange(BigEndian.FromInt16(Time.Year));
            payload.Add((byte)Time.Month);
            payload.Add((byte)Time.Day);
            payload.Add((byte)Time.Hour);
            payload.Add((byte)Time.Minute);
            payload.Add((byte)Time.Second);
            return Pack(payload.ToArray());
        }
    }
}
