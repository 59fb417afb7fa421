/*
 * Builds a combined SQLite database from the PLC device logs and produces the MCP server JSON and
 * a Claude prompt that point at it. The constructor works out a database directory from the given
 * path, creates a DatabaseService and a DatabaseMergeService on it, and subscribes to the merge
 * service's progress and status events. The merge button reads the device-type checkboxes and a
 * time range, then awaits MergeAllAsync with a cancellation token. The _isMerging flag and the
 * token source are shared with OnClosing, so closing the window during a merge can cancel it. The
 * dark theme dictionary is taken out of the application resources before the XAML loads and is put
 * back in OnClosed.
 */
#pragma warning disable CS1591

namespace PlcAnalyzer.Views {
    using PlcAnalyzer.Database;
    using PlcAnalyzer.Services;
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Navigation;
    
    
    /// <summary>
    /// McpSetupWindow
    /// </summary>
    public partial class McpSetupWindow : System.Windows.Window {

        private readonly DatabaseService _databaseService;

        private readonly DatabaseMergeService _mergeService;

        /// <summary>
        /// Exists only while a merge runs. It is created per merge, then disposed and set to null
        /// in the merge handler's finally block, and OnClosing cancels it if the window closes
        /// mid-merge.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        /// <summary>
        /// Blocks a second merge from starting and tells OnClosing whether to ask before closing.
        /// </summary>
        private bool _isMerging;

        /// <summary>
        /// Empty until InitializeDisplay sets it. It feeds the merge target, the overwrite check,
        /// the cancel cleanup and the generated JSON.
        /// </summary>
        private string _outputDbPath = "";

        /// <summary>
        /// Holds the dictionary taken out by RemoveDarkTheme so RestoreDarkTheme can add it back;
        /// null when nothing was removed or it has already been restored.
        /// </summary>
        private ResourceDictionary _removedDarkTheme;

        public McpSetupWindow(string dbPath) {
            // Runs before InitializeComponent, so the window's resources are looked up while the
            // dark dictionary is absent.
            RemoveDarkTheme();
            InitializeComponent();
            string databaseDirectory;
            // dbPath may be an existing file, an existing folder or a path that does not exist. An
            // existing file or a missing path uses its parent directory, and a folder is used as
            // is. The "." fallback covers GetDirectoryName returning null, as it does for a root
            // path.
            if (File.Exists(dbPath)) {
                databaseDirectory = Path.GetDirectoryName(dbPath) ?? ".";
            }
            else if (Directory.Exists(dbPath)) {
                databaseDirectory = dbPath;
            }
            else {
                databaseDirectory = Path.GetDirectoryName(dbPath) ?? ".";
            }
            _databaseService = new DatabaseService(databaseDirectory, true);
            _mergeService = new DatabaseMergeService(_databaseService);
            // The handlers marshal onto the UI thread themselves, and OnClosed detaches them.
            _mergeService.ProgressChanged += OnProgressChanged;
            _mergeService.StatusChanged += OnStatusChanged;
            InitializeDisplay();
        }

        private void InitializeDisplay() {
            // デフォルトの出力先: データベースディレクトリ内
            _outputDbPath = Path.Combine(_databaseService.DatabaseDirectory, "PlcDeviceLog_Combined.db");
            OutputPathTextBox.Text = _outputDbPath;
            
            // デフォルトの期間: 過去7日間
            StartDatePicker.SelectedDate = DateTime.Today.AddDays(-7);
            EndDatePicker.SelectedDate = DateTime.Today;
            // Runs after the default path is set, so the JSON box shows that path from the start.
            UpdateJsonConfig();
        }

        private void TimeFilterComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
            // The handler can fire while InitializeComponent is still building the controls,
            // before CustomDatePanel is assigned.
            if (CustomDatePanel == null)
                return;
            var selectedIndex = TimeFilterComboBox.SelectedIndex;
            // Index 6 is the custom-range entry, the same index GetTimeFilter sends to
            // GetCustomDateRange.
            CustomDatePanel.Visibility = selectedIndex == 6 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Returns the checked codes in a fixed order. The list is empty when nothing is checked,
        /// and MergeButton_Click rejects an empty list.
        /// </summary>
        private System.Collections.Generic.List<string> GetSelectedDeviceTypes() {
            var types = new System.Collections.Generic.List<string>();
            if (ChkDeviceX.IsChecked == true) types.Add("X");
            if (ChkDeviceY.IsChecked == true) types.Add("Y");
            if (ChkDeviceB.IsChecked == true) types.Add("B");
            if (ChkDeviceM.IsChecked == true) types.Add("M");
            if (ChkDeviceL.IsChecked == true) types.Add("L");
            if (ChkDeviceW.IsChecked == true) types.Add("W");
            if (ChkDeviceD.IsChecked == true) types.Add("D");
            if (ChkDeviceZR.IsChecked == true) types.Add("ZR");
            return types;
        }

