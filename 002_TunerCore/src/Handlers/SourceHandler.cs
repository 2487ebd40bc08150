/*
 * Decodes an EF05 frame and stores its input source number in the repository.
 */
using Tuner.Core.Messages;

namespace Tuner.Core.Handlers;

[FrameHandler("EF05")]
internal class SourceHandler : IFrameHandler
{
    public void Handle(byte[] frame, Repository repo)
    {
        var sourceMessage = SourceMessage.Decode(frame);
        repo.Source = sourceMessage.Source;
    }
}
