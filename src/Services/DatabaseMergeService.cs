/*
 * Merges many SQLite device-log databases into one new output database. MergeAllAsync deletes any
 * file at the output path and creates the device, comment and alert tables for the chosen device
 * types. It then copies the Plc_ tables from each matching source file, builds indexes, and
 * optionally copies device comments and alert rules and logs from two other databases. One output
 * connection is opened once and passed to every step, and each step is awaited before the next
 * starts, so only one thread uses it at a time. Row counts per table gather in one dictionary that
 * becomes the result's statistics, and callers follow the work through the two events.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PlcAnalyzer.Database;

namespace PlcAnalyzer.Services
{
    /// <summary>
    /// データベース結合サービス
    /// </summary>
    public class DatabaseMergeService
    {
        /// <summary>
        /// Supplies the list of source database files and the directory that holds
        /// DeviceComments.db; it is only read, never changed here.
        /// </summary>
        private readonly DatabaseService _databaseService;
        /// <summary>
        /// Options of the merge in progress. MergeAllAsync replaces this before any other step, and
        /// CreateIndexesAsync reads its DeviceTypes instead of taking a parameter, so indexes are
        /// requested only on tables created from the same options.
        /// </summary>
        private MergeOptions _currentOptions = new();

        /// <summary>
        /// 進捗更新イベント
        /// </summary>
        public event Action<int, int, string>? ProgressChanged;

        /// <summary>
        /// ステータス更新イベント
        /// </summary>
        public event Action<string>? StatusChanged;

        /// <summary>
        /// Keeps the given service for file enumeration and the database directory; no file is
        /// opened until MergeAllAsync runs.
        /// </summary>
        public DatabaseMergeService(DatabaseService databaseService)
        {
            _databaseService = databaseService;
        }

        /// <summary>
        /// 全データベースを結合
        /// </summary>
        public async Task<MergeResult> MergeAllAsync(string outputPath, MergeOptions options, CancellationToken cancellationToken = default)
        {
            // Must be assigned before CreateIndexesAsync runs, because that method reads the
            // device types from this field.
            _currentOptions = options;
            var result = new MergeResult();
            // Wall-clock start for ElapsedTime, which is taken after the output connection is
            // closed and so covers every copy step.
            var startTime = DateTime.Now;

            try
            {
                // 出力先DBが存在したら削除
                if (File.Exists(outputPath))
                {
                    // The output is always built from an empty file, so CREATE TABLE IF NOT EXISTS
                    // makes fresh tables and the RuleId values copied later cannot meet older
                    // rows.
                    File.Delete(outputPath);
                }

                StatusChanged?.Invoke("結合先DBを作成中...");

                // Opening a connection to a missing file makes SQLite create it; the using
                // declaration disposes the connection when the try block is left, also when a step
                // throws.
                using var outputConn = new SQLiteConnection($"Data Source={outputPath};Version=3;");
                outputConn.Open();

                // パフォーマンス最適化
                ExecuteNonQuery(outputConn, "PRAGMA journal_mode=WAL;");
                // WAL journaling with synchronous=NORMAL reduces disk syncs per commit, cache_size
                // here is a page count, and temp_store=MEMORY keeps SQLite's temporary tables and
                // indexes in RAM during the bulk copy.
                ExecuteNonQuery(outputConn, "PRAGMA synchronous=NORMAL;");
                ExecuteNonQuery(outputConn, "PRAGMA cache_size=10000;");
                ExecuteNonQuery(outputConn, "PRAGMA temp_store=MEMORY;");

                // テーブル作成
                await CreateTablesAsync(outputConn, options.DeviceTypes);

                // ソースDBファイルを列挙
                var dbFiles = FilterDbFiles(_databaseService.GetAllDbFiles(), options.DeviceTypes);
                // Row counts keyed by table name. Plc_ entries grow across files, while
                // DeviceComments, AlertRules and AlertLogs are assigned once; a table that
                // received no rows gets no entry at all.
                var tableStats = new Dictionary<string, long>();

                int fileIndex = 0;
                foreach (var dbFile in dbFiles)
                {
                    // Cancellation is checked once per file here and once per table inside
                    // CopyDataFromDbAsync, but not between the rows of one device table, so a
                    // large table finishes copying before the token is seen.
                    cancellationToken.ThrowIfCancellationRequested();

                    var fileName = Path.GetFileName(dbFile);
                    StatusChanged?.Invoke($"処理中: {fileName}");
                    // Reported before the file is copied, so with three files the calls carry 0, 1
                    // and 2 against a total of 3, and no call reports 3 of 3.
                    ProgressChanged?.Invoke(fileIndex, dbFiles.Count, fileName);

                    // Awaited before the next file, so the shared output connection and tableStats
                    // are never used by two copies at once.
                    await CopyDataFromDbAsync(dbFile, outputConn, tableStats, options, cancellationToken);

                    fileIndex++;
                }

                // インデックス作成
                StatusChanged?.Invoke("インデックスを作成中...");
                // The device-table indexes are built only after all bulk rows are in, so the
                // inserts above did not update them row by row; the comment and alert tables are
                // indexed before their rows arrive.
                await CreateIndexesAsync(outputConn);

                // デバイスコメントをコピー
                if (options.IncludeDeviceComments)
                {
                    StatusChanged?.Invoke("デバイスコメントをコピー中...");
                    // Comments come from DeviceComments.db in the database directory, not from the
                    // device-log files enumerated above.
                    await CopyDeviceCommentsAsync(outputConn, tableStats, cancellationToken);
                }

                // アラートデータをコピー（PlcAnalyzerSettings.db から）
                await CopyAlertDataAsync(outputConn, tableStats, options, cancellationToken);

                // With WAL journaling, closing the last connection checkpoints the write-ahead log
                // into the database file, and the file size read below is taken after that.
                outputConn.Close();

                result.Success = true;
                result.OutputPath = outputPath;
                // Sums every dictionary entry, so device rows, comments, rules and logs all count
                // toward the total.
                result.TotalRecords = tableStats.Values.Sum();
                result.TableStats = tableStats;
                result.ElapsedTime = DateTime.Now - startTime;
                result.FileSize = new FileInfo(outputPath).Length;

                // Example: a file of 5,242,880 bytes shows as 5.0MB, and N0 puts group separators
                // into the record count.
                StatusChanged?.Invoke($"完了: {result.TotalRecords:N0}レコード, {result.FileSize / 1024.0 / 1024.0:F1}MB");
            }
            catch (OperationCanceledException)
            {
                // Every ThrowIfCancellationRequested call in the copy steps ends up here; any
                // other exception goes to the next handler instead.
                result.Success = false;
                result.ErrorMessage = "ユーザーによりキャンセルされました";

                // キャンセル時は出力ファイルを削除
                if (File.Exists(outputPath))
                {
                    // By this point the using declaration in the try block has disposed the
                    // connection; a failed delete is ignored so the cancelled result is still
                    // returned.
                    try { File.Delete(outputPath); } catch { }
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                // Only the message is kept; this path leaves the output file on disk with whatever
                // was committed before the failure.
                result.ErrorMessage = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// DBファイルをフィルタリング
        /// </summary>
        private List<string> FilterDbFiles(List<string> allFiles, List<string> deviceTypes)
        {
            // Each file is tested against the selected types in a fixed order, and the else-if
            // chain adds it at most once. With types X and W, a name containing _X_ is added by
            // the first branch and the later branches are not tested.
            var result = new List<string>();

            foreach (var file in allFiles)
            {
                // Matching is a case-sensitive substring test on the file name alone. X, Y, B, M
                // and L accept either a _T_ infix or a _T.db ending, W, D and ZR accept only the
                // _T_ infix, and PlcDeviceLog_Bit.db must match exactly and is kept when any of
                // the five bit types is selected.
                var fileName = Path.GetFileName(file);

                // デバイスタイプでフィルタ
                if (deviceTypes.Contains("X") && (fileName.Contains("_X_") || fileName.Contains("_X.db")))
                    result.Add(file);
                else if (deviceTypes.Contains("Y") && (fileName.Contains("_Y_") || fileName.Contains("_Y.db")))
                    result.Add(file);
                else if (deviceTypes.Contains("B") && (fileName.Contains("_B_") || fileName.Contains("_B.db")))
                    result.Add(file);
                else if (deviceTypes.Contains("M") && (fileName.Contains("_M_") || fileName.Contains("_M.db")))
                    result.Add(file);
                else if (deviceTypes.Contains("L") && (fileName.Contains("_L_") || fileName.Contains("_L.db")))
                    result.Add(file);
                else if (deviceTypes.Contains("W") && fileName.Contains("_W_"))
                    result.Add(file);
                else if (deviceTypes.Contains("D") && fileName.Contains("_D_"))
                    result.Add(file);
                else if (deviceTypes.Contains("ZR") && fileName.Contains("_ZR_"))
                    result.Add(file);
                else if (fileName == "PlcDeviceLog_Bit.db" && deviceTypes.Any(t => new[] { "X", "Y", "B", "M", "L" }.Contains(t)))
                    result.Add(file);
            }

            // Distinct drops a path that appears more than once in the input list and keeps the
            // first-seen order.
            return result.Distinct().ToList();
        }

        /// <summary>
        /// 結合先DBにテーブルを作成
        /// </summary>
        private async Task CreateTablesAsync(SQLiteConnection conn, List<string> deviceTypes)
        {
            // Four column layouts are reused through the {0} placeholder: X, Y and B use the bit
            // layout, M and L the 10-bit layout, W the word layout with hex address columns, and D
            // and ZR the word layout without them. The DDL runs on a thread-pool thread while the
            // caller awaits it.
            await Task.Run(() =>
            {
                // ビットデバイステーブル
                var bitTableSql = @"
                    CREATE TABLE IF NOT EXISTS {0} (
                        Id              INTEGER PRIMARY KEY AUTOINCREMENT,
                        StartAddress    INTEGER NOT NULL,
                        EndAddress      INTEGER NOT NULL,
                        StartAddressHex TEXT,
                        EndAddressHex   TEXT,
                        Bits16Value     INTEGER NOT NULL,
                        SampleTime      TEXT NOT NULL
                    )";

                // M/Lデバイステーブル
                var mlTableSql = @"
                    CREATE TABLE IF NOT EXISTS {0} (
                        Id            INTEGER PRIMARY KEY AUTOINCREMENT,
                        StartAddress  INTEGER NOT NULL,
                        EndAddress    INTEGER NOT NULL,
                        Bits10Value   INTEGER NOT NULL,
                        Bits10Text    TEXT,
                        SampleTime    TEXT NOT NULL
                    )";

                // ワードデバイステーブル
                var wordTableSql = @"
                    CREATE TABLE IF NOT EXISTS {0} (
                        Id              INTEGER PRIMARY KEY AUTOINCREMENT,
                        StartAddress    INTEGER NOT NULL,
                        EndAddress      INTEGER NOT NULL,
                        StartAddressHex TEXT,
                        EndAddressHex   TEXT,
                        WordsPacked     BLOB,
                        WordsText       TEXT,
                        WordsAscii      TEXT,
                        SampleTime      TEXT NOT NULL
                    )";

                // D/ZRデバイステーブル
                var dzrTableSql = @"
                    CREATE TABLE IF NOT EXISTS {0} (
                        Id             INTEGER PRIMARY KEY AUTOINCREMENT,
                        StartAddress   INTEGER NOT NULL,
                        EndAddress     INTEGER NOT NULL,
                        WordsPacked    BLOB,
                        WordsText      TEXT,
                        WordsAscii     TEXT,
                        SampleTime     TEXT NOT NULL
                    )";

                // デバイスコメントテーブル
                var commentSql = @"
                    CREATE TABLE IF NOT EXISTS DeviceComments (
                        Id          INTEGER PRIMARY KEY AUTOINCREMENT,
                        DeviceType  TEXT NOT NULL,
                        Address     INTEGER NOT NULL,
                        AddressHex  TEXT,
                        Comment     TEXT,
                        UpdatedAt   TEXT DEFAULT (datetime('now', 'localtime')),
                        UNIQUE(DeviceType, Address)
                    )";

                // テーブル作成
                if (deviceTypes.Contains("X")) ExecuteNonQuery(conn, string.Format(bitTableSql, "Plc_X"));
                // Each table is named Plc_ plus the device type, the same name CopyDataFromDbAsync
                // finds in the sources, so rows are written to the destination table of the same
                // name.
                if (deviceTypes.Contains("Y")) ExecuteNonQuery(conn, string.Format(bitTableSql, "Plc_Y"));
                if (deviceTypes.Contains("B")) ExecuteNonQuery(conn, string.Format(bitTableSql, "Plc_B"));
                if (deviceTypes.Contains("M")) ExecuteNonQuery(conn, string.Format(mlTableSql, "Plc_M"));
                if (deviceTypes.Contains("L")) ExecuteNonQuery(conn, string.Format(mlTableSql, "Plc_L"));
                if (deviceTypes.Contains("W")) ExecuteNonQuery(conn, string.Format(wordTableSql, "Plc_W"));
                if (deviceTypes.Contains("D")) ExecuteNonQuery(conn, string.Format(dzrTableSql, "Plc_D"));
                if (deviceTypes.Contains("ZR")) ExecuteNonQuery(conn, string.Format(dzrTableSql, "Plc_ZR"));

                // The comment table is created whatever types are chosen. Its UNIQUE (DeviceType,
                // Address) pair is what INSERT OR REPLACE in CopyDeviceCommentsAsync uses to keep
                // one row per device address.
                ExecuteNonQuery(conn, commentSql);

                // アラート関連テーブル
                var alertRulesSql = @"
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
                    )";

                // AlertLogs.RuleId declares no foreign key, so a log row inserts even when its
                // rule was not copied.
                var alertLogsSql = @"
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
                        Notes TEXT
                    )";

                // Both alert tables exist even when IncludeAlertRules and IncludeAlertLogs are
                // false, so the output schema does not depend on those two options.
                ExecuteNonQuery(conn, alertRulesSql);
                ExecuteNonQuery(conn, alertLogsSql);
            });
        }

        /// <summary>
        /// インデックスを作成
        /// </summary>
        private async Task CreateIndexesAsync(SQLiteConnection conn)
        {
            await Task.Run(() =>
            {
                // Mirrors the tables CreateTablesAsync can make; removing the Plc_ prefix turns a
                // name such as Plc_ZR back into the type ZR that is checked against the options.
                var tables = new[] { "Plc_X", "Plc_Y", "Plc_B", "Plc_M", "Plc_L", "Plc_W", "Plc_D", "Plc_ZR" };

                foreach (var table in tables)
                {
                    // 選択されていないデバイスタイプのテーブルは作成されていないのでスキップ
                    if (!_currentOptions.DeviceTypes.Contains(table.Replace("Plc_", "")))
                        continue;

                    // Each device table gets an index on SampleTime and one on the (StartAddress,
                    // EndAddress) pair, the two columns every layout shares.
                    ExecuteNonQuery(conn, $"CREATE INDEX IF NOT EXISTS IX_{table}_Time ON {table} (SampleTime)");
                    ExecuteNonQuery(conn, $"CREATE INDEX IF NOT EXISTS IX_{table}_Range ON {table} (StartAddress, EndAddress)");

                    // ビット/ワード16デバイス用HEXインデックス
                    if (table == "Plc_X" || table == "Plc_Y" || table == "Plc_B" || table == "Plc_W")
                    {
                        // Only the bit and W layouts have StartAddressHex and EndAddressHex; on
                        // the M, L, D and ZR tables this statement would fail because those
                        // columns do not exist.
                        ExecuteNonQuery(conn, $"CREATE INDEX IF NOT EXISTS IX_{table}_HexRange ON {table} (StartAddressHex, EndAddressHex)");
                    }
                }

                // コメントテーブルのインデックス
                ExecuteNonQuery(conn, "CREATE INDEX IF NOT EXISTS IX_DeviceComments_Device ON DeviceComments (DeviceType, Address)");

                // アラートテーブルのインデックス
                ExecuteNonQuery(conn, "CREATE INDEX IF NOT EXISTS IX_AlertRules_Device ON AlertRules (DeviceType, DeviceAddress)");
                // IF NOT EXISTS lets each statement run without checking first; these alert
                // indexes exist before CopyAlertDataAsync inserts any rows.
                ExecuteNonQuery(conn, "CREATE INDEX IF NOT EXISTS IX_AlertRules_Enabled ON AlertRules (IsEnabled)");
                ExecuteNonQuery(conn, "CREATE INDEX IF NOT EXISTS IX_AlertLogs_RuleId ON AlertLogs (RuleId)");
                ExecuteNonQuery(conn, "CREATE INDEX IF NOT EXISTS IX_AlertLogs_Triggered ON AlertLogs (TriggeredAt)");
                ExecuteNonQuery(conn, "CREATE INDEX IF NOT EXISTS IX_AlertLogs_Device ON AlertLogs (DeviceType, DeviceAddress)");
            });
        }

        /// <summary>
        /// ソースDBからデータをコピー
        /// </summary>
        private async Task CopyDataFromDbAsync(string sourceDbPath, SQLiteConnection destConn, Dictionary<string, long> tableStats, MergeOptions options, CancellationToken cancellationToken)
        {
            await Task.Run(() =>
            {
                // Read Only leaves the source file unchanged; a new connection is opened and
                // disposed for each source file.
                using var sourceConn = new SQLiteConnection($"Data Source={sourceDbPath};Version=3;Read Only=True;");
                sourceConn.Open();

                // テーブル一覧を取得
                var tables = GetTables(sourceConn);

                foreach (var table in tables)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Only tables whose names start with Plc_ are copied, so any other table in a
                    // source file is ignored.
                    if (!table.StartsWith("Plc_") || table == "sqlite_sequence")
                        continue;

                    // Plc_W becomes W. A source table whose type was not selected has no
                    // destination table and is skipped.
                    var deviceType = table.Replace("Plc_", "");
                    if (!options.DeviceTypes.Contains(deviceType))
                        continue;

                    // カラム一覧を取得
                    var columns = GetColumns(sourceConn, table);
                    if (columns.Count == 0)
                        continue;

                    // Idカラムを除外
                    var dataColumns = columns.Where(c => c != "Id").ToList();
                    // Id was removed above so the destination's AUTOINCREMENT key assigns new ids,
                    // since ids from different source files could repeat. A table with only an Id
                    // column has nothing left to copy.
                    if (dataColumns.Count == 0)
                        continue;

                    // データをコピー
                    var copied = CopyTableData(sourceConn, destConn, table, dataColumns, options);

                    // Counts add up across files: three source files each giving 1,000 Plc_X rows
                    // leave tableStats["Plc_X"] at 3,000.
                    if (copied > 0)
                    {
                        if (!tableStats.ContainsKey(table))
                            tableStats[table] = 0;
                        tableStats[table] += copied;
                    }
                }
            });
        }

        /// <summary>
        /// テーブルデータをコピー
        /// </summary>
        private long CopyTableData(SQLiteConnection sourceConn, SQLiteConnection destConn, string table, List<string> columns, MergeOptions options)
        {
            // The source's own column names, minus Id, form both the select list and the insert
            // list, so each such column must also exist in the destination table of the same name,
            // or the insert fails and the exception leaves the method.
            long copiedCount = 0;
            var columnList = string.Join(", ", columns);
            // Parameter names are @ plus the column name; columns StartAddress and SampleTime give
            // @StartAddress and @SampleTime.
            var paramList = string.Join(", ", columns.Select(c => "@" + c));

            // 時間範囲フィルタ
            var whereClause = BuildTimeWhereClause(options);

            // The whole filtered table is read into memory before any row is written, so memory
            // use grows with the row count of one table.
            var selectSql = $"SELECT {columnList} FROM {table}{whereClause}";
            var insertSql = $"INSERT INTO {table} ({columnList}) VALUES ({paramList})";

            // データを一括読み込み
            var rows = new List<object[]>();
            using (var readCmd = new SQLiteCommand(selectSql, sourceConn))
            {
                // Adds @StartTime and @EndTime exactly when BuildTimeWhereClause used them,
                // because both methods test the same HasValue flags.
                AddTimeParameters(readCmd, options);

                using var reader = readCmd.ExecuteReader();
                while (reader.Read())
                {
                    var row = new object[columns.Count];
                    for (int i = 0; i < columns.Count; i++)
                    {
                        row[i] = reader[columns[i]] ?? DBNull.Value;
                    }
                    rows.Add(row);
                }
            }

            // A table with no matching rows opens no transaction and produces no stats entry.
            if (rows.Count == 0) return 0;

            // バッチ挿入
            const int batchSize = 2000;
            // Each slice of up to 2000 rows gets its own transaction; 4,500 rows give slices
            // 0–1999, 2000–3999 and 4000–4499, and batchEnd clips the last one.
            for (int i = 0; i < rows.Count; i += batchSize)
            {
                var batchEnd = Math.Min(i + batchSize, rows.Count);

                // If a row fails, only the current slice is rolled back; slices already committed
                // stay in the output and the exception is rethrown.
                using var tx = destConn.BeginTransaction();
                try
                {
                    // A fresh command is built for each slice; parameters are added in column
                    // order so Parameters[j] lines up with row[j].
                    using (var writeCmd = new SQLiteCommand(insertSql, destConn, tx))
                    {
                        foreach (var col in columns)
                        {
                            writeCmd.Parameters.Add(new SQLiteParameter("@" + col));
                        }

                        for (int rowIndex = i; rowIndex < batchEnd; rowIndex++)
                        {
                            var row = rows[rowIndex];
                            for (int j = 0; j < columns.Count; j++)
                            {
                                writeCmd.Parameters[j].Value = row[j];
                            }
                            writeCmd.ExecuteNonQuery();
                            copiedCount++;
                        }
                    }

                    tx.Commit();
                }
                catch
                {
                    tx.Rollback();
                    throw;
                }
            }

            return copiedCount;
        }

        /// <summary>
        /// 時間範囲フィルタのWHERE句を生成
        /// </summary>
        private string BuildTimeWhereClause(MergeOptions options)
        {
            // Example: only StartTime set gives " WHERE SampleTime >= @StartTime", and neither set
            // gives an empty string so every row is read. The leading space lets the result follow
            // the table name directly.
            var conditions = new List<string>();

            if (options.StartTime.HasValue)
                conditions.Add("SampleTime >= @StartTime");
            if (options.EndTime.HasValue)
                conditions.Add("SampleTime <= @EndTime");

            return conditions.Count > 0 ? " WHERE " + string.Join(" AND ", conditions) : "";
        }

        /// <summary>
        /// 時間範囲パラメータを追加
        /// </summary>
        private void AddTimeParameters(SQLiteCommand cmd, MergeOptions options)
        {
            // Times are passed as text in a fixed-width millisecond layout, so SQLite compares
            // them with SampleTime or TriggeredAt as strings, which follows time order only when
            // the stored values use the same layout. CopyAlertLogs reuses this method because its
            // WHERE clause uses the same parameter names.
            if (options.StartTime.HasValue)
                cmd.Parameters.AddWithValue("@StartTime", options.StartTime.Value.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            if (options.EndTime.HasValue)
                cmd.Parameters.AddWithValue("@EndTime", options.EndTime.Value.ToString("yyyy-MM-dd HH:mm:ss.fff"));
        }

        /// <summary>
        /// デバイスコメントをコピー
        /// </summary>
        private async Task CopyDeviceCommentsAsync(SQLiteConnection destConn, Dictionary<string, long> tableStats, CancellationToken cancellationToken)
        {
            await Task.Run(() =>
            {
                // A missing comment file, or a file without the DeviceComments table, ends this
                // step quietly with no stats entry.
                var commentDbPath = Path.Combine(_databaseService.DatabaseDirectory, "DeviceComments.db");
                if (!File.Exists(commentDbPath))
                    return;

                using var sourceConn = new SQLiteConnection($"Data Source={commentDbPath};Version=3;Read Only=True;");
                sourceConn.Open();

                // DeviceCommentsテーブルの存在確認
                if (!GetTables(sourceConn).Contains("DeviceComments"))
                    return;

                // AddressHexカラムの存在確認
                var hasAddressHex = false;
                // A comment database without the AddressHex column is read with NULL in its place,
                // so one insert statement serves both table shapes.
                using (var checkCmd = new SQLiteCommand("PRAGMA table_info(DeviceComments)", sourceConn))
                using (var infoReader = checkCmd.ExecuteReader())
                {
                    while (infoReader.Read())
                    {
                        if (infoReader["name"]?.ToString() == "AddressHex")
                        {
                            hasAddressHex = true;
                            break;
                        }
                    }
                }

                var selectSql = hasAddressHex
                    ? "SELECT DeviceType, Address, AddressHex, Comment, UpdatedAt FROM DeviceComments"
                    : "SELECT DeviceType, Address, NULL AS AddressHex, Comment, UpdatedAt FROM DeviceComments";

                // INSERT OR REPLACE on the UNIQUE (DeviceType, Address) pair keeps the last row
                // read for each pair.
                var insertSql = "INSERT OR REPLACE INTO DeviceComments (DeviceType, Address, AddressHex, Comment, UpdatedAt) " +
                                "VALUES (@DeviceType, @Address, @AddressHex, @Comment, @UpdatedAt)";

                using var readCmd = new SQLiteCommand(selectSql, sourceConn);
                using var reader = readCmd.ExecuteReader();

                // Source rows stream straight into one transaction with no batching; if
                // cancellation throws inside the loop, disposing the uncommitted transaction rolls
                // back every comment written so far.
                using var tx = destConn.BeginTransaction();
                using var writeCmd = new SQLiteCommand(insertSql, destConn);
                writeCmd.Transaction = tx;

                writeCmd.Parameters.Add(new SQLiteParameter("@DeviceType"));
                writeCmd.Parameters.Add(new SQLiteParameter("@Address"));
                writeCmd.Parameters.Add(new SQLiteParameter("@AddressHex"));
                writeCmd.Parameters.Add(new SQLiteParameter("@Comment"));
                writeCmd.Parameters.Add(new SQLiteParameter("@UpdatedAt"));

                // Counts rows read, so rows that replaced an earlier one still count; the stat is
                // assigned, not added to.
                long count = 0;
                while (reader.Read())
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    writeCmd.Parameters["@DeviceType"].Value = reader["DeviceType"];
                    writeCmd.Parameters["@Address"].Value = reader["Address"];
                    writeCmd.Parameters["@AddressHex"].Value = reader["AddressHex"] ?? DBNull.Value;
                    writeCmd.Parameters["@Comment"].Value = reader["Comment"] ?? DBNull.Value;
                    writeCmd.Parameters["@UpdatedAt"].Value = reader["UpdatedAt"] ?? DBNull.Value;
                    writeCmd.ExecuteNonQuery();
                    count++;
                }

                tx.Commit();

                if (count > 0)
                    tableStats["DeviceComments"] = count;
            });
        }

        /// <summary>
        /// アラートデータをコピー
        /// </summary>
        private async Task CopyAlertDataAsync(SQLiteConnection destConn, Dictionary<string, long> tableStats, MergeOptions options, CancellationToken cancellationToken)
        {
            await Task.Run(() =>
            {
                // PlcAnalyzerSettings.db からアラートルールとログを取得
                var settingsDbPath = SettingsDatabaseService.GetDefaultDatabasePath();
                // The settings database path comes from SettingsDatabaseService, not the log
                // directory; without that file neither rules nor logs are copied.
                if (!File.Exists(settingsDbPath))
                    return;

                using var sourceConn = new SQLiteConnection($"Data Source={settingsDbPath};Version=3;Read Only=True;");
                sourceConn.Open();

                // Rules and logs are separate options, so logs can be copied without their rules.
                if (options.IncludeAlertRules)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Raised inside Task.Run, so handlers of this event run on a thread-pool
                    // thread.
                    StatusChanged?.Invoke("アラートルールをコピー中...");
                    var rulesCopied = CopyAlertRules(sourceConn, destConn, cancellationToken);
                    if (rulesCopied > 0)
                        tableStats["AlertRules"] = rulesCopied;
                }

                if (options.IncludeAlertLogs)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    StatusChanged?.Invoke("アラートログをコピー中...");
                    var logsCopied = CopyAlertLogs(sourceConn, destConn, options, cancellationToken);
                    if (logsCopied > 0)
                        tableStats["AlertLogs"] = logsCopied;
                }
            });
        }

        /// <summary>
        /// アラートルールをコピー
        /// </summary>
        private long CopyAlertRules(SQLiteConnection sourceConn, SQLiteConnection destConn, CancellationToken cancellationToken)
        {
            // ソースにAlertRulesテーブルが存在するか確認
            var tables = GetTables(sourceConn);
            // A settings database without an AlertRules table yields 0 and no stats entry.
            if (!tables.Contains("AlertRules"))
                return 0;

            // RuleId is copied as it is, so the copied logs still point at their rules.
            var selectSql = @"SELECT RuleId, RuleName, DeviceType, DeviceAddress, ConditionType, ThresholdValue, ThresholdValue2,
                                        ChangeRate, IsEnabled, Priority, NotificationMethod, Description,
                                        CombineOperator, CombinedConditionsJson, StatisticsPeriodHours, SigmaMultiplier,
                                        CreatedAt, UpdatedAt
                                 FROM AlertRules";

            var insertSql = @"INSERT INTO AlertRules (RuleId, RuleName, DeviceType, DeviceAddress, ConditionType, ThresholdValue, ThresholdValue2,
                                        ChangeRate, IsEnabled, Priority, NotificationMethod, Description,
                                        CombineOperator, CombinedConditionsJson, StatisticsPeriodHours, SigmaMultiplier,
                                        CreatedAt, UpdatedAt)
                                 VALUES (@RuleId, @RuleName, @DeviceType, @DeviceAddress, @ConditionType, @ThresholdValue, @ThresholdValue2,
                                        @ChangeRate, @IsEnabled, @Priority, @NotificationMethod, @Description,
                                        @CombineOperator, @CombinedConditionsJson, @StatisticsPeriodHours, @SigmaMultiplier,
                                        @CreatedAt, @UpdatedAt)";

            // Unlike CopyTableData, rows are streamed from the reader into a single transaction
            // rather than buffered and batched.
            long copiedCount = 0;
            using var readCmd = new SQLiteCommand(selectSql, sourceConn);
            using var reader = readCmd.ExecuteReader();

            using var tx = destConn.BeginTransaction();
            using var writeCmd = new SQLiteCommand(insertSql, destConn);
            writeCmd.Transaction = tx;

            // パラメータを追加
            writeCmd.Parameters.Add(new SQLiteParameter("@RuleId"));
            writeCmd.Parameters.Add(new SQLiteParameter("@RuleName"));
            writeCmd.Parameters.Add(new SQLiteParameter("@DeviceType"));
            writeCmd.Parameters.Add(new SQLiteParameter("@DeviceAddress"));
            writeCmd.Parameters.Add(new SQLiteParameter("@ConditionType"));
            writeCmd.Parameters.Add(new SQLiteParameter("@ThresholdValue"));
            writeCmd.Parameters.Add(new SQLiteParameter("@ThresholdValue2"));
            writeCmd.Parameters.Add(new SQLiteParameter("@ChangeRate"));
            writeCmd.Parameters.Add(new SQLiteParameter("@IsEnabled"));
            writeCmd.Parameters.Add(new SQLiteParameter("@Priority"));
            writeCmd.Parameters.Add(new SQLiteParameter("@NotificationMethod"));
            writeCmd.Parameters.Add(new SQLiteParameter("@Description"));
            writeCmd.Parameters.Add(new SQLiteParameter("@CombineOperator"));
            writeCmd.Parameters.Add(new SQLiteParameter("@CombinedConditionsJson"));
            writeCmd.Parameters.Add(new SQLiteParameter("@StatisticsPeriodHours"));
            writeCmd.Parameters.Add(new SQLiteParameter("@SigmaMultiplier"));
            writeCmd.Parameters.Add(new SQLiteParameter("@CreatedAt"));
            writeCmd.Parameters.Add(new SQLiteParameter("@UpdatedAt"));

            // Any failure, cancellation included, rolls back every rule copied so far and rethrows
            // to MergeAllAsync.
            try
            {
                while (reader.Read())
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // RuleName, DeviceType, DeviceAddress, ConditionType, IsEnabled and Priority
                    // are NOT NULL in the destination, so a NULL in any of them makes
                    // ExecuteNonQuery throw and the whole rules transaction roll back.
                    writeCmd.Parameters["@RuleId"].Value = reader["RuleId"];
                    writeCmd.Parameters["@RuleName"].Value = reader["RuleName"];
                    writeCmd.Parameters["@DeviceType"].Value = reader["DeviceType"];
                    writeCmd.Parameters["@DeviceAddress"].Value = reader["DeviceAddress"];
                    writeCmd.Parameters["@ConditionType"].Value = reader["ConditionType"];
                    writeCmd.Parameters["@ThresholdValue"].Value = reader["ThresholdValue"] ?? DBNull.Value;
                    writeCmd.Parameters["@ThresholdValue2"].Value = reader["ThresholdValue2"] ?? DBNull.Value;
                    writeCmd.Parameters["@ChangeRate"].Value = reader["ChangeRate"] ?? DBNull.Value;
                    writeCmd.Parameters["@IsEnabled"].Value = reader["IsEnabled"];
                    writeCmd.Parameters["@Priority"].Value = reader["Priority"];
                    writeCmd.Parameters["@NotificationMethod"].Value = reader["NotificationMethod"] ?? DBNull.Value;
                    writeCmd.Parameters["@Description"].Value = reader["Description"] ?? DBNull.Value;
                    writeCmd.Parameters["@CombineOperator"].Value = reader["CombineOperator"] ?? DBNull.Value;
                    writeCmd.Parameters["@CombinedConditionsJson"].Value = reader["CombinedConditionsJson"] ?? DBNull.Value;
                    writeCmd.Parameters["@StatisticsPeriodHours"].Value = reader["StatisticsPeriodHours"] ?? DBNull.Value;
                    writeCmd.Parameters["@SigmaMultiplier"].Value = reader["SigmaMultiplier"] ?? DBNull.Value;
                    writeCmd.Parameters["@CreatedAt"].Value = reader["CreatedAt"] ?? DBNull.Value;
                    writeCmd.Parameters["@UpdatedAt"].Value = reader["UpdatedAt"] ?? DBNull.Value;
                    writeCmd.ExecuteNonQuery();
                    copiedCount++;
                }

                tx.Commit();
            }
            catch
            {
                tx.Rollback();
                throw;
            }

            return copiedCount;
        }

        /// <summary>
        /// アラートログをコピー
        /// </summary>
        private long CopyAlertLogs(SQLiteConnection sourceConn, SQLiteConnection destConn, MergeOptions options, CancellationToken cancellationToken)
        {
            // ソースにAlertLogsテーブルが存在するか確認
            var tables = GetTables(sourceConn);
            // A settings database without an AlertLogs table yields 0 and no stats entry.
            if (!tables.Contains("AlertLogs"))
                return 0;

            // 時間範囲フィルタを適用
            var whereConditions = new List<string>();
            // Logs are filtered on TriggeredAt with the same start and end as the device tables,
            // while rules are always copied whole.
            if (options.StartTime.HasValue)
                whereConditions.Add("TriggeredAt >= @StartTime");
            if (options.EndTime.HasValue)
                whereConditions.Add("TriggeredAt <= @EndTime");

            var whereClause = whereConditions.Count > 0 ? " WHERE " + string.Join(" AND ", whereConditions) : "";

            var selectSql = $@"SELECT RuleId, RuleName, DeviceType, DeviceAddress, TriggerValue, ThresholdValue,
                                         ConditionType, Priority, TriggeredAt, AcknowledgedAt, AcknowledgedBy, Notes
                                  FROM AlertLogs{whereClause}";

            // LogId is not listed, so the destination numbers the copied logs anew.
            var insertSql = @"INSERT INTO AlertLogs (RuleId, RuleName, DeviceType, DeviceAddress, TriggerValue, ThresholdValue,
                                        ConditionType, Priority, TriggeredAt, AcknowledgedAt, AcknowledgedBy, Notes)
                                 VALUES (@RuleId, @RuleName, @DeviceType, @DeviceAddress, @TriggerValue, @ThresholdValue,
                                        @ConditionType, @Priority, @TriggeredAt, @AcknowledgedAt, @AcknowledgedBy, @Notes)";

            long copiedCount = 0;
            using var readCmd = new SQLiteCommand(selectSql, sourceConn);
            AddTimeParameters(readCmd, options);

            using var reader = readCmd.ExecuteReader();

            // All logs go into one transaction: a failure or cancellation rolls back every log
            // copied in this call and rethrows.
            using var tx = destConn.BeginTransaction();
            using var writeCmd = new SQLiteCommand(insertSql, destConn);
            writeCmd.Transaction = tx;

            // パラメータを追加
            writeCmd.Parameters.Add(new SQLiteParameter("@RuleId"));
            writeCmd.Parameters.Add(new SQLiteParameter("@RuleName"));
            writeCmd.Parameters.Add(new SQLiteParameter("@DeviceType"));
            writeCmd.Parameters.Add(new SQLiteParameter("@DeviceAddress"));
            writeCmd.Parameters.Add(new SQLiteParameter("@TriggerValue"));
            writeCmd.Parameters.Add(new SQLiteParameter("@ThresholdValue"));
            writeCmd.Parameters.Add(new SQLiteParameter("@ConditionType"));
            writeCmd.Parameters.Add(new SQLiteParameter("@Priority"));
            writeCmd.Parameters.Add(new SQLiteParameter("@TriggeredAt"));
            writeCmd.Parameters.Add(new SQLiteParameter("@AcknowledgedAt"));
            writeCmd.Parameters.Add(new SQLiteParameter("@AcknowledgedBy"));
            writeCmd.Parameters.Add(new SQLiteParameter("@Notes"));

            try
            {
                while (reader.Read())
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // RuleId is copied exactly as it is in the source, as the rules' ids are.
                    writeCmd.Parameters["@RuleId"].Value = reader["RuleId"];
                    writeCmd.Parameters["@RuleName"].Value = reader["RuleName"];
                    writeCmd.Parameters["@DeviceType"].Value = reader["DeviceType"];
                    writeCmd.Parameters["@DeviceAddress"].Value = reader["DeviceAddress"];
                    // TriggerValue, TriggeredAt, RuleName, DeviceType, DeviceAddress,
                    // ConditionType and Priority are NOT NULL in the destination, so a NULL in any
                    // of them stops the copy of all logs.
                    writeCmd.Parameters["@TriggerValue"].Value = reader["TriggerValue"];
                    writeCmd.Parameters["@ThresholdValue"].Value = reader["ThresholdValue"] ?? DBNull.Value;
                    writeCmd.Parameters["@ConditionType"].Value = reader["ConditionType"];
                    writeCmd.Parameters["@Priority"].Value = reader["Priority"];
                    writeCmd.Parameters["@TriggeredAt"].Value = reader["TriggeredAt"];
                    writeCmd.Parameters["@AcknowledgedAt"].Value = reader["AcknowledgedAt"] ?? DBNull.Value;
                    writeCmd.Parameters["@AcknowledgedBy"].Value = reader["AcknowledgedBy"] ?? DBNull.Value;
                    writeCmd.Parameters["@Notes"].Value = reader["Notes"] ?? DBNull.Value;
                    writeCmd.ExecuteNonQuery();
                    copiedCount++;
                }

                tx.Commit();
            }
            catch
            {
                tx.Rollback();
                throw;
            }

            return copiedCount;
        }

        /// <summary>
        /// テーブル一覧を取得
        /// </summary>
        private List<string> GetTables(SQLiteConnection conn)
        {
            var tables = new List<string>();
            // The filter leaves out SQLite's own tables such as sqlite_sequence, so only user
            // tables are returned.
            using var cmd = new SQLiteCommand("SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%'", conn);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                tables.Add(reader.GetString(0));
            }
            return tables;
        }

        /// <summary>
        /// カラム一覧を取得
        /// </summary>
        private List<string> GetColumns(SQLiteConnection conn, string table)
        {
            var columns = new List<string>();
            using var cmd = new SQLiteCommand($"PRAGMA table_info({table})", conn);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                columns.Add(reader["name"].ToString()!);
            }
            return columns;
        }

        /// <summary>
        /// SQL実行
        /// </summary>
        private void ExecuteNonQuery(SQLiteConnection conn, string sql)
        {
            using var cmd = new SQLiteCommand(sql, conn);
            cmd.ExecuteNonQuery();
        }
    }
}
