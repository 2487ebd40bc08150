/*
 * Asks for a six-digit connection password twice in a borderless dark window. On OK it sends the
 * value to the device as an integer through Messenger and closes. If the entries differ or are not
 * exactly six ASCII digits, it shows a DarkDialog notice and stays open.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Tuner.UI.B;
using Tuner.UI.B.ViewModels;
using Tuner.Core;

namespace Tuner.UI.B.Views;

/// <summary>远程密码设置对话框。输入 6 位数字密码。</summary>
public class PasswordDialog : Window
{
    private readonly PasswordBox _newPwd;
    private readonly PasswordBox _confirmPwd;

    public PasswordDialog()
    {
        Func<string, string> L = ChannelMenuHelper.L;
        Title = L("设置连接密码");
        Width = 320;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        WindowStyle = WindowStyle.None;
        Background = new SolidColorBrush(Color.FromRgb(0x1e, 0x22, 0x28));

        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = L("设置连接密码"), Foreground = Brushes.White, FontSize = 14, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 16) });
        panel.Children.Add(MakeLabel(L("输入新密码（6位数字）：")));
        // MaxLength caps typing at 6 characters, but the content is still checked on OK.
        _newPwd = new PasswordBox { MaxLength = 6, Margin = new Thickness(0, 0, 0, 12) };
        DarkDialog.ApplyPasswordBoxStyle(_newPwd);
        panel.Children.Add(_newPwd);
        panel.Children.Add(MakeLabel(L("确认密码：")));
        _confirmPwd = new PasswordBox { MaxLength = 6, Margin = new Thickness(0, 0, 0, 20) };
        DarkDialog.ApplyPasswordBoxStyle(_confirmPwd);
        panel.Children.Add(_confirmPwd);

        var btns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var okBtn = DarkDialog.MakeButton(L("确定"), true);
        okBtn.Click += OkButton_Click;
        var cancelBtn = DarkDialog.MakeButton(L("取消"), false);
        cancelBtn.Margin = new Thickness(8, 0, 0, 0);
        cancelBtn.Click += (_, _) => Close();
        btns.Children.Add(okBtn);
        btns.Children.Add(cancelBtn);
        panel.Children.Add(btns);

        Content = new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x3a, 0x45, 0x50)),
            BorderThickness = new Thickness(1),
            Child = panel,
        };
    }

    private static TextBlock MakeLabel(string text) => new()
    {
        Text = text,
        Foreground = new SolidColorBrush(Color.FromRgb(0xaa, 0xaa, 0xaa)),
        FontSize = 12,
        Margin = new Thickness(0, 0, 0, 6),
    };

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        Func<string, string> L = ChannelMenuHelper.L;
        // The mismatch check comes first, so two different invalid entries report the mismatch
        // rather than the format error.
        if (_newPwd.Password != _confirmPwd.Password)
        {
            DarkDialog.ShowInfo(this, L("两次输入的密码不一致！"), L("提示"));
            return;
        }
        // Only the characters '0'–'9' pass, not other Unicode digits. The value is sent as an int,
        // so "012345" goes out as 12345 and the leading zero is lost.
        if (_newPwd.Password.Length != 6 || _newPwd.Password.Any(c => c < '0' || c > '9') || !int.TryParse(_newPwd.Password, out int pwd))
        {
            DarkDialog.ShowInfo(this, L("密码必须为6位数字！"), L("提示"));
            return;
        }
        Messenger.SendPasswordMessage(pwd);
        Close();
    }
}
