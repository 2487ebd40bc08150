using Tuner.Core.Messages2;

namespace Tuner.Core.Handlers;

[FrameHandler("FA03")]
internal class SurroundBassHandler : IFrameHandler
{
    public void Handle(byte[] frame, Repository repo)
    {
        var surroundBassMessage = SurroundBassMessage.Decode(frame);
        // Values are copied into the existing Panoramic objects instead of replacing them, so
        // anything bound to them keeps its reference. This assumes repo.Effects holds at least six
        // modes.
        for (var mode = 0; mode < 6; mode += 1)
        {
            var newEffect = surroundBassMessage.Effects[mode].Panoramic;
            var oldEffect = repo.Effects[mode].Panoramic;
            oldEffect.Dbass.IsEnabled = newEffect.Dbass.IsEnabled;
            oldEffect.Dbass.Ch1 = newEffect.Dbass.Ch1;
            oldEffect.Dbass.Ch2 = newEffect.Dbass.Ch2;
            oldEffect.Dbass.Center = newEffect.Dbass.Center;
            oldEffect.Dbass.Strength = newEffect.Dbass.Strength;
            oldEffect.Dbass.Limit = newEffect.Dbass.Limit;
            oldEffect.Dbass.Lp = newEffect.Dbass.Lp;
            oldEffect.Dbass.Hp = newEffect.Dbass.Hp;
            oldEffect.Dbass.Harm = newEffect.Dbass.Harm;
            oldEffect.Dbass.Mode = newEffect.Dbass.Mode;
            oldEffect.Dbass.HarmState = newEffect.Dbass.HarmState;

            oldEffect.Surround.IsEnabled = newEffect.Surround.IsEnabled;
            for (var i = 0; i < 16; i++)
            {
                oldEffect.Surround.Channels[i] = newEffect.Surround.Channels[i];
            }

            oldEffect.Surround.Input = newEffect.Surround.Input;
            oldEffect.Surround.CenterOutput = newEffect.Surround.CenterOutput;
            oldEffect.Surround.SurroundOutput = newEffect.Surround.SurroundOutput;
            oldEffect.Surround.Effect = newEffect.Surround.Effect;
            oldEffect.Surround.Strength = newEffect.Surround.Strength;
            oldEffect.Surround.Gain = newEffect.Surround.Gain;
            oldEffect.Surround.Mode = newEffect.Surround.Mode;
        }
    }
}
