/*
 * Encodes a factory-reset request under the RESET code with a single zero byte as payload.
 */
namespace Tuner.Core.Messages
{
    /// <summary>
    /// 恢复出厂设置消息
    /// </summary>
    internal class ResetMessage : Message
    {
        public override byte[] Encode()
        {
            Code = MessageCode.RESET;

            return Pack(new byte[1]);
        }

        public override string ToString()
        {
            return $"ResetMessage()";
        }
    }
}
