/*
 * Copies decoded FA03 surround and DBass settings into the six effects the repository already
 * holds. Each field is assigned onto the existing Dbass and Surround objects instead of swapping
 * in the decoded effects. As a result, the rest of each repo.Effects entry, such as volumes,
 * equalizers and routes loaded from FA00, is left unchanged.
 */
using Tuner.Core.Messages2;

namespace Tuner.Core.Handlers;

[FrameHandler("FA03")]
internal class SurroundBassHandler : IFrameHandler
{
    public void Handle(byte[] frame, Repository repo)
    {
        var surroundBassMessage = SurroundBassMessage.Decode(frame);
        // Effects are matched by position 0–5, so repo.Effects needs at least six entries. The
        // FA00 load gives it exactly six.
        for (var mode = 0; mode < 6; mode += 1)
        {
            var newPanoramic = surroundBassMessage.Effects[mode].Panoramic;
            var oldPanoramic = repo.Effects[mode].Panoramic;
            oldPanoramic.Dbass.IsEnabled = newPanoramic.Dbass.IsEnabled;
            oldPanoramic.Dbass.Ch1 = newPanoramic.Dbass.Ch1;
            oldPanoramic.Dbass.Ch2 = newPanoramic.Dbass.Ch2;
            oldPanoramic.Dbass.Center = newPanoramic.Dbass.Center;
            oldPanoramic.Dbass.Strength = newPanoramic.Dbass.Strength;
            oldPanoramic.Dbass.Limit = newPanoramic.Dbass.Limit;
            oldPanoramic.Dbass.Lp = newPanoramic.Dbass.Lp;
            oldPanoramic.Dbass.Hp = newPanoramic.Dbass.Hp;
            oldPanoramic.Dbass.Harm = newPanoramic.Dbass.Harm;
            oldPanoramic.Dbass.Mode = newPanoramic.Dbass.Mode;
            oldPanoramic.Dbass.HarmState = newPanoramic.Dbass.HarmState;

            oldPanoramic.Surround.IsEnabled = newPanoramic.Surround.IsEnabled;
            // All 16 channel values are written one by one into the existing Channels collection
            // rather than replacing the collection.
            for (var i = 0; i < 16; i++)
            {
                oldPanoramic.Surround.Channels[i] = newPanoramic.Surround.Channels[i];
            }

            oldPanoramic.Surround.Input = newPanoramic.Surround.Input;
            oldPanoramic.Surround.CenterOutput = newPanoramic.Surround.CenterOutput;
            oldPanoramic.Surround.SurroundOutput = newPanoramic.Surround.SurroundOutput;
            oldPanoramic.Surround.Effect = newPanoramic.Surround.Effect;
            oldPanoramic.Surround.Strength = newPanoramic.Surround.Strength;
            oldPanoramic.Surround.Gain = newPanoramic.Surround.Gain;
            oldPanoramic.Surround.Mode = newPanoramic.Surround.Mode;
        }
    }
}
