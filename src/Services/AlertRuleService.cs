/*
 * Stores and retrieves alert rules in the AlertRules table of the settings SQLite database. Each
 * public method gets its own connection from the injected SettingsDatabaseService, opens it, runs
 * one command and disposes it, so no connection or cached rule is kept between calls. Every read
 * selects the same eighteen columns in the same order and passes each row to MapFromReader, which
 * reads them by position. Inserts and updates send their values through AddParameters, which
 * writes enums as their names and missing optional values as NULL, so that MapFromReader can parse
 * them back.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using PlcAnalyzer.Database;
using PlcAnalyzer.Models;

namespace PlcAnalyzer.Services
{
    /// <summary>
    /// Holds no state besides the database service, so each call sees the table as it is at that
    /// moment.
    /// </summary>
    public class AlertRuleService
    {
        private readonly SettingsDatabaseService _settingsDbService;

        public AlertRuleService(SettingsDatabaseService settingsDbService)
        {
            _settingsDbService = settingsDbService;
        }

        /// <summary>
        /// Returns every rule, enabled or not, and an empty list when the table has no rows.
        /// </summary>
        public List<AlertRule> GetAllRules()
        {
            var rules = new List<AlertRule>();
            using (var connection = _settingsDbService.GetConnection())
            {
                connection.Open();
                // The CASE ranks the stored Priority text as Critical 3, High 2, Medium 1 and
                // anything else 0, so after the descending sort a Critical rule comes before a
                // High one and unknown names come last; rules with equal rank are sorted by name.
                var sql = @"
                    SELECT RuleId, RuleName, DeviceType, DeviceAddress, ConditionType,
                           ThresholdValue, ThresholdValue2, ChangeRate, IsEnabled,
                           Priority, NotificationMethod, Description, CreatedAt, UpdatedAt,
                           CombineOperator, CombinedConditionsJson, StatisticsPeriodHours, SigmaMultiplier
                    FROM AlertRules
                    ORDER BY CASE Priority WHEN 'Critical' THEN 3 WHEN 'High' THEN 2 WHEN 'Medium' THEN 1 ELSE 0 END DESC, RuleName ASC";
                using (var command = new SQLiteCommand(sql, connection))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // MapFromReader reads the columns by index, so the column list in the
                        // SELECT must keep this order.
                        rules.Add(MapFromReader(reader));
                    }
                }
            }
            return rules;
        }

        /// <summary>有効なルールのみ取得</summary>
        public List<AlertRule> GetEnabledRules()
        {
            var rules = new List<AlertRule>();
            using (var connection = _settingsDbService.GetConnection())
            {
                connection.Open();
                // IsEnabled is stored as 1 or 0 (see AddParameters and ToggleRuleEnabled), so this
                // filter keeps exactly the rules that MapFromReader would mark enabled.
                var sql = @"
                    SELECT RuleId, RuleName, DeviceType, DeviceAddress, ConditionType,
                           ThresholdValue, ThresholdValue2, ChangeRate, IsEnabled,
                           Priority, NotificationMethod, Description, CreatedAt, UpdatedAt,
                           CombineOperator, CombinedConditionsJson, StatisticsPeriodHours, SigmaMultiplier
                    FROM AlertRules
                    WHERE IsEnabled = 1
                    ORDER BY CASE Priority WHEN 'Critical' THEN 3 WHEN 'High' THEN 2 WHEN 'Medium' THEN 1 ELSE 0 END DESC, RuleName ASC";
                using (var command = new SQLiteCommand(sql, connection))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        rules.Add(MapFromReader(reader));
                    }
                }
            }
            return rules;
        }

        /// <summary>
        /// Returns null rather than throwing when no row has this id.
        /// </summary>
        public AlertRule? GetRuleById(int ruleId)
        {
            using (var connection = _settingsDbService.GetConnection())
            {
                connection.Open();
                var sql = @"
                    SELECT RuleId, RuleName, DeviceType, DeviceAddress, ConditionType,
                           ThresholdValue, ThresholdValue2, ChangeRate, IsEnabled,
                           Priority, NotificationMethod, Description, CreatedAt, UpdatedAt,
                           CombineOperator, CombinedConditionsJson, StatisticsPeriodHours, SigmaMultiplier
                    FROM AlertRules
                    WHERE RuleId = @RuleId";
                using (var command = new SQLiteCommand(sql, connection))
                {
                    command.Parameters.AddWithValue("@RuleId", ruleId);
                    using (var reader = command.ExecuteReader())
                    {
                        // RuleId is matched for equality, so at most the first matching row is
                        // mapped.
                        if (reader.Read())
                        {
                            return MapFromReader(reader);
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Both type and address must match exactly as stored; an empty list means no rule targets
        /// that device.
        /// </summary>
        public List<AlertRule> GetRulesByDevice(string deviceType, string deviceAddress)
        {
            var rules = new List<AlertRule>();
            using (var connection = _settingsDbService.GetConnection())
            {
                connection.Open();
                // Sorted by priority rank only, so rules with the same priority come back in
                // whatever order SQLite returns them.
                var sql = @"
                    SELECT RuleId, RuleName, DeviceType, DeviceAddress, ConditionType,
                           ThresholdValue, ThresholdValue2, ChangeRate, IsEnabled,
                           Priority, NotificationMethod, Description, CreatedAt, UpdatedAt,
                           CombineOperator, CombinedConditionsJson, StatisticsPeriodHours, SigmaMultiplier
                    FROM AlertRules
                    WHERE DeviceType = @DeviceType AND DeviceAddress = @DeviceAddress
                    ORDER BY CASE Priority WHEN 'Critical' THEN 3 WHEN 'High' THEN 2 WHEN 'Medium' THEN 1 ELSE 0 END DESC";
                using (var command = new SQLiteCommand(sql, connection))
                {
                    command.Parameters.AddWithValue("@DeviceType", deviceType);
                    command.Parameters.AddWithValue("@DeviceAddress", deviceAddress);
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            rules.Add(MapFromReader(reader));
                        }
                    }
                }
            }
            return rules;
        }

        /// <summary>
        /// Returns the RuleId the database gives the new row; the RuleId on the passed rule is not
        /// written.
        /// </summary>
        public int AddRule(AlertRule rule)
        {
            using (var connection = _settingsDbService.GetConnection())
            {
                connection.Open();
                // CreatedAt and UpdatedAt are not supplied here, so their values come from the
                // table itself; last_insert_rowid is per connection, which is why it runs in the
                // same command as the INSERT.
                var sql = @"
                    INSERT INTO AlertRules
                    (RuleName, DeviceType, DeviceAddress, ConditionType, ThresholdValue,
                     ThresholdValue2, ChangeRate, IsEnabled, Priority, NotificationMethod, Description,
                     CombineOperator, CombinedConditionsJson, StatisticsPeriodHours, SigmaMultiplier)
                    VALUES
                    (@RuleName, @DeviceType, @DeviceAddress, @ConditionType, @ThresholdValue,
                     @ThresholdValue2, @ChangeRate, @IsEnabled, @Priority, @NotificationMethod, @Description,
                     @CombineOperator, @CombinedConditionsJson, @StatisticsPeriodHours, @SigmaMultiplier);
                    SELECT last_insert_rowid();";

                using (var command = new SQLiteCommand(sql, connection))
                {
                    AddParameters(command, rule);
                    // The id comes back as a 64-bit integer; Convert.ToInt32 throws
                    // OverflowException if it ever exceeds the int range.
                    return Convert.ToInt32(command.ExecuteScalar());
                }
            }
        }

        /// <summary>
        /// Overwrites every editable column from the passed rule, so callers must send a fully
        /// populated rule, not just the changed fields.
        /// </summary>
        public bool UpdateRule(AlertRule rule)
        {
            using (var connection = _settingsDbService.GetConnection())
            {
                connection.Open();
                // UpdatedAt is stamped by SQLite in local time, while CreatedAt is left unchanged.
                var sql = @"
                    UPDATE AlertRules
                    SET RuleName = @RuleName,
                        DeviceType = @DeviceType,
                        DeviceAddress = @DeviceAddress,
                        ConditionType = @ConditionType,
                        ThresholdValue = @ThresholdValue,
                        ThresholdValue2 = @ThresholdValue2,
                        ChangeRate = @ChangeRate,
                        IsEnabled = @IsEnabled,
                        Priority = @Priority,
                        NotificationMethod = @NotificationMethod,
                        Description = @Description,
                        CombineOperator = @CombineOperator,
                        CombinedConditionsJson = @CombinedConditionsJson,
                        StatisticsPeriodHours = @StatisticsPeriodHours,
                        SigmaMultiplier = @SigmaMultiplier,
                        UpdatedAt = datetime('now', 'localtime')
                    WHERE RuleId = @RuleId";

                using (var command = new SQLiteCommand(sql, connection))
                {
                    // RuleId is bound separately because AddParameters only binds the columns
                    // shared with the INSERT.
                    command.Parameters.AddWithValue("@RuleId", rule.RuleId);
                    AddParameters(command, rule);
                    // False means no row had this RuleId; nothing is inserted in that case.
                    return command.ExecuteNonQuery() > 0;
                }
            }
        }

        /// <summary>
        /// Returns false when no row with this id exists, so deleting twice is not an error.
        /// </summary>
        public bool DeleteRule(int ruleId)
        {
            using (var connection = _settingsDbService.GetConnection())
            {
                connection.Open();
                var sql = "DELETE FROM AlertRules WHERE RuleId = @RuleId";
                using (var command = new SQLiteCommand(sql, connection))
                {
                    command.Parameters.AddWithValue("@RuleId", ruleId);
                    return command.ExecuteNonQuery() > 0;
                }
            }
        }

        /// <summary>
        /// Changes only the enabled flag and UpdatedAt, leaving the rest of the rule as stored.
        /// </summary>
        public bool ToggleRuleEnabled(int ruleId, bool isEnabled)
        {
            using (var connection = _settingsDbService.GetConnection())
            {
                connection.Open();
                var sql = @"
                    UPDATE AlertRules
                    SET IsEnabled = @IsEnabled,
                        UpdatedAt = datetime('now', 'localtime')
                    WHERE RuleId = @RuleId";
                using (var command = new SQLiteCommand(sql, connection))
                {
                    command.Parameters.AddWithValue("@RuleId", ruleId);
                    // Written as 1 or 0 to match the IsEnabled = 1 filter and the == 1 check in
                    // MapFromReader.
                    command.Parameters.AddWithValue("@IsEnabled", isEnabled ? 1 : 0);
                    return command.ExecuteNonQuery() > 0;
                }
            }
        }

        /// <summary>
        /// Turns the current reader row into an AlertRule, relying on the SELECT column order used
        /// by every query above. Enum.Parse and DateTime.Parse throw if the stored text is not a
        /// valid enum name or date, so one bad row makes the whole query method fail.
        /// </summary>
        private AlertRule MapFromReader(SQLiteDataReader reader)
        {
            // Nullable numeric columns become null when NULL, a NULL Description becomes an empty
            // string, and IsEnabled is true only for the value 1, so a stored 2 reads as disabled.
            var rule = new AlertRule
            {
                RuleId = reader.GetInt32(0),
                RuleName = reader.GetString(1),
                DeviceType = reader.GetString(2),
                DeviceAddress = reader.GetString(3),
                ConditionType = Enum.Parse<ConditionType>(reader.GetString(4)),
                ThresholdValue = reader.IsDBNull(5) ? null : reader.GetDouble(5),
                ThresholdValue2 = reader.IsDBNull(6) ? null : reader.GetDouble(6),
                ChangeRate = reader.IsDBNull(7) ? null : reader.GetDouble(7),
                IsEnabled = reader.GetInt32(8) == 1,
                Priority = Enum.Parse<Priority>(reader.GetString(9)),
                NotificationMethod = reader.GetString(10),
                Description = reader.IsDBNull(11) ? string.Empty : reader.GetString(11),
                CreatedAt = DateTime.Parse(reader.GetString(12)),
                UpdatedAt = DateTime.Parse(reader.GetString(13))
            };

            // 新しいカラムは後方互換性のためにオプションで読み込む
            if (reader.FieldCount > 14)
            {
                // A NULL operator reads as CombineOperator.None rather than failing in Enum.Parse.
                rule.CombineOperator = reader.IsDBNull(14) ? CombineOperator.None : Enum.Parse<CombineOperator>(reader.GetString(14));
                // AddParameters stores an empty JSON string as NULL, and this line turns it back
                // into an empty string, so an empty value round-trips unchanged.
                rule.CombinedConditionsJson = reader.IsDBNull(15) ? string.Empty : reader.GetString(15);
                // A NULL period falls back to 24 hours and a NULL multiplier to 3.0, so a row with
                // neither value set reads as a 24-hour window at three sigma.
                rule.StatisticsPeriodHours = reader.IsDBNull(16) ? 24 : reader.GetInt32(16);
                rule.SigmaMultiplier = reader.IsDBNull(17) ? 3.0 : reader.GetDouble(17);
            }

            return rule;
        }

        /// <summary>
        /// Binds the fifteen columns shared by AddRule and UpdateRule, so a new column has to be
        /// added here and in both SQL statements. The parameter names must match the placeholders
        /// exactly.
        /// </summary>
        private void AddParameters(SQLiteCommand command, AlertRule rule)
        {
            command.Parameters.AddWithValue("@RuleName", rule.RuleName);
            command.Parameters.AddWithValue("@DeviceType", rule.DeviceType);
            command.Parameters.AddWithValue("@DeviceAddress", rule.DeviceAddress);
            // Stored as the enum name so that MapFromReader can parse it back with
            // Enum.Parse<ConditionType>.
            command.Parameters.AddWithValue("@ConditionType", rule.ConditionType.ToString());
            // A nullable double with no value is sent as DBNull, because a null object would not
            // give a NULL column; for example, a rule with no second threshold saves NULL and
            // reads back as null.
            command.Parameters.AddWithValue("@ThresholdValue", rule.ThresholdValue.HasValue ? (object)rule.ThresholdValue.Value : DBNull.Value);
            command.Parameters.AddWithValue("@ThresholdValue2", rule.ThresholdValue2.HasValue ? (object)rule.ThresholdValue2.Value : DBNull.Value);
            command.Parameters.AddWithValue("@ChangeRate", rule.ChangeRate.HasValue ? (object)rule.ChangeRate.Value : DBNull.Value);
            command.Parameters.AddWithValue("@IsEnabled", rule.IsEnabled ? 1 : 0);
            // The name written here is the text that the Priority CASE in the queries compares
            // against.
            command.Parameters.AddWithValue("@Priority", rule.Priority.ToString());
            command.Parameters.AddWithValue("@NotificationMethod", rule.NotificationMethod);
            command.Parameters.AddWithValue("@Description", rule.Description);
            command.Parameters.AddWithValue("@CombineOperator", rule.CombineOperator.ToString());
            // Both null and empty JSON are stored as NULL, so the two cannot be told apart once
            // saved.
            command.Parameters.AddWithValue("@CombinedConditionsJson", string.IsNullOrEmpty(rule.CombinedConditionsJson) ? (object)DBNull.Value : rule.CombinedConditionsJson);
            // These two are always sent as values, never NULL, so the fallbacks in MapFromReader
            // only apply to rows written some other way.
            command.Parameters.AddWithValue("@StatisticsPeriodHours", rule.StatisticsPeriodHours);
            command.Parameters.AddWithValue("@SigmaMultiplier", rule.SigmaMultiplier);
        }
    }
}
