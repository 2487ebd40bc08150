/*
 * Encodes one of three reserved settings, sending the low byte of Value under RESERVE_1, RESERVE_2
 * or RESERVE_3.
 */
using System;

namespace Tuner.Core.Messages
{
    /// <summary>
    /// 预留消息
    /// </summary>
    internal class ReserveMessage : Message
    {
        /// <summary>
        /// 通道
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// 值
        /// </summary>
        public int Value { get; set; }

        /// <inheritdoc/>
        public override byte[] Encode()
        {
            // Index 0 selects RESERVE_1 and 1 selects RESERVE_2. Every other index, including a
            // negative one, falls through to RESERVE_3.
            Code = Index == 0 ? MessageCode.RESERVE_1 : (Index == 1 ? MessageCode.RESERVE_2 : MessageCode.RESERVE_3);

            return Pack([(byte)Value]);
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            return $"ReserveMessage(Index:{Index} Value:{Value})";
        }
    }
}
