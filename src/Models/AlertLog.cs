/*
 * Holds one fired alert record as a bindable object: every setter stores its field and then raises
 * PropertyChanged with that property's own name, with no check for an unchanged value, so any
 * assignment notifies listeners. IsAcknowledged has no field of its own and is computed from
 * AcknowledgedAt on each read.
 */
using System.ComponentModel;

namespace PlcAnalyzer.Models;

/// <summary>
/// 警報ログモデル（発報履歴）
/// </summary>
public class AlertLog : INotifyPropertyChanged
{
    private int _logId;
    private int _ruleId;
    /// <summary>
    /// String fields start as empty strings rather than null, so a new log reads as empty text
    /// until assigned; the setters do not reject null.
    /// </summary>
    private string _ruleName = string.Empty;
    private string _deviceType = string.Empty;
    private string _deviceAddress = string.Empty;
    private double _triggerValue;
    /// <summary>
    /// Nullable, unlike TriggerValue, so a log can carry a trigger value with no threshold beside
    /// it.
    /// </summary>
    private double? _thresholdValue;
    /// <summary>
    /// Condition type and priority are kept as plain strings here, whereas AlertRule holds them as
    /// ConditionType and Priority enums.
    /// </summary>
    private string _conditionType = string.Empty;
    private string _priority = string.Empty;
    /// <summary>
    /// Left unset, this is default(DateTime), which is DateTime.MinValue.
    /// </summary>
    private DateTime _triggeredAt;
    private DateTime? _acknowledgedAt;
    private string _acknowledgedBy = string.Empty;
    private string _notes = string.Empty;
    private string _deviceComment = string.Empty;

    public int LogId
    {
        get => _logId;
        set { _logId = value; OnPropertyChanged(nameof(LogId)); }
    }

    public int RuleId
    {
        get => _ruleId;
        set { _ruleId = value; OnPropertyChanged(nameof(RuleId)); }
    }

    public string RuleName
    {
        get => _ruleName;
        set { _ruleName = value; OnPropertyChanged(nameof(RuleName)); }
    }

    public string DeviceType
    {
        get => _deviceType;
        set { _deviceType = value; OnPropertyChanged(nameof(DeviceType)); }
    }

    public string DeviceAddress
    {
        get => _deviceAddress;
        set { _deviceAddress = value; OnPropertyChanged(nameof(DeviceAddress)); }
    }

    public double TriggerValue
    {
        get => _triggerValue;
        set { _triggerValue = value; OnPropertyChanged(nameof(TriggerValue)); }
    }

    public double? ThresholdValue
    {
        get => _thresholdValue;
        set { _thresholdValue = value; OnPropertyChanged(nameof(ThresholdValue)); }
    }

    public string ConditionType
    {
        get => _conditionType;
        set { _conditionType = value; OnPropertyChanged(nameof(ConditionType)); }
    }

    public string Priority
    {
        get => _priority;
        set { _priority = value; OnPropertyChanged(nameof(Priority)); }
    }

    public DateTime TriggeredAt
    {
        get => _triggeredAt;
        set { _triggeredAt = value; OnPropertyChanged(nameof(TriggeredAt)); }
    }

    public DateTime? AcknowledgedAt
    {
        get => _acknowledgedAt;
        // IsAcknowledged reads this value, so assigning null marks the log unacknowledged again;
        // the raised event names only AcknowledgedAt.
        set { _acknowledgedAt = value; OnPropertyChanged(nameof(AcknowledgedAt)); }
    }

    public string AcknowledgedBy
    {
        get => _acknowledgedBy;
        set { _acknowledgedBy = value; OnPropertyChanged(nameof(AcknowledgedBy)); }
    }

    public string Notes
    {
        get => _notes;
        set { _notes = value; OnPropertyChanged(nameof(Notes)); }
    }

    public string DeviceComment
    {
        get => _deviceComment;
        set { _deviceComment = value; OnPropertyChanged(nameof(DeviceComment)); }
    }

    /// <summary>
    /// 確認済みかどうか
    /// </summary>
    public bool IsAcknowledged => AcknowledgedAt.HasValue;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The null-conditional invoke makes this a no-op when no handler is attached; it is protected
    /// so derived types can raise notifications too.
    /// </summary>
    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
