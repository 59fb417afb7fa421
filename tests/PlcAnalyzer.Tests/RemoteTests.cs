/*
 * Runs the logger API in-process over a temporary folder of log databases and checks the remote
 * path against it: plain queries through ApiClientService, searches through QueryBuilderService,
 * and alert evaluation. LoggerApiFixture builds the folder, starts the server once for the whole
 * class and hands each test the bound URL and the folder. Each test opens its own client with the
 * key given to the server.
 */
using System.Data;
using Microsoft.AspNetCore.Builder;
using PlcAnalyzer.Database;
using PlcAnalyzer.Models;
using PlcAnalyzer.Services;

namespace PlcAnalyzer.Tests;

/// <summary>
/// ロガーAPIの代替をループバックの空きポートで起動する
/// </summary>
public sealed class LoggerApiFixture : IAsyncLifetime
{
    private WebApplication? _app;

    public LogFolder Folder { get; } = new();
    public string Url { get; private set; } = "";

    public async Task InitializeAsync()
    {
        // Four samples go into one D chunk file: D100 at 10:00:00, 10:00:05 and 10:00:05.500, and
        // D101 at 10:00:00. One W sample for address 0x10 goes into a W chunk file, which gives
        // five rows in all.
        Folder.Add("PlcDeviceLog_D_0001.db", "D", 100, 300, "2026-12-01 10:00:00.000");
        Folder.Add("PlcDeviceLog_D_0001.db", "D", 101, 20, "2026-12-01 10:00:00.000");
        Folder.Add("PlcDeviceLog_D_0001.db", "D", 100, 310, "2026-12-01 10:00:05.000");
        Folder.Add("PlcDeviceLog_D_0001.db", "D", 100, 320, "2026-12-01 10:00:05.500");
        Folder.Add("PlcDeviceLog_W_0000.db", "W", 0x10, 7, "2026-12-01 10:00:05.000");
        LoggerApi.Comment(Folder.Path, "D", 100, "温度");
        // Port 0 lets the OS pick a free loopback port, so the real address is only known once
        // StartAsync has bound it.
        _app = LoggerApi.Create(new[] { "--folder", Folder.Path, "--api-key", "secret", "--urls", "http://127.0.0.1:0" });
        await _app.StartAsync();
        Url = _app.Urls.First();
    }

    public async Task DisposeAsync()
    {
        // The null-forgiving operator assumes InitializeAsync ran first, which xUnit does before
        // any test uses the fixture.
        await _app!.DisposeAsync();
        Folder.Dispose();
    }
}

/// <summary>
/// All tests share one fixture instance, so they must not change the folder's contents.
/// </summary>
public class RemoteTests : IClassFixture<LoggerApiFixture>
{
    private readonly LoggerApiFixture _server;

    public RemoteTests(LoggerApiFixture server) => _server = server;

    [Fact]
    public async Task ConnectionNeedsTheApiKey()
    {
        using var client = new ApiClientService(_server.Url, "secret");
        Assert.True(await client.TestConnectionAsync());
        Assert.Null(client.LastError);

        using var wrongKey = new ApiClientService(_server.Url, "wrong");
        Assert.False(await wrongKey.TestConnectionAsync());
        Assert.False(wrongKey.IsConnected);
        Assert.NotNull(wrongKey.LastError);
    }

    [Fact]
    public async Task TablesTableInfoAndQueryReturnWhatTheFilesHold()
    {
        // The trailing slash on the base URL is deliberate; the results must match those of a
        // client built without it.
        using var client = new ApiClientService(_server.Url + "/", "secret");

        Assert.Equal(new[] { "DeviceComments", "Plc_D", "Plc_W" }, await client.GetTablesAsync());
        Assert.Contains(("WordsText", "TEXT"), await client.GetTableInfoAsync("Plc_D"));
        // Rows by Id are D100=300, D101=20 and D100=310, so the expected pair shows the first row
        // skipped and two returned, with every value as a string.
        var rows = (await client.ExecuteQueryAsync("SELECT StartAddress, WordsText FROM Plc_D ORDER BY Id", 2, 1))!.Rows;
        Assert.Equal(2, rows.Count);
        Assert.Equal(new object[] { "101", "20" }, rows[0].ItemArray);
        Assert.Equal(new object[] { "100", "310" }, rows[1].ItemArray);

        DataTable? synced = null;
        var uiThread = new Thread(() =>
        {
            // With this context installed, any continuation posted back to it is dropped, so the
            // call can only return if it never depends on that.
            SynchronizationContext.SetSynchronizationContext(new BlockedUiContext());
            synced = client.ExecuteQuerySync("SELECT WordsText FROM Plc_W");
        }) { IsBackground = true };
        uiThread.Start();
        // The 10 second join turns a deadlock into a test failure instead of a hang.
        Assert.True(uiThread.Join(TimeSpan.FromSeconds(10)));
        Assert.Equal("7", synced!.Rows[0][0]);
    }

