/*
 * Takes the 96 filter-type bytes from an FA04 payload, one byte for each of the 16 crossovers in
 * each effect. On the UI thread it splits every byte into a high and a low type, then reloads the
 * current mode.
 */
using System;
using System.Windows;

namespace Tuner.Core.Handlers;

[FrameHandler("FA04")]
internal class FilterTypeHandler : IFrameHandler
{
    public void Handle(byte[] frame, Repository repo)
    {
        var payload = Messages2.Message2.ParsePayload(frame).ToArray();
        if (payload.Length < 97) // 播放指针 + 6 × 16
        {
            return;
        }

        var data = new byte[6 * 16];
        // Payload byte 0, the pointer, is skipped, leaving the 96 type bytes.
        Array.Copy(payload, 1, data, 0, 6 * 16);

        // 在 UI 线程执行
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            var offset = 0;
            foreach (var effect in repo.Effects)
            {
                for (var i = 0; i < 16; i++)
                {
                    var types = data[offset++];
                    // The high nibble is the high type and the low nibble the low type, so 0x21
                    // gives HighType 2 and LowType 1.
                    effect.CrossOvers[i].HighType = (types >> 4) & 0x0f;
                    effect.CrossOvers[i].LowType = types & 0x0f;
                }
            }
            // The pages show the types only after a reload.
            repo.SwitchModeTo(repo.CurrentMode, false);
        });
    }
}
