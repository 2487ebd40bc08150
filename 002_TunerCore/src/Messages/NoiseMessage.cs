/*
 * Encodes the active effect's noise gates as a NOISE frame: a mask byte, then threshold and
 * release-time bytes per gate in list order.
 */
namespace Tuner.Core.Messages
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using Tuner.Core.Models;

    internal class NoiseMessage : Message
    {
        public override byte[] Encode()
        {
            Code = MessageCode.NOISE;
            ObservableCollection<NoiseGate> noises = Repository.Instance.ActiveEffect!.Noises;

            // Bit i marks gate i enabled and bit i+3 marks it standby, so gate 0 enabled with gate
            // 1 on standby gives 0x11.
            int mask = 0;
            for (int i = 0; i < noises.Count; i++) mask |= (noises[i].IsEnabled ? 1 : 0) << i;
            for (int i = 0; i < noises.Count; i++) mask |= (noises[i].IsStandby ? 1 : 0) << (i + 3);

            var data = new List<byte> { (byte)mask };
            foreach (NoiseGate noise in noises)
            {
                data.Add((byte)noise.Threshold);
                data.Add((byte)noise.ReleaseTime);
            }
            return Pack(data.ToArray());
        }

        public override string ToString() => $"NoiseMessage()";
    }
}
