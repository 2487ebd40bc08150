/*
 * Encodes a SAVE frame whose payload is the single Mode byte, handed to Pack after the frame code
 * is set.
 */
namespace Tuner.Core.Messages
{
    using System.Collections.Generic;

    internal class SaveMessage : Message
    {
        public byte Mode { get; set; }

        public override string ToString() => $"SaveMessage(Mode:{Mode})";

        public override byte[] Encode()
        {
            Code = MessageCode.SAVE;
            var payload = new List<byte>();
            payload.Add(Mode);
            return Pack(payload.ToArray());
        }
    }
}
