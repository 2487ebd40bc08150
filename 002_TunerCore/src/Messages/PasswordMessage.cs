/*
 * Encodes the lock password as a four-byte payload under the PASSWORD code.
 */
namespace Tuner.Core.Messages
{
    /// <summary>
    /// 锁定密码消息
    /// </summary>
    internal class PasswordMessage : Message
    {
        /// <summary>
        /// 锁定密码
        /// </summary>
        public int Password { get; set; }

        /// <inheritdoc/>
        public override byte[] Encode()
        {
            Code = MessageCode.PASSWORD;

            var payload = new byte[4];

            // Bytes are written most significant first, so 0x01020304 becomes 01 02 03 04. A
            // negative Password keeps its two's-complement bits.
            payload[0] = (byte)((Password >> 24) & 0xFF);
            payload[1] = (byte)((Password >> 16) & 0xFF);
            payload[2] = (byte)((Password >> 8) & 0xFF);
            payload[3] = (byte)(Password & 0xFF);

            return Pack(payload);
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            return $"PasswordMessage(Password:{Password})";
        }
    }
}
