/*
 * Help window that shows a fixed text reference of the recorded device tables and offers two shell
 * actions: opening a log folder under the user's roaming application data, and opening hyperlinks
 * with their default handler. The reference text is built once in the constructor. Failures from
 * either shell launch are caught and shown in message boxes, so they do not escape the event
 * handlers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;

namespace PlcAnalyzer.Views
{
    /// <summary>
    /// McpDetailedHelpWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class McpDetailedHelpWindow : Window
    {
        public McpDetailedHelpWindow(string dbPath)
        {
            InitializeComponent();

            // テーブル情報を表示
            TableInfoTextBox.Text = GenerateTableInfo();
        }

        /// <summary>
        /// Builds plain text in two groups, hex-addressed X, Y, B, W and decimal-addressed M, T, L,
        /// D, ZR, listing each table's columns and an example. Bit tables pack 16 or 10 bits per
        /// row. For example, X13 is decimal 19 and falls in the row whose StartAddress is 16 (hex
        /// 10), so its bit is (Bits16Value &gt;&gt; 3) &amp; 1.
        /// </summary>
        private string GenerateTableInfo()
        {
            var sb = new StringBuilder();
            sb.AppendLine("【テーブル構造】Claude に質問する際の参考情報");
            sb.AppendLine();

            sb.AppendLine("■ 16進数アドレスデバイス (X, Y, B, W) - アドレスは16進数");
            sb.AppendLine("  Plc_X, Plc_Y, Plc_B: ビットデバイス（16ビット単位で記録）");
            sb.AppendLine("    カラム: Id, StartAddress(10進), EndAddress(10進),");
            sb.AppendLine("           StartAddressHex(16進), EndAddressHex(16進), Bits16Value(INTEGER), SampleTime");
            sb.AppendLine("    例: X10～X1F → StartAddressHex='10', Bits16Value=ビット値");
            sb.AppendLine("    ビット抽出: (Bits16Value >> (アドレス - StartAddress)) & 1");
            sb.AppendLine();
            sb.AppendLine("  Plc_W: ワードデバイス（1ワード単位で記録）");
            sb.AppendLine("    カラム: Id, StartAddress(10進), EndAddress(10進),");
            sb.AppendLine("           StartAddressHex(16進), EndAddressHex(16進),");
            sb.AppendLine("           WordsPacked, WordsText, WordsAscii, SampleTime");
            sb.AppendLine("    例: W100 → StartAddressHex='100'");
            sb.AppendLine();

            sb.AppendLine("■ 10進数アドレスデバイス (M, T, L, D, ZR) - アドレスは10進数");
            sb.AppendLine("  Plc_M, Plc_T, Plc_L: ビットデバイス（10ビット単位で記録）");
            sb.AppendLine("    カラム: Id, StartAddress, EndAddress, Bits10Value, Bits10Text, SampleTime");
            sb.AppendLine("    例: M0～M9 → StartAddress=0, EndAddress=9");
            sb.AppendLine();
            sb.AppendLine("  Plc_D, Plc_ZR: ワードデバイス（1ワード単位で記録）");
            sb.AppendLine("    カラム: Id, StartAddress, EndAddress, WordsPacked, WordsText, WordsAscii, SampleTime");
            sb.AppendLine("    例: D100 → StartAddress=100");
            sb.AppendLine();

            sb.AppendLine("※ SampleTime は 'yyyy-MM-dd HH:mm:ss.fff' 形式");
            sb.AppendLine("※ 16進数デバイス(X,Y,B,W)はStartAddressHex/EndAddressHexカラムを使用してください");

            return sb.ToString();
        }

        private void OpenLogFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Tries the logs subfolder first, falls back to its parent folder with an
                // explanatory message, and only warns when neither folder exists.
                string logFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                logFolder = Path.Combine(logFolder, "Claude", "logs");

                if (Directory.Exists(logFolder))
                {
                    // explorer.exe receives the folder path as its argument; an exception from
                    // Process.Start is reported by the catch below.
                    Process.Start("explorer.exe", logFolder);
                }
                else
                {
                    string claudeFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Claude");
                    if (Directory.Exists(claudeFolder))
                    {
                        Process.Start("explorer.exe", claudeFolder);
                        MessageBox.Show(
                            $"logsフォルダが見つかりませんでした。\nClaudeフォルダを開きました。\n\n" +
                            $"Claude Desktopを一度起動すると、logsフォルダが作成されます。",
                            "情報",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                    else
                    {
                        MessageBox.Show(
                            $"Claude Desktopの設定フォルダが見つかりません。\n\n" +
                            $"{claudeFolder}\n\n" +
                            $"Claude Desktopがインストールされているか確認してください。",
                            "フォルダが見つかりません",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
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

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            try
            {
                // UseShellExecute = true makes the OS open the URI with its registered handler; on
                // .NET Core the flag defaults to false, and a plain URL then cannot be started as
                // a process.
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                // The event is marked handled only after a successful launch; on failure it stays
                // unhandled and the error message is shown.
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
