/*
 * Decodes three reserve-button names from a payload laid out as three fixed 20-byte slots of UTF-8
 * text.
 */
namespace Tuner.Core.Messages
{
    using System;
    using System.Linq;
    using System.Text;

    internal class ReserveButtonsMessage : Message
    {
        public string[] ReserveButtons { get; set; }

        public ReserveButtonsMessage()
        {
        }

        public ReserveButtonsMessage(byte[] frame)
            : base(frame)
        {
            ReadOnlySpan<byte> payload = ParsePayload(frame);
            int offset = 0;
            var buttons = new string[3];
            for (int i = 0; i < 3; i++)
            {
                int length = 0;
                // A name ends at its first zero byte or after 20 bytes; the payload must reach the
                // byte being tested, or the span indexer throws.
                while (length < 20 && payload[offset + length] != 0)
                {
                    length++;
                }

                buttons[i] = Encoding.UTF8.GetString(payload.Slice(offset, length).ToArray());
                // Offset steps a full slot whatever the name's length, so the third name always
                // starts at payload byte 40.
                offset += 20;
            }

            ReserveButtons = buttons;
        }

        public override string ToString() =>
            "ReserveButtonsMessage(ReserveButtons:1<" + ReserveButtons[0] + "> 2<" + ReserveButtons[1] + "> 3<" + ReserveButtons[2] + ">)";

        public static ReserveButtonsMessage Decode(byte[] frame)
        {
            return new ReserveButtonsMessage(frame);
        }
    }
}
