/*
 * Encodes a mute setting for one channel. The payload is the channel byte, then that channel's
 * state read from the shared Repository when Encode runs, so Mutes must be updated before
 * encoding.
 */
namespace Tuner.Core.Messages
{
    /// <summary>
    /// 静音消息
    /// </summary>
    internal class MuteMessage : Message
    {
        /// <summary>
        /// 通道
        /// </summary>
        public int Channel { get; set; }

        /// <inheritdoc/>
        public override byte[] Encode()
        {
            Code = MessageCode.MUTE;

            return Pack([(byte)(Channel), (byte)Repository.Instance.Mutes[Channel]]);
        }

        public override string ToString()
        {
            return $"MuteMessage(Channel:{Channel} Mute:{Repository.Instance.Mutes[Channel]})";
        }
    }
}
