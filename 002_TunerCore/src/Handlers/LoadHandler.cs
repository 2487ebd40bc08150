using System.Collections.ObjectModel;
using Tuner.Core.Messages2;

namespace Tuner.Core.Handlers;

/// <summary>
/// Copies a decoded settings load into the repository and then selects the active mode.
/// </summary>
[FrameHandler("FA00")]
internal class LoadHandler : IFrameHandler
{
    public void Handle(byte[] frame, Repository repo)
    {
        var parameterMessage = LoadMessage.Decode(frame);
        repo.ProtocolVersion = parameterMessage.ProtocolVersion;
        repo.MixEnabled = parameterMessage.MixEnabled;
        repo.BassEnabled = parameterMessage.BassEnabled;
        repo.LinkEnabled = parameterMessage.LinkEnabled;
        repo.SurroundEnabled = parameterMessage.SurroundEnabled;
        repo.DBassEnabled = parameterMessage.DBassEnabled;
        repo.FilterTypeEnabled = parameterMessage.FilterTypeEnabled;
        repo.DeviceId = parameterMessage.DeviceId;
        repo.ActivationDate = parameterMessage.ActivationDate;
        repo.AreaCode = parameterMessage.AreaCode;
        repo.LockCode = parameterMessage.LockCode;
        repo.Mutes = new ObservableCollection<int>(parameterMessage.Mutes);
        repo.Tests = new ObservableCollection<int>(parameterMessage.Tests);
        repo.Masks = new ObservableCollection<int>(parameterMessage.Masks);
        repo.EqTotal = parameterMessage.EqTotal;
        repo.EqValidNumbers = new ObservableCollection<int>(parameterMessage.EqValidNumbers);
        // This replaces the Effects collection, so any references held to the old effects go
        // stale.
        repo.Effects = new ObservableCollection<Core.Models.Effect>(parameterMessage.Effects);
        repo.Source = parameterMessage.Source;
        repo.BluetoothSlave = parameterMessage.BluetoothSlave;
        repo.ModeMask = parameterMessage.ModeMask;
        repo.UpdateNames(repo.InputNames, parameterMessage.InputNames);
        repo.UpdateNames(repo.OutputNames, parameterMessage.OutputNames);
        repo.UpdateNames(repo.EffectNames, parameterMessage.EffectNames);
        repo.SoundFollowEnabled = parameterMessage.SoundFollowEnabled;
        repo.SoundFollowInputEffects[0] = parameterMessage.SoundFollowDigit;
        repo.SoundFollowInputEffects[1] = parameterMessage.SoundFollowHigh;
        repo.SoundFollowInputEffects[2] = parameterMessage.SoundFollowLow;
        repo.SoundFollowInputEffects[3] = parameterMessage.SoundFollowBluetooth;
        repo.ReserveFlags = new ObservableCollection<bool>(parameterMessage.ReserveFlags);

        // SoundFollow 启用时，根据当前信号源自动选择对应的效果模式
        var mode = parameterMessage.CurrentMode;
        // With SoundFollow on, the mode set for the source's input group overrides the reported
        // current mode. Sources outside every group keep CurrentMode.
        if (parameterMessage.SoundFollowEnabled != 0)
        {
            var followIndex = SourceToFollowIndex(repo.Source);
            if (followIndex >= 0)
            {
                mode = GetFollowEffect(parameterMessage, followIndex);
            }
        }

        repo.SwitchModeTo(mode, false);
        repo.IsLoading = false;
        repo.ConnectionState = ConnectionState.Connected;

        // 环绕或 DBass 开启时，请求一次环绕/低音数据
        if (parameterMessage.SurroundEnabled || parameterMessage.DBassEnabled)
        {
            // Surround and bass data is requested only after Effects has been replaced, so the
            // reply updates the new objects.
            Messenger.SendPanoramicMessage(PanoramicType.SurroundBass, 0);
        }

        // Filter Type 开启时，请求数据
        if (parameterMessage.FilterTypeEnabled)
        {
            Messenger.SendFilterTypeQueryMessage();
        }
    }

    // 将信号源映射到 SoundFollow 跟随效果索引
    private static int SourceToFollowIndex(int source)
    {
        // Sources 3 and 4 map to digital, 0 to high-level, 2 to low-level, and 8, 9 and 14 to
        // Bluetooth. Anything else returns -1.
        if (source is 3 or 4)
        {
            return 0;
        }

        if (source == 0)
        {
            return 1;
        }

        if (source == 2)
        {
            return 2;
        }

        if (source is 8 or 9 or 14)
        {
            return 3;
        }

        return -1;
    }

    // 根据索引返回对应的效果模式编号
    private static int GetFollowEffect(LoadMessage message, int followIndex)
    {
        return followIndex switch
        {
            0 => message.SoundFollowDigit,
            1 => message.SoundFollowHigh,
            2 => message.SoundFollowLow,
            3 => message.SoundFollowBluetooth,
            _ => message.CurrentMode,
        };
    }
}
