/*
 * Runs the About page of the tuner: device info buttons, six sound-effect mode buttons with rename
 * and delete, the "sound follow" switch with its four input-source lists, three reserve toggles,
 * the RCA mode toggle, the language buttons, the password dialog and factory reset. Each handler
 * writes its change into the shared Repository.Instance and then sends the matching Messenger
 * call. Repository PropertyChanged events, locale changes and Loaded all lead back to the Refresh
 * methods, which redraw the controls from the repository. The mode buttons and the follow lists
 * share one six-bit ModeMask, where bit i enables mode i.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Tuner.Core;

namespace Tuner.UI.B.Views
{
    public partial class AboutView : UserControl
    {
        /// <summary>
        /// Button i shows mode i, and bit i of ModeMask decides whether it can be used.
        /// </summary>
        private Button[] _modeButtons;
        /// <summary>
        /// Ordered by follow-source index 0..3, the same order as SoundFollowInputEffects.
        /// InitSoundFollow selects items by array position, while InputList_SelectionChanged reads
        /// the source from each list's Tag, so the XAML Tags must follow this order.
        /// </summary>
        private ListBox[] _inputLists;
        /// <summary>
        /// True while InitSoundFollow rebuilds and preselects the lists, so that
        /// InputList_SelectionChanged ignores those selections and does not send them to the
        /// device.
        /// </summary>
        private bool _listLoading;
        /// <summary>
        /// Kept in a field so that the same delegate instance can be detached in Unloaded and
        /// re-attached in Loaded.
        /// </summary>
        private PropertyChangedEventHandler _repoPropertyChangedHandler;

        /// <summary>
        /// Created on the first mode click and reused afterwards, so its Tick handler is attached
        /// only once.
        /// </summary>
        private DispatcherTimer _modeClickTimer;
        private static readonly SolidColorBrush BrushModeDark = new SolidColorBrush(Color.FromRgb(43, 48, 56));
        // 模式按钮「当前」底色
        private static SolidColorBrush BrushModeCyan => Application.Current?.TryFindResource("BrandAccent") as SolidColorBrush
            ?? new SolidColorBrush(Color.FromRgb(0x09, 0x9E, 0xFC));
        private static readonly SolidColorBrush BrushModeDisabled = new SolidColorBrush(Color.FromRgb(26, 31, 38));
        /// <summary>
        /// The mode waiting for the debounce timer to fire, or -1 when nothing is pending.
        /// </summary>
        private int _pendingModeClick = -1;
        public AboutView()
        {
            InitializeComponent();
            _modeButtons = new Button[] { BtnMode0, BtnMode1, BtnMode2, BtnMode3, BtnMode4, BtnMode5 };
            _inputLists = new ListBox[] { ListDigit, ListHigh, ListLow, ListBt };

            ChannelMenuHelper.LocaleChanged += OnLocaleChanged_About;
            Unloaded += (s, e) =>
            {
                // Unloaded also fires when the page is only hidden. The handlers are detached only
                // when the view is no longer inside any window.
                if (Window.GetWindow(this) == null)
                {
                    ChannelMenuHelper.LocaleChanged -= OnLocaleChanged_About;
                    Repository.Instance.PropertyChanged -= _repoPropertyChangedHandler;
                }
            };
            Loaded += (s, e) => RefreshOnVisible();
            // A page shown again attaches what Unloaded detached; detaching first keeps the first
            // Loaded from attaching twice.
            Loaded += (s, e) =>
            {
                ChannelMenuHelper.LocaleChanged -= OnLocaleChanged_About;
                ChannelMenuHelper.LocaleChanged += OnLocaleChanged_About;
                Repository.Instance.PropertyChanged -= _repoPropertyChangedHandler;
                Repository.Instance.PropertyChanged += _repoPropertyChangedHandler;
            };
            // Runs the refreshes through Dispatcher.BeginInvoke, so the controls are touched on
            // the UI thread after the property change has finished.
            _repoPropertyChangedHandler = (s, e) =>
            {
                if (e.PropertyName == "CurrentMode" || e.PropertyName == "ModeMask" || e.PropertyName == "SoundFollowEnabled")
                {
                    Dispatcher.BeginInvoke(new Action(RefreshModeButtons));
                }
                else if (e.PropertyName == "IsLoading" && !Repository.Instance.IsLoading)
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // 设备加载完后刷新微动开关和列表
                        _initialized = false;
                        RefreshOnVisible();
                    }));
                }
            };
            Repository.Instance.PropertyChanged += _repoPropertyChangedHandler;
        }

        /// <summary>把 ModeMask 灰掉不允许的音效模式——所有输入源列表共用一组 6 项。</summary>
        private void RefreshFollowListMask()
        {
            // For example, a mask of 5 (binary 000101) enables items 0 and 2 in every list and
            // greys out items 1, 3, 4 and 5.
            int mask = Repository.Instance.ModeMask;
            foreach (var list in _inputLists)
            {
                for (int i = 0; i < list.Items.Count; i++)
                {
                    if (list.Items[i] is ListBoxItem it)
                        it.IsEnabled = (mask & (1 << i)) != 0;
                }
            }
        }

        /// <summary>
        /// False until the follow lists have been built once. It is reset after each device load so
        /// the lists are rebuilt.
        /// </summary>
        private bool _initialized;

        private void InitSoundFollow()
        {
            var repo = Repository.Instance;
            FollowToggle.IsChecked = repo.SoundFollowEnabled != 0;

            _listLoading = true;
            var names = repo.EffectNames;
            foreach (var list in _inputLists)
            {
                list.Items.Clear();
                // Every list always gets exactly six items, so EffectNames must hold at least six
                // names.
                for (int i = 0; i < 6; i++)
                    list.Items.Add(new ListBoxItem { Content = names[i] });
            }
            for (int srcIdx = 0; srcIdx < 4; srcIdx++)
            {
                int modeIdx = repo.SoundFollowInputEffects[srcIdx];
                // A stored index outside 0..5 leaves that list with no selection instead of
                // throwing.
                if (modeIdx >= 0 && modeIdx < 6)
                    ((ListBoxItem)_inputLists[srcIdx].Items[modeIdx]).IsSelected = true;
            }
            _listLoading = false;
            // The mask is applied after selecting, so a stored selection on a now-disabled mode
            // stays selected but greyed out.
            RefreshFollowListMask();
        }

        private void OnLocaleChanged_About()
        {
            // Invoke blocks the caller until the text has been updated on the UI thread.
            Dispatcher.Invoke(RefreshLocaleAbout);
        }

        private void RefreshLocaleAbout()
        {
            Func<string, string> L = ChannelMenuHelper.L;

            // 右栏信息按钮的前缀跟随语言切换
            RefreshInfoButtons();

            SetTextBlock("TbSoundFollow", L("音效跟随"));
            // The On/Off labels live inside the toggle's template. If the template has not been
            // applied, FindName returns null and the labels are skipped.
            if (FollowToggle.Template.FindName("TbOnLabel", FollowToggle) is TextBlock t1)
                t1.Text = L("开启");
            if (FollowToggle.Template.FindName("TbOffLabel", FollowToggle) is TextBlock t2)
                t2.Text = L("关闭");

            SetButton("BtnDigit", L("数字"));
            SetButton("BtnHigh", L("高电平"));
            SetButton("BtnLow", L("低电平"));
            SetButton("BtnBt", L("蓝牙/OTG/U盘"));

            // RCA 标签
            SetTextBlock("BtnRcaMode", L("RCA模式"));
            // 右栏按钮的中文名
            SetButton("BtnPassword", L("设置连接密码"));
            SetButton("BtnReset", L("恢复出厂设置"));
            SetTextBlock("BtnReserve1", L("预留1"));
            SetTextBlock("BtnReserve2", L("预留2"));
            SetTextBlock("BtnReserve3", L("预留3"));
            // The DSP's button names win over the localized text.
            RefreshReserveChecks();
            
            // 语言按钮
            SetTextBlock("TbLangZh", L("中文"));
            SetTextBlock("TbLangEn", L("英文"));
        }

        private void SetTextBlock(string name, string text)
        {
            // A name that is missing or refers to a control of another type is skipped silently.
            if (this.FindName(name) is TextBlock tb) tb.Text = text;
        }

        private void SetButton(string name, string text)
        {
            if (this.FindName(name) is Button b) b.Content = text;
        }

        /// <summary>
        /// Called on every Loaded and after each device load. The follow lists are rebuilt only
        /// when _initialized is false, so a user's pending list state is not reset each time the
        /// page reappears.
        /// </summary>
        public void RefreshOnVisible()
        {
            RefreshInfoButtons();
            RefreshModeButtons();
            RefreshReserveChecks();
            // The RCA checkbox shows only the first channel's standby flag. RcaModeButton_Click
            // sets all channels to the same value.
            ChkRcaMode.IsChecked = Repository.Instance.ActiveEffect.Noises[0].IsStandby;
            if (!_initialized)
            {
                InitSoundFollow();
                _initialized = true;
            }
            // Localized text is reapplied only when the locale is not zh.
            if (ChannelMenuHelper.CurrentLocale != "zh")
                RefreshLocaleAbout();
        }

        public void RefreshInfoButtons()
        {
            var repo = Repository.Instance;
            Func<string, string> L = ChannelMenuHelper.L;
            BtnVersion.Content = L("软件版本：") + repo.SoftwareVersion;
            BtnModel.Content = L("机型：") + repo.DeviceModel;
            BtnFirmware.Content = L("固件：") + repo.FirmwareVersion;
            // A default DateTime means no activation date, and "-" is shown instead. Other dates
            // use the yyyy-MM-dd format.
            BtnActivation.Content = L("激活日期：") + (repo.ActivationDate == default(DateTime) ? "-" : repo.ActivationDate.ToString("yyyy-MM-dd"));
        }

        private void RefreshModeButtons()
        {
            // Built on first use rather than in the constructor. _deleteButtons[i] belongs to mode
            // i, the same as _modeButtons[i].
            if (_deleteButtons == null)
            {
                _deleteButtons = new Button[] { BtnDelete0, BtnDelete1, BtnDelete2, BtnDelete3, BtnDelete4, BtnDelete5 };
            }

            Repository repo = Repository.Instance;
            int activeMode = repo.CurrentMode;
            int mask = repo.ModeMask;
            bool isSoundFollow = repo.SoundFollowEnabled != 0;

            for (int i = 0; i < _modeButtons.Length; i++)
            {
                // In follow mode every button looks usable. Otherwise the mask decides: with mask
                // 3 (binary 000011), buttons 0 and 1 are usable and buttons 2–5 get the disabled
                // brush at half opacity.
                bool usable = isSoundFollow || (mask & (1 << i)) != 0;
                _modeButtons[i].Content = repo.EffectNames[i];
                // Disabled takes precedence over active, so an active mode that the mask excludes
                // still shows as disabled.
                _modeButtons[i].Background = !usable ? BrushModeDisabled : i == activeMode ? BrushModeCyan : BrushModeDark;
                _modeButtons[i].Opacity = usable ? 1.0 : 0.5;
                // ModeButton_Click, ModeButton_DoubleClick and DeleteMode_Click read the mode
                // index from this Tag.
                _modeButtons[i].Tag = i;
                // Deleting is blocked while follow is on, matching the early return in
                // DeleteMode_Click.
                _deleteButtons[i].IsEnabled = !isSoundFollow;
            }
            RefreshFollowListMask();
        }

        private Button[] _deleteButtons;

        private void RefreshReserveChecks()
        {
            var repo = Repository.Instance;
            ObservableCollection<bool> flags = repo.ReserveFlags;
            ObservableCollection<string> btns = repo.ReserveButtons;
            // Expects at least three entries in both ReserveFlags and ReserveButtons.
            ChkReserve1.IsChecked = flags[0];
            ChkReserve2.IsChecked = flags[1];
            ChkReserve3.IsChecked = flags[2];
            // An empty device name keeps whatever text the label already has.
            if (!string.IsNullOrEmpty(btns[0])) BtnReserve1.Text = btns[0];
            if (!string.IsNullOrEmpty(btns[1])) BtnReserve2.Text = btns[1];
            if (!string.IsNullOrEmpty(btns[2])) BtnReserve3.Text = btns[2];
        }

        /// <summary>Keep sound-follow ListBoxItems in sync after a mode is renamed.</summary>
        private void RefreshSoundFollowList(int mode, string name)
        {
            foreach (var list in _inputLists)
            {
                // The count check skips lists that have not yet been filled by InitSoundFollow.
                if (list.Items.Count > mode && list.Items[mode] is ListBoxItem item)
                    item.Content = name;
            }
        }

        private void ChineseButton_Click(object sender, RoutedEventArgs e)
        {
            ChannelMenuHelper.SetLocale("zh");
        }

        private void EnglishButton_Click(object sender, RoutedEventArgs e)
        {
            ChannelMenuHelper.SetLocale("en");
        }

        private void ModeButton_Click(object sender, RoutedEventArgs e)
        {
            int mode = Convert.ToInt32((sender as Button).Tag);
            Repository repo = Repository.Instance;

            // 跟随模式下所有模式按钮都不可切换（需先关音效跟随）
            if (repo.SoundFollowEnabled != 0) return;
            if ((repo.ModeMask & (1 << mode)) == 0) return; // 不允许的模式，忽略点击

            // 双击防抖：第一次 Click 延迟 250ms，若此期间有第二次 Click（双击）则撤销
            _pendingModeClick = mode;
            if (_modeClickTimer == null)
            {
                _modeClickTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
                _modeClickTimer.Tick += delegate
                {
                    _modeClickTimer.Stop();
                    // -1 here means a double-click cancelled the pending switch.
                    if (_pendingModeClick < 0) return;
                    int pending = _pendingModeClick;
                    _pendingModeClick = -1;
                    Repository repo2 = Repository.Instance;
                    // The state is checked again because follow mode or the mask may have changed
                    // during the 250 ms wait.
                    if (repo2.SoundFollowEnabled != 0 || (repo2.ModeMask & (1 << pending)) == 0)
                        return; // 状态已变，不执行
                    Repository.Instance.SwitchModeTo(pending, false);
                    Messenger.SendEffectMessage();
                    RefreshModeButtons();
                };
            }
            _modeClickTimer.Stop();
            _modeClickTimer.Start();
        }

        private void ModeButton_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Cancels the single-click mode switch that the first click of the double-click
            // scheduled.
            _modeClickTimer?.Stop();
            _pendingModeClick = -1;

            Button btn = (Button)sender;
            int mode = Convert.ToInt32(btn.Tag);
            Repository repo = Repository.Instance;
            // MaxLength counts characters, but the name is later cut to 10 UTF-8 bytes, so the
            // stored name can be shorter than what was typed.
            TextBox tb = new TextBox
            {
                Text = repo.EffectNames[mode],
                Background = Brushes.Transparent,
                Foreground = Brushes.White,
                BorderBrush = (Application.Current?.TryFindResource("BrandAccent") as SolidColorBrush)
                    ?? new SolidColorBrush(Color.FromRgb(0x09, 0x9E, 0xFC)),
                BorderThickness = new Thickness(1),
                FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                MaxLength = 10
            };
            // 必须先赋给 btn.Content 让 TextBox 进入 visual tree，再 BeginInvoke Focus+SelectAll。
            // 同步 Focus 在按钮容器还没布局完整时，SelectAll 会拿不到文本范围。
            btn.Content = tb;
            tb.Dispatcher.BeginInvoke(new Action(() =>
            {
                tb.Focus();
                tb.SelectAll();
            }), DispatcherPriority.Input);

            tb.KeyDown += (s, ke) =>
            {
                // Only Enter commits the new name. Leaving the box by any other route discards the
                // edit through LostFocus.
                if (ke.Key != Key.Return) return;
                string name = tb.Text.Trim();
                // A blank entry keeps the old name.
                if (string.IsNullOrEmpty(name)) name = repo.EffectNames[mode];
                // 截断到 10 字节（UTF-8）
                name = RenameDialog.TruncateUtf8(name, 10);
                repo.EffectNames[mode] = name;
                btn.Content = name;
                Messenger.SendRenameEffectMessage(mode); // 通知主机保存模式名
                // The follow lists hold their own copies of the names, so they need updating along
                // with the button.
                RefreshSoundFollowList(mode, name);
            };
            // Puts the stored name back on the button, which is the new name after Enter and the
            // old name otherwise.
            tb.LostFocus += (s, ce) => { btn.Content = repo.EffectNames[mode]; };
        }

        private void DeleteMode_Click(object sender, RoutedEventArgs e)
        {
            int mode = Convert.ToInt32((sender as Button).Tag);
            Repository repo = Repository.Instance;
            Func<string, string> L = ChannelMenuHelper.L;
            int currentMask = repo.ModeMask;
            int modeBit = 1 << mode;

            if (repo.SoundFollowEnabled != 0) return; // 跟随模式不允许删除
            if ((currentMask & modeBit) == 0) return; // 本就不可用，忽略

            // Refuses to clear the last enabled bit. For example, with mask 4 (binary 000100),
            // deleting mode 2 would leave 0.
            if ((currentMask & ~modeBit) == 0)
            {
                DarkDialog.ShowInfo(Window.GetWindow(this), L("至少保留一个有效音效模式。"), L("提示"));
                return;
            }

            // The mode number in the prompt is shown one-based.
            if (!DarkDialog.ShowConfirm(Window.GetWindow(this), string.Format(L("确定要删除模式 {0} 吗？"), mode + 1), L("确认"))) return;

            int newMask = currentMask & ~modeBit;
            repo.ModeMask = newMask;
            Messenger.SendSoundFollowMask(newMask);

            // When the active mode is deleted, the lowest remaining enabled mode is chosen. For
            // example, with newMask 10 (binary 001010), the page switches to mode 1.
            if (repo.CurrentMode == mode)
            {
                for (int i = 0; i < 6; i++)
                {
                    if ((newMask & (1 << i)) != 0)
                    {
                        repo.SwitchModeTo(i, false);
                        Messenger.SendEffectMessage();
                        break;
                    }
                }
            }
            RefreshModeButtons();
        }

        private void Reserve1_Click(object sender, RoutedEventArgs e)
        {
            // The new value comes from the checkbox state, so it flips whatever the UI currently
            // shows.
            bool newVal = !(ChkReserve1.IsChecked ?? false);
            ChkReserve1.IsChecked = newVal;
            Repository.Instance.ReserveFlags[0] = newVal;
            Messenger.SendReserveMessage(0, newVal ? 1 : 0);
        }

        private void Reserve2_Click(object sender, RoutedEventArgs e)
        {
            bool newVal = !(ChkReserve2.IsChecked ?? false);
            ChkReserve2.IsChecked = newVal;
            Repository.Instance.ReserveFlags[1] = newVal;
            Messenger.SendReserveMessage(1, newVal ? 1 : 0);
        }

        private void Reserve3_Click(object sender, RoutedEventArgs e)
        {
            bool newVal = !(ChkReserve3.IsChecked ?? false);
            ChkReserve3.IsChecked = newVal;
            Repository.Instance.ReserveFlags[2] = newVal;
            Messenger.SendReserveMessage(2, newVal ? 1 : 0);
        }

        private void FollowToggle_Click(object sender, RoutedEventArgs e)
        {
            // The toggle has already changed its IsChecked by the time Click runs, so this is the
            // new state.
            bool isOn = FollowToggle.IsChecked ?? false;
            Repository repo = Repository.Instance;
            repo.SoundFollowEnabled = isOn ? 1 : 0;
            Messenger.SendSoundFollowSwitch(isOn);

            if (isOn)
            {
                // 开启：按当前 Source 立即切模式
                int sourceIdx = SourceToFollowIndex(repo.Source);
                // A source with no follow mapping (-1) leaves the current mode unchanged.
                if (sourceIdx >= 0)
                {
                    int target = repo.SoundFollowInputEffects[sourceIdx];
                    if (target != repo.CurrentMode)
                    {
                        repo.SwitchModeTo(target, false);
                        Messenger.SendEffectMessage();
                    }
                }
            }
            else
            {
                // 关闭：如果当前模式不在 mask 里（异常情况），自动选第一个
                int mask = repo.ModeMask;
                // When turning follow off, an active mode that the mask does not allow is replaced
                // by the lowest enabled mode, as in DeleteMode_Click.
                if ((mask & (1 << repo.CurrentMode)) == 0)
                {
                    for (int i = 0; i < 6; i++)
                    {
                        if ((mask & (1 << i)) != 0)
                        {
                            repo.SwitchModeTo(i, false);
                            Messenger.SendEffectMessage();
                            break;
                        }
                    }
                }
            }
            RefreshModeButtons();  // 同步按钮外观
        }

        private void InputList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_listLoading) return;
            ListBox list = (ListBox)sender;
            int source = Convert.ToInt32(list.Tag); // 0=数字 1=高电平 2=低电平 3=蓝牙
            int selected = list.SelectedIndex;
            // SelectedIndex is -1 while the list is cleared during InitSoundFollow, or when
            // nothing is selected.
            if (selected < 0) return;
            // 灰掉的模式不允许被绑定
            if (list.Items[selected] is ListBoxItem item && !item.IsEnabled) return;
            Repository repo = Repository.Instance;
            repo.SoundFollowInputEffects[source] = selected;
            Messenger.SendSoundFollowInput(source, selected);

            // 如果音效跟随已开启，且选中的输入源恰好是当前 Source → 立即切模式
            if (repo.SoundFollowEnabled != 0 && SourceToFollowIndex(repo.Source) == source)
            {
                if (selected != repo.CurrentMode)
                {
                    repo.SwitchModeTo(selected, false);
                    Messenger.SendEffectMessage();
                    RefreshModeButtons();
                }
            }
        }

        /// <summary>把主机 source 映射到跟随设置的输入源索引；找不到返回 -1。</summary>
        internal static int SourceToFollowIndex(int source)
        {
            // Several host source codes share one follow slot. For example, source 8, 9 or 14 all
            // use list 3, and source 1 returns -1.
            if (source == 3 || source == 4) return 0; // 数字
            if (source == 0) return 1;               // 高电平
            if (source == 2) return 2;               // 低电平
            if (source == 8 || source == 9 || source == 14) return 3; // 蓝牙/OTG/U盘
            return -1;
        }

        private void RcaModeButton_Click(object sender, RoutedEventArgs e)
        {
            // RCA模式：翻转所有通道的备用态，再通知主机
            bool newVal = !(ChkRcaMode.IsChecked ?? false);
            ChkRcaMode.IsChecked = newVal;
            // Every channel of the active effect gets the same standby value before one noise
            // message is sent.
            foreach (var ch in Repository.Instance.ActiveEffect.Noises)
                ch.IsStandby = newVal;
            Messenger.SendNoiseMessage();
        }

        private void PasswordButton_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new PasswordDialog { Owner = Window.GetWindow(this) };
            // ShowDialog is modal and blocks this page until the dialog closes.
            dlg.ShowDialog();
        }

        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            Func<string, string> L = ChannelMenuHelper.L;
            // The reset message is sent only after the user confirms. The page itself changes no
            // state here.
            if (DarkDialog.ShowConfirm(Window.GetWindow(this), L("确定要恢复出厂设置吗？"), L("确认")))
            {
                Messenger.SendResetMessage();
            }
        }
    }
}
