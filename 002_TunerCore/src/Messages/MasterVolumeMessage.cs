/*
 * Encodes the master volume as a frame under MASTER_VOLUME whose single payload byte is
 * MasterVolume, so its byte type keeps it within 0 to 255.
 */
namespace Tuner.Core.Messages
{
    /// <summary>
    /// 主音量消息
    /// </summary>
    internal class MasterVolumeMessage : Message
    {
        /// <summary>
        /// 音量
        /// </summary>
        public byte MasterVolume { get; set; } = 0;

        /// <inheritdoc/>
        public override string ToString()
        {
            return $"MasterVolumeMessage(MasterVolume:{MasterVolume})";
        }

        /// <inheritdoc/>
        public override byte[] Encode()
        {
            Code = MessageCode.MASTER_VOLUME;

            return Pack(new byte[] {MasterVolume});
        }
    }
}
