/*
 * A WPF text box edits one channel's volume in decibels, while the Volume property holds it as an
 * integer in hundredths of a dB. Typed text, arrow keys and the mouse wheel set a new value,
 * clamped to -20..20 dB and snapped to 0.25 dB steps. Each is written to Volume, raised through
 * VolumeSet and announced with Messenger.SendVolumeMessage. Arrow and wheel steps announce only
 * after a 150 ms timer, so a burst of steps sends one message; Enter and losing focus send at once
 * and stop that timer. _focusedOldDb holds the value last shown, so outside updates and user edits
 * can be told apart.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Tuner.Core;

namespace Tuner.UI.B.Controls;

public class VolumeControl : UserControl
{
    /// <summary>
    /// Identifies the channel edited here; it is passed to VolumeSet and
    /// Messenger.SendVolumeMessage.
    /// </summary>
    public static readonly DependencyProperty ChannelProperty =
        DependencyProperty.Register(nameof(Channel), typeof(int), typeof(VolumeControl),
            new FrameworkPropertyMetadata(0));

    /// <summary>
    /// Stored in hundredths of a dB, so 150 means 1.50 dB; it binds two-way by default, so edits
    /// reach the bound source.
    /// </summary>
    public static readonly DependencyProperty VolumeProperty =
        DependencyProperty.Register(nameof(Volume), typeof(int), typeof(VolumeControl),
            new FrameworkPropertyMetadata(0,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnVolumeChanged));

    private const double MinDb = -20;
    private const double MaxDb = 20;
    /// <summary>
    /// Grid for snapping, e.g. 1.30 dB rounds via 5.2 to 5 steps, giving 1.25 dB.
    /// </summary>
    private const double StepDb = 0.25;

    /// <summary>
    /// Debounce timer, restarted on every arrow or wheel step, so it ticks once 150 ms after the
    /// last step.
    /// </summary>
    private readonly DispatcherTimer   _stepTimer;
    /// <summary>
    /// Value the timer commits when it ticks.
    /// </summary>
    private double                     _pendingDb;
    /// <summary>
    /// Value the text showed when focus arrived or when a value was last set; LostFocus compares
    /// against it to decide whether a message is sent.
    /// </summary>
    private double                     _focusedOldDb;
    internal  TextBox                  InputText;
    private ControlTemplate            _textBoxTemplate;
    private Style                      _textBoxStyle;

    public int Channel
    {
        get => (int)GetValue(ChannelProperty);
        set => SetValue(ChannelProperty, value);
    }

    /// <summary>
    /// Raised with the channel and the value in hundredths each time a value is applied, including
    /// debounced steps and an unchanged LostFocus.
    /// </summary>
    public event Action<int, int> VolumeSet;

    public int Volume
    {
        get => (int)GetValue(VolumeProperty);
        set => SetValue(VolumeProperty, value);
    }

    private static void OnVolumeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var ctrl = (VolumeControl)d;
        // While the box has focus, an incoming value must not overwrite what the user is typing.
        // Text that still shows the value it had at focus is not being typed, so it follows the
        // new value, and LostFocus then keeps it.
        if (ctrl.InputText != null && (!ctrl.InputText.IsFocused
            || ctrl.InputText.Text == ctrl._focusedOldDb.ToString("F2", CultureInfo.InvariantCulture)))
        {
            // E.g. a new Volume of 250 gives 2.50 shown and a baseline of 2.5.
            ctrl._focusedOldDb = (int)e.NewValue / 100.0;
            ctrl.InputText.Text = ((int)e.NewValue / 100.0).ToString("F2", CultureInfo.InvariantCulture);
        }
    }

    public VolumeControl()
    {
        // Builds InputText before the timer exists, so OnVolumeChanged can reach the box from the
        // start.
        BuildContent();

        _stepTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        _stepTimer.Tick += (_, _) =>
        {
            // Stopping inside the tick makes the timer fire once per burst instead of repeating.
            _stepTimer.Stop();
            CommitDb(_pendingDb);
        };
    }

    /// <summary>
    /// Builds the look in code: a Border takes the box's Background, BorderBrush and
    /// BorderThickness, and switches its border to the accent colour on hover or focus. Fixed
    /// colours are used when the application has no such resources.
    /// </summary>
    private void BuildContent()
    {
        var accent      = Application.Current?.TryFindResource("BrandAccent")  as SolidColorBrush
                          ?? new SolidColorBrush(Color.FromRgb(9, 158, 252));

        // --- dark template ---
        _textBoxTemplate = new ControlTemplate(typeof(TextBox));
        var bd = new FrameworkElementFactory(typeof(Border), "Bd");
        bd.SetBinding(Border.BackgroundProperty,
            new Binding { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent),
                          Path = new PropertyPath(nameof(Background)) });
        bd.SetBinding(Border.BorderBrushProperty,
            new Binding { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent),
                          Path = new PropertyPath(nameof(BorderBrush)) });
        bd.SetBinding(Border.BorderThicknessProperty,
            new Binding { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent),
                          Path = new PropertyPath(nameof(BorderThickness)) });
        // TextBox places its editable text inside the template part named PART_ContentHost.
        var scroll = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost");
        scroll.SetValue(MarginProperty, new Thickness(2, 0, 0, 0));
        scroll.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        bd.AppendChild(scroll);
        _textBoxTemplate.VisualTree = bd;
        var mouseTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        mouseTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, accent, "Bd"));
        var focusTrigger = new Trigger { Property = UIElement.IsFocusedProperty, Value = true };
        focusTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, accent, "Bd"));
        _textBoxTemplate.Triggers.Add(mouseTrigger);
        _textBoxTemplate.Triggers.Add(focusTrigger);

        _textBoxStyle = new Style(typeof(TextBox));
        _textBoxStyle.Setters.Add(new Setter(TextBoxBase.SelectionBrushProperty, accent));
        _textBoxStyle.Setters.Add(new Setter(TextBoxBase.CaretBrushProperty, Brushes.White));
        _textBoxStyle.Setters.Add(new Setter(TemplateProperty, _textBoxTemplate));
        // Sealing makes the shared style read-only once built.
        _textBoxStyle.Seal();

        // --- controls ---
        var borderBrush = Application.Current?.TryFindResource("ControlBorder") as SolidColorBrush
                          ?? new SolidColorBrush(Color.FromRgb(58, 69, 80));
        var white = new SolidColorBrush(Color.FromRgb(200, 200, 200));
        InputText = new TextBox
        {
            Style = _textBoxStyle,
            Foreground = white,
            Background = new SolidColorBrush(Color.FromRgb(43, 48, 56)),
            BorderBrush = borderBrush,
            BorderThickness = new Thickness(1),
            VerticalContentAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Right,
            Padding = new Thickness(0, 0, 22, 0),
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            Text = "0.00"
        };

        InputText.GotFocus += InputText_GotFocus;
        InputText.LostFocus += InputText_LostFocus;
        InputText.PreviewTextInput += InputText_PreviewTextInput;
        InputText.PreviewKeyDown += InputText_PreviewKeyDown;
        InputText.PreviewMouseWheel += InputText_PreviewMouseWheel;

        // Overlaid on the right of the box in the same grid cell; the box's right padding of 22
        // keeps digits clear of it, and hit testing is off so clicks reach the box.
        var dbLabel = new TextBlock
        {
            Text = "dB",
            Foreground = new SolidColorBrush(Color.FromRgb(170, 170, 170)),
            FontSize = 10,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0),
            IsHitTestVisible = false
        };

        var grid = new Grid();
        grid.Children.Add(InputText);
        grid.Children.Add(dbLabel);
        Content = grid;
    }

    // --- dB helpers ---

    private double GetDb() => Volume / 100.0;

    /// <summary>
    /// Clamps, then snaps. Multiples of 0.25 are exact in binary, so db * 100 is a whole number and
    /// the cast loses nothing, e.g. 3.75 gives 375.
    /// </summary>
    private void SetDb(double db, bool debounce = false)
    {
        db = Math.Max(MinDb, Math.Min(MaxDb, db));
        db = Math.Round(db / StepDb) * StepDb;   // snap to grid
        int v = (int)(db * 100);
        InputText.Text = db.ToString("F2", CultureInfo.InvariantCulture);
        // Selecting all lets the next typed character replace the value.
        InputText.SelectAll();
        // Updating the baseline keeps a later LostFocus from counting this value as a new change.
        _focusedOldDb = db;
        Volume = v;
        VolumeSet?.Invoke(Channel, v);
        if (debounce)
        {
            _pendingDb = db;
            // Stop before Start restarts the 150 ms wait from this step.
            _stepTimer.Stop();
            _stepTimer.Start();
        }
        else
        {
            // Cancels any pending tick so it cannot send a stale value after this immediate
            // message.
            _stepTimer.Stop();
            Messenger.SendVolumeMessage(Channel);
        }
    }

    /// <summary>
    /// Runs from the timer tick; it reapplies the pending value to Volume and sends the delayed
    /// message.
    /// </summary>
    private void CommitDb(double db)
    {
        Volume = (int)(db * 100);
        Messenger.SendVolumeMessage(Channel);
    }

    // --- InputText events ---

    private void InputText_GotFocus(object sender, RoutedEventArgs e)
    {
        // The selection is posted at Input priority so it runs after the input that gave focus is
        // processed, which could otherwise reset it.
        _focusedOldDb = GetDb();
        InputText.Dispatcher.BeginInvoke(new Action(() => InputText.SelectAll()),
            DispatcherPriority.Input);
    }

    private void InputText_LostFocus(object sender, RoutedEventArgs e)
    {
        // Text the filter allows but that does not parse, such as "-" or ".", takes the else
        // branch.
        if (double.TryParse(InputText.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double val))
        {
            val = Math.Max(MinDb, Math.Min(MaxDb, val));
            val = Math.Round(val / StepDb) * StepDb;  // snap to grid
            // Stops a pending debounced commit. This handler already holds the final value, and
            // the timer would otherwise commit _pendingDb, which may be stale. A step still
            // pending has not been sent yet, so it counts as a change here.
            bool stepPending = _stepTimer.IsEnabled;
            _stepTimer.Stop();
            // The 0.001 tolerance absorbs floating-point error in the comparison. When the value
            // is unchanged and no step is pending, Volume and VolumeSet are still refreshed, but
            // no message goes out.
            bool changed = stepPending || Math.Abs(val - _focusedOldDb) > 0.001;
            // Like SetDb, the snapped value times 100 is exact, so the cast does not truncate.
            int v = (int)(val * 100);
            InputText.Text = val.ToString("F2", CultureInfo.InvariantCulture);
            Volume = v;
            VolumeSet?.Invoke(Channel, v);
            if (changed)
                Messenger.SendVolumeMessage(Channel);
        }
        else
        {
            // Unparsable text is thrown away and the current Volume shown again.
            InputText.Text = GetDb().ToString("F2", CultureInfo.InvariantCulture);
        }
    }

    private void InputText_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        var tb = (TextBox)sender;
        // Builds the text as it would read once the input replaces the selection, then rejects it
        // unless it is an optional minus, digits, an optional point and digits. "1.5" passes but
        // "1.5." does not.
        string full = tb.Text.Substring(0, tb.SelectionStart) + e.Text + tb.Text.Substring(tb.SelectionStart + tb.SelectionLength);
        e.Handled = !Regex.IsMatch(full, @"^-?[0-9]*\.?[0-9]*$");
    }

    private void InputText_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Up:
                // Steps from Volume, not from the text, so unsubmitted typing is dropped.
                SetDb(GetDb() + StepDb, true);
                e.Handled = true;
                break;
            case Key.Down:
                SetDb(GetDb() - StepDb, true);
                e.Handled = true;
                break;
            case Key.Return:
                // Enter applies at once with no debounce; unparsable text is left as it is, and
                // the key is consumed either way.
                if (double.TryParse(InputText.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double val))
                    SetDb(val);
                e.Handled = true;
                break;
            case Key.Left:
                // Left and Right move focus rather than the caret, which fires LostFocus and
                // commits the text.
                InputText.MoveFocus(new TraversalRequest(FocusNavigationDirection.Previous));
                e.Handled = true;
                break;
            case Key.Right:
                InputText.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                e.Handled = true;
                break;
        }
    }

    private void InputText_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // One 0.25 dB step per wheel event, whatever the size of Delta.
        SetDb(GetDb() + (e.Delta > 0 ? StepDb : -StepDb), true);
        e.Handled = true;
    }
}
