/*
 * Decodes the FA03 surround and DBass frame into six otherwise default effects, filling only
 * Panoramic.Dbass and Panoramic.Surround. After the root byte come six fixed 35-byte blocks in
 * effect order with no mode byte, so block i always goes to effect i. Unlike LoadMessage, no value
 * is clamped.
 */
using Tuner.Core.Models;

namespace Tuner.Core.Messages2;

internal class SurroundBassMessage : Message2
{
    public Effect[] Effects { get; } =
    [
        new Effect(), new Effect(), new Effect(),
        new Effect(), new Effect(), new Effect(),
    ];

    public SurroundBassMessage(byte[] frame)
    {
        var payload = ParsePayload(frame);
        var offset = 1; // 跳过 Root
        for (var i = 0; i < 6; i++)
        {
            var dbass = Effects[i].Panoramic.Dbass;
            dbass.IsEnabled = payload[offset++];
            dbass.Ch1 = payload[offset++];
            dbass.Ch2 = payload[offset++];
            // Center is the only two-byte field, read as signed big-endian.
            dbass.Center = BigEndian.ToInt16(payload, offset);
            offset += 2;
            dbass.Strength = payload[offset++];
            // Limit is reinterpreted as signed, so 0xF4 gives -12. The other single bytes stay in
            // the range 0–255.
            dbass.Limit = (sbyte)payload[offset++];
            dbass.Lp = payload[offset++];
            dbass.Hp = payload[offset++];
            dbass.Harm = payload[offset++];
            dbass.Mode = payload[offset++];
            dbass.HarmState = payload[offset++];
            var surround = Effects[i].Panoramic.Surround;
            surround.IsEnabled = payload[offset++];
            for (var j = 0; j < 16; j++)
            {
                surround.Channels[j] = payload[offset++];
            }

            surround.Input = payload[offset++];
            surround.CenterOutput = payload[offset++];
            surround.SurroundOutput = payload[offset++];
            surround.Effect = payload[offset++];
            surround.Strength = payload[offset++];
            surround.Gain = payload[offset++];
            surround.Mode = payload[offset++];
        }
    }

    public static SurroundBassMessage Decode(byte[] frame)
    {
        return new SurroundBassMessage(frame);
    }

    public override string ToString()
    {
        return "SurroundBassMessage()";
    }
}
