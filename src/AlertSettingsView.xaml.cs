/*
 * Hosts the alert screen: a rule grid edited through a modal dialog, a timer-driven monitoring
 * feed, an alert log grid, and export and import of the settings database. The rule and log
 * services are both built over the same settings database service, and every change is followed by
 * a full grid reload rather than an in-place edit. Starting monitoring builds an evaluation engine
 * from the provider delegate and starts a five-second timer; each tick evaluates the enabled
 * rules, prepends one status row per result, may show a popup, and refreshes the logs.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using PlcAnalyzer.Database;
using PlcAnalyzer.Models;
using PlcAnalyzer.Services;
using PlcAnalyzer.Views;

namespace PlcAnalyzer;

/// <summary>
/// One row of the monitoring feed; the tick handler fills every field except IsSpace and Comment,
/// which keep their defaults.
/// </summary>
public class MonitoringStatus
{
    public DateTime Timestamp { get; set; }
    public string DeviceAddress { get; set; } = "";
    public string Value { get; set; } = "";
    public bool IsAlert { get; set; }
    public bool IsSpace { get; set; }
    public string RuleName { get; set; } = "";
    public string ConditionDisplay { get; set; } = "";
    public string Status { get; set; } = "";
    public string Comment { get; set; } = "";
}

/// <summary>
/// アラート設定画面（ルール、監視、履歴、設定DBのエクスポート/インポート）
/// </summary>
public partial class AlertSettingsView : UserControl
{
    /// <summary>
    /// Registered as a dependency property so XAML bindings see monitoring start and stop; with no
    /// metadata given, it starts as false.
    /// </summary>
    public static readonly DependencyProperty IsMonitoringProperty =
        DependencyProperty.Register(nameof(IsMonitoring), typeof(bool), typeof(AlertSettingsView));

    private readonly SettingsDatabaseService _settingsDatabaseService;
    /// <summary>
    /// A delegate rather than a provider instance, so the provider is resolved each time monitoring
    /// starts instead of once at construction.
    /// </summary>
    private readonly Func<IDeviceDataProvider> _getDeviceDataProvider;
    private readonly AlertRuleService _alertRuleService;
    private readonly AlertLogService _alertLogService;
    private readonly ObservableCollection<MonitoringStatus> _monitoringStatuses = new();
    private readonly DispatcherTimer _monitoringTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Null until the first start; the tick handler dereferences it with !, relying on the timer
    /// only running after StartMonitoring_Click has set it.
    /// </summary>
    private AlertEvaluationEngine? _evaluationEngine;

    /// <summary>
    /// InitializeComponent must run first because the later steps use the named grids; the tick
    /// handler is wired once here, so start and stop only toggle the timer.
    /// </summary>
    public AlertSettingsView(SettingsDatabaseService settingsDatabaseService, Func<IDeviceDataProvider> getDeviceDataProvider)
    {
        InitializeComponent();
        _settingsDatabaseService = settingsDatabaseService;
        _getDeviceDataProvider = getDeviceDataProvider;
        _alertRuleService = new AlertRuleService(settingsDatabaseService);
        _alertLogService = new AlertLogService(settingsDatabaseService);
        _monitoringTimer.Tick += MonitoringTimer_Tick;
        MonitoringGrid.ItemsSource = _monitoringStatuses;
        LoadRules();
        LoadLogs();
    }

    public bool IsMonitoring
    {
        get => (bool)GetValue(IsMonitoringProperty);
        set => SetValue(IsMonitoringProperty, value);
    }

    private AlertRule? SelectedRule => RulesGrid.SelectedItem as AlertRule;

    private void LoadRules() => RulesGrid.ItemsSource = _alertRuleService.GetAllRules();

    /// <summary>
    /// Reads the checkbox on every call, so each refresh path applies the same filter; IsChecked is
    /// nullable, and only an explicit true limits the grid to unacknowledged logs.
    /// </summary>
    private void LoadLogs() => LogsGrid.ItemsSource = UnacknowledgedOnlyCheckBox.IsChecked == true
        ? _alertLogService.GetUnacknowledgedLogs()
        : _alertLogService.GetAllLogs();

    private void AddRule_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new AlertRuleDialog { Owner = Window.GetWindow(this) };
        // The rule is added only if the dialog returned true and produced a rule; cancelling
        // leaves the list untouched.
        if (dialog.ShowDialog() == true && dialog.Rule != null)
        {
            _alertRuleService.AddRule(dialog.Rule);
            LoadRules();
        }
    }

    private void EditRule_Click(object sender, RoutedEventArgs e)
    {
        // All rule commands act on the grid's current selection and do nothing when no row is
        // selected.
        if (SelectedRule is not { } selected) return;
        var dialog = new AlertRuleDialog(selected) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true || dialog.Rule is not { } rule) return;

        // ダイアログにない項目は選択中のルールから引き継ぐ
        rule.RuleId = selected.RuleId;
        rule.ChangeRate = selected.ChangeRate;
        rule.CombineOperator = selected.CombineOperator;
        rule.CombinedConditionsJson = selected.CombinedConditionsJson;
        rule.StatisticsPeriodHours = selected.StatisticsPeriodHours;
        rule.SigmaMultiplier = selected.SigmaMultiplier;
        _alertRuleService.UpdateRule(rule);
        LoadRules();
    }

    private void DeleteRule_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedRule is not { } selected) return;
        if (MessageBox.Show($"ルール「{selected.RuleName}」を削除しますか？", "確認",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        _alertRuleService.DeleteRule(selected.RuleId);
        LoadRules();
    }

    private void ToggleRule_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedRule is not { } selected) return;
        // Inverts the flag held by the grid row, then reloads to show the persisted state.
        _alertRuleService.ToggleRuleEnabled(selected.RuleId, !selected.IsEnabled);
        LoadRules();
    }

    private void StartMonitoring_Click(object sender, RoutedEventArgs e)
    {
        // A new engine is built on every start with whatever provider the delegate returns at that
        // moment; the first evaluation comes after one full interval, not immediately.
        _evaluationEngine = new AlertEvaluationEngine(_getDeviceDataProvider(), _alertLogService);
        _monitoringTimer.Start();
        IsMonitoring = true;
    }

    private void StopMonitoring_Click(object sender, RoutedEventArgs e)
    {
        _monitoringTimer.Stop();
        IsMonitoring = false;
    }

    private void MonitoringTimer_Tick(object? sender, EventArgs e)
    {
        foreach (var result in _evaluationEngine!.EvaluateRules(_alertRuleService.GetEnabledRules()))
        {
            var rule = result.Rule!;
            // Newest results go to the top. For a ThresholdAbove rule at 50 with no second
            // threshold, the format gives "ThresholdAbove 50 " and TrimEnd turns it into
            // "ThresholdAbove 50".
            _monitoringStatuses.Insert(0, new MonitoringStatus
            {
                Timestamp = DateTime.Now,
                DeviceAddress = rule.DeviceType + rule.DeviceAddress,
                Value = result.CurrentValue?.ToString() ?? "",
                IsAlert = result.Triggered,
                RuleName = rule.RuleName,
                ConditionDisplay = $"{rule.ConditionType} {rule.ThresholdValue} {rule.ThresholdValue2}".TrimEnd(),
                Status = result.Message
            });

            // A popup needs all three: the rule triggered, the result was not suppressed, and the
            // notification method contains "Popup", the text the rule dialog writes when its
            // checkbox is ticked.
            if (result.Triggered && !result.Suppressed && rule.NotificationMethod.Contains("Popup"))
            {
                MessageBox.Show(result.Message, $"アラート: {rule.RuleName}", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        LoadLogs();
    }

    private void UnacknowledgedOnly_Changed(object sender, RoutedEventArgs e) => LoadLogs();

    private void Acknowledge_Click(object sender, RoutedEventArgs e)
    {
        // Acknowledges every selected log row in one call, recording the current Windows user
        // name.
        var logIds = LogsGrid.SelectedItems.Cast<AlertLog>().Select(l => l.LogId).ToList();
        _alertLogService.AcknowledgeAlerts(logIds, Environment.UserName);
        LoadLogs();
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog { Filter = "SQLite Database|*.db", FileName = SettingsDatabaseService.DefaultDatabaseFileName };
        if (dialog.ShowDialog() != true) return;
        try
        {
            _settingsDatabaseService.ExportDatabase(dialog.FileName);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "SQLite Database|*.db" };
        if (dialog.ShowDialog() != true) return;
        try
        {
            _settingsDatabaseService.ImportDatabase(dialog.FileName);
            // The grids reload only after a successful import; if ImportDatabase throws, both
            // reloads are skipped and the error is shown.
            LoadRules();
            LoadLogs();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
