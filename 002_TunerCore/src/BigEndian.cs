using System;
using System.Buffers.Binary;

namespace Tuner.Core
{
    /// <summary>
    /// 大端字节序转换。
    /// </summary>
    public static class BigEndian
    {
        public static byte[] FromInt16(int value)
        {
            var bytes = new byte[2];
            BinaryPrimitives.WriteInt16BigEndian(bytes, (short)value);
            return bytes;
        }

        public static byte[] FromInt32(int value)
        {
            var bytes = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(bytes, value);
            return bytes;
        }

        public static short ToInt16(ReadOnlySpan<byte> data, int offset)
        {
            return BinaryPrimitives.ReadInt16BigEndian(data.Slice(offset));
        }

        public static int ToInt32(ReadOnlySpan<byte> data, int offset)
        {
            return BinaryPrimitives.ReadInt32BigEndian(data.Slice(offset));
        }
    }
}
