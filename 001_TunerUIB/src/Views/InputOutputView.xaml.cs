/*
 * Builds and runs an editable routing matrix over Repository.Instance.ActiveEffect: 20 input rows
 * by 16 output columns, each cell holding the percentage one input sends to one output. BuildGrid
 * creates every control once and keeps them in arrays indexed by row and output. RefreshData
 * rewrites those controls from the model when loading ends or the active effect changes, and
 * RefreshLocale relabels them when the locale changes. Edits from toggles, typed text, arrow keys
 * and the mouse wheel write into the route Percentages and are followed by
 * Messenger.SendRouteMessage; wheel and arrow steps are held back by a short timer. Phase buttons
 * write Phase on the matching input and send a message for each output.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Tuner.Core;
using Tuner.Core.Models;
using Tuner.UI;

namespace Tuner.UI.B.Views
{
    public partial class InputOutputView : UserControl
    {
        /// <summary>
        /// Row count of the matrix, which equals InputRows.Length; every row-indexed array below is
        /// sized from it.
        /// </summary>
        private const int INPUT_COUNT = 20;
        private const int OUTPUT_COUNT = 16;
        /// <summary>
        /// Cell borders take ROW_HEIGHT - 4 = 26 units of height, so cells fit inside the
        /// star-sized rows with their 2-unit top and bottom margins.
        /// </summary>
        private const double ROW_HEIGHT = 30;
        private const double LABEL_COL_WIDTH = 140;
        /// <summary>
        /// Also serves as the height of header and source buttons and as the width of the label's
        /// number area, so these line up across the grid.
        /// </summary>
        private const double NUM_CELL_WIDTH = 24;
        private const double PHASE_BTN_WIDTH = 40;

        // (label, routeType, inputIndex) — routeType: 0=High, 1=Low, 2=Digital
        private static readonly (string Label, int RouteType, int InputIndex)[] InputRows = new[]
        {
            ("1",    0,  0), ("2",    0,  1), ("3",    0,  2), ("4",    0,  3),
            ("5",    0,  4), ("6",    0,  5), ("7",    0,  6), ("8",    0,  7),
            ("9",    0,  8), ("10",   0,  9), ("11",   0, 10), ("12",   0, 11),
            ("13",   0, 12), ("14",   0, 13), ("15",   0, 14), ("16",   0, 15),
            ("RCA左", 1, 0), ("RCA右", 1, 1),
            ("数字左", 2, 0), ("数字右", 2, 1),
        };

        private static readonly string[] SourceOptions = ChannelMenuHelper.SourceOptions;

        /// <summary>
        /// Indexed [row, output]; each entry is filled by MakeCell during BuildGrid and read by
        /// every refresh and edit path.
        /// </summary>
        private readonly ToggleButton[,] _toggles      = new ToggleButton[INPUT_COUNT, OUTPUT_COUNT];
        private readonly TextBox[,]      _values       = new TextBox[INPUT_COUNT, OUTPUT_COUNT];
        /// <summary>
        /// Holds one phase button per row, set in MakeLabelCell.
        /// </summary>
        private readonly ToggleButton[]  _phaseButtons = new ToggleButton[INPUT_COUNT];
        /// <summary>
        /// Only rows 16–19 get an entry, the rows shown with a static text label; rows 0–15 stay
        /// null, and the loops that read this array skip null entries.
        /// </summary>
        private readonly TextBlock[]     _rowLabels    = new TextBlock[INPUT_COUNT];
        /// <summary>
        /// A stored value of 0 means nothing is saved, so turning the toggle on falls back to 100.
        /// </summary>
        private readonly int[,]            _savedPct     = new int[INPUT_COUNT, OUTPUT_COUNT]; // restore % when toggle turned back on
        /// <summary>
        /// -1 means no stepped change is waiting to be sent; otherwise this row and
        /// _pendingStepOutput name the cell whose message the step timer will send.
        /// </summary>
        private int                       _pendingStepRow    = -1;
        private int                       _pendingStepOutput = -1;
        /// <summary>
        /// Created on first use in StepValue and reused after that.
        /// </summary>
        private DispatcherTimer?          _stepTimer;
        private readonly SolidColorBrush _brandAccentText;
        private readonly SolidColorBrush _controlBorder;

        public InputOutputView()
        {
            // BuildGrid adds its controls to MatrixGrid, which InitializeComponent creates, so
            // this call has to come first.
            InitializeComponent();

            // Load theme brushes
            _brandAccentText = Application.Current?.TryFindResource("BrandAccentText") as SolidColorBrush
                               ?? new SolidColorBrush(Color.FromRgb(0, 212, 240));
            _controlBorder = Application.Current?.TryFindResource("ControlBorder") as SolidColorBrush
                             ?? new SolidColorBrush(Color.FromRgb(58, 69, 80));

            // BuildGrid reads ActiveEffect and the name collections straight away, so the
            // repository has to hold an effect with enough inputs when the view is constructed.
            BuildGrid();
            ChannelMenuHelper.LocaleChanged += OnLocaleChanged;
            Repository.Instance.PropertyChanged += OnRepoPropertyChanged;
            // Detaching from these static events on unload stops the repository and helper from
            // calling into a view that is no longer shown.
            Unloaded += (_, __) =>
            {
                ChannelMenuHelper.LocaleChanged -= OnLocaleChanged;
                Repository.Instance.PropertyChanged -= OnRepoPropertyChanged;
                _stepTimer?.Stop();
            };
            // A view shown again attaches what Unloaded detached; detaching first keeps the first
            // Loaded from attaching twice.
            Loaded += (_, __) =>
            {
                ChannelMenuHelper.LocaleChanged -= OnLocaleChanged;
                ChannelMenuHelper.LocaleChanged += OnLocaleChanged;
                Repository.Instance.PropertyChanged -= OnRepoPropertyChanged;
                Repository.Instance.PropertyChanged += OnRepoPropertyChanged;
            };
        }

        /// <summary>
        /// Handles repository change notifications, which may arrive on any thread, and refreshes
        /// only when a load has just finished (IsLoading became false) or the active effect was
        /// replaced.
        /// </summary>
        private void OnRepoPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if ((e.PropertyName == "IsLoading" && !Repository.Instance.IsLoading) ||
                e.PropertyName == "ActiveEffect")
            {
                // Queued on the view's dispatcher instead of run inline, so the controls are
                // touched on the UI thread after the notification returns.
                Dispatcher.BeginInvoke(new Action(RefreshData));
            }
        }

        /// <summary>
        /// Brings every phase button, value box and toggle in line with ActiveEffect without
        /// creating new controls.
        /// </summary>
        private void RefreshData()
        {
            // Saved percentages belong to the effect that was shown before, so they are cleared;
            // otherwise turning a toggle back on could restore a value from another effect.
            Array.Clear(_savedPct, 0, _savedPct.Length);

            for (int r = 0; r < INPUT_COUNT; r++)
            {
                var (_, routeType, inputIndex) = InputRows[r];

                // Read Phase from the actual data model
                var inputs = routeType switch
                {
                    (int)Route.RouteTypes.Low    => Repository.Instance.ActiveEffect.LowInputs,
                    (int)Route.RouteTypes.Digit  => Repository.Instance.ActiveEffect.DigitInputs,
                    _                            => Repository.Instance.ActiveEffect.HighInputs,
                };

                // Update phase button
                var phaseBtn = _phaseButtons[r];
                if (phaseBtn != null)
                {
                    int phase = inputs[inputIndex].Phase;
                    // Handlers are removed while IsChecked is set, so that copying the model into
                    // the button does not run PhaseButton_Changed and send the same phase back as
                    // a change.
                    phaseBtn.Checked   -= PhaseButton_Changed;
                    phaseBtn.Unchecked -= PhaseButton_Changed;
                    phaseBtn.IsChecked = phase != 0;
                    phaseBtn.Content   = phase != 0 ? ChannelMenuHelper.L("反相") : ChannelMenuHelper.L("正相");
                    phaseBtn.Foreground = phase != 0
                        ? GetBrandAccentText()
                        : new SolidColorBrush(Color.FromRgb(170, 180, 190));
                    phaseBtn.Checked  += PhaseButton_Changed;
                    phaseBtn.Unchecked += PhaseButton_Changed;
                }

                // Update output values
                for (int c = 0; c < OUTPUT_COUNT; c++)
                {
                    // A route or percentage entry that does not exist reads as 0, so such a cell
                    // shows 0 with its toggle off.
                    int pct = GetPercentage(r, c);
                    _values[r, c].Text = pct.ToString();

                    var toggle = _toggles[r, c];
                    // As with the phase button, detaching first keeps Toggle_Changed from writing
                    // the loaded value back and sending messages during a refresh.
                    toggle.Checked   -= Toggle_Changed;
                    toggle.Unchecked -= Toggle_Changed;
                    toggle.IsChecked  = pct > 0;
                    toggle.Checked  += Toggle_Changed;
                    toggle.Unchecked += Toggle_Changed;
                }
            }
        }

        private void OnLocaleChanged()
        {
            // Runs synchronously on the UI thread, because LocaleChanged may be raised from any
            // thread.
            Dispatcher.Invoke(RefreshLocale);
        }

        private void RefreshLocale()
        {
            Func<string, string> L = ChannelMenuHelper.L;
            // Only rows 16–19 have static labels; rows 0–15 show names bound to InputNames, which
            // update through their bindings.
            for (int i = OUTPUT_COUNT; i < INPUT_COUNT; i++)
            {
                if (_rowLabels[i] != null)
                    _rowLabels[i].Text = L(InputRows[i].Label);
            }
            for (int r = 0; r < INPUT_COUNT; r++)
            {
                var phaseBtn = _phaseButtons[r];
                if (phaseBtn != null)
                    phaseBtn.Content = phaseBtn.IsChecked == true ? L("反相") : L("正相");
            }
        }

        // ── Helpers ─────────────────────────────────────────────────────
        private static void OpenOutputMenu(Button btn, int channelNumber)
        {
            ChannelMenuHelper.OpenOutputMenu(btn, channelNumber);
        }

        private static void OpenSourceMenu(Button btn, int channelNumber = 0)
        {
            ChannelMenuHelper.OpenInputMenu(btn, channelNumber);
        }

        private SolidColorBrush GetBrandAccentText() => _brandAccentText;

        private SolidColorBrush GetControlBorder() => _controlBorder;

        /// <summary>
        /// Picks the route collection for a row's RouteType; any value other than Low or Digit
        /// falls through to HighRoutes.
        /// </summary>
        private static ObservableCollection<Route> GetRoutes(int routeType)
        {
            var effect = Repository.Instance.ActiveEffect;
            return routeType switch
            {
                (int)Route.RouteTypes.Low   => effect.LowRoutes,
                (int)Route.RouteTypes.Digit => effect.DigitRoutes,
                _                              => effect.HighRoutes,
            };
        }

        /// <summary>
        /// Routes are indexed by output and each route's Percentages by input. For example, row 17
        /// (routeType 1, inputIndex 1) with output 5 reads LowRoutes[5].Percentages[1]. A missing
        /// route or entry reads as 0.
        /// </summary>
        private static int GetPercentage(int rowIndex, int output)
        {
            var (_, routeType, inputIndex) = InputRows[rowIndex];
            var routes = GetRoutes(routeType);
            if (output >= routes.Count || inputIndex >= routes[output].Percentages.Count)
                return 0;
            return routes[output].Percentages[inputIndex];
        }

        /// <summary>
        /// Writes one percentage and sends the route message for that cell. A missing route or
        /// entry is skipped with no write and no message.
        /// </summary>
        private static void SetPercentage(int rowIndex, int output, int value)
        {
            var (_, routeType, inputIndex) = InputRows[rowIndex];
            var routes = GetRoutes(routeType);
            if (output >= routes.Count || inputIndex >= routes[output].Percentages.Count)
                return;

            routes[output].Percentages[inputIndex] = value;
            Messenger.SendRouteMessage(routeType, inputIndex, output);
        }

        // ── Build Grid ───────────────────────────────────────────────────
        private void BuildGrid()
        {
            // Grid layout is 23 rows: row 0 holds output headers, rows 1–16 the high inputs, row
            // 17 a separator, rows 18–19 the low inputs, row 20 a separator, and rows 21–22 the
            // digital inputs. Columns are the label column plus one star column per output.
            var grid = MatrixGrid;

            // Columns: 140 (labels) + 16 output columns
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(LABEL_COL_WIDTH) });
            for (int c = 0; c < OUTPUT_COUNT; c++)
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Rows: 1 header + 16 CH rows + 4 RCA/digital rows + 2 separators (6px each)
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // header
            // The loop adds rows 1 through 22. Loop step r becomes grid row r + 1, so r == 16 and
            // r == 19 become the 6-unit separator rows 17 and 20.
            for (int r = 0; r < 16 + 4 + 2; r++)
            {
                if (r == 16 || r == 19) // after CH rows (grid row 17), after RCA rows (grid row 20)
                    grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(6) });
                else
                    grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            }

            // Row 0: Output name headers
            for (int c = 0; c < OUTPUT_COUNT; c++)
            {
                // Each header shows the 1-based output number followed by a button whose text is
                // bound to OutputNames[c].
                var cellPanel = new StackPanel
                {
                    Orientation         = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment   = VerticalAlignment.Center,
                };
                cellPanel.Children.Add(new TextBlock
                {
                    Text                = (c + 1).ToString(),
                    Foreground          = new SolidColorBrush(Color.FromRgb(9, 158, 252)),
                    FontSize            = 11,
                    VerticalAlignment   = VerticalAlignment.Center,
                    Margin              = new Thickness(0, 0, 3, 0),
                });
                var nameBtn = new Button
                {
                    FontSize          = 11,
                    Height            = NUM_CELL_WIDTH,
                    MaxWidth          = 72,
                    Padding           = new Thickness(4, 2, 4, 2),
                    IsTabStop         = false,
                    Foreground        = Brushes.White,
                    Background        = new SolidColorBrush(Color.FromRgb(43, 48, 56)),
                    BorderBrush       = GetControlBorder(),
                    BorderThickness   = new Thickness(1),
                    Tag               = c,
                };
                var nameContent = new TextBlock
                {
                    VerticalAlignment   = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment       = TextAlignment.Center,
                    TextTrimming        = TextTrimming.CharacterEllipsis,
                };
                // The indexer path "[c]" binds one-way to the entry for this column, so name
                // changes made in the repository show up here without a rebuild.
                nameContent.SetBinding(TextBlock.TextProperty, new Binding($"[{c}]")
                {
                    Source = Repository.Instance.OutputNames,
                    Mode   = BindingMode.OneWay,
                });
                var dropArrow = new TextBlock
                {
                    Text              = "▾",
                    FontSize          = 9,
                    Margin            = new Thickness(0, 1, 3, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground        = new SolidColorBrush(Color.FromRgb(180, 180, 180)),
                };
                DockPanel.SetDock(dropArrow, Dock.Right);
                nameBtn.Content = new DockPanel
                {
                    VerticalAlignment   = VerticalAlignment.Center,
                    LastChildFill       = true,
                    Children            = { dropArrow, nameContent },
                };
                // A C# for loop shares one variable across iterations. Without this copy every
                // header's lambda would see c after the loop ended (16) and open the menu for
                // channel 17.
                int capturedCol = c;
                SharedTemplates.ApplyButtonTemplate(nameBtn);
                // Channel numbers passed to the menu are 1-based, so column 0 opens the menu for
                // channel 1.
                nameBtn.Click += (s, e) => OpenOutputMenu(nameBtn, capturedCol + 1);
                cellPanel.Children.Add(nameBtn);

                Grid.SetRow(cellPanel, 0);
                Grid.SetColumn(cellPanel, c + 1);
                grid.Children.Add(cellPanel);
            }

            // Separator after CH rows (grid row 17)
            AddSeparator(grid, 17);
            // Separator after RCA rows (grid row 20)
            AddSeparator(grid, 20);

            for (int r = 0; r < INPUT_COUNT; r++)
            {
                // Converts the matrix row to its grid row so that the two separator rows are
                // skipped.
                int gridRow = GridRowOf(r);

                var labelCell = MakeLabelCell(r);
                Grid.SetRow(labelCell, gridRow);
                Grid.SetColumn(labelCell, 0);
                grid.Children.Add(labelCell);

                for (int c = 0; c < OUTPUT_COUNT; c++)
                {
                    var cell = MakeCell(r, c);
                    Grid.SetRow(cell, gridRow);
                    Grid.SetColumn(cell, c + 1);
                    grid.Children.Add(cell);
                }
            }
        }

        /// <summary>
        /// Maps rows 0–15 to grid rows 1–16, rows 16–17 to 18–19 (past separator 17), and rows
        /// 18–19 to 21–22 (past separators 17 and 20).
        /// </summary>
        private static int GridRowOf(int inputIndex)
        {
            if (inputIndex < 16) return inputIndex + 1;
            if (inputIndex < 18) return inputIndex + 2;  // skip separator at row 17
            return inputIndex + 3;  // input 18,19 → rows 21,22 (skipping separators at 17 and 20)
        }

        private static void AddSeparator(Grid grid, int row)
        {
            var sep = new Border
            {
                Height     = 1,
                Background = new SolidColorBrush(Color.FromRgb(58, 69, 80)),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            Grid.SetRow(sep, row);
            Grid.SetColumn(sep, 0);
            // Spans all 17 columns (label plus 16 outputs), so the line runs across the whole
            // matrix.
            Grid.SetColumnSpan(sep, 17);
            grid.Children.Add(sep);
        }

        /// <summary>
        /// Builds a row's left cell: a number area on the left, a phase button on the right, and in
        /// the middle either a source-menu button (high inputs) or a static label (low and digital
        /// inputs). The color identifies the route type.
        /// </summary>
        private UIElement MakeLabelCell(int rowIndex)
        {
            var (label, routeType, inputIndex) = InputRows[rowIndex];
            var color = routeType switch
            {
                (int)Route.RouteTypes.Low   => Color.FromRgb(0, 204, 120),
                (int)Route.RouteTypes.Digit => Color.FromRgb(204, 140, 0),
                _                              => Color.FromRgb(9, 158, 252),
            };

            var sepBorder = new Border
            {
                Width               = NUM_CELL_WIDTH,
                VerticalAlignment   = VerticalAlignment.Center,
                Child               = new TextBlock
                {
                    Text                = (routeType == (int)Route.RouteTypes.High) ? label : string.Empty,
                    FontSize            = 12,
                    Foreground          = new SolidColorBrush(color),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment   = VerticalAlignment.Center,
                    TextAlignment       = TextAlignment.Center,
                },
            };

            var inputs = routeType switch
            {
                (int)Route.RouteTypes.Low   => Repository.Instance.ActiveEffect.LowInputs,
                (int)Route.RouteTypes.Digit => Repository.Instance.ActiveEffect.DigitInputs,
                _                              => Repository.Instance.ActiveEffect.HighInputs,
            };
            // The initial state is read from the model's Phase, where any nonzero value counts as
            // checked. Tag holds the row index so that PhaseButton_Changed can find the input
            // again.
            var phaseBtn   = new ToggleButton
            {
                IsChecked      = inputs[inputIndex].Phase != 0,
                Width          = PHASE_BTN_WIDTH,
                Height         = NUM_CELL_WIDTH,
                FontSize       = 10,
                IsTabStop      = false,
                Foreground     = inputs[inputIndex].Phase != 0 ? GetBrandAccentText() : new SolidColorBrush(Color.FromRgb(170, 180, 190)),
                Padding        = new Thickness(2, 0, 2, 0),
                Margin         = new Thickness(4, 0, 0, 0),
                Content        = inputs[inputIndex].Phase != 0 ? ChannelMenuHelper.L("反相") : ChannelMenuHelper.L("正相"),
                Tag            = rowIndex,
                Template       = SharedTemplates.PhaseTemplate,
            };
            phaseBtn.Checked   += PhaseButton_Changed;
            phaseBtn.Unchecked += PhaseButton_Changed;
            // Stored so that RefreshData and RefreshLocale can update the button later without
            // rebuilding the cell.
            _phaseButtons[rowIndex] = phaseBtn;

            var dockPanel = new DockPanel
            {
                VerticalAlignment   = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin              = new Thickness(2, 0, 2, 0),
                LastChildFill        = true,
            };
            DockPanel.SetDock(sepBorder, Dock.Left);
            DockPanel.SetDock(phaseBtn,   Dock.Right);
            // DockPanel docks children in the order they are added, and LastChildFill gives the
            // leftover width to the child added last, so the name button or label must be added
            // after these two.
            dockPanel.Children.Add(sepBorder);
            dockPanel.Children.Add(phaseBtn);

            if (routeType == (int)Route.RouteTypes.High)
            {
                // CH inputs: clickable source button
                var nameBtn = new Button
                {
                    FontSize        = 11,
                    Height          = NUM_CELL_WIDTH,
                    Padding         = new Thickness(4, 0, 4, 0),
                    IsTabStop       = false,
                    Foreground      = Brushes.White,
                    Background      = new SolidColorBrush(Color.FromRgb(43, 48, 56)),
                    BorderBrush     = GetControlBorder(),
                    BorderThickness = new Thickness(1),
                };
                var nameContent = new TextBlock
                {
                    VerticalAlignment   = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment       = TextAlignment.Center,
                    TextTrimming        = TextTrimming.CharacterEllipsis,
                };
                // Bound by inputIndex, which is this input's own index within HighInputs, so row r
                // shows InputNames[r] for rows 0–15.
                nameContent.SetBinding(TextBlock.TextProperty, new Binding($"[{inputIndex}]")
                {
                    Source = Repository.Instance.InputNames,
                    Mode   = BindingMode.OneWay,
                });
                var dropArrow = new TextBlock
                {
                    Text              = "▾",
                    FontSize          = 9,
                    Margin            = new Thickness(0, 1, 3, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground        = new SolidColorBrush(Color.FromRgb(180, 180, 180)),
                };
                DockPanel.SetDock(dropArrow, Dock.Right);
                nameBtn.Content = new DockPanel
                {
                    VerticalAlignment   = VerticalAlignment.Center,
                    LastChildFill       = true,
                    Children            = { dropArrow, nameContent },
                };
                SharedTemplates.ApplyButtonTemplate(nameBtn);
                // inputIndex is a parameter-derived local for this call, so each lambda keeps its
                // own value and passes the 1-based channel number.
                nameBtn.Click += (s, e) => OpenSourceMenu(nameBtn, inputIndex + 1);
                dockPanel.Children.Add(nameBtn);
            }
            else
            {
                // RCA and Digital inputs: static text with locale refresh
                var staticLabel = new TextBlock
                {
                    Text                = ChannelMenuHelper.L(label),
                    FontSize            = 12,
                    Foreground          = new SolidColorBrush(color),
                    VerticalAlignment   = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment       = TextAlignment.Center,
                };
                // Recorded so that RefreshLocale can run the label through ChannelMenuHelper.L
                // again after a locale change.
                _rowLabels[rowIndex] = staticLabel;
                dockPanel.Children.Add(staticLabel);
            }

            return dockPanel;
        }

        /// <summary>
        /// Builds one matrix cell: a numeric box and an on/off toggle for the same [row, output].
        /// Both carry the same Tuple(row, output) Tag, which every handler below reads to find the
        /// model entry.
        /// </summary>
        private UIElement MakeCell(int rowIndex, int output)
        {
            int pct    = GetPercentage(rowIndex, output);
            bool isOn  = pct > 0;

            var valueBox = new TextBox
            {
                Text              = pct.ToString(),
                Foreground        = Brushes.White,
                Background        = Brushes.Transparent,
                BorderThickness   = new Thickness(0),
                FontSize          = 11,
                Width             = NUM_CELL_WIDTH + 4,
                TextAlignment     = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin            = new Thickness(0, 0, 3, 0),
                MaxLength         = 3,
                Tag               = Tuple.Create(rowIndex, output),
            };
            valueBox.PreviewTextInput   += ValueBox_PreviewTextInput;
            valueBox.GotFocus           += ValueBox_GotFocus;
            valueBox.LostFocus          += ValueBox_LostFocus;
            valueBox.PreviewKeyDown     += ValueBox_KeyDown;
            // The wheel is caught in the preview phase so that it steps the value instead of
            // scrolling any container around the grid.
            valueBox.PreviewMouseWheel  += ValueBox_PreviewMouseWheel;

            _values[rowIndex, output] = valueBox;

            var toggle = MakeToggle(isOn, rowIndex, output);
            _toggles[rowIndex, output] = toggle;

            var stackPanel = new StackPanel
            {
                Orientation         = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment   = VerticalAlignment.Center,
                Margin              = new Thickness(1, 0, 1, 0),
            };
            stackPanel.Children.Add(valueBox);
            stackPanel.Children.Add(toggle);

            var cellBorder = new Border
            {
                Background  = new SolidColorBrush(Color.FromRgb(63, 79, 94)),
                Height      = ROW_HEIGHT - 4,
                Margin      = new Thickness(3, 2, 3, 2),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment   = VerticalAlignment.Center,
                Child       = stackPanel,
            };
            return cellBorder;
        }

        /// <summary>
        /// The toggle's checked state means "percentage above zero". Toggle_Changed turns a state
        /// change into a write of 0 or a restored value.
        /// </summary>
        private ToggleButton MakeToggle(bool isOn, int rowIndex, int output)
        {
            var toggle = new ToggleButton
            {
                IsChecked     = isOn,
                Width         = 42,
                Height        = 20,
                MinWidth      = 32,
                MaxWidth      = 52,
                MinHeight     = 16,
                MaxHeight     = NUM_CELL_WIDTH,
                IsTabStop     = false,
                Tag           = Tuple.Create(rowIndex, output),
                Template      = SharedTemplates.ToggleTemplate,
            };
            toggle.Checked   += Toggle_Changed;
            toggle.Unchecked += Toggle_Changed;
            return toggle;
        }

        // ── Event handlers ───────────────────────────────────────────────

        private void PhaseButton_Changed(object sender, RoutedEventArgs e)
        {
            // Sends a route message for each of the 16 outputs of this input after the phase
            // changes, not only the cell that was clicked.
            var btn      = (ToggleButton)sender;
            int rowIndex = (int)btn.Tag;
            var (_, routeType, inputIndex) = InputRows[rowIndex];
            // The model stores phase as 1 when checked and 0 otherwise.
            int phase    = btn.IsChecked == true ? 1 : 0;

            var inputs = routeType switch
            {
                (int)Route.RouteTypes.Low   => Repository.Instance.ActiveEffect.LowInputs,
                (int)Route.RouteTypes.Digit => Repository.Instance.ActiveEffect.DigitInputs,
                _                               => Repository.Instance.ActiveEffect.HighInputs,
            };

            inputs[inputIndex].Phase = phase;
            btn.Content    = phase != 0 ? ChannelMenuHelper.L("反相") : ChannelMenuHelper.L("正相");
            btn.Foreground = phase != 0 ? GetBrandAccentText() : new SolidColorBrush(Color.FromRgb(170, 180, 190));

            for (int c = 0; c < OUTPUT_COUNT; c++)
                Messenger.SendRouteMessage(routeType, inputIndex, c);
        }

        /// <summary>
        /// Checking restores the last nonzero percentage saved for the cell, or 100 if none was
        /// saved. Unchecking first saves the current nonzero value and then writes 0. For example,
        /// a cell at 40 that is switched off and on again goes 40 → 0 → 40.
        /// </summary>
        private void Toggle_Changed(object sender, RoutedEventArgs e)
        {
            var btn      = (ToggleButton)sender;
            var tag      = (Tuple<int, int>)btn.Tag;
            int rowIndex = tag.Item1;
            int output   = tag.Item2;

            // This handler also runs when StepValue or CommitValueInput sets IsChecked from code.
            // Those methods save the new value first, so the restore here writes that same value
            // back.
            if (btn.IsChecked == true)
            {
                int restore = _savedPct[rowIndex, output] > 0 ? _savedPct[rowIndex, output] : 100;
                SetPercentage(rowIndex, output, restore);
                _values[rowIndex, output].Text = restore.ToString();
            }
            else
            {
                int pct = GetPercentage(rowIndex, output);
                // A cell that already reads 0 keeps its earlier saved value instead of overwriting
                // it with 0.
                if (pct > 0) _savedPct[rowIndex, output] = pct;
                SetPercentage(rowIndex, output, 0);
                _values[rowIndex, output].Text = "0";
            }
        }

        /// <summary>
        /// Builds the text that would result from replacing the selection with the typed characters
        /// and rejects the input unless that text parses as an integer from 0 to 100. For example,
        /// "10" followed by "5" gives "105" and is refused, and "-" fails to parse and is refused.
        /// </summary>
        private void ValueBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var box      = (TextBox)sender;
            var newText  = box.Text.Remove(box.SelectionStart, box.SelectionLength)
                                    .Insert(box.SelectionStart, e.Text);

            e.Handled = newText.Length > 0 &&
                        (!int.TryParse(newText, out int val) || val < 0 || val > 100);
        }

        /// <summary>
        /// Selecting all lets a new number replace the old one on entry. Queuing it at Input
        /// priority lets the focus and mouse handling that is in progress finish first, since that
        /// handling could otherwise reset the selection.
        /// </summary>
        private void ValueBox_GotFocus(object sender, RoutedEventArgs e)
        {
            var box = (TextBox)sender;
            box.Dispatcher.BeginInvoke(
                new Action(() => box.SelectAll()),
                DispatcherPriority.Input);
        }

        private void ValueBox_LostFocus(object sender, RoutedEventArgs e)
        {
            CommitValueInput((TextBox)sender);
        }

        /// <summary>
        /// Enter commits the text, Up/Down step by ±1 as the wheel does, and Left/Right move focus
        /// to the previous or next control instead of moving the caret. Every handled key is marked
        /// so the TextBox does not process it as well.
        /// </summary>
        private void ValueBox_KeyDown(object sender, KeyEventArgs e)
        {
            var box = (TextBox)sender;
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
            // Only the sign of Delta is used, so each wheel event changes the value by exactly 1
            // whatever the scroll distance.
            StepValue((TextBox)sender, e.Delta > 0 ? 1 : -1);
            e.Handled = true;
        }

        /// <summary>
        /// Writes the stepped value into the model straight away but postpones its route message.
        /// The result is clamped to 0–100, so 100 + 1 stays 100 and 0 - 1 stays 0.
        /// </summary>
        private void StepValue(TextBox box, int step)
        {
            var tag      = (Tuple<int, int>)box.Tag;
            int rowIndex = tag.Item1;
            int output   = tag.Item2;

            int current = GetPercentage(rowIndex, output);
            int newVal  = Math.Max(0, Math.Min(100, current + step));

            var (_, routeType, inputIndex) = InputRows[rowIndex];
            var routes = GetRoutes(routeType);
            // Same bounds check as SetPercentage, but the write is made here without a message, so
            // that the debounce below decides when the message is sent.
            if (output < routes.Count && inputIndex < routes[output].Percentages.Count)
                routes[output].Percentages[inputIndex] = newVal;

            // Update display, toggle, and select text for continued up/down editing
            box.Text = newVal.ToString();
            box.SelectAll();
            // The saved value is updated before IsChecked is set. If the toggle then changes
            // state, Toggle_Changed restores this value rather than an older one or 100.
            if (newVal > 0) _savedPct[rowIndex, output] = newVal;
            // This assignment is made with the handlers attached. When the value crosses zero, for
            // example 0 → 1, Toggle_Changed runs and sends a message for the cell at once, in
            // addition to the delayed one.
            _toggles[rowIndex, output].IsChecked = newVal > 0;

            // Debounce: delay hardware message so we don't spam on rapid scrolling. Another cell
            // still pending is sent first, so its change is not lost.
            if (_pendingStepRow >= 0 && (_pendingStepRow != rowIndex || _pendingStepOutput != output))
            {
                var (_, pendingType, pendingInput) = InputRows[_pendingStepRow];
                Messenger.SendRouteMessage(pendingType, pendingInput, _pendingStepOutput);
            }
            _pendingStepRow    = rowIndex;
            _pendingStepOutput = output;
            if (_stepTimer == null)
            {
                // 150 ms with no further step must pass before the message is sent; each step
                // restarts the wait.
                _stepTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
                _stepTimer.Tick += (s, e) =>
                {
                    // The timer is one-shot in effect: it stops itself, sends the pending cell
                    // once and marks nothing pending with -1.
                    _stepTimer.Stop();
                    if (_pendingStepRow >= 0)
                    {
                        var (_, rt, ii) = InputRows[_pendingStepRow];
                        Messenger.SendRouteMessage(rt, ii, _pendingStepOutput);
                        _pendingStepRow = -1;
                    }
                };
            }
            // Stopping and then starting resets the interval, so rapid steps keep pushing the send
            // back until they pause.
            _stepTimer.Stop();
            _stepTimer.Start();
        }

        /// <summary>
        /// Applies the box's text to the model when focus leaves or Enter is pressed, and then
        /// always redisplays the model value. Text that does not parse, such as an empty box, makes
        /// no change and is replaced by the current value.
        /// </summary>
        private void CommitValueInput(TextBox box)
        {
            var tag      = (Tuple<int, int>)box.Tag;
            int rowIndex = tag.Item1;
            int output   = tag.Item2;

            int current  = GetPercentage(rowIndex, output);

            if (int.TryParse(box.Text, out int newVal))
            {
                // Clamps out-of-range numbers that reach the box, so 250 becomes 100.
                newVal = Math.Max(0, Math.Min(100, newVal));
                // An unchanged value sends no message, so moving focus through cells without
                // editing them causes no traffic.
                if (newVal != current)
                {
                    // As in StepValue, saving before IsChecked is set means Toggle_Changed
                    // restores the value just typed if the toggle flips on.
                    if (newVal > 0) _savedPct[rowIndex, output] = newVal;
                    SetPercentage(rowIndex, output, newVal);
                    _toggles[rowIndex, output].IsChecked = newVal > 0;
                }
            }

            // Reading back from the model shows what was actually stored, including 0 when
            // SetPercentage skipped a missing entry.
            box.Text = GetPercentage(rowIndex, output).ToString();
        }
    }
}
