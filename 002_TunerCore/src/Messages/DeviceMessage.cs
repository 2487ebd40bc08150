/*
 * Decodes a device-information reply from a received frame. Decode simply calls the frame
 * constructor, and the parameterless constructor leaves every field at its default. The payload is
 * read in fixed order: one byte of protocol version, a 16-bit length read with BigEndian.ToInt16,
 * a ten-byte model field and a sixteen-byte firmware field.
 */
using System;
using System.Text;

namespace Tuner.Core.Messages
{
    /// <summary>
    /// 设备信息消息
    /// </summary>
    internal class DeviceMessage : Message
    {
        /// <summary>
        /// 协议版本
        /// </summary>
        public int ProtocolVersion { get; set; }

        /// <summary>
        /// 设备数据长度
        /// </summary>
        public int DeviceDataLength { get; set; }

        /// <summary>
        /// 设备型号
        /// </summary>
        public string? DeviceModel { get; set; }

        /// <summary>
        /// 固件版本
        /// </summary>
        public string? FirmwareVersion { get; set; }

        /// <summary>
        /// 构造方法
        /// </summary>
        public DeviceMessage() { }

        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="frame">消息帧</param>
        public DeviceMessage(byte[] frame) : base(frame)
        {
            var payload = ParsePayload(frame);
            // offset moves forward through the payload in the order shown, so the fields take 1 +
            // 2 + 10 + 16 = 29 bytes, and a shorter payload makes the reads run past its end.
            int offset = 0;

            ProtocolVersion = payload[offset++];
            DeviceDataLength = BigEndian.ToInt16(payload, offset);
            offset += 2;

            var sb = new StringBuilder();
            for (int i = 0; i < 10; i++)
            {
                // Each byte becomes one char directly, so only single-byte characters come out as
                // sent.
                var c = (char)payload[offset++];
                sb.Append(c);
            }
            // Every zero byte in the field is removed, wherever it sits, not only the trailing
            // padding.
            DeviceModel = sb.Replace("\0", "").ToString();

            sb.Clear();
            for (int i = 0; i < 16; i++)
            {
                var c = (char)payload[offset++];
                sb.Append(c);
            }
            FirmwareVersion = sb.Replace("\0", "").ToString();
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            return $"DeviceMessage(ProtocolVersion:{ProtocolVersion} DeviceDataLength:{DeviceDataLength} DeviceModel:{DeviceModel} FirmwareVersion:{FirmwareVersion})";
        }

        /// <summary>
        /// 解码
        /// </summary>
        public static DeviceMessage Decode(byte[] frame)
        {
            return new DeviceMessage(frame);
        }
    }
}
