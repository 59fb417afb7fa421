using System.Windows;

namespace PlcAnalyzer;

/// <summary>
/// アプリケーションの起動（StartupUri で MainWindow を開く）
/// </summary>
public partial class App : Application
{
}
