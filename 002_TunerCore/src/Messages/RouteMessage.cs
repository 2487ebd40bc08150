/*
 * Encodes one route as a four-byte MIX payload: input type, input index, output and a level byte.
 */
namespace Tuner.Core.Messages
{
    internal class RouteMessage : Message
    {
        public int Type { get; set; }

        public int Input { get; set; }

        public int Phase { get; set; }

        public int Percentage { get; set; }

        public int Output { get; set; }

        public override byte[] Encode()
        {
            Code = MessageCode.MIX;
            byte inputType, inputIndex;
            // Type 3 goes out as type 2 with Input shifted by two, so Type 3 with Input 1 sends 2,
            // 3.
            if (Type == 3)
            {
                inputType = 2;
                inputIndex = (byte)(Input + 2);
            }
            else
            {
                inputType = (byte)Type;
                inputIndex = (byte)Input;
            }
            // Percentage fills bits 0 to 6 and Phase sets bit 7, so 50 with phase 1 gives 178.
            int byte4 = Percentage | (Phase << 7);
            return Pack(new byte[] {
                inputType, inputIndex, (byte)Output, (byte)byte4
            });
        }

        public override string ToString()
        {
            return $"RouteMessage(Type:{Type} Input:{Input} Phase:{Phase} Percentage:{Percentage} Output:{Output})";
        }
    }
}
