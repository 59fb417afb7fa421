/*
 * Holds one alert rule definition as a bindable object whose setters store the value and raise
 * PropertyChanged under the property's own name on every assignment. Besides a single device
 * condition with up to two thresholds and a change rate, it carries combined conditions as JSON
 * text together with the operator that joins them. It also holds a statistics period in hours and
 * a sigma multiplier, which default to 24 and 3.0. Field initializers give only the starting
 * values of a new instance, and any setter can overwrite them.
 */
using System.ComponentModel;

namespace PlcAnalyzer.Models;

/// <summary>
/// 警報ルールモデル
/// </summary>
public class AlertRule : INotifyPropertyChanged
{
    private int _ruleId;
    private string _ruleName = string.Empty;
    private string _deviceType = string.Empty;
    private string _deviceAddress = string.Empty;
    /// <summary>
    /// Enum fields start at their zero value, so ConditionType, Priority and CombineOperator begin
    /// at whichever member is numbered 0 in those enums.
    /// </summary>
    private ConditionType _conditionType;
    /// <summary>
    /// The thresholds and the change rate are nullable so a rule can leave unused ones empty;
    /// nothing here ties which ones must be set to the chosen ConditionType.
    /// </summary>
    private double? _thresholdValue;
    private double? _thresholdValue2;
    private double? _changeRate;
    /// <summary>
    /// Starts false, so a newly constructed rule is disabled until IsEnabled is set.
    /// </summary>
    private bool _isEnabled;
    private Priority _priority;
    /// <summary>
    /// Free text that starts as "Popup"; this class does not restrict it to any set of known
    /// values.
    /// </summary>
    private string _notificationMethod = "Popup";
    private string _description = string.Empty;
    /// <summary>
    /// Both timestamps default to DateTime.MinValue and are not filled in automatically; changing
    /// other properties does not touch UpdatedAt.
    /// </summary>
    private DateTime _createdAt;
    private DateTime _updatedAt;
    /// <summary>
    /// Starts empty; the JSON is held only as text and is neither parsed nor validated when
    /// assigned.
    /// </summary>
    private string _combinedConditionsJson = string.Empty;
    private CombineOperator _combineOperator;
    /// <summary>
    /// Neither setter checks its range, so zero or negative hours and multipliers are stored as
    /// given.
    /// </summary>
    private int _statisticsPeriodHours = 24;
    private double _sigmaMultiplier = 3.0;
    private string _deviceComment = string.Empty;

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

    public ConditionType ConditionType
    {
        get => _conditionType;
        set { _conditionType = value; OnPropertyChanged(nameof(ConditionType)); }
    }

    public double? ThresholdValue
    {
        get => _thresholdValue;
        set { _thresholdValue = value; OnPropertyChanged(nameof(ThresholdValue)); }
    }

    public double? ThresholdValue2
    {
        get => _thresholdValue2;
        set { _thresholdValue2 = value; OnPropertyChanged(nameof(ThresholdValue2)); }
    }

    public double? ChangeRate
    {
        get => _changeRate;
        set { _changeRate = value; OnPropertyChanged(nameof(ChangeRate)); }
    }

    public bool IsEnabled
    {
        get => _isEnabled;
        set { _isEnabled = value; OnPropertyChanged(nameof(IsEnabled)); }
    }

    public Priority Priority
    {
        get => _priority;
        set { _priority = value; OnPropertyChanged(nameof(Priority)); }
    }

    public string NotificationMethod
    {
        get => _notificationMethod;
        set { _notificationMethod = value; OnPropertyChanged(nameof(NotificationMethod)); }
    }

    public string Description
    {
        get => _description;
        set { _description = value; OnPropertyChanged(nameof(Description)); }
    }

    public DateTime CreatedAt
    {
        get => _createdAt;
        set { _createdAt = value; OnPropertyChanged(nameof(CreatedAt)); }
    }

    public DateTime UpdatedAt
    {
        get => _updatedAt;
        set { _updatedAt = value; OnPropertyChanged(nameof(UpdatedAt)); }
    }

    public string DeviceComment
    {
        get => _deviceComment;
        set { _deviceComment = value; OnPropertyChanged(nameof(DeviceComment)); }
    }

    /// <summary>
    /// 複合AND条件の組み合わせ演算子
    /// </summary>
    public CombineOperator CombineOperator
    {
        get => _combineOperator;
        set { _combineOperator = value; OnPropertyChanged(nameof(CombineOperator)); }
    }

    /// <summary>
    /// 複合AND条件のJSON表現
    /// </summary>
    public string CombinedConditionsJson
    {
        get => _combinedConditionsJson;
        set { _combinedConditionsJson = value; OnPropertyChanged(nameof(CombinedConditionsJson)); }
    }

    /// <summary>
    /// 統計判定：集計対象期間（時間単位）デフォルト24時間
    /// </summary>
    public int StatisticsPeriodHours
    {
        get => _statisticsPeriodHours;
        set { _statisticsPeriodHours = value; OnPropertyChanged(nameof(StatisticsPeriodHours)); }
    }

    /// <summary>
    /// 統計判定：標準偏差の倍率（異常値の判定閾値）デフォルト3.0
    /// </summary>
    public double SigmaMultiplier
    {
        get => _sigmaMultiplier;
        set { _sigmaMultiplier = value; OnPropertyChanged(nameof(SigmaMultiplier)); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The null-conditional invoke skips raising when no handler is attached; it is protected so
    /// derived types can send their own notifications.
    /// </summary>
    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
