using System;
using System.Collections.ObjectModel;
using Tuner.Core.Messages;
using Tuner.Core.Messages2;
using Tuner.Core.Models;

namespace Tuner.Core
{
    /// <summary>
    /// 发送消息：由参数与 <see cref="Repository"/> 组装消息，经 <see cref="SerialService"/> 发出。
    /// </summary>
    public static class Messenger
    {
        /// <summary>
        /// Read on every access, so no instance is cached here.
        /// </summary>
        private static Repository Repo => Repository.Instance;

        /// <summary>
        /// Resolved per call, so each sender below reads whichever effect is active at the moment
        /// it sends.
        /// </summary>
        private static Effect Active => Repo.ActiveEffect;

        private static void Send(Message message) => SerialService.Send(message.Encode());

        public static void SendAckMessage(int value) => Send(new AckMessage { Value = value });

        /// <summary>
        /// 请求载入全部设置，并标记载入中。
        /// </summary>
        public static void SendSyncMessage()
        {
            // Set before sending, so any reply that is handled after the send already sees
            // IsLoading as true.
            Repo.IsLoading = true;
            // Sends local time from DateTime.Now, not UTC.
            Send(new SyncMessage { Time = DateTime.Now });
        }

        /// <summary>
        /// Encoded and passed straight to SerialService instead of going through Send.
        /// </summary>
        public static void SendImportMessage(int index) => SerialService.Send(new ImportMessage(index).Encode());

        public static void SendPanoramicMessage(PanoramicType type, int value) =>
            Send(new PanoramicMessage { Opcode = (byte)type, Value = value });

        /// <summary>
        /// Message2 is not a Message, so it bypasses Send. The request carries only the code, with
        /// no data.
        /// </summary>
        public static void SendFilterTypeQueryMessage() =>
            SerialService.Send(new Message2 { Code = MessageCodeV2.FILTER_TYPE }.Encode());

        public static void SendVolumeMessage(int channel) => Send(new VolumeMessage { Channel = channel });

        public static void SendMuteMessage(int channel) => Send(new MuteMessage { Channel = channel });

        /// <summary>
        /// Delay, phase, gain, frequency and Q are taken from the active effect at send time. The
        /// channel and band index must be in range for its collections.
        /// </summary>
        public static void SendDelayMessage(int channel) =>
            Send(new DelayMessage { Channel = channel, Delay = Active.Delays[channel] });

        public static void SendPhaseMessage(int channel) =>
            Send(new PhaseMessage { Channel = channel, Phase = Active.Phases[channel] });

        public static void SendEqualizerGainMessage(int channel) => Send(new EqualizerGainMessage { Channel = channel });

        public static void SendEqualizerFrequencyMessage(int channel) => Send(new EqualizerFrequencyMessage { Channel = channel });

        public static void SendEqualizerQValueMessage(int channel) => Send(new EqualizerQValueMessage { Channel = channel });

        public static void SendGainMessage(int channel, int index) =>
            Send(new GainMessage { Channel = channel, Index = index, Gain = Active.Equalizers[channel].Bands[index].Gain });

        public static void SendFrequencyMessage(int channel, int index) =>
            Send(new FrequencyMessage { Channel = channel, Index = index, Frequency = Active.Equalizers[channel].Bands[index].Frequency });

        public static void SendQValueMessage(int channel, int index) =>
            Send(new QValueMessage { Channel = channel, Index = index, QValue = Active.Equalizers[channel].Bands[index].Q });

        /// <summary>
        /// The channel is narrowed to a byte, so only its low 8 bits reach the device.
        /// </summary>
        public static void SendFilterTypeMessage(int channel, byte highType, byte lowType) =>
            Send(ExtendedMessage.FilterType((byte)channel, highType, lowType));

        public static void SendCrossOverMessage(int channel)
        {
            var crossOver = Active.CrossOvers[channel];
            // All four crossover values are read from one CrossOvers entry at send time.
            Send(new CrossOverMessage
            {
                Channel = channel,
                HighFrequency = crossOver.HighFrequency,
                HighSlope = crossOver.HighSlope,
                LowFrequency = crossOver.LowFrequency,
                LowSlope = crossOver.LowSlope,
            });
        }

        /// <summary>
        /// 通知设备切换到当前模式。
        /// </summary>
        public static void SendEffectMessage() => Send(new EffectMessage { Mode = (byte)Repo.CurrentMode });

        /// <summary>
        /// Type 2 renames an effect, next to 0 for an input and 1 for an output.
        /// </summary>
        public static void SendRenameEffectMessage(int mode) => Send(new RenameMessage { Type = 2, Index = mode });

        /// <summary>
        /// 类别 0 为输入，1 为输出；名称取自 Repository。
        /// </summary>
        public static void SendRenameMessage(int type, int index) => Send(new RenameMessage { Type = type, Index = index });

        /// <summary>
        /// Only the low byte of the mask is sent.
        /// </summary>
        public static void SendSoundFollowMask(int mask) => Send(ExtendedMessage.Mask((byte)mask));

        public static void SendSoundFollowSwitch(bool enabled) => Send(ExtendedMessage.Switch(enabled));

        public static void SendSoundFollowInput(int inputType, int effectIndex) =>
            Send(ExtendedMessage.InputEffect((byte)inputType, (byte)effectIndex));

        public static void SendReserveMessage(int index, int value) => Send(new ReserveMessage { Index = index, Value = value });

        public static void SendNoiseMessage() => Send(new NoiseMessage());

        public static void SendResetMessage() => Send(new ResetMessage());

        public static void SendMixMaskMessage() => Send(new MixMaskMessage());

        public static void SendPasswordMessage(int password) => Send(new PasswordMessage { Password = password });

        /// <summary>
        /// 以密码解锁设备。
        /// </summary>
        public static void SendAuthenticateMessage(int password) => Send(new AuthenticateMessage { Password = password });

        /// <summary>
        /// MasterVolume is cast to a byte, so only its low 8 bits are sent.
        /// </summary>
        public static void SendMasterVolumeMessage() => Send(new MasterVolumeMessage { MasterVolume = (byte)Active.MasterVolume });

        /// <summary>
        /// Source is likewise cut to its low byte.
        /// </summary>
        public static void SendSourceMessage() => Send(new SourceMessage { Source = (byte)Repo.Source });

        /// <summary>
        /// 把当前设置写入设备的指定模式。
        /// </summary>
        public static void SendSaveMessage(int mode) => Send(new SaveMessage { Mode = (byte)mode });

        /// <summary>
        /// 路由类别 0 高电平、1 低电平、2 数字、3 混音；带上该输入的极性与该路由的百分比。
        /// </summary>
        public static void SendRouteMessage(int type, int input, int output)
        {
            (ObservableCollection<Input> inputs, ObservableCollection<Route> routes) = (Route.RouteTypes)type switch
            {
                Route.RouteTypes.Low => (Active.LowInputs, Active.LowRoutes),
                Route.RouteTypes.Digit => (Active.DigitInputs, Active.DigitRoutes),
                Route.RouteTypes.Mix => (Active.MixInputs, Active.MixRoutes),
                _ => (Active.HighInputs, Active.HighRoutes),
            };
            // A type outside 1 to 3 reads the high-level collections but is still sent as given.
            // The input index selects both the input's phase and that input's percentage in the
            // output's route. Both indexes must be in range.
            Send(new RouteMessage
            {
                Type = type,
                Input = input,
                Output = output,
                Phase = inputs[input].Phase,
                Percentage = routes[output].Percentages[input],
            });
        }
    }
}
