/*
 * Copies the three reserve-button states from an EFFE frame into the repository's existing
 * ReserveButtons collection, one element at a time.
 */
using Tuner.Core.Messages;

namespace Tuner.Core.Handlers;

[FrameHandler("EFFE")]
internal class ReserveButtonsHandler : IFrameHandler
{
    public void Handle(byte[] frame, Repository repo)
    {
        var reserveButtonsMessage = ReserveButtonsMessage.Decode(frame);
        for (var i = 0; i < 3; i++)
        {
            repo.ReserveButtons[i] = reserveButtonsMessage.ReserveButtons[i];
        }
    }
}
