using PlcAnalyzer.Database;
using PlcAnalyzer.Services;

namespace PlcAnalyzer.Tests;

public class SearchTests
{
    [Fact]
    public void ConditionsOnTwoDevicesMatchWithinTheirTimeRange()
    {
        using var folder = new LogFolder();
        folder.Add("PlcDeviceLog_D_0001.db", "D", 100, 260, "2026-12-01 10:00:00.000");
        folder.Add("PlcDeviceLog_W_0001.db", "W", 0x64, 160, "2026-12-01 10:00:00.670");
        folder.Add("PlcDeviceLog_M_0000.db", "M", 0, 5, "2026-12-01 10:00:01.000");
        folder.Add("PlcDeviceLog_M_0000.db", "M", 0, 6, "2026-12-01 10:00:10.000");
        var searchParams = new SearchParams
        {
            DeviceSelections = { new DeviceSelection { DeviceType = "M", AddressFrom = 0, AddressTo = 9 } },
            StartDateTime = new DateTime(2026, 12, 1),
            EndDateTime = new DateTime(2026, 12, 2),
            ValueConditions =
            {
                new ValueCondition { DeviceType = "D", Address = 100, Operator = ComparisonOperator.GreaterThanOrEqual, Value = 250, TimeRangeSeconds = 2 },
                new ValueCondition { DeviceType = "W", Address = 0x64, Operator = ComparisonOperator.GreaterThanOrEqual, Value = 150, TimeRangeSeconds = 2 }
            }
        };
        var service = new QueryBuilderService(new DatabaseService(folder.Path, true));

        var row = Assert.Single(service.ExecuteSearch(searchParams).Rows.Cast<System.Data.DataRow>());
        Assert.Equal("2026-12-01 10:00:01.000", row["SampleTime"]);
        Assert.Equal("5", row["Value"]);
        Assert.Contains("  D100 ≥ 250 (±2秒以内)", service.BuildSearchSql(searchParams));
    }
}
