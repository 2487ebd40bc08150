/*
 * Builds and drives a 16 by 16 grid that routes input channels to output channels in the active
 * effect's mix. Each cell holds a percentage box and an on/off toggle. At most six inputs can feed
 * the mix at once: each such input holds one slot in the effect's MixMap, and every output's
 * MixRoutes percentages are indexed by slot, not by input. Toggles, typed values, arrow keys and
 * the mouse wheel all write the percentage into the effect, take a slot on an input's first
 * nonzero route, free it when the last route drops to zero, and send route or mask messages.
 * Repository changes reload the grid on the dispatcher, and _savedPct keeps each cell's last
 * nonzero level so switching it back on restores it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Tuner.Core;
using Tuner.Core.Models;

namespace Tuner.UI.B.Views
{
    public partial class MixView : UserControl
    {
        /// <summary>
        /// Number of grid rows, one per input; also the width of the bit mask read in
        /// ApplyInputMask.
        /// </summary>
        private const int INPUT_COUNT = 16;
        private const int OUTPUT_COUNT = 16;
        /// <summary>
        /// Number of MixMap entries AllocSlot scans. Callers also compare _inputToSlot.Count
        /// against it before allocating, so the limit message is shown instead of a silent failure.
        /// </summary>
        private const int MIX_SLOT_COUNT = 6;
        private const double ROW_HEIGHT = 30;
        private const double LABEL_COL_WIDTH = 140;

        /// <summary>
        /// Looks the "ControlBorder" brush up on each call and falls back to a fixed color when
        /// there is no application, no such resource, or it is not a SolidColorBrush.
        /// </summary>
        private static SolidColorBrush GetControlBorder() =>
            Application.Current?.TryFindResource("ControlBorder") as SolidColorBrush
            ?? new SolidColorBrush(Color.FromRgb(58, 69, 80));

        /// <summary>
        /// Read from the repository on every access, so after an effect switch the handlers work on
        /// the new effect; _inputToSlot only matches it again once RefreshData rebuilds it.
        /// </summary>
        private static Effect ActiveEffect => Repository.Instance.ActiveEffect;

        /// <summary>
        /// Indexed [input, output] and filled by MakeCell during BuildGrid. RefreshData and
        /// ApplyInputMask dereference every entry, so BuildGrid must run first, as the constructor
        /// ensures.
        /// </summary>
        private readonly ToggleButton[,] _toggles = new ToggleButton[INPUT_COUNT, OUTPUT_COUNT];
        private readonly TextBox[,] _values = new TextBox[INPUT_COUNT, OUTPUT_COUNT];
        /// <summary>
        /// Last nonzero percentage per cell. It is written when a toggle goes off or a nonzero
        /// value is committed, and read when a cell is switched on or stepped up from zero.
        /// RefreshData clears it so levels from a previous effect are not reused.
        /// </summary>
        private readonly int[,] _savedPct = new int[INPUT_COUNT, OUTPUT_COUNT];

        /// <summary>
        /// Reverse of MixMap, from input index to slot index; its Count is the number of occupied
        /// slots.
        /// </summary>
        private readonly Dictionary<int, int> _inputToSlot = new Dictionary<int, int>();
        /// <summary>
        /// Debounces route messages from stepping; the two pending fields name the cell waiting to
        /// be sent, with -1 meaning none.
        /// </summary>
        private DispatcherTimer _stepTimer;
        private int _pendingStepInput = -1;
        private int _pendingStepOutput = -1;

        /// <summary>
        /// Rebuilds the reverse map from the effect's MixMap. Example: a map of 3, 255, 7, ...
        /// gives {3: slot 0, 7: slot 2}. If an input appears in two slots, the later slot wins.
        /// </summary>
        private void InitInputToSlot()
        {
            _inputToSlot.Clear();
            var map = ActiveEffect.MixMap;
            for (int s = 0; s < map.Count; s++)
            {
                int idx = map[s];
                // 255 marks an empty slot, the value AllocSlot looks for and TryFreeSlot writes
                // back.
                if (idx != 255)
                {
                    _inputToSlot[idx] = s;
                }
            }
        }

        /// <summary>
        /// Takes the first empty slot among the first six, writes the input into the effect's
        /// MixMap, records the reverse entry and sends the mask message. Returns -1 when none of
        /// those six entries is 255.
        /// </summary>
        private int AllocSlot(int input)
        {
            var map = ActiveEffect.MixMap;
            for (int i = 0; i < MIX_SLOT_COUNT; i++)
            {
                if (map[i] == 255)
                {
                    map[i] = input;
                    _inputToSlot[input] = i;
                    Messenger.SendMixMaskMessage();
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Frees the input's slot only when every output's percentage in that slot is zero; a
        /// single positive route keeps it. Example: input 3 in slot 1 with Percentages[1] zero on
        /// all 16 outputs sets MixMap[1] to 255, removes input 3 and sends the mask message. An
        /// input without a slot is ignored.
        /// </summary>
        private void TryFreeSlot(int input)
        {
            if (!_inputToSlot.TryGetValue(input, out int slot)) return;
            var routes = ActiveEffect.MixRoutes;
            for (int o = 0; o < OUTPUT_COUNT; o++)
            {
                if (routes[o].Percentages[slot] > 0) return;
            }
            ActiveEffect.MixMap[slot] = 255;
            _inputToSlot.Remove(input);
            Messenger.SendMixMaskMessage();
        }
        public MixView()
        {
            // InitInputToSlot must precede BuildGrid, because MakeCell reads _inputToSlot to set
            // each cell's initial value and toggle.
            InitializeComponent();
            InitInputToSlot();
            BuildGrid();
            UpdateToggleEnabled();
            ApplyInputMask();
            Repository.Instance.PropertyChanged += OnRepoPropertyChanged;
            Unloaded += (_, __) =>
            {
                // Detaches only when the control is no longer inside a window, so an unload while
                // still in a window keeps the handler attached.
                if (Window.GetWindow(this) == null)
                    Repository.Instance.PropertyChanged -= OnRepoPropertyChanged;
            };
            // A view shown again attaches the handler once more, detaching first so the first
            // Loaded does not attach it twice, and rereads the slots and levels it may have missed.
            Loaded += (_, __) =>
            {
                Repository.Instance.PropertyChanged -= OnRepoPropertyChanged;
                Repository.Instance.PropertyChanged += OnRepoPropertyChanged;
                RefreshData();
            };
        }

        /// <summary>
        /// Static, so a subscriber receives the messages of every MixView instance.
        /// </summary>
        internal static event Action<string> ToastRequested;

        private void ShowToast(string message) => ToastRequested?.Invoke(message);

        /// <summary>
        /// Each case queues its work on this view's dispatcher instead of running it inline.
        /// Loading triggers a refresh only once IsLoading turns false, so partial state is not
        /// shown. An effect switch reloads everything, and a mask change only re-enables rows.
        /// </summary>
        private void OnRepoPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsLoading" && !Repository.Instance.IsLoading)
                Dispatcher.BeginInvoke(new Action(() => RefreshData()));
            else if (e.PropertyName == "ActiveEffect")
                Dispatcher.BeginInvoke(new Action(() => RefreshData()));
            else if (e.PropertyName == "Masks")
                Dispatcher.BeginInvoke(new Action(() => ApplyInputMask()));
        }

        /// <summary>
        /// Rewrites every box and toggle from the active effect.
        /// </summary>
        private void RefreshData()
        {
            Array.Clear(_savedPct, 0, _savedPct.Length);
            InitInputToSlot();
            for (int input = 0; input < INPUT_COUNT; input++)
            {
                // When the input has no slot, slot stays 0, so the next line guards with
                // ContainsKey instead of reading slot 0's route.
                _inputToSlot.TryGetValue(input, out int slot);
                for (int output = 0; output < OUTPUT_COUNT; output++)
                {
                    int pct = _inputToSlot.ContainsKey(input) ? ActiveEffect.MixRoutes[output].Percentages[slot] : 0;
                    _values[input, output].Text = pct.ToString();
                    var tb = _toggles[input, output];
                    // Handlers are detached around IsChecked so syncing the display does not run
                    // Toggle_Changed, which would write the effect and send route messages.
                    tb.Checked -= Toggle_Changed;
                    tb.Unchecked -= Toggle_Changed;
                    tb.IsChecked = pct > 0;
                    tb.Checked += Toggle_Changed;
                    tb.Unchecked += Toggle_Changed;
                }
            }
            ApplyInputMask();
        }

        private void ApplyInputMask()
        {
            // Bit r of this mask enables input row r. Example: 0x0005 enables rows 0 and 2, shown
            // as inputs 1 and 3. Disabled rows keep their values but cannot be edited.
            int mask = Repository.Instance.Masks[4];
            for (int r = 0; r < INPUT_COUNT; r++)
            {
                bool enabled = (mask & (1 << r)) != 0;
                for (int c = 0; c < OUTPUT_COUNT; c++)
                {
                    _values[r, c].IsEnabled = enabled;
                    _toggles[r, c].IsEnabled = enabled;
                }
            }
        }

        /// <summary>
        /// Column 0 holds the input labels and columns 1 to 16 the outputs; row 0 holds the output
        /// headers and rows 1 to 16 the inputs, hence the +1 offsets below.
        /// </summary>
        private void BuildGrid()
        {
            var g = MatrixGrid;

            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(LABEL_COL_WIDTH) });
            for (int c = 0; c < OUTPUT_COUNT; c++) g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int r = 0; r < INPUT_COUNT; r++) g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            for (int oi = 0; oi < OUTPUT_COUNT; oi++)
            {
                var headerPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };

                var numLabel = new TextBlock
                {
                    Text = (oi + 1).ToString(),
                    Foreground = new SolidColorBrush(Color.FromRgb(9, 158, 252)),
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 3, 0),
                };

                var btn = new Button
                {
                    FontSize = 11,
                    Height = 24,
                    MaxWidth = 72,
                    Padding = new Thickness(4, 2, 4, 2),
                    IsTabStop = false,
                    Foreground = Brushes.White,
                    Background = new SolidColorBrush(Color.FromRgb(43, 48, 56)),
                    BorderBrush = GetControlBorder(),
                    BorderThickness = new Thickness(1),
                    Tag = oi,
                };

                var nameTb = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                // Shows entry oi of OutputNames through an indexer binding.
                nameTb.SetBinding(TextBlock.TextProperty, new Binding($"[{oi}]")
                {
                    Source = Repository.Instance.OutputNames,
                    Mode = BindingMode.OneWay,
                });

                var chevron = new TextBlock
                {
                    Text = "▾",
                    FontSize = 9,
                    Margin = new Thickness(0, 1, 3, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = new SolidColorBrush(Color.FromRgb(180, 180, 180)),
                };
                DockPanel.SetDock(chevron, Dock.Right);

                var innerPanel = new DockPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    LastChildFill = true,
                };
                innerPanel.Children.Add(chevron);
                innerPanel.Children.Add(nameTb);

                btn.Content = innerPanel;

                // A per-iteration copy, because the shared for-loop variable would be 16 by the
                // time any click ran. The menu helper takes a 1-based channel number.
                int outputIdx = oi;
                SharedTemplates.ApplyButtonTemplate(btn);
                btn.Click += (_, __) =>
                {
                    ChannelMenuHelper.OpenOutputMenu(btn, outputIdx + 1);
                };

                headerPanel.Children.Add(numLabel);
                headerPanel.Children.Add(btn);

                Grid.SetRow(headerPanel, 0);
                Grid.SetColumn(headerPanel, oi + 1);
                g.Children.Add(headerPanel);
            }

            for (int ri = 0; ri < INPUT_COUNT; ri++)
            {
                UIElement labelBtn = MakeLabelButton(ri);
                Grid.SetRow(labelBtn, ri + 1);
                Grid.SetColumn(labelBtn, 0);
                g.Children.Add(labelBtn);

                for (int oi = 0; oi < OUTPUT_COUNT; oi++)
                {
                    UIElement cell = MakeCell(ri, oi);
                    Grid.SetRow(cell, ri + 1);
                    Grid.SetColumn(cell, oi + 1);
                    g.Children.Add(cell);
                }
            }
        }

        /// <summary>
        /// Pairs a fixed-width number with a name button that fills the rest of the label column;
        /// the button opens the input menu for the 1-based channel.
        /// </summary>
        private UIElement MakeLabelButton(int rowIndex)
        {
            var numLabel = new Border
            {
                Width = 24,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = (rowIndex + 1).ToString(),
                    FontSize = 12,
                    Foreground = new SolidColorBrush(Color.FromRgb(9, 158, 252)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextAlignment = TextAlignment.Center,
                },
            };

            var btn = new Button
            {
                FontSize = 11,
                Height = 24,
                Padding = new Thickness(4, 0, 4, 0),
                IsTabStop = false,
                Foreground = Brushes.White,
                Background = new SolidColorBrush(Color.FromRgb(43, 48, 56)),
                BorderBrush = GetControlBorder(),
                BorderThickness = new Thickness(1),
            };

            var nameTb = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            nameTb.SetBinding(TextBlock.TextProperty, new Binding($"[{rowIndex}]")
            {
                Source = Repository.Instance.InputNames,
                Mode = BindingMode.OneWay,
            });

            var chevron = new TextBlock
            {
                Text = "▾",
                FontSize = 9,
                Margin = new Thickness(0, 1, 3, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(Color.FromRgb(180, 180, 180)),
            };
            DockPanel.SetDock(chevron, Dock.Right);

            var innerPanel = new DockPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                LastChildFill = true,
            };
            innerPanel.Children.Add(chevron);
            innerPanel.Children.Add(nameTb);

            btn.Content = innerPanel;

            int inputIdx = rowIndex;
            SharedTemplates.ApplyButtonTemplate(btn);
            btn.Click += (_, __) =>
            {
                ChannelMenuHelper.OpenInputMenu(btn, inputIdx + 1);
            };

            var container = new DockPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(2, 0, 2, 0),
                LastChildFill = true,
            };
            DockPanel.SetDock(numLabel, Dock.Left);
            container.Children.Add(numLabel);
            container.Children.Add(btn);
            return container;
        }

        /// <summary>
        /// Builds one cell from the current slot map; a cell whose input has no slot shows 0 and
        /// starts switched off.
        /// </summary>
        private UIElement MakeCell(int input, int output)
        {
            // A missing input leaves slot at 0, so the ContainsKey check keeps slot 0's route from
            // being read for it.
            _inputToSlot.TryGetValue(input, out int slot);
            bool isOn = _inputToSlot.ContainsKey(input) && ActiveEffect.MixRoutes[output].Percentages[slot] > 0;

            var host = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(1, 0, 1, 0),
            };

            // MaxLength 3 fits "100". The (input, output) tuple in Tag lets the shared handlers
            // find the cell's position.
            var valueBox = new TextBox
            {
                Text = (_inputToSlot.TryGetValue(input, out int sv) ? ActiveEffect.MixRoutes[output].Percentages[sv] : 0).ToString(),
                Foreground = Brushes.White,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                FontSize = 11,
                Width = 28,
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 3, 0),
                MaxLength = 3,
                Tag = new Tuple<int, int>(input, output),
            };
            valueBox.PreviewTextInput += ValueBox_PreviewTextInput;
            valueBox.GotFocus += ValueBox_GotFocus;
            valueBox.LostFocus += ValueBox_LostFocus;
            valueBox.PreviewKeyDown += ValueBox_KeyDown;
            valueBox.PreviewMouseWheel += ValueBox_PreviewMouseWheel;

            _values[input, output] = valueBox;

            ToggleButton tb = MakeToggle(isOn, input, output);
            _toggles[input, output] = tb;

            host.Children.Add(valueBox);
            host.Children.Add(tb);

            return new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(63, 79, 94)),
                Height = 26,
                Margin = new Thickness(3, 2, 3, 2),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center,
                Child = host,
            };
        }

        /// <summary>
        /// IsChecked is set in the initializer before the handlers are attached, so building a cell
        /// does not run Toggle_Changed.
        /// </summary>
        private ToggleButton MakeToggle(bool isOn, int input, int output)
        {
            var tb = new ToggleButton
            {
                IsChecked = isOn,
                Width = 42,
                Height = 20,
                MinWidth = 32,
                MaxWidth = 52,
                MinHeight = 16,
                MaxHeight = 24,
                IsTabStop = false,
                Tag = new Tuple<int, int>(input, output),
                Template = SharedTemplates.ToggleTemplate,
            };

            tb.Checked += Toggle_Changed;
            tb.Unchecked += Toggle_Changed;
            return tb;
        }

        /// <summary>
        /// On: ensures a slot, restores the saved level or 100, writes it and sends a route message
        /// for (slot, output). Off: saves a nonzero level, writes zero, sends the message and frees
        /// the slot if this was the input's last route.
        /// </summary>
        private void Toggle_Changed(object sender, RoutedEventArgs e)
        {
            var tb = (ToggleButton)sender;
            var cell = (Tuple<int, int>)tb.Tag;
            int input = cell.Item1;
            int output = cell.Item2;

            if (tb.IsChecked == true)
            {
                if (!_inputToSlot.ContainsKey(input))
                {
                    // Reverts the toggle with Checked detached. Unchecked stays attached, so the
                    // revert passes once through the off branch, which finds no slot and changes
                    // nothing.
                    if (_inputToSlot.Count >= MIX_SLOT_COUNT)
                    {
                        tb.Checked -= Toggle_Changed;
                        tb.IsChecked = false;
                        tb.Checked += Toggle_Changed;
                        ShowToast(ChannelMenuHelper.L("混频最多同时开启 6 个输入通道。\n请先关闭已开启通道的所有开关，再切换到其他输入。"));
                        return;
                    }
                    if (AllocSlot(input) == -1)
                    {
                        tb.Checked -= Toggle_Changed;
                        tb.IsChecked = false;
                        tb.Checked += Toggle_Changed;
                        return;
                    }
                }
                int slot = _inputToSlot[input];
                // Example: a cell last at 40 comes back at 40; a cell never set comes back at 100.
                int restoredPct = _savedPct[input, output] > 0 ? _savedPct[input, output] : 100;
                ActiveEffect.MixRoutes[output].Percentages[slot] = restoredPct;
                _values[input, output].Text = restoredPct.ToString();
                Messenger.SendRouteMessage((int)Route.RouteTypes.Mix, slot, output);
            }
            else
            {
                if (_inputToSlot.TryGetValue(input, out int slot))
                {
                    int currentPct = ActiveEffect.MixRoutes[output].Percentages[slot];
                    // Only a nonzero level is saved, so switching off an empty route keeps the
                    // remembered level.
                    if (currentPct > 0)
                        _savedPct[input, output] = currentPct;
                    ActiveEffect.MixRoutes[output].Percentages[slot] = 0;
                    _values[input, output].Text = "0";
                    Messenger.SendRouteMessage((int)Route.RouteTypes.Mix, slot, output);
                    TryFreeSlot(input);
                }
            }
            UpdateToggleEnabled();
        }

        private void UpdateToggleEnabled()
        {
        }

        /// <summary>
        /// Builds the text as it would be after this keystroke replaces the selection, and rejects
        /// it unless it parses as an integer from 0 to 100. Example: "10" with the caret at the end
        /// plus "5" gives "105", which is rejected; a lone "-" fails to parse and is rejected too.
        /// </summary>
        private void ValueBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var tb = (TextBox)sender;
            string full = tb.Text.Remove(tb.SelectionStart, tb.SelectionLength).Insert(tb.SelectionStart, e.Text);
            e.Handled = !(int.TryParse(full, out int n) && n >= 0 && n <= 100);
        }

        private void ValueBox_GotFocus(object sender, RoutedEventArgs e)
        {
            TextBox box = (TextBox)sender;
            // Deferred at Input priority so the click that gave focus does not undo the selection.
            box.Dispatcher.BeginInvoke(new Action(() => box.SelectAll()), DispatcherPriority.Input);
        }

        private void ValueBox_LostFocus(object sender, RoutedEventArgs e)
        {
            CommitValueInput((TextBox)sender);
        }

        /// <summary>
        /// Return commits, Up and Down step by one, and Left and Right move focus to the
        /// neighboring element instead of the caret. Marking the key handled stops the TextBox's
        /// own handling.
        /// </summary>
        private void ValueBox_KeyDown(object sender, KeyEventArgs e)
        {
            TextBox box = (TextBox)sender;
            if (e.Key == Key.Return)
            {
                CommitValueInput(box);
                e.Handled = true;
            }
            else if (e.Key == Key.Up)
            {
                StepValue(box, 1);
                e.Handled = true;
            }
            else if (e.Key == Key.Down)
            {
                StepValue(box, -1);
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

        private void ValueBox_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Only the sign of the delta counts, so one notch of any size steps by one. Handling
            // it keeps an enclosing scroll viewer from scrolling.
            StepValue((TextBox)sender, e.Delta > 0 ? 1 : -1);
            e.Handled = true;
        }

        /// <summary>
        /// Writes the effect and updates the box and toggle at once, but delays the route message
        /// on a 150 ms timer that each step restarts, so a burst of steps sends one message for the
        /// last stepped cell.
        /// </summary>
        private void StepValue(TextBox box, int step)
        {
            var cell = (Tuple<int, int>)box.Tag;
            int input = cell.Item1, output = cell.Item2;

            // Another cell still pending is sent first, and its slot released if that was its
            // last route, so its change is not lost.
            if (_pendingStepInput >= 0 && (_pendingStepInput != input || _pendingStepOutput != output)
                && _inputToSlot.TryGetValue(_pendingStepInput, out int pendingSlot))
            {
                Messenger.SendRouteMessage((int)Route.RouteTypes.Mix, pendingSlot, _pendingStepOutput);
                TryFreeSlot(_pendingStepInput);
                _pendingStepInput = -1;
            }

            if (!_inputToSlot.TryGetValue(input, out int slot))
            {
                // Stepping down an input without a slot does nothing; stepping up takes a slot
                // under the same limit as the toggle.
                if (step <= 0) return;
                if (_inputToSlot.Count >= MIX_SLOT_COUNT)
                {
                    ShowToast(ChannelMenuHelper.L("混频最多同时开启 6 个输入通道。\n请先关闭已开启通道的所有开关，再切换到其他输入。"));
                    return;
                }
                if (AllocSlot(input) == -1)
                    return;
                slot = _inputToSlot[input];
            }

            var percentages = ActiveEffect.MixRoutes[output].Percentages;
            int curVal = percentages[slot];
            // A step up from zero jumps to the saved level or 100 instead of 1; otherwise the
            // value is clamped to 0..100. Example: 0 with 60 saved gives 60, 100 + 1 stays 100,
            // and 1 - 1 gives 0.
            int newVal = (curVal == 0 && step > 0)
                ? (_savedPct[input, output] > 0 ? _savedPct[input, output] : 100)
                : Math.Max(0, Math.Min(100, curVal + step));
            percentages[slot] = newVal;
            box.Text = newVal.ToString();
            box.SelectAll();

            // The toggle is synced with its handlers detached so Toggle_Changed does not send a
            // second message or touch _savedPct.
            var tb = _toggles[input, output];
            tb.Checked -= Toggle_Changed;
            tb.Unchecked -= Toggle_Changed;
            tb.IsChecked = newVal > 0;
            tb.Checked += Toggle_Changed;
            tb.Unchecked += Toggle_Changed;

            // Only the latest stepped cell is remembered; a step on another cell sends this one
            // first (above).
            _pendingStepInput = input;
            _pendingStepOutput = output;
            // Created once. The Tick handler reads the pending fields when it fires, not when it
            // was created.
            if (_stepTimer == null)
            {
                _stepTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
                _stepTimer.Tick += (__, ___) =>
                {
                    _stepTimer.Stop();
                    if (_pendingStepInput >= 0 && _inputToSlot.TryGetValue(_pendingStepInput, out int s))
                    {
                        Messenger.SendRouteMessage((int)Route.RouteTypes.Mix, s, _pendingStepOutput);
                        // A step down to zero on the input's last route releases its slot, as
                        // switching it off or typing zero does.
                        TryFreeSlot(_pendingStepInput);
                        _pendingStepInput = -1;
                    }
                };
            }
            // Stop then Start restarts the full interval on every step.
            _stepTimer.Stop();
            _stepTimer.Start();
        }

        /// <summary>
        /// Clamps the typed value to 0..100, takes a slot when needed, and writes and sends it only
        /// when it differs from the stored value.
        /// </summary>
        private void CommitValueInput(TextBox box)
        {
            var cell = (Tuple<int, int>)box.Tag;
            int input = cell.Item1, output = cell.Item2;
            if (!int.TryParse(box.Text, out int val))
            {
                // Text that does not parse, such as an empty box, is replaced with the value
                // stored in the effect.
                _inputToSlot.TryGetValue(input, out int sv);
                box.Text = (_inputToSlot.ContainsKey(input) ? ActiveEffect.MixRoutes[output].Percentages[sv] : 0).ToString();
                return;
            }
            val = Math.Max(0, Math.Min(100, val));
            if (!_inputToSlot.ContainsKey(input))
            {
                // Zero on an input without a slot needs no slot, so nothing is allocated.
                if (val == 0)
                {
                    box.Text = "0";
                    return;
                }
                if (_inputToSlot.Count >= MIX_SLOT_COUNT)
                {
                    box.Text = "0";
                    ShowToast(ChannelMenuHelper.L("混频最多同时开启 6 个输入通道。\n请先关闭已开启通道的所有开关，再切换到其他输入。"));
                    return;
                }
                if (AllocSlot(input) == -1)
                {
                    box.Text = "0";
                    return;
                }
            }
            int slot = _inputToSlot[input];
            var percentages = ActiveEffect.MixRoutes[output].Percentages;
            int oldVal = percentages[slot];
            // Return commits and the later LostFocus commits again with the same value, so this
            // check makes that pair send a single message.
            if (val != oldVal)
            {
                if (val > 0)
                    _savedPct[input, output] = val;
                percentages[slot] = val;
                var tb = _toggles[input, output];
                tb.Checked -= Toggle_Changed;
                tb.Unchecked -= Toggle_Changed;
                tb.IsChecked = val > 0;
                tb.Checked += Toggle_Changed;
                tb.Unchecked += Toggle_Changed;
                Messenger.SendRouteMessage((int)Route.RouteTypes.Mix, slot, output);
                // Typing zero on the input's last route frees its slot, as switching the toggle
                // off does.
                if (val == 0)
                    TryFreeSlot(input);
            }
            // Shows the stored value, which normalizes the text; for example "007" becomes "7".
            box.Text = percentages[slot].ToString();
        }
    }
}
