using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using Tuner.Core.Models;

namespace Tuner.Core
{
    /// <summary>
    /// 数据源：设备状态与全部设置，进程内唯一。
    /// </summary>
    public partial class Repository : ObservableObject
    {
        /// <summary>
        /// 唯一实例
        /// </summary>
        public static Repository Instance { get; } = new Repository();

        /// <summary>
        /// 连接状态
        /// </summary>
        [ObservableProperty]
        private ConnectionState _connectionState = ConnectionState.Disconnected;

        /// <summary>
        /// 下一次心跳时请求载入
        /// </summary>
        [ObservableProperty]
        private bool _needLoad = true;

        /// <summary>
        /// True from the load request until the load reply is handled. That reply also sets the
        /// state to Connected.
        /// </summary>
        [ObservableProperty]
        private bool _isLoading;

        [ObservableProperty]
        private bool _isImporting;

        /// <summary>
        /// 导入进度（0~1）
        /// </summary>
        [ObservableProperty]
        private double _importProgress;

        /// <summary>
        /// Set when the device reports it is locked. A device-info reply clears it together with
        /// IsPasswordWrong.
        /// </summary>
        [ObservableProperty]
        private bool _isPasswordRequired;

        [ObservableProperty]
        private bool _isPasswordWrong;

        // 设备信息
        [ObservableProperty]
        private int _protocolVersion;

        [ObservableProperty]
        private int _deviceDataLength;

        [ObservableProperty]
        private string? _deviceModel;

        [ObservableProperty]
        private string? _firmwareVersion;

        [ObservableProperty]
        private int _deviceId;

        [ObservableProperty]
        private DateTime _activationDate;

        [ObservableProperty]
        private int _areaCode;

        [ObservableProperty]
        private int _lockCode;

        // 功能标志
        [ObservableProperty]
        private bool _mixEnabled;

        [ObservableProperty]
        private bool _bassEnabled;

        [ObservableProperty]
        private bool _linkEnabled;

        [ObservableProperty]
        private bool _surroundEnabled;

        [ObservableProperty]
        private bool _dBassEnabled;

        [ObservableProperty]
        private bool _filterTypeEnabled;

        /// <summary>
        /// Sixteen entries each, matching the sixteen channel names. Pages index into them, so the
        /// count must not change.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<int> _mutes = new ObservableCollection<int>(Enumerable.Repeat(0, 16));

        [ObservableProperty]
        private ObservableCollection<int> _tests = new ObservableCollection<int>(Enumerable.Repeat(0, 16));

        /// <summary>
        /// 输入屏蔽（下标 4 为混音输入）
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<int> _masks = new ObservableCollection<int>(Enumerable.Repeat(0, 8));

        [ObservableProperty]
        private int _eqTotal = 36;

        /// <summary>
        /// Per output, how many of the EqTotal bands are usable. Every output starts with all 36.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<int> _eqValidNumbers = new ObservableCollection<int>(Enumerable.Repeat(36, 16));

        /// <summary>
        /// 六个音效模式
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<Effect> _effects = new ObservableCollection<Effect>(Enumerable.Range(0, 6).Select(_ => new Effect()));

        [ObservableProperty]
        private Effect _activeEffect;

        [ObservableProperty]
        private int _currentMode;

        /// <summary>
        /// 输入信号源
        /// </summary>
        [ObservableProperty]
        private int _source;

        [ObservableProperty]
        private int _bluetoothSlave;

        /// <summary>
        /// 允许的模式（每位一个模式）
        /// </summary>
        [ObservableProperty]
        private int _modeMask = 0b_0011_1111;

        /// <summary>
        /// CH1..CH16 until the device or a loaded file supplies names.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<string> _inputNames = new ObservableCollection<string>(Enumerable.Range(1, 16).Select(i => $"CH{i}"));

        [ObservableProperty]
        private ObservableCollection<string> _outputNames = new ObservableCollection<string>(Enumerable.Range(1, 16).Select(i => $"OUT{i}"));

        [ObservableProperty]
        private ObservableCollection<string> _effectNames = new ObservableCollection<string>(Enumerable.Range(1, 6).Select(i => $"MODE{i}"));

        /// <summary>
        /// 输出通道的分频组（-1 为不分组）
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<int> _outputGroups = new ObservableCollection<int>(Enumerable.Repeat(-1, 16));

        [ObservableProperty]
        private int _soundFollowEnabled;

        /// <summary>
        /// 音效跟随：数字、高电平、低电平、蓝牙输入各自的模式
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<int> _soundFollowInputEffects = new ObservableCollection<int>(Enumerable.Repeat(0, 4));

        [ObservableProperty]
        private ObservableCollection<bool> _reserveFlags = new ObservableCollection<bool>(Enumerable.Repeat(false, 3));

        [ObservableProperty]
        private ObservableCollection<string> _reserveButtons = new ObservableCollection<string>(Enumerable.Repeat("", 3));

        /// <summary>
        /// 软件版本
        /// </summary>
        public string? SoftwareVersion { get; } = Assembly.GetEntryAssembly()?.GetName().Version?.ToString();

        /// <summary>
        /// Private, so Instance stays the only copy. Tests share that copy, which is why they run
        /// one at a time.
        /// </summary>
        private Repository()
        {
            // Start on mode 0 so ActiveEffect is never null and SwitchModeTo always has a
            // reference to compare against.
            ActiveEffect = Effects[0];
        }

        /// <summary>
        /// 切换到指定模式；同一模式也通知 ActiveEffect 变化，让页面重新载入。
        /// </summary>
        public void SwitchModeTo(int mode, bool send)
        {
            // mode must be 0..5. Effects[mode] throws outside that range, and by then CurrentMode
            // has already changed.
            CurrentMode = mode;
            // The generated setter raises no event when the new value equals the old one, so
            // re-selecting the same mode raises it by hand.
            if (ReferenceEquals(ActiveEffect, Effects[mode]))
                OnPropertyChanged(nameof(ActiveEffect));
            else
                ActiveEffect = Effects[mode];
            // The local switch happens either way. Only a true send also passes it on to the
            // device.
            if (send)
                Messenger.SendEffectMessage();
        }

        /// <summary>
        /// 写入已有的集合（页面按下标绑定它们）。
        /// </summary>
        public void UpdateNames(ObservableCollection<string> names, string[] values)
        {
            // Copies only as many entries as both sides hold. Extra values are dropped, and a
            // short array leaves the remaining names unchanged.
            for (var i = 0; i < names.Count && i < values.Length; i++)
            {
                // Assigning by index keeps the same collection instance and raises a Replace
                // change, so page bindings survive.
                names[i] = values[i];
            }
        }

        /// <summary>
        /// Replacing an item raises no PropertyChanged for the collection property itself. Call
        /// this so bindings on InputNames re-read it.
        /// </summary>
        public void OnInputNamesItemChanged() => OnPropertyChanged(nameof(InputNames));

        public void OnOutputNamesItemChanged() => OnPropertyChanged(nameof(OutputNames));
    }
}
