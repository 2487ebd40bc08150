/*
 * Decodes an EF09 device frame and copies its protocol version, data length, model and firmware
 * version into the repository. It also clears both the password-wrong and password-required flags.
 */
using Tuner.Core.Messages;

namespace Tuner.Core.Handlers;

[FrameHandler("EF09")]
internal class DeviceHandler : IFrameHandler
{
    public void Handle(byte[] frame, Repository repo)
    {
        var deviceMessage = DeviceMessage.Decode(frame);
        repo.ProtocolVersion = deviceMessage.ProtocolVersion;
        repo.DeviceDataLength = deviceMessage.DeviceDataLength;
        repo.DeviceModel = deviceMessage.DeviceModel;
        repo.FirmwareVersion = deviceMessage.FirmwareVersion;
        repo.IsPasswordWrong = false;
        repo.IsPasswordRequired = false;
    }
}
