/*
 * Help window with two shell actions: opening a fixed log folder under the roaming application
 * data folder, and opening clicked hyperlinks in the default browser. Both handlers start the
 * target through the shell and catch any exception, showing it in an error message box so it never
 * escapes the WPF event handler.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Navigation;

namespace PlcAnalyzer.Views
{
    /// <summary>
    /// MCPトラブルシューティングガイドウィンドウ
    /// </summary>
    public partial class McpTroubleshootingWindow : Window
    {
        public McpTroubleshootingWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// ログフォルダを開く
        /// </summary>
        private void OpenLogFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Combines the per-user roaming application data folder (the %APPDATA% location)
                // with two fixed subfolder names; only existence is checked before opening.
                string logPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Claude", "logs");

                // A missing folder is reported as a warning rather than an error, with the full
                // path shown so the user can check it by hand.
                if (Directory.Exists(logPath))
                {
                    // UseShellExecute lets the shell open the directory in Explorer; without it
                    // Process.Start would try to run the folder path as an executable and fail.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = logPath,
                        UseShellExecute = true
                    });
                }
                else
                {
                    MessageBox.Show(
                        $"ログフォルダが見つかりません。\n\nパス: {logPath}\n\nClaude Desktopが一度も起動されていない可能性があります。",
                        "フォルダが見つかりません",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"フォルダを開けませんでした: {ex.Message}",
                    "エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// ハイパーリンククリック時にブラウザで開く
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // AbsoluteUri gives the full escaped link text, which the shell passes to the
                // default browser.
                Process.Start(new ProcessStartInfo
                {
                    FileName = e.Uri.AbsoluteUri,
                    UseShellExecute = true
                });
                // Set only after the process starts, so a failed start leaves the event unhandled
                // and falls through to the message box below.
                e.Handled = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"リンクを開けませんでした: {ex.Message}",
                    "エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }
}
