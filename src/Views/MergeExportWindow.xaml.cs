/*
 * Lets the user choose device types, a time range and an output file, then runs
 * DatabaseMergeService.MergeAllAsync to combine the detected database files into that output. The
 * constructor subscribes to the service's progress and status events, which the handlers marshal
 * to the UI thread through Dispatcher.Invoke; OnClosed unsubscribes them. The _isRunning flag and
 * a per-run CancellationTokenSource tie StartButton_Click to CancelButton_Click. While a run is
 * active the cancel button cancels it; otherwise it closes the window. The finally block in
 * StartButton_Click restores the idle state whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using PlcAnalyzer.Database;
using PlcAnalyzer.Services;

namespace PlcAnalyzer.Views
{
    /// <summary>
    /// DB結合・エクスポートウィンドウ
    /// </summary>
    public partial class MergeExportWindow : Window
    {
        private readonly DatabaseService _databaseService;
        /// <summary>
        /// Created per window and bound to the same DatabaseService, so its events can be
        /// unsubscribed in OnClosed without affecting other windows.
        /// </summary>
        private readonly DatabaseMergeService _mergeService;
        /// <summary>
        /// Non-null only while a merge runs; StartButton_Click creates it and its finally block
        /// disposes it and sets it back to null.
        /// </summary>
        private CancellationTokenSource? _cancellationTokenSource;
        /// <summary>
        /// Blocks a second start while the first is still awaiting, and decides whether
        /// CancelButton_Click cancels or closes.
        /// </summary>
        private bool _isRunning;

        public MergeExportWindow(DatabaseService databaseService)
        {
            InitializeComponent();

            _databaseService = databaseService;
            _mergeService = new DatabaseMergeService(databaseService);
            _mergeService.ProgressChanged += OnProgressChanged;
            _mergeService.StatusChanged += OnStatusChanged;

            // Must run after InitializeComponent because it writes to the named XAML controls.
            InitializeDisplay();
        }

        private void InitializeDisplay()
        {
            // 保存先表示を更新
            SourceFolderText.Text = _databaseService.DatabaseDirectory;
            var dbFiles = _databaseService.GetAllDbFiles();
            // The file count reflects the directory when the window opens and is not refreshed
            // later.
            DbFileCountText.Text = $"検出されたDBファイル: {dbFiles.Count}個";

            // デフォルト出力パスを設定
            string defaultOutput = Path.Combine(
                _databaseService.DatabaseDirectory,
                "PlcDeviceLog_Combined.db");
            // The default output sits in the same directory as the sources; BrowseButton_Click can
            // replace it, and the text box can also be edited directly.
            OutputPathTextBox.Text = defaultOutput;

            // 時間範囲のデフォルト値を設定
            StartDatePicker.SelectedDate = DateTime.Today.AddDays(-7);
            EndDatePicker.SelectedDate = DateTime.Today;
        }

        private void TimeFilterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire during InitializeComponent, before the named panel field
            // is assigned, so that early call is skipped.
            if (CustomDatePanel == null) return;

            int selectedIndex = TimeFilterComboBox.SelectedIndex;
            // Index 6 must match the custom case in GetTimeFilter; reordering the combo box items
            // requires changing both.
            CustomDatePanel.Visibility = selectedIndex == 6 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void SelectAllDevices_Click(object sender, RoutedEventArgs e)
        {
            ChkDeviceX.IsChecked = true;
            ChkDeviceY.IsChecked = true;
            ChkDeviceB.IsChecked = true;
            ChkDeviceM.IsChecked = true;
            ChkDeviceL.IsChecked = true;
            ChkDeviceW.IsChecked = true;
            ChkDeviceD.IsChecked = true;
            ChkDeviceZR.IsChecked = true;
        }

        private void DeselectAllDevices_Click(object sender, RoutedEventArgs e)
        {
            ChkDeviceX.IsChecked = false;
            ChkDeviceY.IsChecked = false;
            ChkDeviceB.IsChecked = false;
            ChkDeviceM.IsChecked = false;
            ChkDeviceL.IsChecked = false;
            ChkDeviceW.IsChecked = false;
            ChkDeviceD.IsChecked = false;
            ChkDeviceZR.IsChecked = false;
        }

        /// <summary>
        /// The returned codes are passed unchanged as MergeOptions.DeviceTypes; an empty list is
        /// rejected by StartButton_Click before any merge starts.
        /// </summary>
        private List<string> GetSelectedDeviceTypes()
        {
            var deviceTypes = new List<string>();
            if (ChkDeviceX.IsChecked == true) deviceTypes.Add("X");
            if (ChkDeviceY.IsChecked == true) deviceTypes.Add("Y");
            if (ChkDeviceB.IsChecked == true) deviceTypes.Add("B");
            if (ChkDeviceM.IsChecked == true) deviceTypes.Add("M");
            if (ChkDeviceL.IsChecked == true) deviceTypes.Add("L");
            if (ChkDeviceW.IsChecked == true) deviceTypes.Add("W");
            if (ChkDeviceD.IsChecked == true) deviceTypes.Add("D");
            if (ChkDeviceZR.IsChecked == true) deviceTypes.Add("ZR");
            return deviceTypes;
        }

        /// <summary>
        /// Each preset returns only a start relative to now and a null end. For example, index 2 at
        /// 15:00 gives (09:00, null). Null values are passed to MergeOptions as they are.
        /// </summary>
        private (DateTime? start, DateTime? end) GetTimeFilter()
        {
            // Now is read once, so both the start and the click time use the same instant.
            var now = DateTime.Now;

            switch (TimeFilterComboBox.SelectedIndex)
            {
                case 0: // 全期間
                    return (null, null);

                case 1: // 直近1時間
                    return (now.AddHours(-1), null);

                case 2: // 直近6時間
                    return (now.AddHours(-6), null);

                case 3: // 直近24時間
                    return (now.AddHours(-24), null);

                case 4: // 直近7日間
                    return (now.AddDays(-7), null);

                case 5: // 直近30日間
                    return (now.AddDays(-30), null);

                case 6: // カスタム期間
                    return GetCustomDateRange();

                // Any other index, including -1 when nothing is selected, is treated like the
                // whole-period choice.
                default:
                    return (null, null);
            }
        }

        /// <summary>
        /// Each bound is null when its date picker is empty. The time text is added to the date at
        /// midnight; for example, "08:30" gives that date at 08:30. No check is made that start is
        /// before end.
        /// </summary>
        private (DateTime? start, DateTime? end) GetCustomDateRange()
        {
            DateTime? start = null;
            DateTime? end = null;

            // 開始日時
            if (StartDatePicker.SelectedDate.HasValue)
            {
                if (TimeSpan.TryParse(StartTimeTextBox.Text, out var startTime))
                {
                    start = StartDatePicker.SelectedDate.Value.Date + startTime;
                }
                else
                {
                    // Empty or unparsable start-time text falls back to midnight, the start of the
                    // chosen day.
                    start = StartDatePicker.SelectedDate.Value.Date;
                }
            }

            // 終了日時
            if (EndDatePicker.SelectedDate.HasValue)
            {
                if (TimeSpan.TryParse(EndTimeTextBox.Text, out var endTime))
                {
                    end = EndDatePicker.SelectedDate.Value.Date + endTime;
                }
                else
                {
                    // 時間指定なしの場合は23:59:59
                    end = EndDatePicker.SelectedDate.Value.Date.AddDays(1).AddSeconds(-1);
                }
            }

            return (start, end);
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            // Only picks a path; nothing is written until a merge runs.
            var dialog = new SaveFileDialog
            {
                Filter = "SQLite Database|*.db",
                DefaultExt = ".db",
                FileName = "PlcDeviceLog_Combined.db",
                InitialDirectory = _databaseService.DatabaseDirectory
            };

            if (dialog.ShowDialog() == true)
            {
                OutputPathTextBox.Text = dialog.FileName;
            }
        }

        private async void StartButton_Click(object sender, RoutedEventArgs e)
        {
            // Re-entrancy guard, because the await below returns control to the UI while the merge
            // runs.
            if (_isRunning) return;

            // 出力パスの検証
            string outputPath = OutputPathTextBox.Text;
            if (string.IsNullOrWhiteSpace(outputPath))
            {
                System.Windows.MessageBox.Show(
                    "出力先ファイルを指定してください。",
                    "エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // デバイスタイプの検証
            var deviceTypes = GetSelectedDeviceTypes();
            if (deviceTypes.Count == 0)
            {
                System.Windows.MessageBox.Show(
                    "少なくとも1つのデバイスタイプを選択してください。",
                    "エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // 既存ファイルの確認
            if (File.Exists(outputPath))
            {
                // A "No" answer, or closing the box, aborts before any UI state changes.
                var result = System.Windows.MessageBox.Show(
                    $"ファイルが既に存在します。上書きしますか？\n\n{outputPath}",
                    "確認",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result != MessageBoxResult.Yes)
                {
                    return;
                }
            }

            // UI状態を変更
            _isRunning = true;
            StartButton.IsEnabled = false;
            BrowseButton.IsEnabled = false;
            CancelButton.Content = "中止";
            ResultPanel.Visibility = Visibility.Collapsed;
            ProgressBar.Value = 0;

            _cancellationTokenSource = new CancellationTokenSource();

            try
            {
                // 結合オプションを構築
                var (startTime, endTime) = GetTimeFilter();
                var options = new MergeOptions
                {
                    DeviceTypes = deviceTypes,
                    StartTime = startTime,
                    EndTime = endTime
                };

                // 結合・エクスポート実行
                var result = await _mergeService.MergeAllAsync(
                    outputPath,
                    options,
                    _cancellationTokenSource.Token);

                // The service reports an expected failure through Success and ErrorMessage; any
                // exception it throws is caught by the handler below instead.
                if (result.Success)
                {
                    ShowResult(result);
                }
                else
                {
                    StatusText.Text = $"エラー: {result.ErrorMessage}";
                    System.Windows.MessageBox.Show(
                        $"結合処理に失敗しました。\n\n{result.ErrorMessage}",
                        "エラー",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                StatusText.Text = $"エラー: {ex.Message}";
                System.Windows.MessageBox.Show(
                    $"予期しないエラーが発生しました。\n\n{ex.Message}",
                    "エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // Runs on success, failure or exception. Clearing the token source makes the next
                // cancel-button click close the window.
                _isRunning = false;
                StartButton.IsEnabled = true;
                BrowseButton.IsEnabled = true;
                CancelButton.Content = "閉じる";
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // While running, this only requests cancellation; the window stays open until the run
            // ends.
            if (_isRunning && _cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel();
                StatusText.Text = "キャンセル中...";
            }
            else
            {
                // WPF allows DialogResult to be set only when the window was opened with
                // ShowDialog.
                DialogResult = true;
                Close();
            }
        }

        /// <summary>
        /// The current value is zero-based, as the +1 in the text shows. For example, current 2 of
        /// total 5 sets the bar to 40 and shows "(3/5)". A total of 0 leaves the bar unchanged so
        /// it avoids dividing by zero.
        /// </summary>
        private void OnProgressChanged(int current, int total, string fileName)
        {
            // Invoke blocks the raising thread until the UI has been updated.
            Dispatcher.Invoke(() =>
            {
                if (total > 0)
                {
                    ProgressBar.Value = (double)current / total * 100;
                }
                ProgressDetailText.Text = $"処理中: {fileName} ({current + 1}/{total})";
            });
        }

        private void OnStatusChanged(string status)
        {
            Dispatcher.Invoke(() =>
            {
                StatusText.Text = status;
            });
        }

        /// <summary>
        /// Called only on success. It forces the bar to 100 because the last progress event shows a
        /// value below 100.
        /// </summary>
        private void ShowResult(MergeResult result)
        {
            ResultPanel.Visibility = Visibility.Visible;
            ProgressBar.Value = 100;

            // ファイルサイズをMB単位で表示
            double fileSizeMB = result.FileSize / 1024.0 / 1024.0;

            ResultText.Text = $"結合完了!\n" +
                              $"総レコード数: {result.TotalRecords:N0}\n" +
                              $"ファイルサイズ: {fileSizeMB:F1} MB\n" +
                              $"処理時間: {result.ElapsedTime.TotalSeconds:F1} 秒";

            // テーブル統計を表示
            var statsList = result.TableStats
                .Select(kv => new TableStatItem { TableName = kv.Key, RecordCount = kv.Value })
                .OrderBy(x => x.TableName)
                .ToList();

            TableStatsGrid.ItemsSource = statsList;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Removes the handlers so the service no longer calls into a closed window.
            _mergeService.ProgressChanged -= OnProgressChanged;
            _mergeService.StatusChanged -= OnStatusChanged;
            // Closing during a run requests cancellation of the merge still in flight.
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
            base.OnClosed(e);
        }
    }

    /// <summary>
    /// テーブル統計表示用の項目
    /// </summary>
    public class TableStatItem
    {
        /// <summary>
        /// Row type bound to TableStatsGrid by property name.
        /// </summary>
        public string TableName { get; set; } = "";
        public long RecordCount { get; set; }
    }
}
