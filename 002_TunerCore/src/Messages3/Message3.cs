using System;

namespace Tuner.Core.Messages3
{
    /// <summary>
    /// 第三类消息基类（帧头 0xFC），帧格式同 <see cref="Messages.Message"/>。
    /// </summary>
    public class Message3
    {
        /// <summary>
        /// 帧头
        /// </summary>
        public const byte Header = 0xFC;

        /// <summary>
        /// 代码
        /// </summary>
        public int Code { get; set; }

        /// <summary>
        /// 构造方法
        /// </summary>
        public Message3() { }

        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="frame">消息帧</param>
        public Message3(byte[] frame)
        {
            Code = frame[4];
        }

        /// <summary>
        /// 代码之后的数据。
        /// </summary>
        public static ReadOnlySpan<byte> ParsePayload(byte[] frame)
        {
            return Messages.Message.ParsePayload(frame);
        }
    }
}
