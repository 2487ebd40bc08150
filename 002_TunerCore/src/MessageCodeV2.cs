/*
 * A second code set from 0 to 4. Its ACK is 1, unlike MessageCode's 253.
 */
namespace Tuner.Core
{
    public static class MessageCodeV2
    {
        public const byte LOAD = 0;

        public const byte ACK = 1;

        public const byte IMPORT = 2;

        public const byte SURROUND_BASS = 3;

        public const byte FILTER_TYPE = 4;

    }
}
