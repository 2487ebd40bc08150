/*
 * Encodes one channel's active-effect volume under the front-left volume code plus Channel.
 */
namespace Tuner.Core.Messages
{
    internal class VolumeMessage : Message
    {
        public int Channel { get; set; }

        public override byte[] Encode()
        {
            Code = MessageCode.VOLUME_FRONT_LEFT + Channel;
            // Division truncates toward zero and the sbyte cast keeps the sign, so -260 sends -10
            // as 0xF6.
            int volume = Repository.Instance.ActiveEffect!.Volumes[Channel] / 25;
            return Pack(new byte[] { (byte)(sbyte)volume });
        }

        public override string ToString()
        {
            return $"VolumeMessage(Channel:{Channel} Volume:{Repository.Instance.ActiveEffect!.Volumes[Channel]})";
        }
    }
}
