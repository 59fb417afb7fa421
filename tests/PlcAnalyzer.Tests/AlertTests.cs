using PlcAnalyzer.Database;
using PlcAnalyzer.Models;
using PlcAnalyzer.Services;

namespace PlcAnalyzer.Tests;

public class AlertTests
{
    private static AlertRule AboveRule(double threshold) => new()
    {
        RuleName = "D100上限", DeviceType = "D", DeviceAddress = "100",
        ConditionType = ConditionType.ThresholdAbove, ThresholdValue = threshold, IsEnabled = true
    };

    /// <summary>データフォルダの DeviceDataService と設定DBのログで評価エンジンを組み立てる</summary>
    private static AlertEvaluationEngine Engine(LogFolder folder, out SettingsDatabaseService settings)
    {
        settings = new SettingsDatabaseService(folder.File("settings.db"));
        settings.InitializeDatabase();
        return new AlertEvaluationEngine(new DeviceDataService(new DatabaseService(folder.Path, true)), new AlertLogService(settings));
    }

    [Fact]
    public void TriggeredRuleIsLoggedAcknowledgedAndThenSuppressed()
    {
        using var folder = new LogFolder();
        folder.Add("PlcDeviceLog_D_0001.db", "D", 100, 300, "2026-12-01 10:00:00.000");
        var engine = Engine(folder, out var settings);
        var rules = new AlertRuleService(settings);
        var logs = new AlertLogService(settings);
        rules.AddRule(AboveRule(250));

        Assert.True(Assert.Single(engine.EvaluateRules(rules.GetEnabledRules())).Triggered);
        var log = Assert.Single(logs.GetUnacknowledgedLogs());
        Assert.Equal(300, log.TriggerValue);
        Assert.Equal(1, logs.AcknowledgeAlerts(new List<int> { log.LogId }, "operator"));
        Assert.Empty(logs.GetUnacknowledgedLogs());
        Assert.Equal("operator", Assert.Single(logs.GetAllLogs()).AcknowledgedBy);

        Assert.True(Assert.Single(engine.EvaluateRules(rules.GetEnabledRules())).Suppressed);
        Assert.Single(logs.GetAllLogs());
    }

    [Fact]
    public void ZeroCooldownLogsARepeatedTriggerAgain()
    {
        using var folder = new LogFolder();
        folder.Add("PlcDeviceLog_D_0001.db", "D", 100, 300, "2026-12-01 10:00:00.000");
        var engine = Engine(folder, out var settings);
        engine.SetCooldown(TimeSpan.Zero);
        var rules = new AlertRuleService(settings);
        rules.AddRule(AboveRule(250));

        engine.EvaluateRules(rules.GetEnabledRules());
        Assert.False(Assert.Single(engine.EvaluateRules(rules.GetEnabledRules())).Suppressed);
        Assert.Equal(2, new AlertLogService(settings).GetAllLogs().Count);
    }

    [Fact]
    public void ExportedSettingsImportIntoAnotherPathAndOtherFilesAreRefused()
    {
        using var folder = new LogFolder();
        var source = new SettingsDatabaseService(folder.File("source.db"));
        source.InitializeDatabase();
        new AlertRuleService(source).AddRule(new AlertRule
        {
            RuleName = "共有ルール", DeviceType = "W", DeviceAddress = "1A",
            ConditionType = ConditionType.Range, ThresholdValue = 10, ThresholdValue2 = 1
        });
        source.ExportDatabase(folder.File("export/shared.db"));

        var target = new SettingsDatabaseService(folder.File("target.db"));
        target.ImportDatabase(folder.File("export/shared.db"));
        Assert.Equal("共有ルール", Assert.Single(new AlertRuleService(target).GetAllRules()).RuleName);

        File.WriteAllText(folder.File("notes.db"), "not a database");
        Assert.Throws<InvalidOperationException>(() => target.ImportDatabase(folder.File("notes.db")));
    }
}
