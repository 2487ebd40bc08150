/*
 * Encodes the active effect's mix map as a FREQUENCY_MIX_2 frame with a fixed six-byte payload.
 */
namespace Tuner.Core.Messages
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;

    internal class MixMaskMessage : Message
    {
        public override byte[] Encode()
        {
            Code = MessageCode.FREQUENCY_MIX_2;
            ObservableCollection<int> mixMap = Repository.Instance.ActiveEffect!.MixMap;
            var data = new List<byte>();
            for (int i = 0; i < 6; i++)
            {
                // Entries past the end of MixMap are sent as 0xFF, so a two-entry map still yields
                // six bytes.
                int val = i < mixMap.Count ? mixMap[i] : 0xFF;
                data.Add((byte)val);
            }
            return Pack(data.ToArray());
        }

        public override string ToString() => $"MixMaskMessage()";
    }
}
