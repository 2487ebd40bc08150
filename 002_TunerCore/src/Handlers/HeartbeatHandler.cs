/*
 * Answers an FC02 heartbeat. A value of 2 sends acknowledgement 33. A value of 3, or a pending
 * NeedLoad flag, clears the flag and requests a sync.
 */
using Tuner.Core.Messages3;

namespace Tuner.Core.Handlers;

[FrameHandler("FC02")]
internal class HeartbeatHandler : IFrameHandler
{
    public void Handle(byte[] frame, Repository repo)
    {
        var heartbeatMessage = HeartbeatMessage.Decode(frame);
        if (heartbeatMessage.Value == 2)
        {
            Messenger.SendAckMessage(33);
        }

        if (Repository.Instance.NeedLoad || heartbeatMessage.Value == 3)
        {
            Repository.Instance.NeedLoad = false;
            Messenger.SendSyncMessage();
        }
    }
}
