/*
 * Applies a decoded FA00 load frame to the repository: flags, identity and lock data, per-channel
 * arrays, the six effects, names and SoundFollow settings. It then chooses the mode to show,
 * switches to it, clears IsLoading and sets the state to Connected. Only after that does it send
 * the follow-up queries: a surround/bass request when either feature is on, and a filter-type
 * query when that feature is on.
 */
using System.Collections.ObjectModel;
using Tuner.Core.Messages2;

namespace Tuner.Core.Handlers;

[FrameHandler("FA00")]
internal class LoadHandler : IFrameHandler
{
    public void Handle(byte[] frame, Repository repo)
    {
        var loadMessage = LoadMessage.Decode(frame);
        repo.ProtocolVersion = loadMessage.ProtocolVersion;
        repo.MixEnabled = loadMessage.MixEnabled;
        repo.BassEnabled = loadMessage.BassEnabled;
        repo.LinkEnabled = loadMessage.LinkEnabled;
        repo.SurroundEnabled = loadMessage.SurroundEnabled;
        repo.DBassEnabled = loadMessage.DBassEnabled;
        repo.FilterTypeEnabled = loadMessage.FilterTypeEnabled;
        repo.DeviceId = loadMessage.DeviceId;
        repo.ActivationDate = loadMessage.ActivationDate;
        repo.AreaCode = loadMessage.AreaCode;
        repo.LockCode = loadMessage.LockCode;
        // These collections are replaced by new ones, while names go through UpdateNames on the
        // existing collections.
        repo.Mutes = new ObservableCollection<int>(loadMessage.Mutes);
        repo.Tests = new ObservableCollection<int>(loadMessage.Tests);
        repo.Masks = new ObservableCollection<int>(loadMessage.Masks);
        repo.EqTotal = loadMessage.EqTotal;
        repo.EqValidNumbers = new ObservableCollection<int>(loadMessage.EqValidNumbers);
        repo.Effects = new ObservableCollection<Core.Models.Effect>(loadMessage.Effects);
        repo.Source = loadMessage.Source;
        repo.BluetoothSlave = loadMessage.BluetoothSlave;
        repo.ModeMask = loadMessage.ModeMask;
        repo.UpdateNames(repo.InputNames, loadMessage.InputNames);
        repo.UpdateNames(repo.OutputNames, loadMessage.OutputNames);
        repo.UpdateNames(repo.EffectNames, loadMessage.EffectNames);
        repo.SoundFollowEnabled = loadMessage.SoundFollowEnabled;
        // Slots are ordered digit, high, low, Bluetooth, the same order as the indexes
        // SourceToFollowIndex returns.
        repo.SoundFollowInputEffects[0] = loadMessage.SoundFollowDigit;
        repo.SoundFollowInputEffects[1] = loadMessage.SoundFollowHigh;
        repo.SoundFollowInputEffects[2] = loadMessage.SoundFollowLow;
        repo.SoundFollowInputEffects[3] = loadMessage.SoundFollowBluetooth;
        repo.ReserveFlags = new ObservableCollection<bool>(loadMessage.ReserveFlags);

        // SoundFollow 启用时，根据当前信号源自动选择对应的效果模式
        var mode = loadMessage.CurrentMode;
        // With SoundFollow on, the effect assigned to the current source overrides CurrentMode.
        // For example, Source 2 maps to index 2, so SoundFollowLow is used. Sources with no
        // mapping keep CurrentMode.
        if (loadMessage.SoundFollowEnabled != 0)
        {
            var followIndex = SourceToFollowIndex(repo.Source);
            if (followIndex >= 0)
            {
                mode = GetFollowEffect(loadMessage, followIndex);
            }
        }

        repo.SwitchModeTo(mode, false);
        repo.IsLoading = false;
        repo.ConnectionState = ConnectionState.Connected;

        // 环绕或 DBass 开启时，请求一次环绕/低音数据
        if (loadMessage.SurroundEnabled || loadMessage.DBassEnabled)
        {
            Messenger.SendPanoramicMessage(PanoramicType.SurroundBass, 0);
        }

        // Filter Type 开启时，请求数据
        if (loadMessage.FilterTypeEnabled)
        {
            Messenger.SendFilterTypeQueryMessage();
        }
    }

    // 将信号源映射到 SoundFollow 跟随效果索引
    private static int SourceToFollowIndex(int source)
    {
        // Sources 3 and 4 map to 0 (digit), 0 maps to 1 (high), 2 maps to 2 (low), and 8, 9 and 14
        // map to 3 (Bluetooth). Any other source, such as 1, gives -1.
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
        // The caller filters out -1 first, so the default arm only covers an index outside 0–3.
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
