/*
 * Tests DatabaseMergeService.MergeAllAsync, which combines a folder's split log files into one
 * merged.db and reports the rows copied per table. The tests check selection of device types,
 * inclusion of alert rules and logs, time-window filtering together with comments, and
 * cancellation. Because a default-constructed SettingsDatabaseService resolves its file under
 * XDG_DATA_HOME, the collection fixture points that process-wide variable at a temporary folder
 * for the collection's lifetime.
 */
using PlcAnalyzer.Database;
using PlcAnalyzer.Models;
using PlcAnalyzer.Services;

namespace PlcAnalyzer.Tests;

/// <summary>
/// 結合は既定パスの設定DBを読むため、XDG_DATA_HOME を一時フォルダに向けて単独で実行する
/// </summary>
[CollectionDefinition(nameof(DefaultSettingsPath), DisableParallelization = true)]
public sealed class DefaultSettingsPath : IDisposable, ICollectionFixture<DefaultSettingsPath>
{
    /// <summary>
    /// The earlier value is restored on dispose; if it was unset, restoring null removes the
    /// variable again.
    /// </summary>
    private readonly string? _original = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly LogFolder _home = new();

    public DefaultSettingsPath() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _home.Path);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _original);
        _home.Dispose();
    }
}

[Collection(nameof(DefaultSettingsPath))]
public class MergeTests
{
    private static async Task<MergeResult> Merge(LogFolder folder, MergeOptions options, CancellationToken token = default) =>
        await new DatabaseMergeService(new DatabaseService(folder.Path, true)).MergeAllAsync(folder.File("merged.db"), options, token);

    [Fact]
    public async Task XChunkFilesMergeWithOnlySomeDeviceTypesSelected()
    {
        using var folder = new LogFolder();
        // Two X rows at 0 and 16 go into the same X_0000 file, so Plc_X must count 2. Y is not
        // selected and must not appear.
        folder.Add("PlcDeviceLog_X_0000.db", "X", 0, 3, "2026-12-01 10:00:00.000");
        folder.Add("PlcDeviceLog_X_0000.db", "X", 16, 1, "2026-12-01 10:00:00.000");
        folder.Add("PlcDeviceLog_Y_0000.db", "Y", 0, 1, "2026-12-01 10:00:00.000");
        folder.Add("PlcDeviceLog_D_0000.db", "D", 5, 9, "2026-12-01 10:00:00.000");

        var result = await Merge(folder, new MergeOptions { DeviceTypes = new() { "X", "D" } });

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(new Dictionary<string, long> { ["Plc_X"] = 2, ["Plc_D"] = 1 }, result.TableStats);
    }

    [Fact]
    public async Task AlertRulesAndLogsComeFromTheDefaultSettingsPath()
    {
        using var folder = new LogFolder();
        folder.Add("PlcDeviceLog_D_0000.db", "D", 5, 9, "2026-12-01 10:00:00.000");
        // The parameterless constructor uses the default path, which the fixture has moved into
        // its temporary folder.
        var settings = new SettingsDatabaseService();
        settings.InitializeDatabase();
        try
        {
            var ruleId = new AlertRuleService(settings).AddRule(new AlertRule
            {
                RuleName = "D5", DeviceType = "D", DeviceAddress = "5", ConditionType = ConditionType.ThresholdBelow, ThresholdValue = 1
            });
            new AlertLogService(settings).LogAlert(new AlertLog
            {
                RuleId = ruleId, RuleName = "D5", DeviceType = "D", DeviceAddress = "5", ConditionType = "ThresholdBelow", Priority = "Low"
            });

            var result = await Merge(folder, new MergeOptions());

            Assert.Equal(1, result.TableStats["AlertRules"]);
            Assert.Equal(1, result.TableStats["AlertLogs"]);
        }
        finally
        {
            // The settings file is removed so that later merges in this collection, whose
            // TableStats are compared exactly, don't pick up this rule and log.
            File.Delete(settings.DatabasePath);
        }
    }

    [Fact]
    public async Task MergeCopiesTheTimeWindowOfEachTypeAndTheComments()
    {
        using var folder = new LogFolder();
        folder.Add("PlcDeviceLog_D_0000.db", "D", 5, 1, "2026-12-01 09:00:00.000");
        folder.Add("PlcDeviceLog_D_0000.db", "D", 5, 2, "2026-12-01 10:00:00.000");
        folder.Add("PlcDeviceLog_D_0000.db", "D", 5, 3, "2026-12-01 11:00:00.000");
        folder.Add("PlcDeviceLog_W_0000.db", "W", 0x10, 4, "2026-12-01 10:00:00.000");
        folder.Add("PlcDeviceLog_W_0000.db", "W", 0x10, 5, "2026-12-01 12:00:00.000");
        folder.Add("PlcDeviceLog_M_0000.db", "M", 0, 6, "2026-12-01 10:00:00.000");
        folder.Add("PlcDeviceLog_B_0000.db", "B", 0, 7, "2026-12-01 10:00:00.000");
        folder.Add("PlcDeviceLog_ZR_0000.db", "ZR", 0, 8, "2026-12-01 10:00:00.000");
        LoggerApi.Comment(folder.Path, "D", 5, "温度");

        // The window from 9:30 to 11:30 keeps D at 10:00 and 11:00 but not 9:00, and W at 10:00
        // but not 12:00. ZR is not selected.
        var result = await Merge(folder, new MergeOptions
        {
            DeviceTypes = new() { "D", "W", "M", "B" },
            StartTime = new DateTime(2026, 12, 1, 9, 30, 0),
            EndTime = new DateTime(2026, 12, 1, 11, 30, 0)
        });

        var expected = new Dictionary<string, long> { ["Plc_D"] = 2, ["Plc_W"] = 1, ["Plc_M"] = 1, ["Plc_B"] = 1, ["DeviceComments"] = 1 };
        Assert.Equal(expected, result.TableStats);
        // The total, 2 + 1 + 1 + 1 + 1 = 6, counts the copied comment as well as the device rows.
        Assert.Equal(6, result.TotalRecords);
        var output = new DatabaseService(result.OutputPath!);
        // Counting each table in the output file confirms that the rows were actually written, not
        // only reported.
        foreach (var (table, count) in expected)
        {
            Assert.Equal(count, output.ExecuteQuery($"SELECT COUNT(*) FROM {table}", result.OutputPath!).Rows[0][0]);
        }
    }

    [Fact]
    public async Task CancelledMergeReportsItAndLeavesNoOutputFile()
    {
        using var folder = new LogFolder();
        folder.Add("PlcDeviceLog_D_0000.db", "D", 5, 1, "2026-12-01 09:00:00.000");

        // The token is already cancelled, so the merge must stop, report the cancellation message
        // and leave no merged.db behind.
        var result = await Merge(folder, new MergeOptions(), new CancellationToken(true));

        Assert.False(result.Success);
        Assert.Equal("ユーザーによりキャンセルされました", result.ErrorMessage);
        Assert.False(File.Exists(folder.File("merged.db")));
    }
}
