/*
 * Encodes a Bluetooth slave setting as a frame under the BLUETOOTH_SLAVE code whose only payload
 * byte is Slave.
 */
namespace Tuner.Core.Messages
{
    /// <summary>
    /// 蓝牙从设备配置消息
    /// </summary>
    internal class BluetoothSlaveMessage : Message
    {
        /// <summary>
        /// 从设备
        /// </summary>
        public byte Slave { get; set; }

        /// <inheritdoc/>
        public override byte[] Encode()
        {
            Code = MessageCode.BLUETOOTH_SLAVE;

            return Pack([Slave]);
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            return $"BluetoothSlaveMessage(Slave:{Slave})";
        }
    }
}
