using Tuner.Core.Messages;

namespace Tuner.Core.Handlers;

[FrameHandler("EF01")]
internal class EffectHandler : IFrameHandler
{
    public void Handle(byte[] frame, Repository repo)
    {
        var effectMessage = EffectMessage.Decode(frame);
        // A mode change that the DSP announces; it is not sent back.
        repo.SwitchModeTo(effectMessage.Mode, false);
    }
}
