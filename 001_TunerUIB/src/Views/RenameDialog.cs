/*
 * Shows a borderless scrollable dialog with two columns of 16 text boxes, one for input and one
 * for output channel names. Each box is saved when it loses focus. On save the text is cut to at
 * most 10 UTF-8 bytes, written into the repository's name collection, and sent as a rename
 * message. The message carries 0 for an input channel and 1 for an output channel.
 */
using System;
using System.Collections.ObjectModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Tuner.UI.B;
using Tuner.UI.B.ViewModels;
using Tuner.Core;
using Tuner.Core.Models;

namespace Tuner.UI.B.Views;

/// <summary>
/// 通道重命名对话框（纯代码构建，无 XAML 依赖）。
/// 左列 = 输入通道，右列 = 输出通道，每行 TextBox + LostFocus 保存。
/// 输入限制：最多 10 字节 UTF-8。
/// </summary>
public class RenameDialog : Window
{
    private static readonly Color BgColor      = Color.FromRgb(0x1e, 0x22, 0x28);
    private static readonly Color BorderColor  = Color.FromRgb(0x3a, 0x45, 0x50);
    private static readonly Color TextBgColor  = Color.FromRgb(0x2b, 0x30, 0x38);
    private static readonly Color LabelColor   = Color.FromRgb(0xaa, 0xaa, 0xaa);

    private const int MaxBytes = 10;

    public RenameDialog()
    {
        Title = "";
        Width = 650;
        SizeToContent = SizeToContent.Height;
        // MaxHeight caps the size-to-content height; past 600 the ScrollViewer below scrolls the
        // rows.
        MaxHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        WindowStyle = WindowStyle.None;
        Background = new SolidColorBrush(BgColor);

        var repo = Repository.Instance;

        // 双列
        var grid = new Grid { Margin = new Thickness(16) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        // names must hold at least count (16) entries, since the rows index names[0..15] directly.
        var inputPanel = BuildRenamePanel("输入通道", 16, repo.InputNames, (idx, text) =>
        {
            repo.InputNames[idx] = text;
            Messenger.SendRenameMessage(0, idx);
        });
        Grid.SetColumn(inputPanel, 0);
        grid.Children.Add(inputPanel);

        var outputPanel = BuildRenamePanel("输出通道", 16, repo.OutputNames, (idx, text) =>
        {
            repo.OutputNames[idx] = text;
            Messenger.SendRenameMessage(1, idx);
        });
        Grid.SetColumn(outputPanel, 2);
        grid.Children.Add(outputPanel);

        var scroll = new ScrollViewer { Content = grid };

        Content = new Border
        {
            BorderBrush = new SolidColorBrush(BorderColor),
            BorderThickness = new Thickness(1),
            Child = scroll,
        };
    }

    private static StackPanel BuildRenamePanel(string title, int count,
        ObservableCollection<string> names, Action<int, string> onSave)
    {
        var panel = new StackPanel { Margin = new Thickness(8) };

        panel.Children.Add(new TextBlock
        {
            Text = title,
            Foreground = Brushes.White,
            FontWeight = FontWeights.Bold,
            FontSize = 13,
            Margin = new Thickness(0, 0, 0, 8),
        });

        for (int i = 0; i < count; i++)
        {
            // A per-iteration copy of i; the lambda would otherwise capture the shared loop
            // variable and see its final value, 16.
            int idx = i;
            var rowPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
            rowPanel.Children.Add(new TextBlock
            {
                Text = $"{i + 1}",
                Width = 24,
                Foreground = new SolidColorBrush(LabelColor),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
            });
            var textBox = new TextBox
            {
                Text = names[i],
                Width = 120,
                MaxLength = MaxBytes,
                Background = new SolidColorBrush(TextBgColor),
                Foreground = Brushes.White,
                BorderBrush = new SolidColorBrush(BorderColor),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(4, 2, 4, 2),
                FontSize = 12,
            };
            // Fires on every focus loss, so the name is saved and a rename message is sent even
            // when the text did not change.
            textBox.LostFocus += (s, _) =>
            {
                string newText = TruncateUtf8(((TextBox)s).Text, MaxBytes);
                onSave(idx, newText);
            };
            rowPanel.Children.Add(textBox);
            panel.Children.Add(rowPanel);
        }

        return panel;
    }

    /// <summary>截断字符串使其不超过 maxBytes 字节的 UTF-8 编码。</summary>
    public static string TruncateUtf8(string s, int maxBytes)
    {
        var bytes = Encoding.UTF8.GetBytes(s);
        // Strings already within the limit are returned as they are.
        if (bytes.Length <= maxBytes) return s;
        // 逐步截断直到符合
        int len = maxBytes;
        while (len > 0 && (bytes[len] & 0xC0) == 0x80) len--;
        return Encoding.UTF8.GetString(bytes, 0, len);
    }
}
