/*
 * Tests how DeviceDataService and DatabaseService find values in the logger's split files. The
 * tests cover the latest values, bits taken from packed words, file paths per address chunk,
 * routing of free SQL to the file its table and address point to, and time-windowed history,
 * change rate and statistics. Each test writes its rows through LogFolder into a fresh temporary
 * folder.
 */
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
        // Two samples exist for D150; the later one, 42, must win.
        folder.Add("PlcDeviceLog_D_0001.db", "D", 150, 42, "2026-12-01 10:00:01.000");
        // W addresses are hex, so 0x5DC (1500) is asked for as "5DC" below.
        folder.Add("PlcDeviceLog_W_000F.db", "W", 0x5DC, 7, "2026-12-01 10:00:00.000");
        // An M row spans addresses 30 to 39. The value 0b0010000000 is 128, so only bit 7 is set.
        folder.Add("PlcDeviceLog_M_0000.db", "M", 30, 0b0010000000, "2026-12-01 10:00:00.000");
        var service = new DeviceDataService(new DatabaseService(folder.Path, true));

        var d = service.GetLatestDeviceData("D", "150");
        Assert.Equal(42, d!.Value);
        Assert.Equal(new DateTime(2026, 12, 1, 10, 0, 1), d.Timestamp);
        Assert.Equal(7, service.GetLatestDeviceData("W", "5DC")!.Value);
        // M37 is bit 37 − 30 = 7 of the row, which is set. M36 is bit 6, which is clear.
        Assert.Equal(1, service.GetLatestDeviceData("M", "37")!.Value);
        Assert.Equal(0, service.GetLatestDeviceData("M", "36")!.Value);
    }

    [Fact]
    public void InitializeSchemaCreatesTheAlertTablesInTheBitFile()
    {
        using var folder = new LogFolder();
        // The M row is written into PlcDeviceLog_Bit.db first, so the file exists before
        // InitializeSchema adds the alert tables to it.
        folder.Add("PlcDeviceLog_Bit.db", "M", 0, 1, "2026-12-01 10:00:00.000");
        var db = new DatabaseService(folder.Path, true);

        db.InitializeSchema();

        var tables = db.ExecuteQuery("SELECT name FROM sqlite_master WHERE type='table'", folder.File("PlcDeviceLog_Bit.db"));
        Assert.Contains("AlertRules", tables.AsEnumerable().Select(r => (string)r["name"]));
    }

    [Fact]
    public void DbFilePathsFollowTheChunkNamingAndFallBackToTheBitFile()
    {
        using var folder = new LogFolder();
        folder.Add("PlcDeviceLog_X_0002.db", "X", 5000, 1, "2026-12-01 10:00:00.000");
        folder.Add("PlcDeviceLog_M_0002.db", "M", 2500, 1, "2026-12-01 10:00:00.000");
        var db = new DatabaseService(folder.Path, true);

        // For word devices the name is built even though no such file exists. The results fit a
        // chunk of address / 100, written as four hex digits for W and four decimal digits for D:
        // 1500 / 100 = 15 gives W_000F, and 1234 / 100 = 12 gives D_0012.
        Assert.Equal(folder.File("PlcDeviceLog_W_000F.db"), db.GetDbFilePath("W", 1500));
        Assert.Equal(folder.File("PlcDeviceLog_D_0012.db"), db.GetDbFilePath("D", 1234));
        // Bit devices resolve to their chunk file when one exists in the folder. X0 and Y0 have no
        // chunk file, so they fall back to PlcDeviceLog_Bit.db.
        Assert.Equal(folder.File("PlcDeviceLog_X_0002.db"), db.GetDbFilePath("X", 5000));
        Assert.Equal(folder.File("PlcDeviceLog_M_0002.db"), db.GetDbFilePath("M", 2500));
        Assert.Equal(folder.File("PlcDeviceLog_Bit.db"), db.GetDbFilePath("X", 0));
        Assert.Equal(folder.File("PlcDeviceLog_Bit.db"), db.GetDbFilePath("Y", 0));
    }

    [Fact]
    public void QueriesRunOnTheFileGuessedFromTheSql()
    {
        using var folder = new LogFolder();
        folder.Add("PlcDeviceLog_D_0001.db", "D", 100, 7, "2026-12-01 10:00:00.000");
        folder.Add("PlcDeviceLog_D_0002.db", "D", 250, 8, "2026-12-01 10:00:00.000");
        folder.Add("PlcDeviceLog_W_0000.db", "W", 0x10, 5, "2026-12-01 10:00:00.000");
        folder.Add("PlcDeviceLog_W_0004.db", "W", 0x1F0, 6, "2026-12-01 10:00:00.000");
        LoggerApi.Comment(folder.Path, "D", 100, "温度");
        var db = new DatabaseService(folder.Path, true);

        // The lower-case SQL shows that table and column names are matched without regard to case.
        Assert.Equal(folder.File("PlcDeviceLog_D_0001.db"), db.GuessDbFileFromSql("select WordsText from plc_d where startaddress=100"));
        // No file is passed, so each query goes to the file matching its table and address. The
        // values come back as text because D and W rows keep them in WordsText.
        Assert.Equal("7", db.ExecuteQuery("SELECT WordsText FROM Plc_D WHERE StartAddress = 100").Rows[0][0]);
        Assert.Equal("8", db.ExecuteQuery("SELECT WordsText FROM Plc_D WHERE StartAddress = 250").Rows[0][0]);
        Assert.Equal("5", db.ExecuteQuery("SELECT WordsText FROM Plc_W WHERE StartAddressHex = '10'").Rows[0][0]);
        // The hex address 1F0 is 496, which lands in W_0004 rather than W_0000.
        Assert.Equal("6", db.ExecuteQuery("SELECT WordsText FROM Plc_W WHERE StartAddressHex = '1F0'").Rows[0][0]);
        // Comment queries go to DeviceComments.db, written here through LoggerApi.Comment.
        Assert.Equal("温度", db.ExecuteQuery("SELECT Comment FROM DeviceComments WHERE DeviceType = 'D'").Rows[0][0]);
    }

    [Fact]
    public void HistoryChangeRateAndStatisticsUseTheTimeWindow()
    {
        using var folder = new LogFolder();
        foreach (var (value, minutes) in new[] { (2, 30), (4, 20), (6, 10), (100, 120) })
        {
            // Values 2, 4 and 6 lie within the last hour. The value 100, two hours back, lies
            // outside it.
            folder.Add("PlcDeviceLog_D_0000.db", "D", 10, value, LogFolder.MinutesAgo(minutes));
        }
        var service = new DeviceDataService(new DatabaseService(folder.Path, true));

        var history = service.GetDeviceHistory("D", "10", DateTime.Now.AddHours(-1), DateTime.Now, 2);
        // With a limit of 2, the history returns the newest samples first: 6, then 4.
        Assert.Equal(new[] { 6, 4 }, history.Select(d => d.Value));
        // Over one hour the change is (6 − 2) / 2 × 100 = 200 percent, measured from the oldest
        // sample in the window.
        Assert.Equal(200, service.GetDeviceChangeRate("D", "10", TimeSpan.FromHours(1)));
        // Fifteen minutes holds only the value 6, so no rate can be formed and the result is null.
        Assert.Null(service.GetDeviceChangeRate("D", "10", TimeSpan.FromMinutes(15)));
        // For 2, 4 and 6 the mean is 4. The squared deviations sum to 8, and 8 / (3 − 1) = 4 gives
        // a standard deviation of 2, so this is the sample form. A three-hour window also takes in
        // 100, giving four samples.
        Assert.Equal((4.0, 2.0, 3), service.GetDeviceMeanAndStdDev("D", "10", 1));
        Assert.Equal(4, service.GetDeviceMeanAndStdDev("D", "10", 3)!.Value.sampleCount);
    }
}
