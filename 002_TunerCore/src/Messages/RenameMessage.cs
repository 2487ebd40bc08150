/*
 * Encodes a rename request for an input, output or effect slot as a twelve-byte payload: a type
 * byte, an index byte, then up to ten bytes of UTF-8 name, with the unused tail left zero.
 */
using System;
using System.Text;

namespace Tuner.Core.Messages
{
    /// <summary>
    /// 重命名消息
    /// </summary>
    internal class RenameMessage : Message
    {
        /// <summary>
        /// 类别
        /// </summary>
        public int Type { get; set; }

        /// <summary>
        /// 索引
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// 名称
        /// </summary>
        public string? Name { get; set; } = null;

        /// <inheritdoc/>
        public override byte[] Encode()
        {
            Code = MessageCode.RENAME;

            var repository = Repository.Instance;
            // When Name is null, the current name comes from Repository: Type 0 reads InputNames,
            // 1 reads OutputNames, and any other Type reads EffectNames.
            var name = Name ?? (Type == 0 ? repository.InputNames[Index] : (Type == 1 ? repository.OutputNames[Index] : repository.EffectNames[Index]));
            var bytes = Encoding.UTF8.GetBytes(name ?? "");

            if (bytes.Length > 10)
            {
                // The cut counts bytes, not characters, so four three-byte characters (12 bytes)
                // keep three whole characters plus the first byte of the fourth.
                Array.Resize(ref bytes, 10);
            }

            var payload = new byte[12];
            payload[0] = (byte)Type;
            payload[1] = (byte)Index;

            Array.Copy(bytes, 0, payload, 2, bytes.Length);

            return Pack(payload);
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            return $"RenameMessage(Type:{Type} Index:{Index} Name:{Name})";
        }
    }
}
