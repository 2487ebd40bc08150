/*
 * Counts FA01 acknowledgements during an import. Each of the first six raises ImportProgress by
 * one seventh (the third gives about 0.43) and notifies the messenger. The seventh resets the
 * count, ends the import and reloads the current mode.
 */
namespace Tuner.Core.Handlers;

[FrameHandler("FA01")]
internal class AckHandler : IFrameHandler
{
    private int _importCount;

    public void Handle(byte[] frame, Repository repo)
    {
        _importCount += 1;
        if (_importCount >= 6 + 1)
        {
            _importCount = 0;
            repo.IsImporting = false;
            repo.ImportProgress = 1;
            repo.SwitchModeTo(repo.CurrentMode, false);
        }
        else
        {
            repo.ImportProgress = (double)_importCount / (6 + 1);
            Messenger.SendImportMessage(_importCount);
        }
    }
}
