/*
 * Runs searches against a local folder of chunked log databases and checks the rows and the
 * summary text that BuildSearchSql produces. One test spreads D and W addresses over several chunk
 * files and combines a value condition with ordering, a row limit and device comments. The other
 * requires two conditions on different devices to hold near the selected samples in time.
 */
using PlcAnalyzer.Database;
using PlcAnalyzer.Services;

namespace PlcAnalyzer.Tests;

public class SearchTests
{
    [Fact]
    public void SearchAcrossChunkFilesWithConditionSortLimitAndComments()
    {
        using var folder = new LogFolder();
        // Every address gets two samples, and the second one adds 2 to the value: D150 is 1 then
        // 3, D205 is 2 then 4, W0x1F0 is 10 then 12, and W0x1F4 is 20 then 22.
        foreach (var (time, offset) in new[] { ("2026-12-01 10:00:00.000", 0), ("2026-12-01 10:00:01.000", 2) })
        {
            folder.Add("PlcDeviceLog_D_0001.db", "D", 150, 1 + offset, time);
            folder.Add("PlcDeviceLog_D_0002.db", "D", 205, 2 + offset, time);
            folder.Add("PlcDeviceLog_W_0004.db", "W", 0x1F0, 10 + offset, time);
            folder.Add("PlcDeviceLog_W_0005.db", "W", 0x1F4, 20 + offset, time);
        }
        LoggerApi.Comment(folder.Path, "D", 150, "圧力");
        LoggerApi.Comment(folder.Path, "W", 0x1F0, "速度");
        var searchParams = new SearchParams
        {
            DeviceSelections =
            {
                new DeviceSelection { DeviceType = "D", AddressFrom = 150, AddressTo = 210 },
                new DeviceSelection { DeviceType = "W", AddressFrom = 0x1F0, AddressTo = 0x200 }
            },
            StartDateTime = new DateTime(2026, 12, 1),
            EndDateTime = new DateTime(2026, 12, 2),
            ValueConditions = { new ValueCondition { DeviceType = "D", Address = 150, Operator = ComparisonOperator.Equals, Value = 3 } },
            OrderByColumn = "StartAddress",
            OrderDescending = false,
            Limit = 3
        };
        var service = new QueryBuilderService(new DatabaseService(folder.Path, true));

        var rows = service.ExecuteSearch(searchParams).Rows.Cast<System.Data.DataRow>()
            .Select(r => $"{r["SampleTime"]} {r["Device"]}{r["Address"]}={r["Value"]} {r["Comment"]}");
        // Only the 10:00:01 samples appear, where D150 equals 3. Sorted by address they are D150,
        // D205, W1F0 and W1F4, and the limit of 3 drops W1F4. Hex addresses are shown without a
        // prefix.
        Assert.Equal(new[]
        {
            "2026-12-01 10:00:01.000 D150=3 圧力",
            "2026-12-01 10:00:01.000 D205=4 ",
            "2026-12-01 10:00:01.000 W1F0=12 速度"
        }, rows);
        var details = service.BuildSearchSql(searchParams);
        // The summary lists each device type's chunk files, showing that both files for D and both
        // for W were searched.
        Assert.Contains("対象DBファイル: PlcDeviceLog_D_0001.db, PlcDeviceLog_D_0002.db", details);
        Assert.Contains("対象DBファイル: PlcDeviceLog_W_0004.db, PlcDeviceLog_W_0005.db", details);
    }

    [Fact]
    public void ConditionsOnTwoDevicesMatchWithinTheirTimeRange()
    {
        using var folder = new LogFolder();
        // D100=260 (≥250) and W0x64=160 (≥150) both hold around 10:00:00. M0=5 at 10:00:01 lies
        // within 2 seconds of each of them, and M0=6 at 10:00:10 does not.
        folder.Add("PlcDeviceLog_D_0001.db", "D", 100, 260, "2026-12-01 10:00:00.000");
        folder.Add("PlcDeviceLog_W_0001.db", "W", 0x64, 160, "2026-12-01 10:00:00.670");
        folder.Add("PlcDeviceLog_M_0000.db", "M", 0, 5, "2026-12-01 10:00:01.000");
        folder.Add("PlcDeviceLog_M_0000.db", "M", 0, 6, "2026-12-01 10:00:10.000");
        var searchParams = new SearchParams
        {
            DeviceSelections =
            {
                new DeviceSelection { DeviceType = "M", AddressFrom = 0, AddressTo = 9 },
                new DeviceSelection { DeviceType = "D", AddressFrom = 100, AddressTo = 100 }
            },
            StartDateTime = new DateTime(2026, 12, 1),
            EndDateTime = new DateTime(2026, 12, 2),
            ValueConditions =
            {
                new ValueCondition { DeviceType = "D", Address = 100, Operator = ComparisonOperator.GreaterThanOrEqual, Value = 250, TimeRangeSeconds = 2 },
                new ValueCondition { DeviceType = "W", Address = 0x64, Operator = ComparisonOperator.GreaterThanOrEqual, Value = 150, TimeRangeSeconds = 2 }
            }
        };
        var service = new QueryBuilderService(new DatabaseService(folder.Path, true));

        var rows = service.ExecuteSearch(searchParams).Rows.Cast<System.Data.DataRow>()
            .Select(r => $"{r["SampleTime"]} {r["Device"]}{r["Address"]}={r["Value"]}");
        // W is only used in a condition and is not selected, so it is missing from the output. The
        // rows follow the selection order, M before D, not time order.
        Assert.Equal(new[] { "2026-12-01 10:00:01.000 M0=5", "2026-12-01 10:00:00.000 D100=260" }, rows);
        Assert.Contains("  D100 ≥ 250 (±2秒以内)", service.BuildSearchSql(searchParams));
    }
}
