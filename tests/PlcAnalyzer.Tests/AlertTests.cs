/*
 * Tests the alert pipeline against temporary log folders. Rules are stored through
 * AlertRuleService in a settings database. AlertEvaluationEngine reads device values through
 * DeviceDataService and writes triggered results through AlertLogService. The tests cover logging,
 * acknowledgement and cooldown suppression, bounds of threshold and range conditions, change-rate
 * and statistical conditions over recent history, combined conditions, log statistics and
 * deletion, settings export and import, and upgrade of an older settings schema. Every test makes
 * its own LogFolder, so the tests share no files.
 */
using System.Data.SQLite;
using System.Text.Json;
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
        // The settings file lives inside the temporary folder, so it is deleted together with the
        // log files.
        settings = new SettingsDatabaseService(folder.File("settings.db"));
        settings.InitializeDatabase();
        // The engine's log service and the services a test creates separately open the same
        // settings file, so logs written by the engine are visible to the test.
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
        // The stored value is 300 and the threshold is 250, so the first evaluation triggers and
        // writes one log.
        rules.AddRule(AboveRule(250));

        Assert.True(Assert.Single(engine.EvaluateRules(rules.GetEnabledRules())).Triggered);
        var log = Assert.Single(logs.GetUnacknowledgedLogs());
        Assert.Equal(300, log.TriggerValue);
        // AcknowledgeAlerts returns the number of logs it marked, here the single one.
        Assert.Equal(1, logs.AcknowledgeAlerts(new List<int> { log.LogId }, "operator"));
        Assert.Empty(logs.GetUnacknowledgedLogs());
        Assert.Equal("operator", Assert.Single(logs.GetAllLogs()).AcknowledgedBy);

        // The repeat comes right after the first trigger and is expected to be suppressed, adding
        // no log even though the first was acknowledged. The next test shows that a zero cooldown
        // removes this.
        Assert.True(Assert.Single(engine.EvaluateRules(rules.GetEnabledRules())).Suppressed);
        Assert.Single(logs.GetAllLogs());
    }

    [Fact]
    public void ZeroCooldownLogsARepeatedTriggerAgain()
    {
        using var folder = new LogFolder();
        folder.Add("PlcDeviceLog_D_0001.db", "D", 100, 300, "2026-12-01 10:00:00.000");
        var engine = Engine(folder, out var settings);
        // With no cooldown, the second trigger is neither suppressed nor skipped, so two logs
        // exist.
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
        // The export target sits in a subfolder that does not exist yet, so ExportDatabase must
        // produce the path itself.
        source.ExportDatabase(folder.File("export/shared.db"));

        var target = new SettingsDatabaseService(folder.File("target.db"));
        // The target file was never initialized; importing alone must bring over the rule.
        target.ImportDatabase(folder.File("export/shared.db"));
        Assert.Equal("共有ルール", Assert.Single(new AlertRuleService(target).GetAllRules()).RuleName);

        File.WriteAllText(folder.File("notes.db"), "not a database");
        // A plain text file with a .db name must be refused with InvalidOperationException rather
        // than imported.
        Assert.Throws<InvalidOperationException>(() => target.ImportDatabase(folder.File("notes.db")));
    }

    [Fact]
    public void RulesAreAddedFoundUpdatedToggledAndDeleted()
    {
        using var folder = new LogFolder();
        var settings = new SettingsDatabaseService(folder.File("settings.db"));
        settings.InitializeDatabase();
        var rules = new AlertRuleService(settings);
        var ruleId = rules.AddRule(new AlertRule
        {
            RuleName = "複合", DeviceType = "D", DeviceAddress = "100", ConditionType = ConditionType.Combined,
            Priority = Priority.High, IsEnabled = true, Description = "説明", CombineOperator = CombineOperator.Or,
            CombinedConditionsJson = "[]", StatisticsPeriodHours = 12, SigmaMultiplier = 2.5
        });

        var rule = rules.GetRuleById(ruleId)!;
        Assert.Equal(("複合", Priority.High, "説明", CombineOperator.Or, "[]", 12, 2.5),
            (rule.RuleName, rule.Priority, rule.Description, rule.CombineOperator, rule.CombinedConditionsJson, rule.StatisticsPeriodHours, rule.SigmaMultiplier));
        Assert.Equal(ruleId, Assert.Single(rules.GetRulesByDevice("D", "100")).RuleId);
        Assert.Empty(rules.GetRulesByDevice("D", "101"));

        rule.RuleName = "変更";
        rule.CombineOperator = CombineOperator.And;
        Assert.True(rules.UpdateRule(rule));
        // Reading by id again confirms that the update reached the database, not only the object
        // held in memory.
        Assert.Equal(("変更", CombineOperator.And), (rules.GetRuleById(ruleId)!.RuleName, rules.GetRuleById(ruleId)!.CombineOperator));

        // Disabling hides the rule from GetEnabledRules but keeps it in GetAllRules.
        Assert.True(rules.ToggleRuleEnabled(ruleId, false));
        Assert.Empty(rules.GetEnabledRules());
        Assert.False(Assert.Single(rules.GetAllRules()).IsEnabled);

        Assert.True(rules.DeleteRule(ruleId));
        Assert.Null(rules.GetRuleById(ruleId));
        // A second delete of the same id finds nothing and returns false.
        Assert.False(rules.DeleteRule(ruleId));

        // Rules are inserted out of order. Every listing method must return them from Critical
        // down to Low.
        foreach (var priority in new[] { Priority.Medium, Priority.Critical, Priority.Low, Priority.High })
        {
            rules.AddRule(new AlertRule { RuleName = "優先度", DeviceType = "D", DeviceAddress = "100", Priority = priority, IsEnabled = true });
        }
        foreach (var list in new[] { rules.GetAllRules(), rules.GetEnabledRules(), rules.GetRulesByDevice("D", "100") })
        {
            Assert.Equal(new[] { Priority.Critical, Priority.High, Priority.Medium, Priority.Low }, list.Select(r => r.Priority));
        }
    }

    [Fact]
    public void ThresholdAndRangeBoundsCountAsInside()
    {
        using var folder = new LogFolder();
        // The single sample for D100 is 50, so each assertion below shows which side of a bound
        // counts as inside.
        folder.Add("PlcDeviceLog_D_0001.db", "D", 100, 50, LogFolder.MinutesAgo(1));
        var engine = Engine(folder, out _);
        bool Triggered(ConditionType type, double? threshold, double? threshold2 = null) => engine.EvaluateRule(new AlertRule
        {
            DeviceType = "D", DeviceAddress = "100", ConditionType = type, ThresholdValue = threshold, ThresholdValue2 = threshold2
        }).Triggered;

        // ThresholdAbove is strict: 50 is not above 50 but is above 49. A missing threshold never
        // triggers.
        Assert.False(Triggered(ConditionType.ThresholdAbove, 50));
        Assert.True(Triggered(ConditionType.ThresholdAbove, 49));
        Assert.False(Triggered(ConditionType.ThresholdAbove, null));
        Assert.False(Triggered(ConditionType.ThresholdBelow, 50));
        Assert.True(Triggered(ConditionType.ThresholdBelow, 51));
        // For Range, ThresholdValue acts as the upper bound and ThresholdValue2 as the lower, and
        // both bounds are inclusive. With 50 in [50, 100] and [0, 50] there is no trigger. Above
        // 49 or below 51 it triggers. A missing lower bound gives no trigger.
        Assert.False(Triggered(ConditionType.Range, 100, 50));
        Assert.False(Triggered(ConditionType.Range, 50, 0));
        Assert.True(Triggered(ConditionType.Range, 49, 0));
        Assert.True(Triggered(ConditionType.Range, 100, 51));
        Assert.False(Triggered(ConditionType.Range, 100, null));
    }

    [Fact]
    public void ChangeRateAndStatisticalAnomalyUseTheRecentHistory()
    {
        using var folder = new LogFolder();
        // D200 rises from 100 to 150 over the last minutes. D201 has a single sample. D300 has
        // four values of 10 or 12, then a jump to 40.
        folder.Add("PlcDeviceLog_D_0002.db", "D", 200, 100, LogFolder.MinutesAgo(4));
        folder.Add("PlcDeviceLog_D_0002.db", "D", 200, 150, LogFolder.MinutesAgo(1));
        folder.Add("PlcDeviceLog_D_0002.db", "D", 201, 100, LogFolder.MinutesAgo(1));
        foreach (var (value, minutes) in new[] { (10, 50), (12, 40), (10, 30), (12, 20), (40, 1) })
        {
            folder.Add("PlcDeviceLog_D_0003.db", "D", 300, value, LogFolder.MinutesAgo(minutes));
        }
        var engine = Engine(folder, out _);
        AlertEvaluationResult Evaluate(string address, ConditionType type, double? changeRate = null, double sigma = 3.0) =>
            engine.EvaluateRule(new AlertRule
            {
                DeviceType = "D", DeviceAddress = address, ConditionType = type, ChangeRate = changeRate, SigmaMultiplier = sigma
            });

        // The rise is (150 − 100) / 100 = 50 percent, the same percentage form that
        // GetDeviceChangeRate yields in DeviceDataServiceTests. That is above 40 but not above 60.
        Assert.True(Evaluate("200", ConditionType.Change, 40).Triggered);
        Assert.False(Evaluate("200", ConditionType.Change, 60).Triggered);
        var singleSample = Evaluate("201", ConditionType.Change, 1);
        // With only one sample the rule counts as evaluated but cannot trigger, and the message
        // reports insufficient data.
        Assert.True(singleSample.Evaluated);
        Assert.False(singleSample.Triggered);
        Assert.Contains("データ不足", singleSample.Message);

        // If the five D300 samples are used together with the sample standard deviation that
        // GetDeviceMeanAndStdDev computes, the mean is 16.8 and σ is about 13.0. The value 40 is
        // then about 1.78σ out: past 1.5σ but inside the default 3σ.
        Assert.True(Evaluate("300", ConditionType.StatisticalAnomaly, sigma: 1.5).Triggered);
        Assert.False(Evaluate("300", ConditionType.StatisticalAnomaly).Triggered);
        Assert.Contains("データ不足", Evaluate("201", ConditionType.StatisticalAnomaly).Message);
    }

    [Fact]
    public void CombinedConditionsWithAMissingDeviceAndRulesWithoutData()
    {
        using var folder = new LogFolder();
        folder.Add("PlcDeviceLog_D_0001.db", "D", 100, 50, LogFolder.MinutesAgo(1));
        var engine = Engine(folder, out _);
        // The second sub-condition has threshold 0, which any positive value would pass, so its
        // outcome depends only on D999 having no data.
        var json = JsonSerializer.Serialize(new List<SubCondition>
        {
            new() { DeviceType = "D", DeviceAddress = "100", ConditionType = ConditionType.ThresholdAbove, ThresholdValue = 40 },
            new() { DeviceType = "D", DeviceAddress = "999", ConditionType = ConditionType.ThresholdAbove, ThresholdValue = 0 }
        });
        AlertEvaluationResult Combined(CombineOperator op) => engine.EvaluateRule(new AlertRule
        {
            DeviceType = "D", DeviceAddress = "100", ConditionType = ConditionType.Combined, CombineOperator = op, CombinedConditionsJson = json
        });

        // With And, the missing D999 makes the whole rule false even though D100 (50 > 40) passes.
        // With Or, D100 alone triggers it, and the message still names the device without data.
        Assert.False(Combined(CombineOperator.And).Triggered);
        var or = Combined(CombineOperator.Or);
        Assert.True(or.Triggered);
        Assert.Contains("D999: データなし", or.Message);

        // When the rule's own device has no data, the result is not evaluated at all. This differs
        // from the single-sample case, which is evaluated.
        var noData = engine.EvaluateRule(new AlertRule { DeviceType = "D", DeviceAddress = "999", ConditionType = ConditionType.ThresholdBelow, ThresholdValue = 1 });
        Assert.False(noData.Evaluated);
        Assert.False(noData.Triggered);
        Assert.Contains("デバイスデータが見つかりません", noData.Message);
    }

    [Fact]
    public void LogStatisticsDateRangeAndDeletionOfOldLogs()
    {
        using var folder = new LogFolder();
        var settings = new SettingsDatabaseService(folder.File("settings.db"));
        settings.InitializeDatabase();
        var logs = new AlertLogService(settings);
        var ruleId = new AlertRuleService(settings).AddRule(AboveRule(250));
        foreach (var priority in new[] { "High", "High", "Low" })
        {
            logs.LogAlert(new AlertLog { RuleId = ruleId, RuleName = "R", DeviceType = "D", DeviceAddress = "1", ConditionType = "ThresholdAbove", Priority = priority });
        }
        // The block closes the connection before the service methods below run their own queries.
        using (var conn = settings.GetConnection())
        {
            conn.Open();
            // Only the Low log is moved back to 2020, so the date filters below split the three
            // logs 2 to 1.
            using var cmd = new SQLiteCommand("UPDATE AlertLogs SET TriggeredAt = @Old WHERE Priority = 'Low'", conn);
            cmd.Parameters.AddWithValue("@Old", "2020-01-01 12:00:00");
            cmd.ExecuteNonQuery();
        }

        var now = DateTime.Now;
        // A window of one hour around now sees only the two High logs. Starting in 2020 it sees
        // all three.
        Assert.Equal(new Dictionary<string, int> { ["High"] = 2 }, logs.GetStatistics(now.AddHours(-1), now.AddHours(1)));
        Assert.Equal(new Dictionary<string, int> { ["High"] = 2, ["Low"] = 1 }, logs.GetStatistics(new DateTime(2020, 1, 1), now.AddHours(1)));
        Assert.Equal("Low", Assert.Single(logs.GetLogsByDateRange(new DateTime(2020, 1, 1), new DateTime(2020, 1, 2))).Priority);
        // The cutoff in 2021 removes just the backdated log and reports a count of 1.
        Assert.Equal(1, logs.DeleteOldLogs(new DateTime(2021, 1, 1)));
        Assert.Equal(2, logs.GetAllLogs().Count);
    }

    [Fact]
    public void InitializeDatabaseAddsTheLaterColumnsToAnOldSettingsFile()
    {
        using var folder = new LogFolder();
        var settings = new SettingsDatabaseService(folder.File("old.db"));
        // The table is created in the older form, without the CombineOperator,
        // CombinedConditionsJson, StatisticsPeriodHours and SigmaMultiplier columns. One existing
        // row is inserted.
        using (var conn = settings.GetConnection())
        {
            conn.Open();
            using var cmd = new SQLiteCommand(@"
                CREATE TABLE AlertRules (
                    RuleId INTEGER PRIMARY KEY AUTOINCREMENT, RuleName TEXT NOT NULL, DeviceType TEXT NOT NULL,
                    DeviceAddress TEXT NOT NULL, ConditionType TEXT NOT NULL, ThresholdValue REAL, ThresholdValue2 REAL,
                    ChangeRate REAL, IsEnabled INTEGER NOT NULL DEFAULT 1, Priority TEXT NOT NULL DEFAULT 'Medium',
                    NotificationMethod TEXT DEFAULT 'Popup', Description TEXT,
                    CreatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                    UpdatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')));
                INSERT INTO AlertRules (RuleName, DeviceType, DeviceAddress, ConditionType) VALUES ('旧ルール', 'D', '1', 'Range')", conn);
            cmd.ExecuteNonQuery();
        }

        settings.InitializeDatabase();

        var rule = Assert.Single(new AlertRuleService(settings).GetAllRules());
        // After the upgrade the existing row reads back the defaults for the added columns: no
        // combine operator, 24 hours and 3.0σ.
        Assert.Equal(("旧ルール", CombineOperator.None, 24, 3.0), (rule.RuleName, rule.CombineOperator, rule.StatisticsPeriodHours, rule.SigmaMultiplier));
    }
}
