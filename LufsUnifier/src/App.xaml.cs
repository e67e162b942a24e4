using System.Windows;

namespace LufsUnifier;

/// <summary>
/// アプリケーション。起動時に MainWindow を開く（App.xaml の StartupUri）。
/// </summary>
public partial class App : Application
{
}
