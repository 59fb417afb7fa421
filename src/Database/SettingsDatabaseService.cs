/*
 * Manages one read-write SQLite file holding alert rules, alert logs and a statistics cache. By
 * default the file lives in a PlcAnalyzer folder under the user's local application data.
 * InitializeDatabase creates the same tables and indexes as DatabaseService.InitializeSchema, so
 * it must run before alerts are read or written here. The file moves between machines by copying
 * it whole: ExportDatabase copies it out, and ImportDatabase replaces it after checking that the
 * incoming file holds an AlertRules table. Connections are made per call from a connection string
 * fixed at construction.
 */
using System;
using System.Data.SQLite;
using System.IO;

namespace PlcAnalyzer.Database
{
    /// <summary>
    /// ユーザー設定データベースサービス
    /// PC間で設定を共有するための専用DB
    /// </summary>
    public class SettingsDatabaseService
    {
        /// <summary>
        /// Built once in the constructor from _databasePath without a Read Only setting, so every
        /// connection this class hands out can write.
        /// </summary>
        private readonly string _connectionString;
        private readonly string _databasePath;

        public const string DefaultDatabaseFileName = "PlcAnalyzerSettings.db";

        // AppData\Local\内のアプリ名
        private const string AppName = "PlcAnalyzer";

        /// <summary>
        /// A null or empty argument selects the default path, and resolving it creates the
        /// PlcAnalyzer folder as a side effect. An explicit path is used as given, and its folder
        /// is not created here.
        /// </summary>
        public SettingsDatabaseService(string? databasePath = null)
        {
            if (string.IsNullOrEmpty(databasePath))
            {
                // デフォルトパスを使用（AppData/Local/PlcAnalyzer/）
                var appDataPath = GetAppDataDirectory();
                _databasePath = Path.Combine(appDataPath, DefaultDatabaseFileName);
            }
            else
            {
                _databasePath = databasePath;
            }
            
            _connectionString = $"Data Source={_databasePath};Version=3;";
        }

        /// <summary>
        /// AppData/Local/PlcAnalyzerフォルダのパスを取得
        /// フォルダが存在しない場合は自動作成
        /// </summary>
        public static string GetAppDataDirectory()
        {
            // Both the constructor and GetDefaultDatabasePath call this, so merely asking for the
            // default path creates the folder.
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var appDataPath = Path.Combine(localAppData, AppName);
            
            if (!Directory.Exists(appDataPath))
            {
                Directory.CreateDirectory(appDataPath);
            }
            
            return appDataPath;
        }

        public string DatabasePath => _databasePath;

        public SQLiteConnection GetConnection()
        {
            // Returned unopened; the caller opens and disposes it. The connection string does not
            // set FailIfMissing, so opening creates an empty file when none exists.
            return new SQLiteConnection(_connectionString);
        }

        /// <summary>
        /// データベースファイルの存在確認
        /// </summary>
        public bool DatabaseExists()
        {
            // Checks only that the file is present, not that it holds the alert tables.
            return File.Exists(_databasePath);
        }