        /// <summary>
        /// A null bound means that side is open. The preset ranges count back from DateTime.Now
        /// when this is called and leave the end open. Index 0 and any unknown index give the full
        /// period.
        /// </summary>
        private (DateTime? start, DateTime? end) GetTimeFilter() {
            var selectedIndex = TimeFilterComboBox.SelectedIndex;
            var now = DateTime.Now;
            return selectedIndex switch {
                0 => (null, null), // 全期間
                1 => (now.AddHours(-1), null), // 過去1時間
                2 => (now.AddHours(-6), null), // 過去6時間
                3 => (now.AddHours(-24), null), // 過去24時間
                4 => (now.AddDays(-7), null), // 過去1週間
                5 => (now.AddDays(-30), null), // 過去1か月
                6 => GetCustomDateRange(), // 期間指定
                _ => (null, null)
            };
        }

        private (DateTime? start, DateTime? end) GetCustomDateRange() {
            DateTime? start = null;
            DateTime? end = null;
            if (StartDatePicker.SelectedDate.HasValue) {
                // A parseable time is added to the picked day, so "08:30" gives 08:30 on that day.
                // Text that does not parse falls back to midnight.
                if (TimeSpan.TryParse(StartTimeTextBox.Text, out var startTime)) {
                    start = StartDatePicker.SelectedDate.Value.Date + startTime;
                }
                else {
                    start = StartDatePicker.SelectedDate.Value.Date;
                }
            }
            if (EndDatePicker.SelectedDate.HasValue) {
                if (TimeSpan.TryParse(EndTimeTextBox.Text, out var endTime)) {
                    end = EndDatePicker.SelectedDate.Value.Date + endTime;
                }
                else {
                    // With no parseable end time, the end is the last second of the picked day
                    // (23:59:59), so that whole day is included. An unpicked date leaves its bound
                    // null.
                    end = EndDatePicker.SelectedDate.Value.Date.AddDays(1).AddSeconds(-1);
                }
            }
            return (start, end);
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e) {
            var saveDialog = new SaveFileDialog {
                Filter = "SQLite Database|*.db",
                DefaultExt = ".db",
                FileName = "PlcDeviceLog_Combined.db",
                InitialDirectory = _databaseService.DatabaseDirectory
            };
            // The path and JSON change only when the dialog is confirmed; cancelling keeps the
            // previous path.
            if (saveDialog.ShowDialog() == true) {
                _outputDbPath = saveDialog.FileName;
                OutputPathTextBox.Text = _outputDbPath;
                UpdateJsonConfig();
            }
        }

