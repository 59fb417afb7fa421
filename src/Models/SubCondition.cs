/*
 * Plain data item for one combined condition, using auto-properties without change notification;
 * nullable thresholds let unused bounds stay empty.
 */
namespace PlcAnalyzer.Models;

/// <summary>
/// 複合AND条件の個別条件アイテム（JSON格納用）
/// </summary>
public class SubCondition
{
    public string DeviceType { get; set; } = string.Empty;
    public string DeviceAddress { get; set; } = string.Empty;
    public ConditionType ConditionType { get; set; }
    public double? ThresholdValue { get; set; }
    public double? ThresholdValue2 { get; set; }
}
