using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Tuner.Core.Converters;

namespace Tuner.UI.B.Controls;

public partial class DelayControl
{
    // ─── ConvertBack ──────────────────────────────────────────────────────────

    private static readonly DelayToMsConverter _msConv = new();
    private static readonly DelayToCmConverter _cmConv = new();

    // ─── Property Change ─────────────────────────────────────────────────────

    private static void OnChannelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var c = (DelayControl)d;
        // The null check covers property changes that arrive before BuildContent has created the
        // label.
        if (c._channelLabel != null) c._channelLabel.Text = e.NewValue.ToString();
    }

    private static void OnDelayChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var c = (DelayControl)d;
        // ms TextBox 更新（IsFocused でない場合のみ）
        if (c.MsTextBox != null && !c.MsTextBox.IsFocused)
            c.MsTextBox.Text = _msConv.Convert(e.NewValue, typeof(string), null, null)?.ToString() ?? "0.00";
        // cm TextBox 更新（cmはIsReadOnlyなので常に更新してよい）
        if (c._cmTextBox != null)
            c._cmTextBox.Text = _cmConv.Convert(e.NewValue, typeof(string), null, null)?.ToString() ?? "0.0";
    }

    private static void OnIsLinkedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var c = (DelayControl)d;
        if (c._linkCheckBox != null) c._linkCheckBox.IsChecked = (bool)e.NewValue;
    }

    // ─── Button Handlers (+-) ────────────────────────────────────────────────

    private void Step(int delta)
    {
        // StepCommand で直接ステップ適用（Delayバインドを詰まらせない）
        StepCommand?.Execute(Tuple.Create(Index, delta));
        // MsTextBox を即時上書き（MouseWheelで見えない時にも見えくする）
        BindingOperations.GetBindingExpression(this, DelayProperty)?.UpdateTarget();
        // Steps write the text box directly because OnDelayChanged skips the box while it has
        // focus, which is the case during arrow keys or the wheel. Resetting _focusedOldValue
        // keeps a later LostFocus from treating the stepped value as a typed change.
        if (MsTextBox != null)
        {
            MsTextBox.Text = _msConv.Convert(Delay, typeof(string), null, null)?.ToString() ?? "0.00";
            _focusedOldValue = MsTextBox.Text;
        }
        if (_cmTextBox != null)
            _cmTextBox.Text = _cmConv.Convert(Delay, typeof(string), null, null)?.ToString() ?? "0.0";
        // Restarting the timer makes a burst of steps end in one CommitCommand, sent 150 ms after
        // the last step.
        _stepTimer.Stop();
        _stepTimer.Start();
    }

    private void AddButton_Click(object sender, RoutedEventArgs e) => Step(1);

    private void SubButton_Click(object sender, RoutedEventArgs e) => Step(-1);

    private void MsTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Up) { Step(1); e.Handled = true; }
        else if (e.Key == Key.Down) { Step(-1); e.Handled = true; }
        else if (e.Key == Key.Left)
        {
            // Left and Right move focus to the neighbouring control, so caret movement inside the
            // box is not available by keyboard.
            MsTextBox.MoveFocus(new TraversalRequest(FocusNavigationDirection.Previous));
            e.Handled = true;
        }
        else if (e.Key == Key.Right)
        {
            MsTextBox.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            e.Handled = true;
        }
    }

    private void MsTextBox_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Any upward wheel delta, whatever its size, counts as one step up. Zero or negative
        // counts as one step down.
        Step(e.Delta > 0 ? 1 : -1);
        e.Handled = true;
    }

    // ─── Link CheckBox ───────────────────────────────────────────────────────

    private void LinkCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // A null (indeterminate) check state is treated as unchecked.
        var newVal = _linkCheckBox.IsChecked ?? false;
        IsLinked = newVal;
        // IsLinked is set before SelectCommand runs, so a two-way binding already holds the new
        // state when the command runs. Setting IsLinked from outside re-enters here through the
        // Checked and Unchecked handlers.
        SelectCommand?.Execute(Tuple.Create(Index, newVal));
    }

    // ─── MsTextBox Commit ────────────────────────────────────────────────────

    private void CommitMsTextBox(TextBox box)
    {
        // Unparsable text, such as an empty box or a lone dot that the input filter lets through,
        // is never sent on. The box is reset from the current Delay and no command runs.
        if (!double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
        {
            // バリデーション失敗：Delay の値から再計算
            box.Text = _msConv.Convert(Delay, typeof(string), null, null)?.ToString() ?? "0.00";
            return;
        }

        bool stepPending = _stepTimer.IsEnabled;
        _stepTimer.Stop();
        // Stopping the step timer first means a pending step commit cannot fire after this point,
        // so a step still pending is committed here instead. Otherwise, if the text equals the
        // value captured on focus or after the last step, there is nothing to commit.
        if (box.Text == _focusedOldValue && !stepPending) return;   // 変化なし → コマンド不要

        // ConvertBack で正確な int raw 値を取得
        var raw = _msConv.ConvertBack(box.Text, typeof(int), null, CultureInfo.InvariantCulture);
        // Delay changes only when ConvertBack returns an int. CommitCommand still runs after a
        // parsed value that did not convert.
        if (raw is int delay)
            Delay = delay;

        // The committed text becomes the reference, so the LostFocus that follows Enter does not
        // commit it again.
        _focusedOldValue = box.Text;
        CommitCommand?.Execute(Index);
    }

    private void MsTextBox_LostFocus(object sender, RoutedEventArgs e) =>
        CommitMsTextBox((TextBox)sender);

    private void MsTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return)
        {
            CommitMsTextBox((TextBox)sender);
            // Enter commits first. Clearing focus afterwards fires LostFocus, which finds the
            // committed text equal to _focusedOldValue and sends nothing more.
            Keyboard.ClearFocus();
        }
    }

    private void MsTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        var box = (TextBox)sender;
        // The text that would result from this input is built by replacing the selection with the
        // typed text. Only that full result is checked, so digits with at most one dot pass. Empty
        // text, "." and "5." also pass and are dealt with at commit.
        var newText = box.Text.Remove(box.SelectionStart, box.SelectionLength)
                              .Insert(box.SelectionStart, e.Text);
        e.Handled = !Regex.IsMatch(newText, @"^\d*\.?\d*$");
    }
}
