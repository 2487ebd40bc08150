/*
 * Maps an EFF6 reply value onto the password flags. 0 clears both flags, 1 marks a password as
 * required, and 2 marks it wrong. Any other value changes nothing.
 */
using Tuner.Core.Messages;

namespace Tuner.Core.Handlers;

[FrameHandler("EFF6")]
internal class ReplyHandler : IFrameHandler
{
    public void Handle(byte[] frame, Repository repo)
    {
        var replyMessage = ReplyMessage.Decode(frame);
        switch (replyMessage.Value)
        {
            case 0:
                // 解锁成功
                repo.IsPasswordWrong = false;
                repo.IsPasswordRequired = false;
                break;
            case 1:
                // 需要解锁
                repo.IsPasswordRequired = true;
                break;
            case 2:
                // 密码错误
                repo.IsPasswordWrong = true;
                break;
        }
    }
}
