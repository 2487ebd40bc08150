namespace Tuner.Core.Messages
{
    /// <summary>
    /// 音效消息
    /// </summary>
    internal class EffectMessage : Message
    {
        /// <summary>
        /// 模式
        /// </summary>
        public byte Mode { get; set; }

        /// <summary>
        /// 构造方法
        /// </summary>
        public EffectMessage() { }

        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="frame">消息帧</param>
        public EffectMessage(byte[] frame): base(frame)
        {
            // Only the first payload byte is read; an empty payload throws.
            Mode = ParsePayload(frame)[0];
        }

        /// <summary>
        /// 解码
        /// </summary>
        public static EffectMessage Decode(byte[] frame)
        {
            return new EffectMessage(frame);
        }

        /// <inheritdoc/>
        public override byte[] Encode()
        {
            // The same code 0x01 serves both for decoding a frame and for sending a request, so
            // Mode is the only content.
            Code = MessageCode.EFFECT;

            return Pack([Mode]);
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            return $"EffectMessage(Mode:{Mode})";
        }
    }
}