    /// <summary>同期呼び出しでブロック中のUIスレッド: 投稿された継続は実行されない</summary>
    private sealed class BlockedUiContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) { }
    }

    [Fact]
    public async Task RemoteSearchReturnsTheSameRowsAndCommentsAsLocal()
    {
        using var client = new ApiClientService(_server.Url, "secret");
        await client.TestConnectionAsync();
        var db = new DatabaseService(_server.Folder.Path, true);
        var searchParams = new SearchParams
        {
            DeviceSelections =
            {
                new DeviceSelection { DeviceType = "D", AddressFrom = 100, AddressTo = 101 },
                new DeviceSelection { DeviceType = "W", AddressFrom = 0x10, AddressTo = 0x11 }
            },
            StartDateTime = new DateTime(2026, 12, 1),
            EndDateTime = new DateTime(2026, 12, 2)
        };

        // The first service reads the files directly and the second goes through the client; both
        // must produce identical rows.
        var local = Rows(new QueryBuilderService(db).ExecuteSearch(searchParams));
        var remote = Rows(new QueryBuilderService(db, client, true).ExecuteSearch(searchParams));

        // The five rows are three D100, one D101 and one W0x10 sample; the two later D100 rows
        // carry the comment added in the fixture.
        Assert.Equal(5, local.Length);
        Assert.Contains("2026-12-01 10:00:05.000 D100=310 温度", local);
        Assert.Contains("2026-12-01 10:00:05.500 D100=320 温度", local);
        Assert.Equal(local, remote);

        // With D removed, only W stays selected, but the condition still filters on D101. D101=20
        // at 10:00:00 is at least 10, and W0x10 at 10:00:05 falls within 6 seconds of it, so that
        // row remains. Its empty comment leaves the trailing space.
        searchParams.DeviceSelections.RemoveAt(0);
        searchParams.ValueConditions.Add(new ValueCondition
        {
            DeviceType = "D", Address = 101, Operator = ComparisonOperator.GreaterThanOrEqual, Value = 10, TimeRangeSeconds = 6
        });
        local = Rows(new QueryBuilderService(db).ExecuteSearch(searchParams));
        Assert.Equal(new[] { "2026-12-01 10:00:05.000 W10=7 " }, local);
        Assert.Equal(local, Rows(new QueryBuilderService(db, client, true).ExecuteSearch(searchParams)));
    }

    [Fact]
    public void AlertEngineOverTheApiClientTriggersOnRecordedValues()
    {
        using var settingsFolder = new LogFolder();
        var settings = new SettingsDatabaseService(settingsFolder.File("settings.db"));
        settings.InitializeDatabase();
        using var client = new ApiClientService(_server.Url, "secret");
        var engine = new AlertEvaluationEngine(client, new AlertLogService(settings));

        var result = engine.EvaluateRule(new AlertRule
        {
            RuleName = "D100上限", DeviceType = "D", DeviceAddress = "100",
            ConditionType = ConditionType.ThresholdAbove, ThresholdValue = 305, IsEnabled = true
        });

        Assert.True(result.Triggered);
        // D100's latest sample, 320 at 10:00:05.500, is above 305, which is why it is expected
        // instead of 300 or 310.
        Assert.Equal(320, result.CurrentValue);
    }

    /// <summary>
    /// Flattens each result row into one comparable string; an empty comment still leaves the
    /// separating space.
    /// </summary>
    private static string[] Rows(DataTable table) => table.AsEnumerable()
        .Select(r => $"{r["SampleTime"]} {r["Device"]}{r["Address"]}={r["Value"]} {r["Comment"]}")
        .ToArray();
}
