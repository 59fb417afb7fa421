/*
 * Provides a window for searching stored device samples. The user picks device types with address
 * ranges, a date and time window, optional value conditions, a sort order and a row limit. These
 * inputs live in two observable collections of bindable row items plus the window's own controls.
 * ValidateInput runs first, then BuildSearchParams turns the text inputs into a SearchParams.
 * QueryBuilderService then runs the search, locally or through the API client, or renders it as
 * SQL text. The last result table is kept so it can be exported to CSV; Clear drops it and
 * restores the default inputs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using PlcAnalyzer.Database;
using PlcAnalyzer.Services;

namespace PlcAnalyzer.Views;

/// <summary>
/// 分割データ検索ウィンドウ
/// </summary>
public partial class QueryBuilderWindow : Window
{
    /// <summary>
    /// Passed only to QueryBuilderService; the window itself never queries through it.
    /// </summary>
    private readonly DatabaseService _databaseService;
    /// <summary>
    /// Null when the window was opened through the local-only constructor.
    /// </summary>
    private readonly ApiClientService? _apiClientService;
    private readonly bool _isRemoteMode;
    private readonly QueryBuilderService _queryBuilderService;
    /// <summary>
    /// Holds the most recent search result for CSV export; null before the first search and after
    /// Clear.
    /// </summary>
    private DataTable? _currentResult;

    /// <summary>
    /// Bound as the ItemsSource of the device list, so adding or removing items here adds or
    /// removes rows on screen.
    /// </summary>
    private ObservableCollection<DeviceSelectionItem> _deviceSelections = new();
    private ObservableCollection<ValueConditionItem> _valueConditions = new();

    /// <summary>
    /// Combo box indices map straight into this array, so the order must match the XAML items:
    /// index 0 is "D" and index 1 is "W", which the default rows rely on.
    /// </summary>
    private static readonly string[] DeviceTypes = new[]
    {
        "D", "W", "ZR", "M", "L", "X", "Y", "B"
    };

    // 16進数アドレスを使用するデバイスタイプ
    private static readonly HashSet<string> HexAddressDevices = new() { "W", "X", "Y", "B" };

    // インデックスベースでHEXチェック（compiled binding更新前の名前衝突を回避）
    private static bool IsHexDevice(int deviceTypeIndex)
    {
        // An index outside the array counts as decimal rather than throwing, so a hint or
        // validation pass on an unselected combo box (index -1) still works.
        if (deviceTypeIndex < 0 || deviceTypeIndex >= DeviceTypes.Length) return false;
        return HexAddressDevices.Contains(DeviceTypes[deviceTypeIndex]);
    }

    private static bool IsHexDevice(string deviceType) => HexAddressDevices.Contains(deviceType);

    public QueryBuilderWindow(DatabaseService databaseService)
        : this(databaseService, null, false)
    {
    }

    /// <summary>
    /// Both the window and the service use the same resolved remote flag, so they never disagree
    /// about which backend is in use.
    /// </summary>
    public QueryBuilderWindow(DatabaseService databaseService, ApiClientService? apiClientService, bool isRemoteMode)
    {
        InitializeComponent();
        _databaseService = databaseService;
        _apiClientService = apiClientService;
        // Remote mode is honoured only when a client was actually supplied, so a true flag with a
        // null client falls back to local mode.
        _isRemoteMode = isRemoteMode && apiClientService != null;
        _queryBuilderService = new QueryBuilderService(databaseService, apiClientService, _isRemoteMode);

        // ItemsSourceを設定
        DeviceSelectionsItemsControl.ItemsSource = _deviceSelections;
        ValueConditionsItemsControl.ItemsSource = _valueConditions;

        // デフォルト値を設定
        StartDatePicker.SelectedDate = DateTime.Today.AddDays(-7);
        // The default range covers the last seven days up to today; the time boxes keep whatever
        // the XAML sets until a preset or Clear writes them.
        EndDatePicker.SelectedDate = DateTime.Today;

        // デフォルトのデバイス選択を追加
        _deviceSelections.Add(new DeviceSelectionItem
        {
            DeviceTypeIndex = 1, // W
            AddressFrom = "100",
            AddressTo = "1FF",
            AddressFormatHint = "(16進)"
        });

        // タイトルに接続モードを表示
        Title = _isRemoteMode ? "データ検索 [リモートモード]" : "データ検索 [ローカルモード]";
    }

    #region イベントハンドラ

    /// <summary>
    /// Each preset sets both dates and resets the times to the whole day; 23:59 is later widened to
    /// 23:59:59 by BuildSearchParams.
    /// </summary>
    private void TodayButton_Click(object sender, RoutedEventArgs e)
    {
        StartDatePicker.SelectedDate = DateTime.Today;
        EndDatePicker.SelectedDate = DateTime.Today;
        StartTimeTextBox.Text = "00:00";
        EndTimeTextBox.Text = "23:59";
    }

    private void YesterdayButton_Click(object sender, RoutedEventArgs e)
    {
        StartDatePicker.SelectedDate = DateTime.Today.AddDays(-1);
        EndDatePicker.SelectedDate = DateTime.Today.AddDays(-1);
        StartTimeTextBox.Text = "00:00";
        EndTimeTextBox.Text = "23:59";
    }

    /// <summary>
    /// DayOfWeek counts Sunday as 0, so the week starts on Sunday: on a Wednesday (3) the start
    /// moves back three days, and on a Sunday it stays on today.
    /// </summary>
    private void ThisWeekButton_Click(object sender, RoutedEventArgs e)
    {
        var today = DateTime.Today;
        var weekStart = today.AddDays(-(int)today.DayOfWeek);
        StartDatePicker.SelectedDate = weekStart;
        EndDatePicker.SelectedDate = today;
        StartTimeTextBox.Text = "00:00";
        EndTimeTextBox.Text = "23:59";
    }

    /// <summary>
    /// Starts on day 1 of the current month and ends today, not at month end.
    /// </summary>
    private void ThisMonthButton_Click(object sender, RoutedEventArgs e)
    {
        var today = DateTime.Today;
        StartDatePicker.SelectedDate = new DateTime(today.Year, today.Month, 1);
        EndDatePicker.SelectedDate = today;
        StartTimeTextBox.Text = "00:00";
        EndTimeTextBox.Text = "23:59";
    }

    /// <summary>
    /// New rows default to D with a decimal range of 0 to 255, so the hint is set to decimal to
    /// match.
    /// </summary>
    private void AddDeviceSelection_Click(object sender, RoutedEventArgs e)
    {
        _deviceSelections.Add(new DeviceSelectionItem
        {
            DeviceTypeIndex = 0,
            AddressFrom = "0",
            AddressTo = "255",
            AddressFormatHint = "(10進)"
        });
    }

    /// <summary>
    /// The item template puts the row item in the button's Tag, which is how the handler knows
    /// which row to remove.
    /// </summary>
    private void RemoveDeviceSelection_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is DeviceSelectionItem item)
        {
            _deviceSelections.Remove(item);
        }
    }

    /// <summary>
    /// The hint is recomputed from the item's stored index; it is display text only, and parsing
    /// decides hex or decimal from the index again.
    /// </summary>
    private void DeviceTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is ComboBox comboBox && comboBox.Tag is DeviceSelectionItem item)
        {
            item.AddressFormatHint = IsHexDevice(item.DeviceTypeIndex) ? "(16進)" : "(10進)";
        }
    }

    /// <summary>
    /// A new condition starts with an empty address and value, so it is silently left out of the
    /// search until both parse.
    /// </summary>
    private void AddCondition_Click(object sender, RoutedEventArgs e)
    {
        _valueConditions.Add(new ValueConditionItem
        {
            DeviceTypeIndex = 1, // W
            TimeRangeSeconds = "0",
            AddressFormatHint = "(16進)"
        });
    }

    private void RemoveCondition_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is ValueConditionItem item)
        {
            _valueConditions.Remove(item);
        }
    }

    private void ConditionDeviceTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is ComboBox comboBox && comboBox.Tag is ValueConditionItem item)
        {
            item.AddressFormatHint = IsHexDevice(item.DeviceTypeIndex) ? "(16進)" : "(10進)";
        }
    }

    /// <summary>
    /// Runs in order: connection check, validation, parameter building, search, then binding the
    /// result. Any exception from these steps is shown in a message box instead of escaping the
    /// handler.
    /// </summary>
    private void ExecuteButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            StatusText.Text = "検索中...";

            // リモートモードで未接続の場合はエラー表示
            if (_isRemoteMode && _apiClientService != null && !_apiClientService.IsConnected)
            {
                MessageBox.Show(
                    "リモートサーバーに接続されていません。接続を確認してください。",
                    "接続エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                StatusText.Text = "接続エラー";
                return;
            }

            if (!ValidateInput()) return;

            var searchParams = BuildSearchParams();
            // The result replaces the previous one, so export always writes the most recent
            // successful search.
            _currentResult = _queryBuilderService.ExecuteSearch(searchParams);

            ResultDataGrid.ItemsSource = _currentResult.DefaultView;
            RecordCountText.Text = $"{_currentResult.Rows.Count} 件";
            StatusText.Text = _isRemoteMode ? "検索完了 (リモート)" : "検索完了 (ローカル)";
        }
        catch (Exception ex)
        {
            MessageBox.Show($"検索エラー:\n{ex.Message}", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            StatusText.Text = "エラー";
        }
    }

    /// <summary>
    /// Checks that at least one device row exists, that each row's addresses parse in that row's
    /// base, and that both dates are set. It does not check value conditions or whether From is
    /// below To.
    /// </summary>
    private bool ValidateInput()
    {
        if (_deviceSelections.Count == 0)
        {
            MessageBox.Show("検索対象デバイスを追加してください。", "入力エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // 各デバイスのアドレスを検証（HEX/DEC対応）
        foreach (var device in _deviceSelections)
        {
            var isHex = IsHexDevice(device.DeviceTypeIndex);
            var hintText = isHex ? "16進数" : "10進数";

            if (!TryParseAddress(device.AddressFrom, isHex, out _))
            {
                MessageBox.Show($"開始アドレス '{device.AddressFrom}' が無効です。{hintText}で入力してください。",
                    "入力エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            if (!TryParseAddress(device.AddressTo, isHex, out _))
            {
                MessageBox.Show($"終了アドレス '{device.AddressTo}' が無効です。{hintText}で入力してください。",
                    "入力エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        // BuildSearchParams uses the null-forgiving operator on both dates, so this check has to
        // pass before it runs.
        if (StartDatePicker.SelectedDate == null || EndDatePicker.SelectedDate == null)
        {
            MessageBox.Show("日付を選択してください。", "入力エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        return true;
    }

    /// <summary>
    /// アドレス文字列をパース（HEX/DEC対応）
    /// </summary>
    private bool TryParseAddress(string address, bool isHex, out int result)
    {
        // Result is 0 on every failure path, so callers that ignore the return value get 0.
        result = 0;
        if (string.IsNullOrWhiteSpace(address)) return false;

        try
        {
            if (isHex)
            {
                // Parsed in base 16, so "1FF" gives 511 and "100" gives 256; a decimal-looking
                // "255" on a hex device gives 597.
                result = Convert.ToInt32(address, 16);
            }
            else
            {
                result = int.Parse(address);
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Assumes ValidateInput has just passed. That is why the address parse results are ignored
    /// here: the strings were already proven to parse in the same base.
    /// </summary>
    private SearchParams BuildSearchParams()
    {
        var searchParams = new SearchParams();

        foreach (var device in _deviceSelections)
        {
            var isHex = IsHexDevice(device.DeviceTypeIndex);
            TryParseAddress(device.AddressFrom, isHex, out int addressFrom);
            TryParseAddress(device.AddressTo, isHex, out int addressTo);

            searchParams.DeviceSelections.Add(new DeviceSelection
            {
                DeviceType = DeviceTypes[device.DeviceTypeIndex],
                AddressFrom = addressFrom,
                AddressTo = addressTo
            });
        }

        // 時刻のパース
        if (!TimeSpan.TryParse(StartTimeTextBox.Text, out var startTime))
            startTime = TimeSpan.Zero;
        // A start time that does not parse falls back to midnight of the start date.
        searchParams.StartDateTime = StartDatePicker.SelectedDate!.Value.Add(startTime);

        // An end time that does not parse becomes 23:59:59. An "HH:mm" value is pushed to the end
        // of that minute, so "17:30" becomes 17:30:59, while "17:30:15" is kept as typed.
        if (!TimeSpan.TryParse(EndTimeTextBox.Text, out var endTime))
            endTime = new TimeSpan(23, 59, 59);
        else if (EndTimeTextBox.Text.Count(c => c == ':') == 1)
            endTime = endTime.Add(TimeSpan.FromSeconds(59)); // 時:分のみの場合はその分の終わりまで含める
        searchParams.EndDateTime = EndDatePicker.SelectedDate!.Value.Add(endTime);

        // A condition whose address or value does not parse is dropped without a message, so the
        // search can run with fewer conditions than are on screen.
        foreach (var cond in _valueConditions)
        {
            var isHex = IsHexDevice(cond.DeviceTypeIndex);
            if (TryParseAddress(cond.Address, isHex, out int address) &&
                double.TryParse(cond.Value, out double value))
            {
                // A bad or empty time range leaves the out value at 0.
                int.TryParse(cond.TimeRangeSeconds, out int timeRangeSeconds);
                searchParams.ValueConditions.Add(new ValueCondition
                {
                    DeviceType = DeviceTypes[cond.DeviceTypeIndex],
                    Address = address,
                    Operator = (ComparisonOperator)cond.OperatorIndex,
                    Value = value,
                    TimeRangeSeconds = timeRangeSeconds
                });
            }
        }

        // The sort column comes from the selected item's Tag; with no selection or no Tag it falls
        // back to "SampleTime".
        searchParams.OrderByColumn = (OrderByComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "SampleTime";
        // Index 0 of the direction combo box means descending; any other index, including no
        // selection, means ascending.
        searchParams.OrderDescending = OrderDirectionComboBox.SelectedIndex == 0;

        var limitStr = (LimitComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "1000";
        // A missing Tag or a non-numeric Tag gives a limit of 1000.
        searchParams.Limit = int.TryParse(limitStr, out int limit) ? limit : 1000;

        return searchParams;
    }

    /// <summary>
    /// Runs the same validation and parameter building as a search, so the text shown matches what
    /// Execute would run. It does not call the connection check or touch the stored result.
    /// </summary>
    private void ShowSqlButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!ValidateInput()) return;

            var searchParams = BuildSearchParams();
            var sql = _queryBuilderService.BuildSearchSql(searchParams);

            var sqlWindow = new Window
            {
                Title = "検索条件の詳細",
                Width = 600,
                Height = 400,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                Content = new TextBox
                {
                    Text = sql,
                    IsReadOnly = true,
                    TextWrapping = TextWrapping.Wrap,
                    FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Margin = new Thickness(10)
                }
            };
            // The window is modal and owned by this window, so it stays centred on and above the
            // search window until closed.
            sqlWindow.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"エラー:\n{ex.Message}", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Export is refused when no search has run, after Clear, or when the last search returned no
    /// rows.
    /// </summary>
    private void ExportCsvButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentResult == null || _currentResult.Rows.Count == 0)
        {
            MessageBox.Show("エクスポートするデータがありません。", "情報", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The default file name uses a yyyyMMdd_HHmmss stamp from the current local time, so
        // repeated exports do not suggest the same name.
        var saveDialog = new SaveFileDialog
        {
            Title = "CSVファイルとして保存",
            Filter = "CSVファイル (*.csv)|*.csv|すべてのファイル (*.*)|*.*",
            FileName = $"SearchResult_{DateTime.Now:yyyyMMdd_HHmmss}.csv"
        };

        // ShowDialog returns a nullable bool, and the export runs only when the user confirms with
        // a file name.
        if (saveDialog.ShowDialog() == true)
        {
            try
            {
                ExportToCsv(_currentResult, saveDialog.FileName);
                MessageBox.Show($"CSVファイルを保存しました。\n{saveDialog.FileName}", "成功",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"エクスポートエラー:\n{ex.Message}", "エラー",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// Builds the whole file in memory: a header row of column names, then one line per row in
    /// column order, written in one call. Encoding.UTF8 writes a byte order mark at the start of
    /// the file.
    /// </summary>
    private void ExportToCsv(DataTable dataTable, string filePath)
    {
        var sb = new System.Text.StringBuilder();

        // ヘッダー
        var headers = dataTable.Columns.Cast<DataColumn>().Select(c => EscapeCsv(c.ColumnName));
        sb.AppendLine(string.Join(",", headers));

        // データ行
        foreach (DataRow row in dataTable.Rows)
        {
            // Null cells become empty strings, and database nulls also render as empty text
            // through ToString.
            var values = row.ItemArray.Select(v => EscapeCsv(v?.ToString() ?? ""));
            sb.AppendLine(string.Join(",", values));
        }

        System.IO.File.WriteAllText(filePath, sb.ToString(), System.Text.Encoding.UTF8);
    }

    /// <summary>
    /// A field is quoted only when it holds a comma, a double quote or a line feed, and inner
    /// quotes are doubled: a"b becomes "a""b".
    /// </summary>
    private string EscapeCsv(string value)
    {
        if (value.Contains(",") || value.Contains("\"") || value.Contains("\n"))
        {
            return $"\"{value.Replace("\"", "\"\"")}\"";
        }
        return value;
    }

    /// <summary>
    /// Restores the same default device row as the constructor and also resets the times and the
    /// limit selection. Clearing the stored result makes export unavailable until the next search.
    /// </summary>
    private void ClearButton_Click(object sender, RoutedEventArgs e)
    {
        _deviceSelections.Clear();
        _valueConditions.Clear();

        // デフォルトのデバイス選択を復元
        _deviceSelections.Add(new DeviceSelectionItem
        {
            DeviceTypeIndex = 1,
            AddressFrom = "100",
            AddressTo = "1FF",
            AddressFormatHint = "(16進)"
        });

        StartDatePicker.SelectedDate = DateTime.Today.AddDays(-7);
        EndDatePicker.SelectedDate = DateTime.Today;
        StartTimeTextBox.Text = "00:00";
        EndTimeTextBox.Text = "23:59";
        LimitComboBox.SelectedIndex = 2;

        _currentResult = null;
        ResultDataGrid.ItemsSource = null;
        RecordCountText.Text = "";
        StatusText.Text = "クリアしました";
    }

    #endregion
}

/// <summary>
/// デバイス選択アイテム（デバイスタイプ・アドレス範囲）
/// </summary>
public class DeviceSelectionItem : INotifyPropertyChanged
{
    /// <summary>
    /// A bindable row item for one device type and address range. Each setter raises
    /// PropertyChanged unconditionally, even when the value is unchanged.
    /// </summary>
    private int _deviceTypeIndex;
    public int DeviceTypeIndex
    {
        get => _deviceTypeIndex;
        set { _deviceTypeIndex = value; OnPropertyChanged(nameof(DeviceTypeIndex)); }
    }

    /// <summary>
    /// The field defaults here are overwritten by every creation in this window, which always sets
    /// AddressFrom, AddressTo and the hint.
    /// </summary>
    private string _addressFrom = "0";
    public string AddressFrom
    {
        get => _addressFrom;
        set { _addressFrom = value; OnPropertyChanged(nameof(AddressFrom)); }
    }

    private string _addressTo = "FF";
    public string AddressTo
    {
        get => _addressTo;
        set { _addressTo = value; OnPropertyChanged(nameof(AddressTo)); }
    }

    /// <summary>
    /// Display text only; it does not affect how the addresses are parsed.
    /// </summary>
    private string _addressFormatHint = "(10進)";
    public string AddressFormatHint
    {
        get => _addressFormatHint;
        set { _addressFormatHint = value; OnPropertyChanged(nameof(AddressFormatHint)); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raising with the property name lets the bound ItemsControl template refresh that one field.
    /// </summary>
    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

/// <summary>
/// 条件アイテムのViewModel
/// </summary>
public class ValueConditionItem : INotifyPropertyChanged
{
    /// <summary>
    /// A bindable row item for one value condition: device, address, comparison operator, threshold
    /// and time range, all kept as raw text until BuildSearchParams parses them.
    /// </summary>
    private int _deviceTypeIndex;
    public int DeviceTypeIndex
    {
        get => _deviceTypeIndex;
        set { _deviceTypeIndex = value; OnPropertyChanged(nameof(DeviceTypeIndex)); }
    }

    /// <summary>
    /// An empty address fails parsing, which causes the whole condition to be skipped.
    /// </summary>
    private string _address = "";
    public string Address
    {
        get => _address;
        set { _address = value; OnPropertyChanged(nameof(Address)); }
    }

    /// <summary>
    /// The default of 0 maps to the comparison enum's first member through the cast in
    /// BuildSearchParams.
    /// </summary>
    private int _operatorIndex;
    public int OperatorIndex
    {
        get => _operatorIndex;
        set { _operatorIndex = value; OnPropertyChanged(nameof(OperatorIndex)); }
    }

    /// <summary>
    /// Parsed with double.TryParse under the current culture, so the decimal separator follows the
    /// user's settings.
    /// </summary>
    private string _value = "";
    public string Value
    {
        get => _value;
        set { _value = value; OnPropertyChanged(nameof(Value)); }
    }

    /// <summary>
    /// Kept as text and parsed to seconds later; non-numeric input becomes 0.
    /// </summary>
    private string _timeRangeSeconds = "0";
    public string TimeRangeSeconds
    {
        get => _timeRangeSeconds;
        set { _timeRangeSeconds = value; OnPropertyChanged(nameof(TimeRangeSeconds)); }
    }

    /// <summary>
    /// The field default is decimal, but AddCondition overrides it with the hex hint because it
    /// starts rows on W.
    /// </summary>
    private string _addressFormatHint = "(10進)";
    public string AddressFormatHint
    {
        get => _addressFormatHint;
        set { _addressFormatHint = value; OnPropertyChanged(nameof(AddressFormatHint)); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Same pattern as the device item: the event fires on every set so the bound row redraws.
    /// </summary>
    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
