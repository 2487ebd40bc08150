/*
 * A WPF channel-delay editor built entirely in code. It shows a link check box and a channel
 * number, an editable millisecond box, a read-only centimetre box, and plus and minus buttons.
 * Delay holds an integer raw value that the delay converters render as text in both boxes.
 * Buttons, arrow keys and the mouse wheel send each step through StepCommand. A shared 150 ms
 * timer, restarted on every step, makes CommitCommand fire once after stepping pauses; typed text
 * is committed on Enter or when focus leaves.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Tuner.UI.B.Controls;

/// <summary>
/// レイアウト: [Link CB][ch番号] | [ms TextBox][ms] | [+] 
///           |                  | [cm ReadOnly][cm] | [-]
/// </summary>
public partial class DelayControl : UserControl
{
    /// <summary>
    /// Changes update the channel label through OnChangedChannel's counterpart OnChannelChanged;
    /// the initial default of 0 is shown by RefreshDisplay, because the callback runs only when the
    /// value changes.
    /// </summary>
    public static readonly DependencyProperty ChannelProperty =
        DependencyProperty.Register(nameof(Channel), typeof(int), typeof(DelayControl),
            new FrameworkPropertyMetadata(0, OnChannelChanged));

    /// <summary>
    /// Has no change callback; it is only read as the identifier sent with every command, so the
    /// host can tell which channel row acted.
    /// </summary>
    public static readonly DependencyProperty IndexProperty =
        DependencyProperty.Register(nameof(Index), typeof(int), typeof(DelayControl),
            new FrameworkPropertyMetadata(0));

    /// <summary>
    /// Two-way by default, so assigning Delay after a typed commit also writes to the bound source.
    /// OnDelayChanged rewrites the ms box only while it is unfocused, so a binding update never
    /// overwrites text being typed.
    /// </summary>
    public static readonly DependencyProperty DelayProperty =
        DependencyProperty.Register(nameof(Delay), typeof(int), typeof(DelayControl),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnDelayChanged));

    /// <summary>
    /// Two-way by default. A change sets the check box; if that flips its state, Checked or
    /// Unchecked runs LinkCheckBox_Changed, which executes SelectCommand.
    /// </summary>
    public static readonly DependencyProperty IsLinkedProperty =
        DependencyProperty.Register(nameof(IsLinked), typeof(bool), typeof(DelayControl),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnIsLinkedChanged));

    /// <summary>
    /// Executed with a Tuple of Index and a step of +1 or -1; the control does not change Delay
    /// itself here and rereads it from the binding afterwards.
    /// </summary>
    public static readonly DependencyProperty StepCommandProperty =
        DependencyProperty.Register(nameof(StepCommand), typeof(ICommand), typeof(DelayControl));

    /// <summary>
    /// Executed with a Tuple of Index and the new checked state of the link box.
    /// </summary>
    public static readonly DependencyProperty SelectCommandProperty =
        DependencyProperty.Register(nameof(SelectCommand), typeof(ICommand), typeof(DelayControl));

    /// <summary>
    /// Executed with Index alone, either from the step timer's tick or after a changed value is
    /// typed.
    /// </summary>
    public static readonly DependencyProperty CommitCommandProperty =
        DependencyProperty.Register(nameof(CommitCommand), typeof(ICommand), typeof(DelayControl));

    public int Channel
    {
        get => (int)GetValue(ChannelProperty);
        set => SetValue(ChannelProperty, value);
    }
    public int Index
    {
        get => (int)GetValue(IndexProperty);
        set => SetValue(IndexProperty, value);
    }
    public int Delay
    {
        get => (int)GetValue(DelayProperty);
        set => SetValue(DelayProperty, value);
    }
    public bool IsLinked
    {
        get => (bool)GetValue(IsLinkedProperty);
        set => SetValue(IsLinkedProperty, value);
    }
    public ICommand? StepCommand
    {
        get => (ICommand?)GetValue(StepCommandProperty);
        set => SetValue(StepCommandProperty, value);
    }
    public ICommand? SelectCommand
    {
        get => (ICommand?)GetValue(SelectCommandProperty);
        set => SetValue(SelectCommandProperty, value);
    }
    public ICommand? CommitCommand
    {
        get => (ICommand?)GetValue(CommitCommandProperty);
        set => SetValue(CommitCommandProperty, value);
    }

    /// <summary>
    /// Built and sealed once per instance in BuildContent, then shared by both step buttons.
    /// </summary>
    private Style _plusMinusStyle = null!;

    /// <summary>
    /// Debounces step commits: each step stops and restarts it. For example, five wheel notches 100
    /// ms apart give a single CommitCommand 150 ms after the last notch.
    /// </summary>
    private readonly DispatcherTimer _stepTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(150)
    };

    /// <summary>
    /// Text of the ms box when it gained focus, after the latest step, or after the latest commit;
    /// a commit with identical text and no pending step sends nothing.
    /// </summary>
    private string? _focusedOldValue;

    public DelayControl()
    {
        _stepTimer.Tick += (_, __) =>
        {
            // Stopping inside the tick makes each burst of steps commit exactly once instead of
            // every 150 ms.
            _stepTimer.Stop();
            CommitCommand?.Execute(Index);
        };

        // Runs after the timer handler is attached and ends with RefreshDisplay, so the boxes show
        // the current property values before any change callback fires.
        BuildContent();
    }

    private CheckBox _linkCheckBox = null!;
    private TextBlock _channelLabel = null!;
    internal TextBox MsTextBox = null!;
    private TextBox _cmTextBox = null!;

    private void BuildContent()
    {
        // Each brush falls back to a fixed colour when there is no running Application or the
        // resource key is missing or is not a SolidColorBrush.
        var accentBrush = Application.Current?.TryFindResource("BrandAccent") as SolidColorBrush
                         ?? new SolidColorBrush(Color.FromRgb(9, 158, 252));
        var controlBorderBrush = Application.Current?.TryFindResource("ControlBorder") as SolidColorBrush
                         ?? new SolidColorBrush(Color.FromRgb(0x3A, 0x45, 0x50));

        // +-ボタン用 背景色も控える暗色（#3A4550）に変更
        var btnBgBrush = Application.Current?.TryFindResource("ControlHover") as SolidColorBrush
                         ?? new SolidColorBrush(Color.FromRgb(0x3A, 0x45, 0x50));


        // ボタン statics
        var plusMinusTemplate = new ControlTemplate(typeof(Button));
        // The template draws only a rounded Border whose Background is bound to the button's own
        // Background, so the style's colour shows without the default button chrome.
        var factory = new FrameworkElementFactory(typeof(Border));
        factory.SetBinding(Border.BackgroundProperty,
                    new Binding { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent), Path = new PropertyPath("Background") });
        factory.SetValue(Border.CornerRadiusProperty, new CornerRadius(2.0));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        factory.AppendChild(presenter);
        plusMinusTemplate.VisualTree = factory;

        _plusMinusStyle = new Style(typeof(Button));
        _plusMinusStyle.Setters.Add(new Setter(Control.BackgroundProperty, btnBgBrush));
        _plusMinusStyle.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
        _plusMinusStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        _plusMinusStyle.Setters.Add(new Setter(FrameworkElement.WidthProperty, 18.0));
        _plusMinusStyle.Setters.Add(new Setter(FrameworkElement.HeightProperty, 18.0));
        _plusMinusStyle.Setters.Add(new Setter(Control.FontSizeProperty, 12.0));
        _plusMinusStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
        _plusMinusStyle.Setters.Add(new Setter(Control.TemplateProperty, plusMinusTemplate));
        // Sealing makes the style immutable, so both buttons can use it safely.
        _plusMinusStyle.Seal();

        // TextBox の背景色は #2B3038 に
        var tbBg = new SolidColorBrush(Color.FromRgb(0x2B, 0x30, 0x38));
        var labelColor = new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88));

        // ── 左カラム: [Link CheckBox] / [ch番号] ──────────────────────
        _linkCheckBox = new CheckBox
        {
            IsTabStop = false,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // Both transitions share one handler, which reads IsChecked instead of depending on which
        // event fired.
        _linkCheckBox.Checked += LinkCheckBox_Changed;
        _linkCheckBox.Unchecked += LinkCheckBox_Changed;

        _channelLabel = new TextBlock
        {
            Foreground = labelColor,
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        var leftCol = new StackPanel
        {
            Orientation = Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0),
        };
        leftCol.Children.Add(_linkCheckBox);
        leftCol.Children.Add(_channelLabel);

        // ── 中カラム(ms TextBox + ms ラベル) ──────────────────────────
        MsTextBox = new TextBox
        {
            Background = Brushes.Transparent,
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            FontSize = 10,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            CaretBrush = Brushes.White,
            SelectionBrush = accentBrush,
        };
        // Enter and focus loss both commit through CommitMsTextBox; the preview handlers accept
        // only digits with at most one dot, and turn Up, Down and the wheel into steps before the
        // box sees them.
        MsTextBox.LostFocus += MsTextBox_LostFocus;
        MsTextBox.KeyDown += MsTextBox_KeyDown;
        MsTextBox.PreviewTextInput += MsTextBox_PreviewTextInput;
        MsTextBox.PreviewKeyDown += MsTextBox_PreviewKeyDown;
        MsTextBox.PreviewMouseWheel += MsTextBox_PreviewMouseWheel;
        MsTextBox.GotFocus += (s, _) =>
        {
            var box = (TextBox)s;
            // Recorded before any editing, so a commit can tell whether the text actually changed.
            _focusedOldValue = box.Text;
            // SelectAll をクリック後に呼ぶ（Dispatcher で遅らせる）
            box.Dispatcher.BeginInvoke(new Action(() => box.SelectAll()), DispatcherPriority.Input);
        };

        var msLabel = new TextBlock
        {
            Text = "ms",
            Foreground = labelColor,
            FontSize = 10,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0),
        };

        // The unit label is docked right and added first, so the text box added last fills the
        // remaining width.
        var msPanel = new DockPanel();
        DockPanel.SetDock(msLabel, Dock.Right);
        msPanel.Children.Add(msLabel);
        msPanel.Children.Add(MsTextBox);

        var msBorder = new Border
        {
            Background = tbBg,
            BorderBrush = controlBorderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(2),
            Height = 20,
            Margin = new Thickness(0, 1, 2, 1),
            Child = msPanel,
        };

        // ── 中カラム(cm ReadOnly TextBox + cm ラベル) ──────────────────
        // 値の更新はOnDelayChangedで行っています
        _cmTextBox = new TextBox
        {
            Background = Brushes.Transparent,
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            FontSize = 10,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            IsReadOnly = true,
            Focusable = false,
        };

        // The cm box beside this label is read-only and not focusable; only OnDelayChanged, Step
        // and RefreshDisplay write its text.
        var cmLabel = new TextBlock
        {
            Text = "cm",
            Foreground = labelColor,
            FontSize = 10,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0),
        };

        var cmPanel = new DockPanel();
        DockPanel.SetDock(cmLabel, Dock.Right);
        cmPanel.Children.Add(cmLabel);
        cmPanel.Children.Add(_cmTextBox);

        var cmBorder = new Border
        {
            Background = tbBg,
            BorderBrush = controlBorderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(2),
            Height = 20,
            Margin = new Thickness(0, 1, 2, 1),
            Child = cmPanel,
        };

        // ── 右カラム: [+] / [-] ────────────────────────────────────────
        var addBtn = new Button
        {
            IsTabStop = false,
            Content = "+",
            Style = _plusMinusStyle,
            Margin = new Thickness(2, 1, 2, 1),
        };
        // Plus and minus steps go through Step, which also restarts the commit timer.
        addBtn.Click += AddButton_Click;

        var subBtn = new Button
        {
            IsTabStop = false,
            Content = "－",
            Style = _plusMinusStyle,
            Margin = new Thickness(2, 1, 2, 1),
        };
        subBtn.Click += SubButton_Click;

        // ── 外側 Grid(3列: 左ch, 中ms+cm, 右+-) ───────────────────────
        var outerGrid = new Grid();
        // Three columns: automatic width for the channel column, all remaining width for the two
        // value boxes, automatic width for the buttons; the two rows share the height equally.
        outerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        outerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        outerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        outerGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        outerGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // The link box and channel label span both rows, so they stay centred beside the ms and cm
        // boxes.
        Grid.SetColumn(leftCol, 0); Grid.SetRowSpan(leftCol, 2);
        Grid.SetColumn(msBorder, 1); Grid.SetRow(msBorder, 0);
        Grid.SetColumn(cmBorder, 1); Grid.SetRow(cmBorder, 1);
        Grid.SetColumn(addBtn, 2); Grid.SetRow(addBtn, 0);
        Grid.SetColumn(subBtn, 2); Grid.SetRow(subBtn, 1);

        outerGrid.Children.Add(leftCol);
        outerGrid.Children.Add(msBorder);
        outerGrid.Children.Add(cmBorder);
        outerGrid.Children.Add(addBtn);
        outerGrid.Children.Add(subBtn);

        // The right-only border draws a vertical divider between neighbouring controls.
        Content = new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(42, 48, 64)),
            BorderThickness = new Thickness(0, 0, 1, 0),
            Padding = new Thickness(16, 2, 16, 2),
            Child = outerGrid,
        };

        // Fills all displayed values once, since the change callbacks have not run for the default
        // values.
        RefreshDisplay();
    }

    /// <summary>
    /// Copies every property into its element. The null checks allow calls before the elements
    /// exist, and a null converter result falls back to "0.00" ms or "0.0" cm.
    /// </summary>
    private void RefreshDisplay()
    {
        if (_channelLabel != null)
            _channelLabel.Text = Channel.ToString();
        if (MsTextBox != null)
            MsTextBox.Text = _msConv.Convert(Delay, typeof(string), null, null)?.ToString() ?? "0.00";
        if (_cmTextBox != null)
            _cmTextBox.Text = _cmConv.Convert(Delay, typeof(string), null, null)?.ToString() ?? "0.0";
        if (_linkCheckBox != null)
            _linkCheckBox.IsChecked = IsLinked;
    }
}
