using System;
using System.Windows.Controls;

namespace PlcAnalyzer;

/// <summary>
/// One row of monitoring output; IsAlert and IsSpace are independent flags, and every string
/// defaults to empty rather than null.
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
