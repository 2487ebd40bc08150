/*
 * Encodes an output polarity setting. The code comes from adding Channel to PHASE_FRONT_LEFT, and
 * Phase is sent as one byte.
 */
namespace Tuner.Core.Messages
{
    /// <summary>
    /// 输出极性消息
    /// </summary>
    internal class PhaseMessage : Message
    {
        /// <summary>
        /// 输出通道
        /// </summary>
        public int Channel { get; set; }

        /// <summary>
        /// 极性
        /// </summary>
        public int Phase { get; set; }

        /// <inheritdoc/>
        public override byte[] Encode()
        {
            // Channel 3, for example, uses the code three above PHASE_FRONT_LEFT.
            Code = MessageCode.PHASE_FRONT_LEFT + Channel;

            var payload = new byte[1];

            // Only the low eight bits of Phase are sent.
            payload[0] = (byte)Phase;

            return Pack(payload);
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            return $"PhaseMessage(Channel:{Channel} Phase:{Phase})";
        }
    }
}
