/*
 * Gives names to message code numbers as byte constants. Values run 0 to 15 one by one, then step
 * by 16 from 16 to 80, run 96 to 104, and cluster from 224 upward. Because they are const, callers
 * compile the numbers into their own code, so changing a value means rebuilding those callers.
 */
namespace Tuner.Core
{
    public static class MessageCode
    {
        public const byte INIT = 0;

        public const byte EFFECT = 1;

        public const byte TYPE = 2;

        public const byte MUTE = 3;

        public const byte MODE = 4;

        public const byte SOURCE = 5;

        public const byte SLOPE = 6;

        public const byte MASTER_VOLUME = 7;

        public const byte COMBINER = 8;

        public const byte DEVICE = 9;

        public const byte BASS = 10;

        public const byte STEREO = 11;

        public const byte LOCK = 12;

        public const byte MIX = 13;

        public const byte NOISE = 14;

        public const byte RESET = 15;

        /// <summary>
        /// The next family starts 16 higher, at 32, and delay, phase and equalizer follow the same
        /// spacing.
        /// </summary>
        public const byte VOLUME_FRONT_LEFT = 16;

        public const byte DELAY_FRONT_LEFT = 32;

        public const byte PHASE_FRONT_LEFT = 48;

        public const byte EQUALIZER_FRONT_LEFT = 64;

        public const byte XOVER = 80;

        public const byte CROSS_OVER = 81;

        public const byte TEST_ALL = 96;

        /// <summary>
        /// The test codes run 97 to 104 with no gaps, one per speaker position.
        /// </summary>
        public const byte TEST_FRONT_LEFT = 97;

        public const byte TEST_FRONT_RIGHT = 98;

        public const byte TEST_CENTER_LEFT = 99;

        public const byte TEST_CENTER_RIGHT = 100;

        public const byte TEST_SUBWOOFER_LEFT = 101;

        public const byte TEST_SUBWOOFER_RIGHT = 102;

        public const byte TEST_REAR_LEFT = 103;

        public const byte TEST_REAR_RIGHT = 104;

        public const byte EQUALIZER_Q_VALUE_FRONT_LEFT = 112;

        public const byte EQUALIZER_FREQUENCY_FRONT_LEFT = 128;

        public const byte EQUALIZER_GAIN = 224;

        public const byte EQUALIZER_Q_VALUE = 225;

        public const byte EQUALIZER_FREQUENCY = 226;

        public const byte PANORAMIC = 227;

        public const byte EXTENDED = 228;

        public const byte AUTHENTICATE = 240;

        public const byte PASSWORD = 241;

        public const byte FREQUENCY_MIX = 242;

        public const byte SAVE = 243;

        public const byte RENAME = 244;

        public const byte BLUETOOTH_SLAVE = 245;

        /// <summary>
        /// This holds 245, the same as BLUETOOTH_SLAVE, so a switch cannot use both as case labels.
        /// </summary>
        public const byte READ = 245;

        public const byte REPLY = 246;

        public const byte REQUEST = 247;

        public const byte FREQUENCY_MIX_2 = 248;

        public const byte EQUALIZER_MASK = 249;

        public const byte RESERVE_1 = 250;

        public const byte RESERVE_2 = 251;

        public const byte RESERVE_3 = 252;

        public const byte ACK = 253;

        public const byte RESERVE_BUTTONS = 254;

        /// <summary>
        /// It is listed last, but its value of 160 lies between EQUALIZER_FREQUENCY_FRONT_LEFT and
        /// EQUALIZER_GAIN.
        /// </summary>
        public const byte ACTIVATE = 160;
    }
}
