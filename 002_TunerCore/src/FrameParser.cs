using System;
using System.Collections.Generic;

namespace Tuner.Core
{
    /// <summary>
    /// 帧解析器：跨数据块拼接字节，交出每个完整有效的帧。
    /// 帧头 0xEF / 0xFA / 0xFC，帧 ID 为帧头与代码的大写十六进制，如 "FA00"。
    /// 帧头校验或校验和错误时丢弃一个字节重新同步。
    /// </summary>
    internal class FrameParser
    {
        private readonly List<byte> _buffer = new List<byte>();

        /// <summary>
        /// 收到完整有效的帧（帧 ID，整帧）。
        /// </summary>
        public event Action<string, byte[]> OnFrameReceived;

        /// <summary>
        /// 压入收到的数据。
        /// </summary>
        public void PushData(byte[] data)
        {
            var frames = new List<byte[]>();
            // The lock keeps concurrent PushData calls from interleaving bytes. Frames are raised
            // after it is released, so handlers never run inside it.
            lock (_buffer)
            {
                _buffer.AddRange(data);
                // Four bytes hold the header, the length and the header check. Fewer bytes stay
                // buffered until the next chunk arrives.
                while (_buffer.Count >= 4)
                {
                    var header = _buffer[0];
                    var length = (_buffer[1] << 8) | _buffer[2];
                    // A length below 2 cannot hold the code and the checksum. Any failure here
                    // drops one byte and tries to sync again.
                    if ((header != Messages.Message.Header && header != Messages2.Message2.Header && header != Messages3.Message3.Header)
                        || _buffer[3] != (byte)(header + _buffer[1] + _buffer[2])
                        || length < 2)
                    {
                        _buffer.RemoveAt(0);
                        continue;
                    }

                    // The frame is not complete yet. Keep every byte and wait for more data.
                    if (_buffer.Count < 4 + length)
                    {
                        break;
                    }

                    var frame = _buffer.GetRange(0, 4 + length).ToArray();
                    // The checksum covers only the code and data bytes, never the four-byte prefix
                    // or the checksum byte itself.
                    if (Messages.Message.CalculateChecksum(frame[4..^1]) != frame[^1])
                    {
                        _buffer.RemoveAt(0);
                        continue;
                    }

                    _buffer.RemoveRange(0, frame.Length);
                    frames.Add(frame);
                }
            }

            foreach (var frame in frames)
            {
                // The ID is the header and the code in uppercase hex, so header 0xFA with code
                // 0x00 gives "FA00".
                OnFrameReceived?.Invoke($"{frame[0]:X2}{frame[4]:X2}", frame);
            }
        }
    }
}