        /// <summary>
        /// データベースを初期化（テーブルを作成）
        /// </summary>
        public void InitializeDatabase()
        {
            // Opening here creates the file if it is missing, so this method also serves as
            // first-run setup.
            using var connection = GetConnection();
            connection.Open();

            // AlertRulesテーブル作成
            ExecuteNonQuery(connection, @"
                    CREATE TABLE IF NOT EXISTS AlertRules (
                        RuleId INTEGER PRIMARY KEY AUTOINCREMENT,
                        RuleName TEXT NOT NULL,
                        DeviceType TEXT NOT NULL,
                        DeviceAddress TEXT NOT NULL,
                        ConditionType TEXT NOT NULL,
                        ThresholdValue REAL,
                        ThresholdValue2 REAL,
                        ChangeRate REAL,
                        IsEnabled INTEGER NOT NULL DEFAULT 1,
                        Priority TEXT NOT NULL DEFAULT 'Medium',
                        NotificationMethod TEXT DEFAULT 'Popup',
                        Description TEXT,
                        CombineOperator TEXT DEFAULT 'None',
                        CombinedConditionsJson TEXT,
                        StatisticsPeriodHours INTEGER DEFAULT 24,
                        SigmaMultiplier REAL DEFAULT 3.0,
                        CreatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                        UpdatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime'))
                    )
                ");

            // 既存テーブルへのカラム追加（マイグレーション）
            TryAddColumn(connection, "AlertRules", "CombineOperator", "TEXT DEFAULT 'None'");
            // These run after CREATE TABLE. A fresh table skips each one, while a file created
            // before these columns existed gains them. Failures are swallowed inside TryAddColumn.
            TryAddColumn(connection, "AlertRules", "CombinedConditionsJson", "TEXT");
            TryAddColumn(connection, "AlertRules", "StatisticsPeriodHours", "INTEGER DEFAULT 24");
            TryAddColumn(connection, "AlertRules", "SigmaMultiplier", "REAL DEFAULT 3.0");

            // AlertLogsテーブル作成
            ExecuteNonQuery(connection, @"
                    CREATE TABLE IF NOT EXISTS AlertLogs (
                        LogId INTEGER PRIMARY KEY AUTOINCREMENT,
                        RuleId INTEGER NOT NULL,
                        RuleName TEXT NOT NULL,
                        DeviceType TEXT NOT NULL,
                        DeviceAddress TEXT NOT NULL,
                        TriggerValue REAL NOT NULL,
                        ThresholdValue REAL,
                        ConditionType TEXT NOT NULL,
                        Priority TEXT NOT NULL,
                        TriggeredAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                        AcknowledgedAt TEXT,
                        AcknowledgedBy TEXT,
                        Notes TEXT,
                        FOREIGN KEY (RuleId) REFERENCES AlertRules(RuleId) ON DELETE CASCADE
                    )
                ");

            // StatisticsCacheテーブル作成（統計アラート用キャッシュ）
            ExecuteNonQuery(connection, @"
                    CREATE TABLE IF NOT EXISTS StatisticsCache (
                        CacheId INTEGER PRIMARY KEY AUTOINCREMENT,
                        DeviceType TEXT NOT NULL,
                        DeviceAddress TEXT NOT NULL,
                        StatType TEXT NOT NULL,
                        TimeWindow TEXT NOT NULL,
                        StatValue REAL NOT NULL,
                        CalculatedAt TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
                        UNIQUE(DeviceType, DeviceAddress, StatType, TimeWindow)
                    )
                ");

            // インデックス作成
            ExecuteNonQuery(connection, "CREATE INDEX IF NOT EXISTS idx_alertrules_device ON AlertRules(DeviceType, DeviceAddress)");
            // Indexes follow the tables because CREATE INDEX fails on a missing table.
            ExecuteNonQuery(connection, "CREATE INDEX IF NOT EXISTS idx_alertrules_enabled ON AlertRules(IsEnabled)");
            ExecuteNonQuery(connection, "CREATE INDEX IF NOT EXISTS idx_alertlogs_ruleid ON AlertLogs(RuleId)");
            ExecuteNonQuery(connection, "CREATE INDEX IF NOT EXISTS idx_alertlogs_triggered ON AlertLogs(TriggeredAt)");
            ExecuteNonQuery(connection, "CREATE INDEX IF NOT EXISTS idx_alertlogs_device ON AlertLogs(DeviceType, DeviceAddress)");
            ExecuteNonQuery(connection, "CREATE INDEX IF NOT EXISTS idx_statistics_device ON StatisticsCache(DeviceType, DeviceAddress)");
        }

        /// <summary>
        /// Exceptions propagate, so a failing statement stops InitializeDatabase at that point.
        /// </summary>
        private void ExecuteNonQuery(SQLiteConnection connection, string sql)
        {
            using var command = new SQLiteCommand(sql, connection);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// データベース接続テストを実行
        /// </summary>
        public bool TestConnection()
        {
            try
            {
                // Open creates a missing file, so true here does not show that the file existed
                // before the call.
                using var connection = GetConnection();
                connection.Open();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// カラムが存在しなければ追加する（マイグレーション用）
        /// </summary>
        private void TryAddColumn(SQLiteConnection connection, string tableName, string columnName, string columnDef)
        {
            try
            {
                // Same column check as in DatabaseService. A missing table or a failed ALTER is
                // swallowed, leaving the column absent without any error.
                using var cmd = new SQLiteCommand($"PRAGMA table_info({tableName})", connection);
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    if (reader["name"].ToString() == columnName)
                        return; // 既に存在
                }
                ExecuteNonQuery(connection, $"ALTER TABLE {tableName} ADD COLUMN {columnName} {columnDef}");
            }
            catch { /* 失敗した場合はスキップ */ }
        }

        /// <summary>
        /// 設定データベースをエクスポート
        /// </summary>
        public void ExportDatabase(string exportPath)
        {
            // The raw file is copied byte for byte, so an export made while another connection is
            // writing reflects whatever is on disk at that moment.
            if (!File.Exists(_databasePath))
            {
                throw new FileNotFoundException("設定データベースが見つかりません。", _databasePath);
            }

            // 出力先ディレクトリが存在しない場合は作成
            var exportDir = Path.GetDirectoryName(exportPath);
            // GetDirectoryName is empty for a bare file name, which means the current directory,
            // so nothing needs creating then.
            if (!string.IsNullOrEmpty(exportDir) && !Directory.Exists(exportDir))
            {
                Directory.CreateDirectory(exportDir);
            }

            // Any existing file at exportPath is overwritten.
            File.Copy(_databasePath, exportPath, overwrite: true);
        }

        /// <summary>
        /// 設定データベースをインポート
        /// </summary>
        public void ImportDatabase(string importPath)
        {
            if (!File.Exists(importPath))
            {
                throw new FileNotFoundException("インポートするファイルが見つかりません。", importPath);
            }

            // インポートファイルがSQLiteデータベースかチェック
            if (!IsValidSqliteDatabase(importPath))
            {
                // Rejects every file IsValidSqliteDatabase refuses, including a real SQLite file
                // that lacks an AlertRules table.
                throw new InvalidOperationException("指定されたファイルは有効なSQLiteデータベースではありません。");
            }

            // 既存ディレクトリが存在しない場合は作成
            var targetDir = Path.GetDirectoryName(_databasePath);
            if (!string.IsNullOrEmpty(targetDir) && !Directory.Exists(targetDir))
            {
                Directory.CreateDirectory(targetDir);
            }

            // The current settings file is replaced whole and overwritten. Nothing is merged, so
            // rules and logs not in the imported file are lost.
            File.Copy(importPath, _databasePath, overwrite: true);
        }

        /// <summary>
        /// ファイルが有効なSQLiteデータベースかチェック
        /// </summary>
        private bool IsValidSqliteDatabase(string filePath)
        {
            try
            {
                // A file that is not SQLite fails on Open or on the query. Either failure is
                // caught and reported as false. The count is 1 when an AlertRules table exists and
                // 0 otherwise.
                using var connection = new SQLiteConnection($"Data Source={filePath};Version=3;");
                connection.Open();
                using var cmd = new SQLiteCommand("SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='AlertRules'", connection);
                var result = cmd.ExecuteScalar();
                return Convert.ToInt32(result) > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// デフォルトのデータベースパスを取得（AppData/Local配下）
        /// </summary>
        public static string GetDefaultDatabasePath()
        {
            // Gives the same path the constructor picks for a null or empty argument, and it also
            // creates the folder through GetAppDataDirectory.
            return Path.Combine(GetAppDataDirectory(), DefaultDatabaseFileName);
        }
    }
}
