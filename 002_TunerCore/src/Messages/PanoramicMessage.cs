/*
 * Encodes a PANORAMIC frame whose payload is the Opcode byte followed by the bytes
 * BigEndian.FromInt16 returns for Value, with no channel or index field.
 */
namespace Tuner.Core.Messages
{
    using System.Collections.Generic;

    internal class PanoramicMessage : Message
    {
        public byte Opcode { get; set; }

        public int Value { get; set; }

        public override string ToString() =>
            $"PanoramicMessage(Opcode:{Opcode} Value:{Value})";

        public override byte[] Encode()
        {
            Code = MessageCode.PANORAMIC;
            var payload = new List<byte>();
            payload.Add(Opcode);
            payload.AddRange(BigEndian.FromInt16(Value));
            return Pack(payload.ToArray());
        }
    }
}