        private async void MergeButton_Click(object sender, RoutedEventArgs e) {
            // Checks run in order: re-entry, empty path, no device types, then confirmation to
            // overwrite an existing file. Any failed check returns before the UI is locked.
            if (_isMerging)
                return;
            if (string.IsNullOrWhiteSpace(_outputDbPath)) {
                MessageBox.Show("出力先ファイルを指定してください。", "エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var selectedTypes = GetSelectedDeviceTypes();
            if (selectedTypes.Count == 0) {
                MessageBox.Show("少なくとも1つのデバイスタイプを選択してください。", "エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (File.Exists(_outputDbPath)) {
                var result = MessageBox.Show("ファイルが既に存在します。上書きしますか？\n\n" + _outputDbPath, "確認", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result != MessageBoxResult.Yes)
                    return;
            }
            // The UI is locked before the await, and the finally block unlocks it whatever the
            // outcome.
            _isMerging = true;
            MergeButton.IsEnabled = false;
            BrowseButton.IsEnabled = false;
            MergeProgressBar.Visibility = Visibility.Visible;
            MergeProgressBar.Value = 0;
            MergeStatusText.Text = "結合中...";
            _cancellationTokenSource = new CancellationTokenSource();
            try {
                var (timeStart, timeEnd) = GetTimeFilter();
                var options = new MergeOptions {
                    DeviceTypes = selectedTypes,
                    StartTime = timeStart,
                    EndTime = timeEnd,
                    IncludeAlertRules = ChkAlertRules.IsChecked == true,
                    IncludeAlertLogs = ChkAlertLogs.IsChecked == true,
                    IncludeDeviceComments = ChkDeviceComments.IsChecked == true
                };
                // Progress and status events raised during this await reach OnProgressChanged and
                // OnStatusChanged.
                var result = await _mergeService.MergeAllAsync(_outputDbPath, options, _cancellationTokenSource.Token);
                if (result.Success) {
                    // Bytes are converted to megabytes, so 5,242,880 bytes shows as 5.0 MB.
                    var fileSizeMB = result.FileSize / 1024.0 / 1024.0;
                    MergeStatusText.Text = $"完了! {result.TotalRecords:N0}件, {fileSizeMB:F1}MB";
                    MergeProgressBar.Value = 100;
                    UpdateJsonConfig();
                    MessageBox.Show(
                        $"結合が完了しました！\n\n" +
                        $"総レコード数: {result.TotalRecords:N0}\n" +
                        $"ファイルサイズ: {fileSizeMB:F1} MB\n" +
                        $"処理時間: {result.ElapsedTime.TotalSeconds:F1} 秒\n\n" +
                        $"次にStep2以降を実行してください。",
                        "結合完了",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else {
                    MergeStatusText.Text = "エラー: " + result.ErrorMessage;
                    MessageBox.Show("結合処理に失敗しました。\n\n" + result.ErrorMessage, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (OperationCanceledException) {
                MergeStatusText.Text = "キャンセルされました";
                // Removes the partial database together with the SQLite -wal and -shm side files
                // beside it. Errors here are swallowed so the cancelled status stays on screen.
                try {
                    if (File.Exists(_outputDbPath)) {
                        File.Delete(_outputDbPath);
                    }
                    var walPath = _outputDbPath + "-wal";
                    var shmPath = _outputDbPath + "-shm";
                    if (File.Exists(walPath)) File.Delete(walPath);
                    if (File.Exists(shmPath)) File.Delete(shmPath);
                }
                catch { }
            }
            catch (Exception ex) {
                MergeStatusText.Text = "エラー: " + ex.Message;
                MessageBox.Show("予期しないエラーが発生しました。\n\n" + ex.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally {
                _isMerging = false;
                MergeButton.IsEnabled = true;
                BrowseButton.IsEnabled = true;
                // Setting the field to null after disposing keeps OnClosing and OnClosed from
                // calling Cancel on a disposed source, which would throw ObjectDisposedException.
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;
            }
        }

        private void OnProgressChanged(int current, int total, string fileName) {
            // Invoke runs the update on the UI thread and blocks the raising thread until it is
            // done. This lets the event come from a background thread.
            Dispatcher.Invoke(() => {
                // The check avoids dividing by zero. current is shown plus one, so current 2 of
                // total 5 sets the bar to 40% and the text to (3/5).
                if (total > 0) {
                    MergeProgressBar.Value = (double)current / total * 100;
                }
                MergeStatusText.Text = $"処理中: {fileName} ({current + 1}/{total})";
            });
        }

        private void OnStatusChanged(string status) {
            // Marshalled for the same reason as OnProgressChanged.
            Dispatcher.Invoke(() => {
                MergeStatusText.Text = status;
            });
        }

        private void UpdateJsonConfig() {
            // Backslashes are doubled so a Windows path becomes a valid JSON string; C:\data\x.db
            // is written as C:\\data\\x.db.
            var escapedPath = _outputDbPath.Replace("\\", "\\\\");
            var json = new System.Text.StringBuilder();
            json.AppendLine("{");
            json.AppendLine("  \"mcpServers\": {");
            json.AppendLine("    \"plc-Combined\": {");
            // The generated entry runs npx with -y and mcp-server-sqlite-npx, and passes the
            // combined database path as the last argument.
            json.AppendLine("      \"command\": \"npx\",");
            json.AppendLine("      \"args\": [");
            json.AppendLine("        \"-y\",");
            json.AppendLine("        \"mcp-server-sqlite-npx\",");
            json.AppendLine($"        \"{escapedPath}\"");
            json.AppendLine("      ]");
            json.AppendLine("    }");
            json.AppendLine("  }");
            json.AppendLine("}");
            JsonConfigTextBox.Text = json.ToString();
        }

        private void CopyConfig_Click(object sender, RoutedEventArgs e) {
            try {
                // A missing file only triggers a warning, and the user can still copy. Clipboard
                // errors fall to the catch block.
                if (!File.Exists(_outputDbPath)) {
                    var result = MessageBox.Show(
                        "結合DBファイルがまだ作成されていません。\n\n" +
                        "先にStep1で「結合実行」を行ってください。\n" +
                        "それでもコピーしますか？",
                        "確認",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);
                    if (result != MessageBoxResult.Yes)
                        return;
                }
                Clipboard.SetText(JsonConfigTextBox.Text);
                MessageBox.Show("MCP設定をクリップボードにコピーしました。\n\nclaude_desktop_config.json に貼り付けてください。", "コピー完了", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) {
                MessageBox.Show("コピーに失敗しました: " + ex.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ShowTroubleshooting_Click(object sender, RoutedEventArgs e) {
            // Setting the owner keeps the modal dialog centred over this window and tied to it.
            var troubleshootingWindow = new McpTroubleshootingWindow {
                Owner = this
            };
            troubleshootingWindow.ShowDialog();
        }

        private void CopyPrompt_Click(object sender, RoutedEventArgs e) {
            try {
                // Clipboard errors, like those in CopyConfig_Click, are reported and not rethrown.
                var prompt = GenerateClaudePrompt();
                Clipboard.SetText(prompt);
                MessageBox.Show("Claude用プロンプトをクリップボードにコピーしました。\n\nClaude Desktopの新しいチャットに貼り付けてください。", "コピー完了", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) {
                MessageBox.Show("コピーに失敗しました: " + ex.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns fixed Japanese markdown that describes the tables, address search patterns and
        /// sample SQL. It never reads the database, so the text does not change when the merged
        /// schema changes.
        /// </summary>
        private string GenerateClaudePrompt() {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("以下のPLCデバイスログデータベース（結合DB）に対してSQLを実行できます。");
            sb.AppendLine();
            sb.AppendLine("## テーブル構造");
            sb.AppendLine();
            sb.AppendLine("### Plc_W (ワードデバイス - 16進アドレス)");
            sb.AppendLine("| カラム | 型 | 説明 |");
            sb.AppendLine("|--------|----|----|");
            sb.AppendLine("| StartAddress | INTEGER | アドレス（10進数、範囲検索用） |");
            sb.AppendLine("| StartAddressHex | TEXT | アドレス（16進表記、単一検索用、例: \"100\", \"A0\"） |");
            sb.AppendLine("| WordsText | TEXT | 値（数値文字列） |");
            sb.AppendLine("| SampleTime | TEXT | 記録時刻（yyyy-MM-dd HH:mm:ss.fff） |");
            sb.AppendLine();
            sb.AppendLine("### Plc_D, Plc_ZR (ワードデバイス - 10進アドレス)");
            sb.AppendLine("| カラム | 型 | 説明 |");
            sb.AppendLine("|--------|----|----|");
            sb.AppendLine("| StartAddress | INTEGER | アドレス（10進数） |");
            sb.AppendLine("| WordsText | TEXT | 値（数値文字列） |");
            sb.AppendLine("| SampleTime | TEXT | 記録時刻 |");
            sb.AppendLine();
            sb.AppendLine("### Plc_X, Plc_Y, Plc_B (ビットデバイス - 16進アドレス、16ビット単位)");
            sb.AppendLine("| カラム | 型 | 説明 |");
            sb.AppendLine("|--------|----|----|");
            sb.AppendLine("| StartAddress | INTEGER | 開始アドレス（16単位） |");
            sb.AppendLine("| StartAddressHex | TEXT | 開始アドレス（16進表記） |");
            sb.AppendLine("| Bits16Value | INTEGER | 16ビット分の値（0-65535） |");
            sb.AppendLine("| SampleTime | TEXT | 記録時刻 |");
            sb.AppendLine();
            // The bit offset is the requested address minus the row's StartAddress, and it is
            // shifted out of Bits16Value.
            sb.AppendLine("ビット抽出: `(Bits16Value >> (アドレス - StartAddress)) & 1`");
            sb.AppendLine();
            sb.AppendLine("### Plc_M, Plc_L (ビットデバイス - 10進アドレス、10ビット単位)");
            sb.AppendLine("| カラム | 型 | 説明 |");
            sb.AppendLine("|--------|----|----|");
            sb.AppendLine("| StartAddress | INTEGER | 開始アドレス |");
            sb.AppendLine("| Bits10Value | INTEGER | 10ビット分の値（0-1023） |");
            sb.AppendLine("| SampleTime | TEXT | 記録時刻 |");
            sb.AppendLine();
            sb.AppendLine("### DeviceComments (デバイスコメント)");
            sb.AppendLine("| カラム | 型 | 説明 |");
            sb.AppendLine("|--------|----|----|");
            sb.AppendLine("| DeviceType | TEXT | デバイスタイプ（X,Y,B,W,M,L,D,ZR） |");
            sb.AppendLine("| Address | INTEGER | アドレス（10進数） |");
            sb.AppendLine("| Comment | TEXT | コメント |");
            sb.AppendLine();
            sb.AppendLine("## 検索パターン");
            sb.AppendLine("| デバイス | 単一検索 | 範囲検索 |");
            sb.AppendLine("|----------|----------|----------|");
            sb.AppendLine("| W,X,Y,B | `StartAddressHex = '100'` | `StartAddress >= 256 AND StartAddress <= 511` |");
            sb.AppendLine("| D,M,L,ZR | `StartAddress = 100` | `StartAddress >= 100 AND StartAddress <= 200` |");
            sb.AppendLine();
            // The hex addresses here convert as in the range example above: W100 is 0x100, which
            // is 256.
            sb.AppendLine("※16進→10進変換: W100=256, W101=257, WA0=160, WFFF=4095");
            sb.AppendLine();
            sb.AppendLine("## SQL例");
            sb.AppendLine("```sql");
            sb.AppendLine("-- W100の最新データ");
            sb.AppendLine("SELECT SampleTime, WordsText FROM Plc_W WHERE StartAddressHex = '100' ORDER BY SampleTime DESC LIMIT 10");
            sb.AppendLine();
            sb.AppendLine("-- D100の最新データ");
            sb.AppendLine("SELECT SampleTime, WordsText FROM Plc_D WHERE StartAddress = 100 ORDER BY SampleTime DESC LIMIT 10");
            sb.AppendLine();
            sb.AppendLine("-- W100の最初と最後の時刻");
            sb.AppendLine("SELECT MIN(SampleTime) AS FirstTime, MAX(SampleTime) AS LastTime FROM Plc_W WHERE StartAddressHex = '100'");
            sb.AppendLine("```");
            sb.AppendLine();
            sb.AppendLine("## 注意事項");
            sb.AppendLine("- SampleTimeの形式: `yyyy-MM-dd HH:mm:ss.fff`（スペース区切り、Tは使わない）");
            sb.AppendLine("- WordsTextは文字列型。数値比較は `CAST(WordsText AS INTEGER)` を使用");
            sb.AppendLine("- SELECT * は避け、必要なカラムのみを指定");
            return sb.ToString();
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e) {
            try {
                // UseShellExecute hands the URI to the system's default handler. Handled is set
                // only if the start succeeds.
                Process.Start(new ProcessStartInfo {
                    FileName = e.Uri.AbsoluteUri,
                    UseShellExecute = true
                });
                e.Handled = true;
            }
            catch (Exception ex) {
                MessageBox.Show("リンクを開けませんでした: " + ex.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e) {
            // Answering No cancels the close. Answering Yes cancels the token, and the pending
            // merge handler then reaches its cancellation path.
            if (_isMerging) {
                var result = MessageBox.Show(
                    "DB結合処理中です。\n\n" +
                    "ウィンドウを閉じると処理が中断され、\n" +
                    "不完全なファイルは削除されます。\n\n" +
                    "閉じますか？",
                    "確認",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                if (result != MessageBoxResult.Yes) {
                    e.Cancel = true;
                    return;
                }
                _cancellationTokenSource?.Cancel();
            }
            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e) {
            // Detaching the handlers keeps late events from trying to update a closed window.
            _mergeService.ProgressChanged -= OnProgressChanged;
            _mergeService.StatusChanged -= OnStatusChanged;
            // Covers a merge token that is still alive; after a finished merge the field is
            // already null.
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
            RestoreDarkTheme();
            base.OnClosed(e);
        }

        private void RemoveDarkTheme() {
            try {
                // Takes the first merged dictionary whose Source contains "DarkTheme". Any failure
                // is ignored and leaves the theme in place.
                var darkTheme = Application.Current.Resources.MergedDictionaries.FirstOrDefault(
                    d => d.Source != null && d.Source.OriginalString.Contains("DarkTheme"));
                if (darkTheme != null) {
                    _removedDarkTheme = darkTheme;
                    System.Windows.Application.Current.Resources.MergedDictionaries.Remove(darkTheme);
                }
            }
            catch { }
        }

        private void RestoreDarkTheme() {
            try {
                if (_removedDarkTheme != null) {
                    // Add appends to the end of MergedDictionaries, so the dictionary may not
                    // return to its original position. Clearing the field afterwards makes a
                    // second call do nothing.
                    System.Windows.Application.Current.Resources.MergedDictionaries.Add(_removedDarkTheme);
                    _removedDarkTheme = null;
                }
            }
            catch { }
        }
    }
}
