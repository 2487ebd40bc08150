/*
 * Builds the authentication request under the AUTHENTICATE code. The payload is the handshake
 * byte, then the bytes that BigEndian.FromInt32 gives for Password, then four fixed bytes.
 */
using System.Collections.Generic;

namespace Tuner.Core.Messages
{
    /// <summary>
    /// 鉴权请求消息
    /// </summary>
    internal class AuthenticateMessage : Message
    {
        public byte HandshakeCode { get; set; } = 0;

        /// <summary>
        /// 密码
        /// </summary>
        public int Password { get; set; }

        /// <inheritdoc/>
        public override string ToString()
        {
            return $"AuthenticateMessage(HandshakeCode:{HandshakeCode} Password:{Password})";
        }

        public override byte[] Encode()
        {
            Code = MessageCode.AUTHENTICATE;

            var payload = new List<byte>();
            payload.Add(HandshakeCode);
            payload.AddRange(BigEndian.FromInt32(Password));
            // These four trailing bytes (1, 2, 0, 0) are the same on every call, whatever the
            // properties hold.
            payload.Add(1);
            payload.Add(2);
            payload.Add(0);
            payload.Add(0);

            return Pack(payload.ToArray());
        }
    }
}
