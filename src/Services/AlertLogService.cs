/*
 * Stores alert logs in SQLite and reads them back. Each method opens its own connection from
 * SettingsDatabaseService, runs parameterized SQL against the AlertLogs table and disposes
 * everything before it returns. Reads come back newest first and are mapped to AlertLog objects by
 * MapFromReader, which depends on the fixed column order of each SELECT. Writes cover inserting a
 * log, acknowledging one or many logs inside a transaction, and deleting old rows; GetStatistics
 * counts logs per priority.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using PlcAnalyzer.Database;
using PlcAnalyzer.Models;

namespace PlcAnalyzer.Services
{
    /// <summary>
    /// アラートログの永続化サービス
    /// </summary>
    public class AlertLogService
    {
        /// <summary>
        /// Supplies a new connection on each call. No connection is kept between method calls.
        /// </summary>
        private readonly SettingsDatabaseService _settingsDbService;

        public AlertLogService(SettingsDatabaseService settingsDbService)
        {
            _settingsDbService = settingsDbService;
        }

        /// <summary>
        /// アラートログを記録
        /// </summary>
        public int LogAlert(AlertLog log)
        {
            using var connection = _settingsDbService.GetConnection();
            connection.Open();

            // The INSERT and the SELECT run as one command on one connection, so last_insert_rowid
            // reads the row just inserted. Columns not listed here, such as LogId, TriggeredAt and
            // the acknowledgment fields, get whatever the table supplies for them.
            var sql = @"
                    INSERT INTO AlertLogs
                    (RuleId, RuleName, DeviceType, DeviceAddress, TriggerValue,
                     ThresholdValue, ConditionType, Priority)
                    VALUES
                    (@RuleId, @RuleName, @DeviceType, @DeviceAddress, @TriggerValue,
                     @ThresholdValue, @ConditionType, @Priority);
                    SELECT last_insert_rowid();";

            using var command = new SQLiteCommand(sql, connection);
            command.Parameters.AddWithValue("@RuleId", log.RuleId);
            command.Parameters.AddWithValue("@RuleName", log.RuleName);
            command.Parameters.AddWithValue("@DeviceType", log.DeviceType);
            command.Parameters.AddWithValue("@DeviceAddress", log.DeviceAddress);
            command.Parameters.AddWithValue("@TriggerValue", log.TriggerValue);
            // A missing threshold is stored as NULL, and MapFromReader reads it back as null.
            command.Parameters.AddWithValue("@ThresholdValue", log.ThresholdValue.HasValue ? (object)log.ThresholdValue.Value : DBNull.Value);
            command.Parameters.AddWithValue("@ConditionType", log.ConditionType);
            command.Parameters.AddWithValue("@Priority", log.Priority);

            // INSERT後自動的にlast_insert_rowidを返す
            var insertResult = command.ExecuteScalar();
            // ExecuteScalar returns the first column of the SELECT's result, which is the new
            // row's id.
            return Convert.ToInt32(insertResult);
        }

        /// <summary>
        /// すべてのアラートログを取得
        /// </summary>
        public List<AlertLog> GetAllLogs(int limit = 1000)
        {
            var logs = new List<AlertLog>();

            using var connection = _settingsDbService.GetConnection();
            connection.Open();

            // Gives the newest rows first, with at most limit rows; the default is 1000.
            var sql = @"
                    SELECT LogId, RuleId, RuleName, DeviceType, DeviceAddress,
                           TriggerValue, ThresholdValue, ConditionType, Priority,
                           TriggeredAt, AcknowledgedAt, AcknowledgedBy, Notes
                    FROM AlertLogs
                    ORDER BY TriggeredAt DESC
                    LIMIT @Limit";

            using var command = new SQLiteCommand(sql, connection);
            command.Parameters.AddWithValue("@Limit", limit);

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                logs.Add(MapFromReader(reader));
            }

            return logs;
        }

        /// <summary>
        /// 期間でフィルタ
        /// </summary>
        public List<AlertLog> GetLogsByDateRange(DateTime startDate, DateTime endDate, int limit = 1000)
        {
            var logs = new List<AlertLog>();

            using var connection = _settingsDbService.GetConnection();
            connection.Open();

            var sql = @"
                    SELECT LogId, RuleId, RuleName, DeviceType, DeviceAddress,
                           TriggerValue, ThresholdValue, ConditionType, Priority,
                           TriggeredAt, AcknowledgedAt, AcknowledgedBy, Notes
                    FROM AlertLogs
                    WHERE TriggeredAt BETWEEN @StartDate AND @EndDate
                    ORDER BY TriggeredAt DESC
                    LIMIT @Limit";

            using var command = new SQLiteCommand(sql, connection);
            // Dates are sent as text in this format, so the filter compares strings. This orders
            // correctly only if stored TriggeredAt values use the same layout. BETWEEN includes
            // both ends.
            command.Parameters.AddWithValue("@StartDate", startDate.ToString("yyyy-MM-dd HH:mm:ss"));
            command.Parameters.AddWithValue("@EndDate", endDate.ToString("yyyy-MM-dd HH:mm:ss"));
            command.Parameters.AddWithValue("@Limit", limit);

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                logs.Add(MapFromReader(reader));
            }

            return logs;
        }

        /// <summary>
        /// 未確認のアラートのみ取得
        /// </summary>
        public List<AlertLog> GetUnacknowledgedLogs()
        {
            var logs = new List<AlertLog>();

            using var connection = _settingsDbService.GetConnection();
            connection.Open();

            // This query has no LIMIT, so every unacknowledged row is returned however many there
            // are.
            var sql = @"
                    SELECT LogId, RuleId, RuleName, DeviceType, DeviceAddress,
                           TriggerValue, ThresholdValue, ConditionType, Priority,
                           TriggeredAt, AcknowledgedAt, AcknowledgedBy, Notes
                    FROM AlertLogs
                    WHERE AcknowledgedAt IS NULL
                    ORDER BY TriggeredAt DESC";

            using var command = new SQLiteCommand(sql, connection);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                logs.Add(MapFromReader(reader));
            }

            return logs;
        }

        /// <summary>
        /// 特定のデバイスのアラートログ取得
        /// </summary>
        public List<AlertLog> GetLogsByDevice(string deviceType, string deviceAddress, int limit = 100)
        {
            var logs = new List<AlertLog>();

            using var connection = _settingsDbService.GetConnection();
            connection.Open();

            // Both the type and the address must match exactly.
            var sql = @"
                    SELECT LogId, RuleId, RuleName, DeviceType, DeviceAddress,
                           TriggerValue, ThresholdValue, ConditionType, Priority,
                           TriggeredAt, AcknowledgedAt, AcknowledgedBy, Notes
                    FROM AlertLogs
                    WHERE DeviceType = @DeviceType AND DeviceAddress = @DeviceAddress
                    ORDER BY TriggeredAt DESC
                    LIMIT @Limit";

            using var command = new SQLiteCommand(sql, connection);
            command.Parameters.AddWithValue("@DeviceType", deviceType);
            command.Parameters.AddWithValue("@DeviceAddress", deviceAddress);
            command.Parameters.AddWithValue("@Limit", limit);

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                logs.Add(MapFromReader(reader));
            }

            return logs;
        }

        /// <summary>
        /// 特定のアラートルールのログ取得
        /// </summary>
        public List<AlertLog> GetLogsByRule(int ruleId, int limit = 100)
        {
            var logs = new List<AlertLog>();

            using var connection = _settingsDbService.GetConnection();
            connection.Open();

            var sql = @"
                    SELECT LogId, RuleId, RuleName, DeviceType, DeviceAddress,
                           TriggerValue, ThresholdValue, ConditionType, Priority,
                           TriggeredAt, AcknowledgedAt, AcknowledgedBy, Notes
                    FROM AlertLogs
                    WHERE RuleId = @RuleId
                    ORDER BY TriggeredAt DESC
                    LIMIT @Limit";

            using var command = new SQLiteCommand(sql, connection);
            command.Parameters.AddWithValue("@RuleId", ruleId);
            command.Parameters.AddWithValue("@Limit", limit);

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                logs.Add(MapFromReader(reader));
            }

            return logs;
        }

        /// <summary>
        /// アラートを確認済みにする
        /// </summary>
        public bool AcknowledgeAlert(int logId, string acknowledgedBy, string notes = "")
        {
            using var connection = _settingsDbService.GetConnection();
            connection.Open();

            // The timestamp comes from SQLite's local clock, not from .NET. Nothing checks whether
            // the row is already acknowledged, so a second call overwrites the earlier time, the
            // user and the Notes (the default empty string clears them).
            var sql = @"
                    UPDATE AlertLogs
                    SET AcknowledgedAt = datetime('now', 'localtime'),
                        AcknowledgedBy = @AcknowledgedBy,
                        Notes = @Notes
                    WHERE LogId = @LogId";

            using var command = new SQLiteCommand(sql, connection);
            command.Parameters.AddWithValue("@LogId", logId);
            command.Parameters.AddWithValue("@AcknowledgedBy", acknowledgedBy);
            command.Parameters.AddWithValue("@Notes", notes);

            var affectedRows = command.ExecuteNonQuery();
            // Returns false when no row has this LogId.
            return affectedRows > 0;
        }

        /// <summary>
        /// 複数のアラートを一括確認
        /// </summary>
        public int AcknowledgeAlerts(List<int> logIds, string acknowledgedBy)
        {
            // A null or empty list returns 0 without opening a connection.
            if (logIds == null || logIds.Count == 0)
                return 0;

            var totalAffected = 0;

            using var connection = _settingsDbService.GetConnection();
            connection.Open();

            // All updates run between BeginTransaction and Commit on this one connection.
            using var transaction = connection.BeginTransaction();
            try
            {
                var sql = @"
                            UPDATE AlertLogs
                            SET AcknowledgedAt = datetime('now', 'localtime'),
                                AcknowledgedBy = @AcknowledgedBy
                            WHERE LogId = @LogId";

                // Each id adds the rows it updated. An unknown id adds 0, and a duplicate id
                // updates the same row again and is counted twice. Notes are left unchanged.
                foreach (var logId in logIds)
                {
                    using var command = new SQLiteCommand(sql, connection);
                    command.Parameters.AddWithValue("@LogId", logId);
                    command.Parameters.AddWithValue("@AcknowledgedBy", acknowledgedBy);
                    totalAffected += command.ExecuteNonQuery();
                }

                transaction.Commit();
            }
            catch
            {
                // The exception is rethrown after the rollback, so the caller sees the failure.
                transaction.Rollback();
                throw;
            }

            return totalAffected;
        }

        /// <summary>
        /// 古いログを削除
        /// </summary>
        public int DeleteOldLogs(DateTime beforeDate)
        {
            using var connection = _settingsDbService.GetConnection();
            connection.Open();

            // Only rows strictly earlier than the given time are deleted, compared as text in the
            // same format as the date range queries. Returns the number of rows deleted.
            var sql = @"DELETE FROM AlertLogs WHERE TriggeredAt < @BeforeDate";

            using var command = new SQLiteCommand(sql, connection);
            command.Parameters.AddWithValue("@BeforeDate", beforeDate.ToString("yyyy-MM-dd HH:mm:ss"));

            return command.ExecuteNonQuery();
        }

        /// <summary>
        /// 統計情報を取得
        /// </summary>
        public Dictionary<string, int> GetStatistics(DateTime startDate, DateTime endDate)
        {
            var statistics = new Dictionary<string, int>();

            using var connection = _settingsDbService.GetConnection();
            connection.Open();

            // The same inclusive text-based date range applies as in GetLogsByDateRange.
            var sql = @"
                    SELECT Priority, COUNT(*) as Count
                    FROM AlertLogs
                    WHERE TriggeredAt BETWEEN @StartDate AND @EndDate
                    GROUP BY Priority";

            using var command = new SQLiteCommand(sql, connection);
            command.Parameters.AddWithValue("@StartDate", startDate.ToString("yyyy-MM-dd HH:mm:ss"));
            command.Parameters.AddWithValue("@EndDate", endDate.ToString("yyyy-MM-dd HH:mm:ss"));

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Only priorities with at least one row in the range appear as keys, so a missing
                // key means a count of zero.
                statistics[reader.GetString(0)] = reader.GetInt32(1);
            }

            return statistics;
        }

        /// <summary>
        /// SQLiteリーダーからAlertLogオブジェクトを生成
        /// </summary>
        private AlertLog MapFromReader(SQLiteDataReader reader)
        {
            // The indices follow the column order of the SELECT statements above; any change to
            // those column lists must be matched here. TriggeredAt must be non-null text that
            // DateTime.Parse accepts. A NULL AcknowledgedBy or Notes becomes an empty string, and
            // a NULL AcknowledgedAt becomes null.
            return new AlertLog
            {
                LogId = reader.GetInt32(0),
                RuleId = reader.GetInt32(1),
                RuleName = reader.GetString(2),
                DeviceType = reader.GetString(3),
                DeviceAddress = reader.GetString(4),
                TriggerValue = reader.GetDouble(5),
                ThresholdValue = reader.IsDBNull(6) ? null : reader.GetDouble(6),
                ConditionType = reader.GetString(7),
                Priority = reader.GetString(8),
                TriggeredAt = DateTime.Parse(reader.GetString(9)),
                AcknowledgedAt = reader.IsDBNull(10) ? null : DateTime.Parse(reader.GetString(10)),
                AcknowledgedBy = reader.IsDBNull(11) ? string.Empty : reader.GetString(11),
                Notes = reader.IsDBNull(12) ? string.Empty : reader.GetString(12)
            };
        }
    }
}
