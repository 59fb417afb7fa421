namespace PlcAnalyzer.Services;

/// <summary>
/// 検索条件のパラメータクラス
/// </summary>
public class SearchParams
{
    /// <summary>
    /// デバイス指定（複数可）
    /// </summary>
    public List<DeviceSelection> DeviceSelections { get; set; } = new();

    /// <summary>
    /// 検索開始日時
    /// </summary>
    public DateTime StartDateTime { get; set; } = DateTime.Today.AddDays(-7);

    /// <summary>
    /// 検索終了日時
    /// </summary>
    public DateTime EndDateTime { get; set; } = DateTime.Today.AddDays(1);

    /// <summary>
    /// 値条件（複数可）
    /// </summary>
    public List<ValueCondition> ValueConditions { get; set; } = new();

    /// <summary>
    /// 並び替え項目
    /// </summary>
    public string OrderByColumn { get; set; } = "SampleTime";

    /// <summary>
    /// 降順かどうか
    /// </summary>
    public bool OrderDescending { get; set; } = true;

    /// <summary>
    /// 最大取得件数
    /// </summary>
    public int Limit { get; set; } = 1000;
}

/// <summary>
/// デバイス選択
/// </summary>
public class DeviceSelection
{
    /// <summary>
    /// Each selection names one device type and an address range; nothing here checks that
    /// AddressFrom is not above AddressTo, so callers must keep the order.
    /// </summary>
    public string DeviceType { get; set; } = "D";
    public int AddressFrom { get; set; }
    /// <summary>
    /// With the defaults the range covers addresses 0 through 255, which is 256 devices of one
    /// type.
    /// </summary>
    public int AddressTo { get; set; } = 255;
}

/// <summary>
/// 値条件
/// </summary>
public class ValueCondition
{
    public string DeviceType { get; set; } = "D";
    public int Address { get; set; }
    public ComparisonOperator Operator { get; set; }
    public double Value { get; set; }
    /// <summary>
    /// Zero is the default and leaves the time window unset; larger values give a span in seconds.
    /// </summary>
    public int TimeRangeSeconds { get; set; } = 0;
}
