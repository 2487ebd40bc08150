using System;

namespace Tuner.Core.Messages
{
    /// <summary>
    /// 消息基类（帧头 0xEF）。
    /// 帧：帧头、16 位大端长度、帧头校验（前三字节和的低字节），然后是代码、数据和校验和
    /// （代码与数据之和的低字节）；长度计入代码、数据和校验和。
    /// </summary>
    internal abstract class Message
    {
        /// <summary>
        /// 帧头
        /// </summary>
        public const byte Header = 0xEF;

        /// <summary>
        /// 代码
        /// </summary>
        public int Code { get; set; }

        /// <summary>
        /// 构造方法
        /// </summary>
        protected Message() { }

        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="frame">消息帧</param>
        protected Message(byte[] frame)
        {
            // Byte 4 is the code. It follows the header, the two length bytes and the header
            // check.
            Code = frame[4];
        }

        /// <summary>
        /// 编码
        /// </summary>
        public virtual byte[] Encode()
        {
            return Pack(Array.Empty<byte>());
        }

        /// <summary>
        /// 以本消息的代码打包数据。
        /// </summary>
        protected byte[] Pack(byte[] data)
        {
            return Pack(Header, Code, data);
        }

        /// <summary>
        /// 按帧头打包代码与数据。
        /// </summary>
        internal static byte[] Pack(byte header, int code, byte[] data)
        {
            // The length counts the code and the checksum as well as the data. Two data bytes give
            // a length of 4 and an 8-byte frame.
            var length = data.Length + 2;
            var frame = new byte[4 + length];
            frame[0] = header;
            // Big-endian. Only the low 16 bits of the length fit, so data must stay under 65534
            // bytes.
            frame[1] = (byte)(length >> 8);
            frame[2] = (byte)length;
            frame[3] = (byte)(frame[0] + frame[1] + frame[2]);
            frame[4] = (byte)code;
            Array.Copy(data, 0, frame, 5, data.Length);
            // The range ends one byte early, so the checksum slot itself is not summed.
            frame[^1] = CalculateChecksum(frame[4..^1]);
            return frame;
        }

        /// <summary>
        /// 代码之后的数据。
        /// </summary>
        public static ReadOnlySpan<byte> ParsePayload(byte[] frame)
        {
            // Skips the four-byte prefix and the code, and drops the trailing checksum.
            return frame.AsSpan(5, frame.Length - 6);
        }

        /// <summary>
        /// 校验和：各字节之和的低字节。
        /// </summary>
        public static byte CalculateChecksum(byte[] data)
        {
            var sum = 0;
            foreach (var b in data)
            {
                sum += b;
            }

            // Keeps the low byte: 0x01 + 0xFF = 0x100 gives 0x00.
            return (byte)sum;
        }
    }
}
