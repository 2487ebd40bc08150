/*
 * Encodes an output delay. The code comes from adding Channel to DELAY_FRONT_LEFT, and Delay is
 * sent as the bytes from BigEndian.FromInt16.
 */
namespace Tuner.Core.Messages
{
    /// <summary>
    /// 输出延时消息
    /// </summary>
    internal class DelayMessage : Message
    {
        /// <summary>
        /// 输出通道
        /// </summary>
        public int Channel { get; set; }

        /// <summary>
        /// 延时
        /// </summary>
        public int Delay { get; set; }

        /// <inheritdoc/>
        public override byte[] Encode()
        {
            // Channel 0 maps to DELAY_FRONT_LEFT, and channel 2 maps to the code two above it.
            Code = MessageCode.DELAY_FRONT_LEFT + Channel;

            return Pack(BigEndian.FromInt16(Delay));
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            return $"DelayMessage(Channel:{Channel} Delay:{Delay})";
        }
    }
}
