using System.Data;
using PlcAnalyzer.Database;
using PlcAnalyzer.Services;

namespace PlcAnalyzer.Tests;

public class DeviceDataServiceTests
{
    [Fact]
    public void LatestValuesComeFromTheSplitFiles()
    {
        using var folder = new LogFolder();
        folder.Add("PlcDeviceLog_D_0001.db", "D", 150, 10, "2026-12-01 10:00:00.000");
        folder.Add("PlcDeviceLog_D_0001.db", "D", 150, 42, "2026-12-01 10:00:01.000");
        folder.Add("PlcDeviceLog_W_000F.db", "W", 0x5DC, 7, "2026-12-01 10:00:00.000");
        folder.Add("PlcDeviceLog_M_0000.db", "M", 30, 0b0010000000, "2026-12-01 10:00:00.000");
        var service = new DeviceDataService(new DatabaseService(folder.Path, true));

        var d = service.GetLatestDeviceData("D", "150");
        Assert.Equal(42, d!.Value);
        Assert.Equal(new DateTime(2026, 12, 1, 10, 0, 1), d.Timestamp);
        Assert.Equal(7, service.GetLatestDeviceData("W", "5DC")!.Value);
        Assert.Equal(1, service.GetLatestDeviceData("M", "37")!.Value);
        Assert.Equal(0, service.GetLatestDeviceData("M", "36")!.Value);
    }

    [Fact]
    public void InitializeSchemaCreatesTheAlertTablesInTheBitFile()
    {
        using var folder = new LogFolder();
        folder.Add("PlcDeviceLog_Bit.db", "M", 0, 1, "2026-12-01 10:00:00.000");
        var db = new DatabaseService(folder.Path, true);

        db.InitializeSchema();

        var tables = db.ExecuteQuery("SELECT name FROM sqlite_master WHERE type='table'", folder.File("PlcDeviceLog_Bit.db"));
        Assert.Contains("AlertRules", tables.AsEnumerable().Select(r => (string)r["name"]));
    }
}
