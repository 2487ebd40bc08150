/*
 * Edits one channel's equalizer, crossover filters, volume, phase, mute and delay. It works by
 * rebinding a frequency-response curve and rows of code-built text boxes to whichever of 16
 * channels the view model has selected. Typed edits are snapped and clamped, then sent to the view
 * model on Enter or lost focus. Arrow-key and wheel steps are debounced through a 150 ms timer,
 * and curve drags are throttled through a 300 ms timer. Events from the shared repository and
 * ChannelMenuHelper are marshalled onto the UI thread. They are attached on Loaded and detached on
 * Unloaded, which also disposes the view model that Loaded later resumes.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using Tuner.Core;
using Tuner.Core.Controls;
using Tuner.Core.Models;
using Tuner.UI.B.Controls;
using Tuner.UI.B.ViewModels;

namespace Tuner.UI.B.Views;

public partial class EqualizerDelayView : UserControl
{
    /// <summary>
    /// Maps a slope combo box index to its slope value, so index 3 selects -18. UpdateBindings maps
    /// back with Array.IndexOf, and any value missing from the table shows as index 0.
    /// </summary>
    static readonly int[] Slopes = { 0, -6, -12, -18, -24, -30, -36, -48 };
    /// <summary>
    /// Null whenever DataContext holds anything other than this view model, which is why most
    /// handlers test it.
    /// </summary>
    EqualizerDelayViewModel? Vm => DataContext as EqualizerDelayViewModel;
    /// <summary>
    /// Set only while UpdateBindings writes control values, so the selection handlers can tell
    /// those writes apart from user choices.
    /// </summary>
    bool _updatingBindings;
    /// <summary>
    /// Makes DoInit run once, whether PreInit or the first Loaded gets there first.
    /// </summary>
    bool _initialized;
    readonly DispatcherTimer _stepTimer;
    /// <summary>
    /// The newest deferred step. A later step for the same box replaces it before it runs.
    /// </summary>
    Action? _pendingStepAction;
    /// <summary>
    /// The box that owns _pendingStepAction, so stepping a different box first sends the old step.
    /// </summary>
    TextBox? _pendingStepBox;
    readonly DispatcherTimer _filterDragTimer;
    /// <summary>
    /// -1 means no high-pass frequency is waiting for the drag throttle. Any value of zero or more
    /// is sent on the next tick.
    /// </summary>
    int _pendingHpFreq = -1;
    int _pendingLpFreq = -1;
    /// <summary>
    /// Shared by every box: the text seen at focus or after the last step. A commit sends only when
    /// the snapped text differs, so repeated commits of one value send once.
    /// </summary>
    string? _focusedOldValue;
    /// <summary>
    /// Indexed by channel, because BuildVolumeAndDelayRows stores each button at its channel index.
    /// </summary>
    Button[]? _muteButtons;
    /// <summary>
    /// Indexed by band number, from 0 to 35, in the order SetupEqRow found the boxes.
    /// </summary>
    TextBox[]? _gainBoxes;
    TextBox[]? _freqBoxes;
    TextBox[]? _qBoxes;

    // Cached Binding instances for the curve control, shared by all instances
    static Binding[]? _curveBandsBindings;
    /// <summary>
    /// Each array holds one binding per channel, built once by EnsureBindingCache.
    /// </summary>
    static Binding[]? _curveHpFreqBindings;
    static Binding[]? _curveHpSlopeBindings;
    static Binding[]? _curveLpFreqBindings;
    static Binding[]? _curveLpSlopeBindings;
    static Binding[]? _curveHpTypeBindings;
    static Binding[]? _curveLpTypeBindings;
    static Binding? _curveGainCommandBinding;
    static Binding? _curveFreqCommandBinding;
    /// <summary>
    /// Built in DoInit and handed to the curve on every rebind. Called as the high-pass marker
    /// moves.
    /// </summary>
    Action<int>? _curveHpFreqChangingCallback;
    Action<int>? _curveLpFreqChangingCallback;
    /// <summary>
    /// Kept in a field so Loaded and Unloaded can detach this exact delegate from the shared
    /// repository.
    /// </summary>
    PropertyChangedEventHandler? _repoHandler;

    public EqualizerDelayView()
    {
        // Set before InitializeComponent so the markup's bindings resolve against this view model
        // from the start.
        DataContext = new EqualizerDelayViewModel();
        InitializeComponent();
        BuildEqGridBoxes();
        // Debounce for stepped edits: each new step restarts the interval, so only a 150 ms pause
        // lets the stored action run.
        _stepTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        _stepTimer.Tick += (_, _) =>
        {
            _stepTimer.Stop();
            _pendingStepAction?.Invoke();
            _pendingStepAction = null;
        };
        // Throttle for curve drags. It is started only when idle, so while dragging it sends the
        // latest frequency at most once per 300 ms.
        _filterDragTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        _filterDragTimer.Tick += OnFilterDragTimerTick;
        ChannelMenuHelper.LocaleChanged += OnLocaleChanged_EQ;
        ChannelMenuHelper.CrossOverChanged += OnCrossOverChanged;
        ChannelMenuHelper.OutputGroupsChanged += OnOutputGroupsChanged;
        // Disposes the view model on every unload. The Loaded handler below calls Resume on it
        // when the view returns.
        Unloaded += (_, _) =>
        {
            ChannelMenuHelper.LocaleChanged -= OnLocaleChanged_EQ;
            ChannelMenuHelper.CrossOverChanged -= OnCrossOverChanged;
            ChannelMenuHelper.OutputGroupsChanged -= OnOutputGroupsChanged;
            _filterDragTimer.Stop();
            Repository.Instance.PropertyChanged -= _repoHandler;
            Vm?.Dispose();
        };
        // A view shown again attaches what Unloaded detached; detaching first keeps the first
        // Loaded from attaching twice.
        Loaded += (_, _) =>
        {
            ChannelMenuHelper.LocaleChanged -= OnLocaleChanged_EQ;
            ChannelMenuHelper.LocaleChanged += OnLocaleChanged_EQ;
            ChannelMenuHelper.CrossOverChanged -= OnCrossOverChanged;
            ChannelMenuHelper.CrossOverChanged += OnCrossOverChanged;
            ChannelMenuHelper.OutputGroupsChanged -= OnOutputGroupsChanged;
            ChannelMenuHelper.OutputGroupsChanged += OnOutputGroupsChanged;
            Repository.Instance.PropertyChanged -= _repoHandler;
            Repository.Instance.PropertyChanged += _repoHandler;
            Vm?.Resume();
        };
        // Registered after the re-attach handler, so the events are attached before first
        // initialization. It is skipped once PreInit has run.
        Loaded += (_, _) => { if (!_initialized) DoInit(); };

        // Raised when the active effect changes, possibly off the UI thread. The whole view is
        // refreshed from the new effect.
        Vm.ActiveEffectChanged += () => Dispatcher.Invoke(() =>
        {
            // Clear link state before UpdateBindings so CrossOvers reads use the correct channel
            if (Vm.IsLinked)
            {
                Vm.IsLinked = false;
                // Same idle colours that LinkButton_Click uses for the unlinked state.
                LinkButton.Background = new SolidColorBrush(
                    Color.FromRgb(43, 48, 56));
                LinkButton.Foreground = Brushes.White;
                LinkButton.BorderBrush = GetControlBorderBrush();
                UpdateChannelCheckBoxes();
            }
            UpdateBindings();
            UpdateMuteButtons();
            UpdatePhaseButtons();
        });

        // Repository.Instance is shared and can raise this off the UI thread, hence the Dispatcher
        // hop before touching the combo boxes. The handler is kept so Unloaded can detach it.
        Repository.Instance.PropertyChanged += _repoHandler = (s, e) =>
        {
            if (e.PropertyName == nameof(Repository.FilterTypeEnabled))
                Dispatcher.Invoke(() =>
                {
                    HighType.IsEnabled = Repository.Instance.FilterTypeEnabled;
                    LowType.IsEnabled = Repository.Instance.FilterTypeEnabled;
                });
        };
    }

    /// <summary>
    /// Lets a host build the rows and bindings before the view is first shown. The later Loaded
    /// then finds _initialized set and skips DoInit.
    /// </summary>
    public void PreInit()
    {
        if (_initialized) return;
        DoInit();
    }

    /// <summary>
    /// The order matters. The volume rows must exist before the VolumeSet loop. The drag callbacks
    /// must exist before UpdateBindings hands them to the curve, or the curve would get nulls.
    /// </summary>
    void DoInit()
    {
        _initialized = true;
        BuildVolumeAndDelayRows();

        _gainBoxes = SetupEqRow(GainGrid, GainBox_LostFocus);
        _freqBoxes = SetupEqRow(FreqGrid, FreqBox_LostFocus);
        _qBoxes = SetupEqRow(QGrid, QBox_LostFocus);
        EnsureBindingCache();
        // While the high-pass marker is dragged, the view model and text box update at once, but
        // the full set call waits for the throttle tick.
        _curveHpFreqChangingCallback = freq =>
        {
            Vm?.UpdateHighFrequencyOnly(freq);
            if (HighFrequency != null) HighFrequency.Text = freq.ToString();
            _pendingHpFreq = freq;
            if (!_filterDragTimer.IsEnabled) _filterDragTimer.Start();
        };
        _curveLpFreqChangingCallback = freq =>
        {
            Vm?.UpdateLowFrequencyOnly(freq);
            if (LowFrequency != null) LowFrequency.Text = freq.ToString();
            _pendingLpFreq = freq;
            if (!_filterDragTimer.IsEnabled) _filterDragTimer.Start();
        };
        UpdateBindings();
        UpdateChannelCheckBoxes();
        UpdateMuteButtons();
        UpdatePhaseButtons();

        // Finds the 16 VolumeControls that BuildVolumeAndDelayRows added. After a volume change
        // the mute icons are re-read, since mute is judged from the volume value.
        foreach (var vc in VolumeGrid.Children.OfType<VolumeControl>())
            vc.VolumeSet += (ch, vol) =>
            {
                Vm?.SetVolume(ch, vol);
                UpdateMuteButtons();
            };

        // Refreshes only the gain and frequency boxes of the changed band, read from the selected
        // channel's equalizer. Indexes outside 0 to 35 are ignored.
        Vm.EqBandChanged += band => Dispatcher.Invoke(() =>
        {
            var channel = Vm.SelectedChannel;
            var eq = Repository.Instance.ActiveEffect.Equalizers[channel];
            if (band >= 0 && band < 36)
            {
                // Gain is stored in hundredths, so -350 shows as -3.50.
                if (_gainBoxes != null) _gainBoxes[band].Text = (eq.Bands[band].Gain / 100.0).ToString("F2");
                if (_freqBoxes != null) _freqBoxes[band].Text = eq.Bands[band].Frequency.ToString();
            }
        });

        // Labels are rewritten only when the current locale is not "zh". Otherwise the markup's
        // own text stays.
        if (ChannelMenuHelper.CurrentLocale != "zh")
            RefreshLocale();
    }

    void BuildEqGridBoxes()
    {
        var boxStyle = (Style)Resources["DarkTextBoxStyle"];
        // Each grid gets 36 boxes, one per equalizer band.
        BuildRow(GainGrid, boxStyle, 36);
        BuildRow(FreqGrid, boxStyle, 36);
        BuildRow(QGrid, boxStyle, 36);
    }

    static void BuildRow(Grid grid, Style style, int count)
    {
        for (var i = 0; i < count; i++)
        {
            var tb = new TextBox { Style = style };
            // Columns start at 1, leaving column 0 of each grid free.
            Grid.SetColumn(tb, i + 1);
            grid.Children.Add(tb);
        }
    }

    /// <summary>
    /// All three loops build 16 channels. VolumeGrid receives the 16 VolumeControls first and then
    /// the 16 phase and mute panels, which later code finds by type.
    /// </summary>
    void BuildVolumeAndDelayRows()
    {
        var phaseBtnStyle = (Style)Resources["PhaseButtonStyle"];
        var muteBtnStyle = (Style)Resources["MuteButtonStyle"];
        _muteButtons = new Button[16];
        for (var i = 0; i < 16; i++)
        {
            var ch = i;
            var vc = new VolumeControl { Channel = ch };
            // Two-way, so a volume moved in the control is written straight back to the active
            // effect's Volumes entry.
            vc.SetBinding(VolumeControl.VolumeProperty, new Binding($"Repo.ActiveEffect.Volumes[{ch}]") { Mode = BindingMode.TwoWay });
            VolumeGrid.Children.Add(vc);
        }
        for (var i = 0; i < 16; i++)
        {
            var ch = i;
            var phaseBtn = new Button
            {
                Tag = ch,
                Style = phaseBtnStyle,
                Width = 40,
                Content = "正相",
                Margin = new Thickness(0, 0, 2, 0),
            };
            phaseBtn.Click += PhaseButton_Click;
            // The mute button is told apart from the phase button in the same panel by this icon
            // content, which UpdatePhaseButtons checks.
            var muteBtn = new Button
            {
                Tag = ch,
                Style = muteBtnStyle,
                Content = "\U0000F0C8",
            };
            muteBtn.Click += MuteButton_Click;
            _muteButtons[ch] = muteBtn;
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 2, 0, 0),
            };
            panel.Children.Add(phaseBtn);
            panel.Children.Add(muteBtn);
            VolumeGrid.Children.Add(panel);
        }
        for (var i = 0; i < 16; i++)
        {
            var ch = i;
            var ctrl = new DelayControl
            {
                IsTabStop = false,
                Channel = ch + 1,
                Index = ch,
            };
            ctrl.SetBinding(DelayControl.DelayProperty, new Binding($"Repo.ActiveEffect.Delays[{ch}]") { Mode = BindingMode.TwoWay });
            // These command bindings have no source, so they resolve against the view model
            // through the inherited DataContext.
            ctrl.SetBinding(DelayControl.StepCommandProperty, new Binding("DoStepCommand"));
            ctrl.SetBinding(DelayControl.SelectCommandProperty, new Binding("DoSelectCommand"));
            ctrl.SetBinding(DelayControl.CommitCommandProperty, new Binding("DoDelayCommand"));
            (ch < 8 ? DelayGrid1 : DelayGrid2).Children.Add(ctrl);
        }
    }

    /// <summary>
    /// Numbers TextBox children in the order they appear in the grid, so each Tag is the band
    /// index. The row's commit handler is attached to lost focus, and all boxes share the focus,
    /// key and wheel handlers.
    /// </summary>
    TextBox[] SetupEqRow(Grid grid, RoutedEventHandler lostFocus)
    {
        if (grid == null) return null;
        var boxes = new TextBox[36];
        var idx = 0;
        foreach (var child in grid.Children)
        {
            if (child is not TextBox box) continue;
            box.Tag = idx;
            box.GotFocus += EqBox_GotFocus;
            box.LostFocus += lostFocus;
            box.PreviewKeyDown += EqBox_PreviewKeyDown;
            box.PreviewMouseWheel += EqBox_MouseWheel;
            boxes[idx] = box;
            idx++;
        }
        return boxes;
    }

    void EqBox_GotFocus(object sender, RoutedEventArgs e)
    {
        var box = (TextBox)sender;
        _focusedOldValue = box.Text;
        // Deferred at Input priority so the selection is made after the click that gave focus has
        // been handled, rather than being undone by it.
        _ = box.Dispatcher.BeginInvoke(() => box.SelectAll(), DispatcherPriority.Input);
    }

    /// <summary>
    /// Records the value and then runs the shared focus handler, which records it again and selects
    /// the text.
    /// </summary>
    void FreqBox_GotFocus(object sender, RoutedEventArgs e)
    {
        _focusedOldValue = ((TextBox)sender).Text;
        EqBox_GotFocus(sender, e);
    }

    /// <summary>
    /// Enter commits, and Up or Down steps the value. Left and Right move focus to the neighbouring
    /// box instead of the caret. Marking each case handled keeps the TextBox from acting on the key
    /// as well.
    /// </summary>
    void EqBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        var box = (TextBox)sender;
        if (e.Key == Key.Return)
        {
            CommitEqBox(box);
            e.Handled = true;
        }
        else if (e.Key == Key.Up || e.Key == Key.Down)
        {
            StepEqBox(box, e.Key == Key.Up ? 1 : -1);
            e.Handled = true;
        }
        else if (e.Key == Key.Left)
        {
            box.MoveFocus(new TraversalRequest(FocusNavigationDirection.Previous));
            e.Handled = true;
        }
        else if (e.Key == Key.Right)
        {
            box.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            e.Handled = true;
        }
    }

    void EqBox_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Any upward wheel turn steps by +1 and any downward turn by -1, whatever the size of
        // Delta.
        StepEqBox((TextBox)sender, e.Delta > 0 ? 1 : -1);
        e.Handled = true;
    }

    /// <summary>
    /// Picks the commit handler from the box's grid. When focus leaves afterwards, the real
    /// LostFocus finds the text equal to _focusedOldValue and sends nothing more.
    /// </summary>
    void CommitEqBox(TextBox box)
    {
        var parent = (Grid)box.Parent;
        if (parent == GainGrid) GainBox_LostFocus(box, new RoutedEventArgs());
        else if (parent == FreqGrid) FreqBox_LostFocus(box, new RoutedEventArgs());
        else if (parent == QGrid) QBox_LostFocus(box, new RoutedEventArgs());
    }

    /// <summary>
    /// Changes the displayed value at once but defers the send through ScheduleStep. Unparsable
    /// text leaves the box unchanged.
    /// </summary>
    void StepEqBox(TextBox box, int dir)
    {
        var parent = (Grid)box.Parent;
        if (parent == GainGrid)
        {
            if (!double.TryParse(box.Text, out var g)) return;
            // Gain moves 0.25 per step, is clamped to -30 to 10, and is snapped to quarters: 1.30
            // stepped up gives 1.55, and 1.55 / 0.25 = 6.2 rounds to 6, so the result is 1.50,
            // sent as 150.
            g = Math.Round(Math.Max(-30.0, Math.Min(10.0, g + 0.25 * dir)) / 0.25) * 0.25;
            var gain = (int)Math.Round(g * 100);
            box.Text = (gain / 100.0).ToString("F2");
            // Updating the remembered text means a later commit of the same value sends nothing,
            // since the step sends it itself.
            _focusedOldValue = box.Text;
            box.SelectAll();
            var idx = (int)box.Tag;
            ScheduleStep(() => Vm?.SetGain(idx, gain), box);
        }
        else if (parent == FreqGrid)
        {
            if (!int.TryParse(box.Text, out var f)) return;
            // Frequency steps 1 Hz and stays within 20 to 20000.
            f = Math.Max(20, Math.Min(20000, f + dir));
            box.Text = f.ToString();
            _focusedOldValue = box.Text;
            box.SelectAll();
            var idx = (int)box.Tag;
            ScheduleStep(() => Vm?.SetFrequency(idx, f), box);
        }
        else if (parent == QGrid)
        {
            if (!double.TryParse(box.Text, out var qv)) return;
            // Q steps 0.1 within 0.1 to 10 and is sent in tenths, so 2.0 stepped up becomes 2.1,
            // sent as 21.
            qv = Math.Round(Math.Max(0.1, Math.Min(10.0, qv + 0.1 * dir)) / 0.1) * 0.1;
            var q = (int)Math.Round(qv * 10);
            box.Text = (q / 10.0).ToString("F1");
            _focusedOldValue = box.Text;
            box.SelectAll();
            var idx = (int)box.Tag;
            ScheduleStep(() => Vm?.SetQValue(idx, q), box);
        }
    }

    /// <summary>
    /// Replaces an earlier pending step of the same box, so only the newest action runs when the
    /// timer fires. A step still pending for another box is sent first.
    /// </summary>
    void ScheduleStep(Action action, TextBox box)
    {
        if (box != _pendingStepBox) FlushStep();
        _pendingStepBox = box;
        _pendingStepAction = action;
        _stepTimer.Stop();
        _stepTimer.Start();
    }

    /// <summary>
    /// Runs a pending step now, so a commit neither drops it nor lets it fire afterwards.
    /// </summary>
    void FlushStep()
    {
        _stepTimer.Stop();
        _pendingStepAction?.Invoke();
        _pendingStepAction = null;
    }

    /// <summary>
    /// Unparsable text is left as typed and nothing is sent. Otherwise the value is clamped and
    /// snapped to quarters: 3.13 becomes 3.25, sent as 325, and -45 becomes -30.00, sent as -3000.
    /// </summary>
    void GainBox_LostFocus(object sender, RoutedEventArgs e)
    {
        var box = (TextBox)sender;
        if (!double.TryParse(box.Text, out var val))
            return;
        val = Math.Round(Math.Max(-30.0, Math.Min(10.0, val)) / 0.25) * 0.25;
        var gain = (int)Math.Round(val * 100);
        var snapped = (gain / 100.0).ToString("F2");
        box.Text = snapped;
        // Sends a deferred step now, so it is not lost and cannot fire after this commit.
        FlushStep();
        if (snapped != _focusedOldValue)
        {
            _focusedOldValue = snapped;
            Vm?.SetGain((int)box.Tag, gain);
        }
    }

    void FreqBox_LostFocus(object sender, RoutedEventArgs e)
    {
        var box = (TextBox)sender;
        if (!int.TryParse(box.Text, out var val))
            return;
        // Clamped only, so 15 becomes 20 and 25000 becomes 20000.
        val = Math.Max(20, Math.Min(20000, val));
        var snapped = val.ToString();
        box.Text = snapped;
        FlushStep();
        if (snapped != _focusedOldValue)
        {
            _focusedOldValue = snapped;
            Vm?.SetFrequency((int)box.Tag, val);
        }
    }

    void QBox_LostFocus(object sender, RoutedEventArgs e)
    {
        var box = (TextBox)sender;
        if (!double.TryParse(box.Text, out var val))
            return;
        // Snapped to tenths within 0.1 to 10 and sent in tenths, so 0.04 becomes 0.1, sent as 1.
        val = Math.Round(Math.Max(0.1, Math.Min(10.0, val)) / 0.1) * 0.1;
        var q = (int)Math.Round(val * 10);
        var snapped = (q / 10.0).ToString("F1");
        box.Text = snapped;
        FlushStep();
        if (snapped != _focusedOldValue)
        {
            _focusedOldValue = snapped;
            Vm?.SetQValue((int)box.Tag, q);
        }
    }

    /// <summary>
    /// Commits the high-pass frequency text with the same 20 to 20000 clamp and the same
    /// unchanged-value check as the band boxes.
    /// </summary>
    void HighFrequency_LostFocus(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(HighFrequency.Text, out var val))
            return;
        val = Math.Max(20, Math.Min(20000, val));
        var snapped = val.ToString();
        HighFrequency.Text = snapped;
        FlushStep();
        if (snapped != _focusedOldValue)
        {
            _focusedOldValue = snapped;
            Vm?.SetHighFrequency(val);
        }
    }

    void LowFrequency_LostFocus(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(LowFrequency.Text, out var val))
            return;
        val = Math.Max(20, Math.Min(20000, val));
        var snapped = val.ToString();
        LowFrequency.Text = snapped;
        FlushStep();
        if (snapped != _focusedOldValue)
        {
            _focusedOldValue = snapped;
            Vm?.SetLowFrequency(val);
        }
    }

    /// <summary>
    /// Same key handling as EqBox_PreviewKeyDown, for the crossover high-pass box.
    /// </summary>
    void HighFrequency_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return)
        {
            HighFrequency_LostFocus(sender, e);
            e.Handled = true;
        }
        else if (e.Key == Key.Up || e.Key == Key.Down)
        {
            StepFreqBox(HighFrequency, e.Key == Key.Up ? 1 : -1, isHigh: true);
            e.Handled = true;
        }
        else if (e.Key == Key.Left)
        {
            HighFrequency.MoveFocus(new TraversalRequest(FocusNavigationDirection.Previous));
            e.Handled = true;
        }
        else if (e.Key == Key.Right)
        {
            HighFrequency.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            e.Handled = true;
        }
    }

    void LowFrequency_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return)
        {
            LowFrequency_LostFocus(sender, e);
            e.Handled = true;
        }
        else if (e.Key == Key.Up || e.Key == Key.Down)
        {
            StepFreqBox(LowFrequency, e.Key == Key.Up ? 1 : -1, isHigh: false);
            e.Handled = true;
        }
        else if (e.Key == Key.Left)
        {
            LowFrequency.MoveFocus(new TraversalRequest(FocusNavigationDirection.Previous));
            e.Handled = true;
        }
        else if (e.Key == Key.Right)
        {
            LowFrequency.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            e.Handled = true;
        }
    }

    /// <summary>
    /// Steps a crossover frequency by 1 Hz and defers the set call, like StepEqBox does for bands.
    /// </summary>
    void StepFreqBox(TextBox box, int dir, bool isHigh)
    {
        if (!int.TryParse(box.Text, out var val)) return;
        val = Math.Max(20, Math.Min(20000, val + dir));
        box.Text = val.ToString();
        _focusedOldValue = box.Text;
        box.SelectAll();
        ScheduleStep(isHigh ? () => Vm?.SetHighFrequency(val) : () => Vm?.SetLowFrequency(val), box);
    }

    /// <summary>
    /// Sends whichever drag frequencies are still waiting, then resets them to -1 so the next tick
    /// sends nothing unless a new drag value arrives.
    /// </summary>
    void OnFilterDragTimerTick(object? sender, EventArgs e)
    {
        _filterDragTimer.Stop();
        if (_pendingHpFreq >= 0)
        {
            Vm?.SetHighFrequency(_pendingHpFreq);
            _pendingHpFreq = -1;
        }
        if (_pendingLpFreq >= 0)
        {
            Vm?.SetLowFrequency(_pendingLpFreq);
            _pendingLpFreq = -1;
        }
    }

    /// <summary>
    /// Stopping the timer and clearing both pending values keeps a late throttled tick from
    /// overwriting the final position with an older one.
    /// </summary>
    void OnCurveFilterFreqCommitted(bool isHigh, int freq)
    {
        // Mouse-up final position — cancel any in-flight throttled SetValue
        _filterDragTimer.Stop();
        _pendingHpFreq = -1;
        _pendingLpFreq = -1;
        if (isHigh) Vm?.SetHighFrequency(freq);
        else        Vm?.SetLowFrequency(freq);
    }

    void HighSlope_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // IsLoaded keeps selection events raised while the markup loads from reaching the view
        // model, and _updatingBindings keeps UpdateBindings' own writes from echoing back.
        if (!IsLoaded || Vm == null || _updatingBindings) return;
        var idx = HighSlope.SelectedIndex;
        if (idx >= 0 && idx < Slopes.Length)
            Vm.SetHighSlope(Slopes[idx]);
    }

    void LowSlope_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded || Vm == null || _updatingBindings) return;
        var idx = LowSlope.SelectedIndex;
        if (idx >= 0 && idx < Slopes.Length)
            Vm.SetLowSlope(Slopes[idx]);
    }

    void HighType_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded || Vm == null || _updatingBindings) return;
        // The combo index is passed as the filter type number, matching how UpdateBindings sets
        // SelectedIndex from HighType.
        Vm.SetHighType(HighType.SelectedIndex);
    }

    void LowType_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded || Vm == null || _updatingBindings) return;
        Vm.SetLowType(LowType.SelectedIndex);
    }

    /// <summary>
    /// The CheckBox Tag holds the channel number. After selecting it, the check marks and every
    /// bound value follow the new channel.
    /// </summary>
    void ChannelName_Click(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox cb && cb.Tag != null)
        {
            var ch = int.Parse(cb.Tag.ToString());
            Vm?.SelectChannel(ch);
            UpdateChannelCheckBoxes();
            UpdateBindings();
        }
    }

    /// <summary>
    /// Turning linking on re-runs selection so the view model can widen it to the linked channels.
    /// Turning it off only changes the button look and check marks.
    /// </summary>
    void LinkButton_Click(object sender, RoutedEventArgs e)
    {
        if (Vm == null) return;
        Vm.IsLinked = !Vm.IsLinked;
        if (Vm.IsLinked)
            Vm.SelectChannel(Vm.SelectedChannel); // refresh selection to linked channels only
        var accentBrush = GetAccentBrush();
        LinkButton.Background = Vm.IsLinked
            ? accentBrush
            : new SolidColorBrush(
                Color.FromRgb(43, 48, 56));
        LinkButton.BorderBrush = Vm.IsLinked ? accentBrush : GetControlBorderBrush();
        LinkButton.Foreground = Brushes.White;
        UpdateChannelCheckBoxes();
    }

    /// <summary>
    /// Check marks mirror SelectedChannels, which can hold several channels while linked.
    /// CheckBoxes without a Tag are left alone.
    /// </summary>
    void UpdateChannelCheckBoxes()
    {
        if (Vm == null) return;
        if (ChannelScrollViewer.Content is not Grid grid) return;
        foreach (var cb in grid.Children.OfType<CheckBox>())
        {
            if (cb.Tag != null)
            {
                var ch = int.Parse(cb.Tag.ToString());
                cb.IsChecked = Vm.SelectedChannels.Contains(ch);
            }
        }
    }

    /// <summary>
    /// Crossover changes for channels other than the one shown are ignored. The refresh is
    /// marshalled to the UI thread.
    /// </summary>
    void OnCrossOverChanged(int channel)
    {
        if (Vm == null || channel != Vm.SelectedChannel) return;
        Dispatcher.Invoke(() => UpdateBindings());
    }

    /// <summary>
    /// Only matters while linked: re-selecting the current channel lets the linked set follow the
    /// changed output groups.
    /// </summary>
    void OnOutputGroupsChanged()
    {
        if (Vm == null || !Vm.IsLinked) return;
        Dispatcher.Invoke(() =>
        {
            Vm.SelectChannel(Vm.SelectedChannel);
            UpdateChannelCheckBoxes();
        });
    }

    void OnLocaleChanged_EQ() => Dispatcher.Invoke(RefreshLocale);

    /// <summary>
    /// Runs each label through ChannelMenuHelper.L. Only item 0 of each slope list is relabeled,
    /// and the type lists are expected to hold three items.
    /// </summary>
    void RefreshLocale()
    {
        string L(string s) => ChannelMenuHelper.L(s);

        SetTextBlock("TbHPF", L("高通"));
        SetTextBlock("TbLPF", L("低通"));
        SetTextBlock("TbHType", L("类型"));
        SetTextBlock("TbHSlope", L("斜率"));
        SetTextBlock("TbHFreq", L("频率"));
        SetTextBlock("TbLType", L("类型"));
        SetTextBlock("TbLSlope", L("斜率"));
        SetTextBlock("TbLFreq", L("频率"));
        SetTextBlock("TbOut", L("OUT"));
        SetTextBlock("TbVolume", L("音量"));
        SetTextBlock("TbDelay", L("延时"));

        LinkButton.Content = L("联调");
        ResetEqButton.Content = L("重置");

        if (HighSlope.Items.Count > 0 && HighSlope.Items[0] is ComboBoxItem hOff)
            hOff.Content = L("关");
        if (LowSlope.Items.Count > 0 && LowSlope.Items[0] is ComboBoxItem lOff)
            lOff.Content = L("关");

        var typeNames = new[] { L("巴特沃斯"), L("贝塞尔"), L("切比雪夫") };
        for (var i = 0; i < 3; i++)
        {
            if (HighType.Items[i] is ComboBoxItem hItem) hItem.Content = typeNames[i];
            if (LowType.Items[i] is ComboBoxItem lItem) lItem.Content = typeNames[i];
        }

        // Phase button captions are localized too, so they are rebuilt from the current phases.
        UpdatePhaseButtons();
    }

    /// <summary>
    /// Names that are not found, or that are not TextBlocks, are skipped.
    /// </summary>
    void SetTextBlock(string name, string text)
    {
        if (FindName(name) is TextBlock tb)
            tb.Text = text;
    }

    void ResetButton_Click(object sender, RoutedEventArgs e)
    {
        string L(string s) => ChannelMenuHelper.L(s);
        // Nothing changes unless the dialog is confirmed. Rebinding afterwards reloads the boxes
        // with the reset values.
        if (DarkDialog.ShowConfirm(Window.GetWindow(this), L("确定要复位当前通道的EQ吗？"), L("确认")))
        {
            Vm?.ResetCurrentChannel();
            UpdateBindings();
        }
    }

    /// <summary>
    /// Toggles mute in the active effect, redraws this button from the resulting volume, and sends
    /// a volume message for the channel.
    /// </summary>
    void MuteButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag != null)
        {
            var ch = int.Parse(btn.Tag.ToString());
            Repository.Instance.ActiveEffect.ToggleMute(ch);
            ApplyMuteButton(btn, ch);
            Messenger.SendVolumeMessage(ch);
        }
    }

    static void ApplyMuteButton(Button btn, int ch)
    {
        // A channel counts as muted only when its volume is exactly -2000, so any other value
        // shows the unmuted icon.
        var muted = Repository.Instance.ActiveEffect.Volumes[ch] == -2000;
        btn.Content = muted ? "\U0000F0D0" : "\U0000F0C8";
        btn.Foreground = muted
            ? new SolidColorBrush(Color.FromRgb(220, 60, 60))
            : new SolidColorBrush(Color.FromRgb(136, 136, 136));
    }

    /// <summary>
    /// Button i belongs to channel i.
    /// </summary>
    void UpdateMuteButtons()
    {
        if (_muteButtons == null) return;
        for (var i = 0; i < _muteButtons.Length; i++)
            ApplyMuteButton(_muteButtons[i], i);
    }

    /// <summary>
    /// Uses the application's BrandAccent resource when present and falls back to a fixed blue
    /// otherwise.
    /// </summary>
    SolidColorBrush GetAccentBrush() =>
        Application.Current?.TryFindResource("BrandAccent") as SolidColorBrush
        ?? new SolidColorBrush(Color.FromRgb(9, 158, 252));

    SolidColorBrush GetControlBorderBrush() =>
        Application.Current?.TryFindResource("ControlBorder") as SolidColorBrush
        ?? new SolidColorBrush(Color.FromRgb(58, 69, 80));

    /// <summary>
    /// Walks the panels in VolumeGrid and skips the mute buttons by their icon content. Any nonzero
    /// phase shows as inverted with the accent colour.
    /// </summary>
    void UpdatePhaseButtons()
    {
        if (VolumeGrid == null) return;
        string L(string s) => ChannelMenuHelper.L(s);
        var accentBrush = GetAccentBrush();
        var borderBrush = GetControlBorderBrush();
        foreach (var panel in VolumeGrid.Children.OfType<StackPanel>())
        {
            foreach (var btn in panel.Children.OfType<Button>())
            {
                if (btn.Tag == null) continue;
                var content = btn.Content as string;
                if (content == "\U0000F0C8" || content == "\U0000F0D0") continue;
                var ch = int.Parse(btn.Tag.ToString());
                var phase = Repository.Instance.ActiveEffect.Phases[ch];
                btn.Content = phase != 0 ? L("反相") : L("正相");
                btn.Background = phase != 0
                    ? accentBrush
                    : new SolidColorBrush(Color.FromRgb(43, 48, 56));
                btn.BorderBrush = phase != 0 ? accentBrush : borderBrush;
            }
        }
    }

    /// <summary>
    /// Toggles between 0 and 1. A stored value other than 0 or 1 becomes 0. The change is written
    /// into the shared Phases array, then a phase message is sent for the channel.
    /// </summary>
    void PhaseButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag != null)
        {
            var ch = int.Parse(btn.Tag.ToString());
            var phases = Repository.Instance.ActiveEffect.Phases;
            var newPhase = phases[ch] == 0 ? 1 : 0;
            phases[ch] = newPhase;
            btn.Content = newPhase != 0 ? ChannelMenuHelper.L("反相") : ChannelMenuHelper.L("正相");
            var accentBrush = GetAccentBrush();
            btn.Background = newPhase != 0
                ? accentBrush
                : new SolidColorBrush(Color.FromRgb(43, 48, 56));
            btn.BorderBrush = newPhase != 0 ? accentBrush : GetControlBorderBrush();
            Messenger.SendPhaseMessage(ch);
        }
    }

    // ================================================================
    // Binding cache: one set of curve bindings per channel
    // ================================================================
    void EnsureBindingCache()
    {
        // The cache is static, so it is built by the first instance to initialize, and later
        // instances reuse the same Binding objects.
        if (_curveBandsBindings != null) return;
        _curveBandsBindings = new Binding[16];
        _curveHpFreqBindings = new Binding[16];
        _curveHpSlopeBindings = new Binding[16];
        _curveLpFreqBindings = new Binding[16];
        _curveLpSlopeBindings = new Binding[16];
        _curveHpTypeBindings = new Binding[16];
        _curveLpTypeBindings = new Binding[16];
        _curveGainCommandBinding = new Binding("DoCurveGainCommand");
        _curveFreqCommandBinding = new Binding("DoCurveFrequencyCommand");
        for (var i = 0; i < 16; i++)
        {
            // Paths are relative to the view model, so binding i always follows channel i of
            // whatever effect is active.
            var eqPath = $"Repo.ActiveEffect.Equalizers[{i}]";
            var xpPath = $"Repo.ActiveEffect.CrossOvers[{i}]";
            _curveBandsBindings[i] = new Binding(eqPath + ".Bands");
            _curveHpFreqBindings[i] = new Binding(xpPath + ".HighFrequency");
            _curveHpSlopeBindings[i] = new Binding(xpPath + ".HighSlope");
            _curveLpFreqBindings[i] = new Binding(xpPath + ".LowFrequency");
            _curveLpSlopeBindings[i] = new Binding(xpPath + ".LowSlope");
            _curveHpTypeBindings[i] = new Binding(xpPath + ".HighType");
            _curveLpTypeBindings[i] = new Binding(xpPath + ".LowType");
        }
    }

    // ================================================================
    // Data Binding Management: rebinds the view to the selected channel
    // ================================================================

    void UpdateBindings()
    {
        // Does nothing before DoInit has built the cache. The try and finally make sure
        // _updatingBindings is cleared even if a step throws.
        if (Vm == null || _curveBandsBindings == null) return;
        _updatingBindings = true;
        try
        {
            var channel = Vm.SelectedChannel;
            var eq = Repository.Instance.ActiveEffect.Equalizers[channel];
            var xp = Repository.Instance.ActiveEffect.CrossOvers[channel];
            FreqCurve?.SetBinding(FrequencyResponseCurve.BandsProperty, _curveBandsBindings[channel]);
            FreqCurve?.SetBinding(FrequencyResponseCurve.HighPassFreqProperty, _curveHpFreqBindings[channel]);
            FreqCurve?.SetBinding(FrequencyResponseCurve.HighPassSlopeProperty, _curveHpSlopeBindings[channel]);
            FreqCurve?.SetBinding(FrequencyResponseCurve.LowPassFreqProperty, _curveLpFreqBindings[channel]);
            FreqCurve?.SetBinding(FrequencyResponseCurve.LowPassSlopeProperty, _curveLpSlopeBindings[channel]);
            FreqCurve?.SetBinding(FrequencyResponseCurve.HighPassTypeProperty, _curveHpTypeBindings[channel]);
            FreqCurve?.SetBinding(FrequencyResponseCurve.LowPassTypeProperty, _curveLpTypeBindings[channel]);
            FreqCurve?.SetBinding(FrequencyResponseCurve.GainCommandProperty, _curveGainCommandBinding);
            FreqCurve?.SetBinding(FrequencyResponseCurve.FrequencyCommandProperty, _curveFreqCommandBinding);

            if (FreqCurve != null)
            {
                // New commands are made on each rebind. They route mouse-up positions to
                // OnCurveFilterFreqCommitted.
                FreqCurve.HighPassFreqCommand = new RelayCommand<int>(freq => OnCurveFilterFreqCommitted(isHigh: true, freq));
                FreqCurve.LowPassFreqCommand = new RelayCommand<int>(freq => OnCurveFilterFreqCommitted(isHigh: false, freq));
                FreqCurve.HighPassFreqChangingCallback = _curveHpFreqChangingCallback;
                FreqCurve.LowPassFreqChangingCallback = _curveLpFreqChangingCallback;
            }

            if (HighFrequency != null) HighFrequency.Text = xp.HighFrequency.ToString();
            if (LowFrequency != null)  LowFrequency.Text  = xp.LowFrequency.ToString();

            // A slope not found in Slopes shows as item 0.
            var hiIdx = Array.IndexOf(Slopes, xp.HighSlope);
            HighSlope.SelectedIndex = hiIdx >= 0 ? hiIdx : 0;
            var loIdx = Array.IndexOf(Slopes, xp.LowSlope);
            LowSlope.SelectedIndex = loIdx >= 0 ? loIdx : 0;

            // The type number is used directly as the combo box index.
            HighType.SelectedIndex = xp.HighType;
            LowType.SelectedIndex  = xp.LowType;
            HighType.IsEnabled = Repository.Instance.FilterTypeEnabled;
            LowType.IsEnabled  = Repository.Instance.FilterTypeEnabled;

            if (_gainBoxes != null)
                for (var bi = 0; bi < 36; bi++)
                    _gainBoxes[bi].Text = (eq.Bands[bi].Gain / 100.0).ToString("F2");
            if (_freqBoxes != null)
                for (var bi = 0; bi < 36; bi++)
                    _freqBoxes[bi].Text = eq.Bands[bi].Frequency.ToString();
            if (_qBoxes != null)
                for (var bi = 0; bi < 36; bi++)
                    _qBoxes[bi].Text = (eq.Bands[bi].Q / 10.0).ToString("F1");
        }
        finally
        {
            _updatingBindings = false;
        }
    }
}
