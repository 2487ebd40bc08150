using System.Windows;
using Tuner.Core;

namespace Tuner.App.Teltaro;

/// <summary>
/// 程序入口：启动时注册帧处理器并打开主窗口，退出时关闭串口。
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        SerialService.AutoRegisterHandlers();
        base.OnStartup(e);
        new MainWindow().Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        SerialService.Close();
        base.OnExit(e);
    }
}
