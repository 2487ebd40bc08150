/*
 * Encodes an acknowledgement reply as a frame with code zero and a one-byte payload taken from
 * Value.
 */
namespace Tuner.Core.Messages
{
    /// <summary>
    /// 应答数据
    /// </summary>
    internal class AckMessage : Message
    {
        /// <summary>
        /// 值
        /// </summary>
        public int Value { get; set; }

        /// <inheritdoc/>
        public override string ToString()
        {
            return $"AckMessage(Value:{Value})";
        }

        /// <inheritdoc/>
        public override byte[] Encode()
        {
            Code = 0x00;

            var payload = new byte[1];

            // The cast keeps only the low eight bits, so a Value of 300 goes out as 44.
            payload[0] = (byte)Value;

            return Pack(payload);
        }
    }
}
