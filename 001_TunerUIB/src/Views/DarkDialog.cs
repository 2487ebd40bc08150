/*
 * Builds modal dark-themed info and confirm windows in code instead of MessageBox. It also
 * supplies the shared button and PasswordBox styling that other dialogs reuse. ShowInfo and
 * ShowConfirm both call Build, which assembles a borderless window. ShowConfirm learns the result
 * through a callback that only the OK button runs.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Tuner.UI.B.ViewModels;

namespace Tuner.UI.B.Views;

/// <summary>桌面风格的深色提示/确认框，替代 MessageBox</summary>
internal static class DarkDialog
{
    private static readonly Color BgColor      = Color.FromRgb(0x1e, 0x22, 0x28);
    private static readonly Color PanelColor   = Color.FromRgb(0x2b, 0x30, 0x38);
    private static readonly Color BorderColor  = Color.FromRgb(0x3a, 0x45, 0x50);
    private static readonly Color CyanColor    = Color.FromRgb(0x09, 0x9e, 0xfc);
    private static readonly Color TextColor    = Color.FromRgb(0xdc, 0xdc, 0xdc);

    public static void ShowInfo(Window owner, string message, string title = "提示")
    {
        var dlg = Build(owner, title, message, confirm: false);
        dlg.ShowDialog();
    }

    public static bool ShowConfirm(Window owner, string message, string title = "确认")
    {
        // ShowDialog blocks until the window closes, so confirmed is read only after the user has
        // chosen. Cancel or any other close leaves it false.
        bool confirmed = false;
        var dlg = Build(owner, title, message, confirm: true, onConfirm: () => confirmed = true);
        dlg.ShowDialog();
        return confirmed;
    }

    private static Window Build(Window owner, string title, string message, bool confirm, Action? onConfirm = null)
    {
        // With WindowStyle None there is no system frame, so the Border set as Content below draws
        // the outline. SizeToContent lets the width float between 280 and 420.
        var dlg = new Window
        {
            Owner = owner,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            MinWidth = 280,
            MaxWidth = 420,
            Background = new SolidColorBrush(BgColor),
            ShowInTaskbar = false,
        };

        var panel = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };

        // 标题
        panel.Children.Add(new TextBlock
        {
            Text = title,
            Foreground = Brushes.White,
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 12),
        });

        // 分隔线
        panel.Children.Add(new Border
        {
            Height = 1,
            Background = new SolidColorBrush(BorderColor),
            Margin = new Thickness(0, 0, 0, 14),
        });

        // 消息
        panel.Children.Add(new TextBlock
        {
            Text = message,
            Foreground = new SolidColorBrush(TextColor),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 372,
            Margin = new Thickness(0, 0, 0, 20),
        });

        // 按钮行
        var btnRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
        };

        if (confirm)
        {
            var okBtn = MakeButton(ChannelMenuHelper.L("确定"), isPrimary: true);
            // onConfirm runs before Close, so the caller's flag is set by the time ShowDialog
            // returns.
            okBtn.Click += (_, _) => { onConfirm?.Invoke(); dlg.Close(); };
            btnRow.Children.Add(okBtn);

            var cancelBtn = MakeButton(ChannelMenuHelper.L("取消"), isPrimary: false);
            cancelBtn.Margin = new Thickness(8, 0, 0, 0);
            cancelBtn.Click += (_, _) => dlg.Close();
            btnRow.Children.Add(cancelBtn);
        }
        else
        {
            var okBtn = MakeButton(ChannelMenuHelper.L("确定"), isPrimary: true);
            okBtn.Click += (_, _) => dlg.Close();
            btnRow.Children.Add(okBtn);
        }

        panel.Children.Add(btnRow);

        dlg.Content = new Border
        {
            BorderBrush = new SolidColorBrush(BorderColor),
            BorderThickness = new Thickness(1),
            Child = panel,
        };

        return dlg;
    }

    public static Button MakeButton(string text, bool isPrimary)
    {
        var btn = new Button
        {
            Content = text,
            Width = 80,
            Height = 30,
            FontSize = 13,
            Cursor = Cursors.Hand,
        };
        btn.Background  = new SolidColorBrush(isPrimary ? CyanColor : PanelColor);
        btn.Foreground  = Brushes.White;
        btn.BorderBrush = new SolidColorBrush(isPrimary ? CyanColor : BorderColor);
        btn.BorderThickness = new Thickness(1);

        // 无边框样式
        var template = new ControlTemplate(typeof(Button));
        var factory = new FrameworkElementFactory(typeof(Border));
        // Background and BorderBrush are bound to the button through TemplatedParent, so the
        // brushes set on btn above, or changed later, show through the template. Border thickness
        // is fixed at 1 in the template.
        factory.SetBinding(Border.BackgroundProperty,
            new Binding("Background") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
        factory.SetBinding(Border.BorderBrushProperty,
            new Binding("BorderBrush") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
        factory.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        factory.SetValue(Border.CornerRadiusProperty, new CornerRadius(2));
        // Centers the Content text inside the 80×30 button.
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        factory.AppendChild(content);
        template.VisualTree = factory;
        btn.Template = template;

        return btn;
    }

    /// <summary>对 PasswordBox 应用与其他控件一致的深色背景和边框。</summary>
    public static void ApplyPasswordBoxStyle(PasswordBox pb)
    {
        pb.Background = new SolidColorBrush(PanelColor);
        pb.Foreground = Brushes.White;
        pb.BorderBrush = new SolidColorBrush(BorderColor);
        pb.BorderThickness = new Thickness(1);
        pb.Padding = new Thickness(6, 4, 6, 4);
        pb.FontSize = 13;
    }
}
