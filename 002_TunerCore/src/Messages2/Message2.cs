using System;

namespace Tuner.Core.Messages2
{
    /// <summary>
    /// 第二类消息基类（帧头 0xFA），帧格式同 <see cref="Messages.Message"/>。
    /// </summary>
    internal class Message2
    {
        /// <summary>
        /// 帧头
        /// </summary>
        public const byte Header = 0xFA;

        /// <summary>
        /// 代码
        /// </summary>
        public int Code { get; set; }

        /// <summary>
        /// 构造方法
        /// </summary>
        public Message2() { }

        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="frame">消息帧</param>
        public Message2(byte[] frame)
        {
            Code = frame[4];
        }

        /// <summary>
        /// 编码（无数据的请求）
        /// </summary>
        public virtual byte[] Encode()
        {
            return Messages.Message.Pack(Header, Code, Array.Empty<byte>());
        }

        /// <summary>
        /// 代码（Root）及其后的数据。
        /// </summary>
        public static ReadOnlySpan<byte> ParsePayload(byte[] frame)
        {
            return frame.AsSpan(4, frame.Length - 5);
        }
    }
}
