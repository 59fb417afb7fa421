/*
 * Holds one sampled value of a device, identified by device type and address, with its record
 * time.
 */
namespace PlcAnalyzer.Models;

/// <summary>
/// デバイスの1時点の値
/// </summary>
public class DeviceData
{
    public DateTime Timestamp { get; set; }
    public string DeviceType { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public int Value { get; set; }
}
