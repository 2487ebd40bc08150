/*
 * A single code, 2, which also equals MessageCode.TYPE and MessageCodeV2.IMPORT.
 */
namespace Tuner.Core
{
    public static class MessageCodeV3
    {
        public const byte HEARTBEAT = 2;
    }
}
