/*
 * Runs searches over logged PLC device values and returns a DataTable of SampleTime, Device,
 * Address, AddressDec, Value and Comment rows, either from local SQLite log files or through an
 * API client when remote mode is on. Locally, each device selection is mapped to chunked database
 * files by address, stored rows are read over the date range, and each comma-separated value list
 * is expanded into one row per address. Value conditions are resolved first into exact matching
 * sample times or merged time windows, and those results decide which rows are kept. Remote mode
 * fetches per-address history instead and filters the assembled table afterwards. Both paths then
 * sort, apply the row limit and fill comments from a DeviceComments table. BuildSearchSql produces
 * a readable summary of the same search and, in local mode, counts rows in the first few target
 * files.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using PlcAnalyzer.Database;
using PlcAnalyzer.Models;

namespace PlcAnalyzer.Services
{
    /// <summary>
    /// ビルダー検索のSQL構築と実行サービス
    /// ローカルモード/リモートモード両対応
    /// PlcLogAnalyzer同等の複雑フィルタ対応
    /// </summary>
    public class QueryBuilderService
    {
        /// <summary>
        /// Supplies the log directory, the main database path and the SQLite connections that every
        /// local query in this class opens.
        /// </summary>
        private readonly DatabaseService _databaseService;
        private readonly ApiClientService? _apiClientService;
        /// <summary>
        /// Remote mode is fixed at construction, so every search made through one instance uses the
        /// same source.
        /// </summary>
        private readonly bool _isRemoteMode;

        // チャンクサイズ定数（PlcLogWriterと同期）
        private const int W_CHUNK_SIZE = 100;
        /// <summary>
        /// Log files hold this many consecutive addresses each; GetTargetDbFiles divides an address
        /// by its device's size to get the file's chunk number.
        /// </summary>
        private const int D_CHUNK_SIZE = 100;
        private const int ZR_CHUNK_SIZE = 100;
        private const int M_CHUNK_SIZE = 1000;
        private const int L_CHUNK_SIZE = 1000;
        /// <summary>
        /// B, X and Y files each cover 2047 addresses, so the chunk for address 4094 is 4094 / 2047
        /// = 2.
        /// </summary>
        private const int B_CHUNK_SIZE = 2047;
        private const int X_CHUNK_SIZE = 2047;
        private const int Y_CHUNK_SIZE = 2047;

        // デバイス種別ごとの分類（値カラムの決定に使用）
        private static readonly HashSet<string> WordDevices = new HashSet<string> { "D", "W", "ZR" };
        /// <summary>
        /// These sets choose the stored column that GetValueColumn reads; a device type outside all
        /// three sets is read as a word device.
        /// </summary>
        private static readonly HashSet<string> Bit10Devices = new HashSet<string> { "M", "L" };
        private static readonly HashSet<string> BitHexDevices = new HashSet<string> { "X", "Y", "B" };

        /// <summary>
        /// Local-only constructor: no API client, so ExecuteSearch and ApplyDeviceComments take
        /// their local branches.
        /// </summary>
        public QueryBuilderService(DatabaseService databaseService)
        {
            _databaseService = databaseService;
            _apiClientService = null;
            _isRemoteMode = false;
        }

        /// <summary>
        /// リモートAPI対応コンストラクタ
        /// </summary>
        public QueryBuilderService(DatabaseService databaseService, ApiClientService? apiClientService, bool isRemoteMode)
        {
            _databaseService = databaseService;
            _apiClientService = apiClientService;
            // Remote mode needs both the flag and a client; passing true with a null client leaves
            // the instance in local mode.
            _isRemoteMode = isRemoteMode && apiClientService != null;
        }

        /// <summary>
        /// デバイスタイプから値カラム名を取得
        /// </summary>
        private string GetValueColumn(string deviceType)
        {
            // The comparisons are case-sensitive, so "d" is not in WordDevices and falls through
            // to the WordsText default as well.
            if (WordDevices.Contains(deviceType))
                return "WordsText";
            if (Bit10Devices.Contains(deviceType))
                return "Bits10Value";
            if (BitHexDevices.Contains(deviceType))
                return "Bits16Value";
            return "WordsText";
        }

        /// <summary>
        /// デバイスでフィルタするためのDBファイル一覧を取得
        /// 指定されたアドレス範囲をカバーするDBのみを対象とする
        /// </summary>
        private List<string> GetTargetDbFiles(string deviceType, int startAddr, int endAddr)
        {
            // Collects the existing files whose address chunks overlap startAddr..endAddr, then
            // falls back to broader files when none of them exist. Missing files are skipped
            // silently, so the result can be empty.
            var result = new List<string>();
            var dbDir = _databaseService.DatabaseDirectory;

            // Only the switch uppercases the type; the file names below use fixed letters, while
            // callers build table names from the original casing.
            switch (deviceType.ToUpper())
            {
                case "X":
                    // Integer division gives the first and last chunk; for 0x1000..0x1FFF that is
                    // 4096 / 2047 = 2 and 8191 / 2047 = 4, so files for chunks 2, 3 and 4 are
                    // checked.
                    var xStart = startAddr / X_CHUNK_SIZE;
                    var xEnd = endAddr / X_CHUNK_SIZE;
                    for (int chunk = xStart; chunk <= xEnd; chunk++)
                    {
                        // X, Y, W and B chunk numbers are written as four hex digits (chunk 12
                        // becomes "000C"), while D, ZR, M and L use four decimal digits (chunk 12
                        // becomes "0012").
                        var filePath = Path.Combine(dbDir, $"PlcDeviceLog_X_{chunk:X4}.db");
                        if (File.Exists(filePath)) result.Add(filePath);
                    }
                    // The single unchunked X file is used only when no chunk file for the range
                    // exists.
                    if (result.Count == 0)
                    {
                        var singleFile = Path.Combine(dbDir, "PlcDeviceLog_X.db");
                        if (File.Exists(singleFile)) result.Add(singleFile);
                    }
                    break;

                case "Y":
                    var yStart = startAddr / Y_CHUNK_SIZE;
                    var yEnd = endAddr / Y_CHUNK_SIZE;
                    for (int chunk = yStart; chunk <= yEnd; chunk++)
                    {
                        var filePath = Path.Combine(dbDir, $"PlcDeviceLog_Y_{chunk:X4}.db");
                        if (File.Exists(filePath)) result.Add(filePath);
                    }
                    if (result.Count == 0)
                    {
                        var singleFile = Path.Combine(dbDir, "PlcDeviceLog_Y.db");
                        if (File.Exists(singleFile)) result.Add(singleFile);
                    }
                    break;

                // W, D and ZR look only for chunk files; if none exist they go straight to the
                // shared fallbacks after the switch.
                case "W":
                    var wStart = startAddr / W_CHUNK_SIZE;
                    var wEnd = endAddr / W_CHUNK_SIZE;
                    for (int chunk = wStart; chunk <= wEnd; chunk++)
                    {
                        var filePath = Path.Combine(dbDir, $"PlcDeviceLog_W_{chunk:X4}.db");
                        if (File.Exists(filePath)) result.Add(filePath);
                    }
                    break;

                case "D":
                    var dStart = startAddr / D_CHUNK_SIZE;
                    var dEnd = endAddr / D_CHUNK_SIZE;
                    for (int chunk = dStart; chunk <= dEnd; chunk++)
                    {
                        // Example: D 150..250 spans chunks 1 and 2, giving PlcDeviceLog_D_0001.db
                        // and PlcDeviceLog_D_0002.db when both exist.
                        var filePath = Path.Combine(dbDir, $"PlcDeviceLog_D_{chunk:D4}.db");
                        if (File.Exists(filePath)) result.Add(filePath);
                    }
                    break;

                case "ZR":
                    var zrStart = startAddr / ZR_CHUNK_SIZE;
                    var zrEnd = endAddr / ZR_CHUNK_SIZE;
                    for (int chunk = zrStart; chunk <= zrEnd; chunk++)
                    {
                        var filePath = Path.Combine(dbDir, $"PlcDeviceLog_ZR_{chunk:D4}.db");
                        if (File.Exists(filePath)) result.Add(filePath);
                    }
                    break;

                case "M":
                    var mStart = startAddr / M_CHUNK_SIZE;
                    var mEnd = endAddr / M_CHUNK_SIZE;
                    for (int chunk = mStart; chunk <= mEnd; chunk++)
                    {
                        var filePath = Path.Combine(dbDir, $"PlcDeviceLog_M_{chunk:D4}.db");
                        // Each chunk number is visited once, so a given path can be produced only
                        // once here and the Contains check never rejects one.
                        if (File.Exists(filePath) && !result.Contains(filePath))
                        {
                            result.Add(filePath);
                        }
                    }
                    if (result.Count == 0)
                    {
                        var singleFile = Path.Combine(dbDir, "PlcDeviceLog_M.db");
                        if (File.Exists(singleFile)) result.Add(singleFile);
                    }
                    break;

                case "L":
                    var lStart = startAddr / L_CHUNK_SIZE;
                    var lEnd = endAddr / L_CHUNK_SIZE;
                    for (int chunk = lStart; chunk <= lEnd; chunk++)
                    {
                        var filePath = Path.Combine(dbDir, $"PlcDeviceLog_L_{chunk:D4}.db");
                        if (File.Exists(filePath) && !result.Contains(filePath))
                        {
                            result.Add(filePath);
                        }
                    }
                    if (result.Count == 0)
                    {
                        var singleFile = Path.Combine(dbDir, "PlcDeviceLog_L.db");
                        if (File.Exists(singleFile)) result.Add(singleFile);
                    }
                    break;

                case "B":
                    var bStart = startAddr / B_CHUNK_SIZE;
                    var bEnd = endAddr / B_CHUNK_SIZE;
                    for (int chunk = bStart; chunk <= bEnd; chunk++)
                    {
                        var filePath = Path.Combine(dbDir, $"PlcDeviceLog_B_{chunk:X4}.db");
                        if (File.Exists(filePath)) result.Add(filePath);
                    }
                    if (result.Count == 0)
                    {
                        var singleFile = Path.Combine(dbDir, "PlcDeviceLog_B.db");
                        if (File.Exists(singleFile)) result.Add(singleFile);
                    }
                    break;
            }

            // Reached when no device-specific file exists, including for a device type the switch
            // does not list: the shared bit file is tried first, then the main database.
            if (result.Count == 0)
            {
                var bitDbFile = Path.Combine(dbDir, "PlcDeviceLog_Bit.db");
                if (File.Exists(bitDbFile))
                    result.Add(bitDbFile);
                
                if (result.Count == 0)
                {
                    // The main database is the last resort; if it is also missing, callers receive
                    // an empty list and search nothing for this selection.
                    var mainDbFile = _databaseService.DatabasePath;
                    if (File.Exists(mainDbFile))
                        result.Add(mainDbFile);
                }
            }

            return result;
        }

        /// <summary>
        /// 画面のGridViewと同じ構造でDataTableを作成
        /// </summary>
        public DataTable ExecuteSearch(SearchParams searchParams)
        {
            // リモートモードの場合
            if (_isRemoteMode && _apiClientService != null)
            {
                // Remote mode takes priority whenever it was enabled at construction; there is no
                // per-call override.
                return ExecuteSearchRemote(searchParams);
            }
            
            // ローカルモードの場合
            return ExecuteSearchLocal(searchParams);
        }

        /// <summary>
        /// リモートAPI経由での検索
        /// </summary>
        private DataTable ExecuteSearchRemote(SearchParams searchParams)
        {
            // The column layout must match ExecuteSearchForDeviceRemote's table because its rows
            // are copied in with ImportRow, which matches columns by name.
            var dataTable = new DataTable();
            dataTable.Columns.Add("SampleTime", typeof(string));
            dataTable.Columns.Add("Device", typeof(string));
            dataTable.Columns.Add("Address", typeof(string));
            dataTable.Columns.Add("AddressDec", typeof(int));
            dataTable.Columns.Add("Value", typeof(string));
            dataTable.Columns.Add("Comment", typeof(string));

            try
            {
                // 各デバイスについてリモートで検索
                foreach (var deviceSelection in searchParams.DeviceSelections)
                {
                    // Each selection is fetched independently, so two overlapping selections for
                    // the same device can each contribute a row for the same time and address.
                    var deviceResult = ExecuteSearchForDeviceRemote(deviceSelection, searchParams);
                    foreach (DataRow row in deviceResult.Rows)
                    {
                        dataTable.ImportRow(row);
                    }
                }

                // 値条件でフィルタリング
                if (searchParams.ValueConditions.Count > 0)
                {
                    // Filtering returns a new table, so the reference is replaced before sorting
                    // and comments are applied to it.
                    dataTable = FilterByValueConditions(dataTable, searchParams);
                }

                // ソートとLIMIT
                ApplySortAndLimit(dataTable, searchParams);

                // コメント取得
                ApplyDeviceComments(dataTable);
            }
            catch (Exception)
            {
                throw;
            }

            return dataTable;
        }

        /// <summary>
        /// リモートAPI経由で単一デバイスの検索
        /// </summary>
        private DataTable ExecuteSearchForDeviceRemote(DeviceSelection deviceSelection, SearchParams searchParams)
        {
            var dataTable = new DataTable();
            dataTable.Columns.Add("SampleTime", typeof(string));
            dataTable.Columns.Add("Device", typeof(string));
            dataTable.Columns.Add("Address", typeof(string));
            dataTable.Columns.Add("AddressDec", typeof(int));
            dataTable.Columns.Add("Value", typeof(string));
            dataTable.Columns.Add("Comment", typeof(string));

            // Without a client the method returns the empty but fully shaped table, so callers can
            // still import from it.
            if (_apiClientService == null) return dataTable;

            try
            {
                // アドレス範囲の各アドレスについて履歴データを取得
                var processedTimestamps = new HashSet<string>();

                // The range is inclusive and each address is a separate API call, so a selection
                // of 0..999 makes 1000 blocking requests.
                for (int addr = deviceSelection.AddressFrom; addr <= deviceSelection.AddressTo; addr++)
                {
                    // A failing request affects only its own address; rows from earlier addresses
                    // stay in the table and the loop goes on.
                    try
                    {
                        // 16進アドレスデバイスの場合
                        string addressStr = IsHexAddressDevice(deviceSelection.DeviceType) 
                            ? Convert.ToString(addr, 16).ToUpper() 
                            : addr.ToString();

                        // The async call is started on the thread pool and this thread blocks
                        // until it finishes, so the method stays synchronous for its callers.
                        var history = Task.Run(() => 
                            _apiClientService.GetDeviceHistoryAsync(
                                deviceSelection.DeviceType, 
                                addressStr,
                                searchParams.StartDateTime,
                                searchParams.EndDateTime,
                                1000)
                        ).GetAwaiter().GetResult();

                        foreach (var data in history)
                        {
                            // Remote times keep milliseconds, unlike the second-precision bounds
                            // used in local queries, so exact-time matching in
                            // FilterByValueConditions compares these fuller strings.
                            var sampleTimeStr = data.Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff");
                            var key = $"{sampleTimeStr}_{deviceSelection.DeviceType}_{addr}";
                            
                            if (!processedTimestamps.Contains(key))
                            {
                                processedTimestamps.Add(key);
                                
                                var row = dataTable.NewRow();
                                row["SampleTime"] = sampleTimeStr;
                                row["Device"] = deviceSelection.DeviceType;
                                row["Address"] = FormatAddress(deviceSelection.DeviceType, addr);
                                row["AddressDec"] = addr;
                                // The value is stored as text so remote and local rows share the
                                // string Value column; no per-address expansion is needed because
                                // each history entry belongs to one address.
                                row["Value"] = data.Value.ToString();
                                dataTable.Rows.Add(row);
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }

            return dataTable;
        }

        /// <summary>
        /// 16進アドレスデバイスかどうか
        /// </summary>
        private bool IsHexAddressDevice(string deviceType)
        {
            // Same device set as FormatAddress; the two must agree, or the API address and the
            // displayed address would use different bases.
            return deviceType == "W" || deviceType == "X" || deviceType == "Y" || deviceType == "B";
        }

        /// <summary>
        /// ローカルDB経由での検索（従来の方式）
        /// </summary>
        private DataTable ExecuteSearchLocal(SearchParams searchParams)
        {
            // The local path resolves value conditions once, then scans each selection's files;
            // all filtering happens while rows are read, not afterwards.
            var dataTable = new DataTable();
            dataTable.Columns.Add("SampleTime", typeof(string));
            dataTable.Columns.Add("Device", typeof(string));
            dataTable.Columns.Add("Address", typeof(string));
            dataTable.Columns.Add("AddressDec", typeof(int));
            dataTable.Columns.Add("Value", typeof(string));
            dataTable.Columns.Add("Comment", typeof(string));

            try
            {
                // 値条件によるサブクエリ条件を構築
                HashSet<string>? validExactTimes = null;
                // Both stay null when there are no value conditions, which SearchInSingleDb treats
                // as keeping every row in the date range.
                List<(DateTime Start, DateTime End)>? validTimeRanges = null;
                int maxTimeRangeSeconds = 0;

                if (searchParams.ValueConditions.Count > 0)
                {
                    // The largest tolerance decides the mode: zero means matching on identical
                    // sample times, anything above zero switches devices without their own
                    // condition to time windows.
                    maxTimeRangeSeconds = searchParams.ValueConditions.Max(c => c.TimeRangeSeconds);
                    // Exact times are computed even when a tolerance is set; SearchInSingleDb
                    // falls back to them when no window is produced.
                    validExactTimes = GetValidExactTimesMultiDb(searchParams);
                    
                    if (validExactTimes.Count == 0 && maxTimeRangeSeconds == 0)
                    {
                        // Without a time range, an empty intersection means no row can pass, so
                        // no device file is opened.
                        return dataTable; // 条件を満たすレコードがない
                    }
                    
                    if (maxTimeRangeSeconds > 0)
                    {
                        // Windows are built only for a positive tolerance; with zero,
                        // validTimeRanges stays null and only exact times are used.
                        validTimeRanges = GetValidTimeRangesMultiDb(searchParams);
                    }
                }

                // Shared across all selections and files so the same time, device and address is
                // added once even when selections overlap.
                var addedRows = new HashSet<string>();

                // 各デバイスについて対象DBファイルから検索
                foreach (var deviceSelection in searchParams.DeviceSelections)
                {
                    // Each selection's own address range picks its files; the condition devices'
                    // files are read separately in the Get*MultiDb methods.
                    var targetDbFiles = GetTargetDbFiles(
                        deviceSelection.DeviceType, 
                        deviceSelection.AddressFrom, 
                        deviceSelection.AddressTo
                    );

                    foreach (var dbFile in targetDbFiles)
                    {
                        try
                        {
                            // Errors are caught per file, so one unreadable file loses only its
                            // remaining rows and the other files are still searched.
                            SearchInSingleDb(dbFile, deviceSelection, searchParams, dataTable, addedRows, 
                                           validExactTimes, validTimeRanges, maxTimeRangeSeconds);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

                // ソートとLIMIT
                ApplySortAndLimit(dataTable, searchParams);

                // コメント取得
                ApplyDeviceComments(dataTable);
            }
            catch (Exception)
            {
                throw;
            }

            return dataTable;
        }

        /// <summary>
        /// 単一DBファイルから検索（PlcLogAnalyzer同等のフィルタリング）
        /// </summary>
        private void SearchInSingleDb(string dbFile, DeviceSelection deviceSelection, 
                                      SearchParams searchParams, DataTable dataTable, 
                                      HashSet<string> addedRows, HashSet<string>? validExactTimes,
                                      List<(DateTime Start, DateTime End)>? validTimeRanges, 
                                      int maxTimeRangeSeconds)
        {
            // The using declaration closes the connection and reader when the method returns,
            // including the early return for a missing table.
            using var conn = _databaseService.GetConnection(dbFile);
            conn.Open();

            // The table name comes from the device type as given, so a lowercase type looks for a
            // differently named table than the one the file switch matched.
            var tableName = "Plc_" + deviceSelection.DeviceType;

            // テーブル存在チェック
            using var checkCmd = new SQLiteCommand(
                "SELECT name FROM sqlite_master WHERE type='table' AND name=@TableName", conn);
            checkCmd.Parameters.AddWithValue("@TableName", tableName);
            // A file can exist without this device's table (the shared fallback files, for
            // example), in which case it contributes nothing.
            if (checkCmd.ExecuteScalar() == null)
            {
                return;
            }

            // Only the column name is inserted into the SQL text, and it comes from the fixed set
            // in GetValueColumn.
            var valueColumn = GetValueColumn(deviceSelection.DeviceType);
            
            // 日時範囲でフィルタしたクエリ
            var sql = $@"
                    SELECT SampleTime, StartAddress, {valueColumn}
                    FROM {tableName}
                    WHERE SampleTime >= @StartTime
                      AND SampleTime <= @EndTime
                    ORDER BY SampleTime DESC";

            using var cmd = new SQLiteCommand(sql, conn);
            // Bounds are passed as "yyyy-MM-dd HH:mm:ss" text, so SQLite compares them with
            // SampleTime as strings; stored times must use the same leading layout for the range
            // to select correctly.
            cmd.Parameters.AddWithValue("@StartTime", searchParams.StartDateTime.ToString("yyyy-MM-dd HH:mm:ss"));
            cmd.Parameters.AddWithValue("@EndTime", searchParams.EndDateTime.ToString("yyyy-MM-dd HH:mm:ss"));

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var sampleTimeStr = reader.GetString(0);
                var startAddr = reader.GetInt32(1);
                // A NULL value column becomes an empty string, which splits into one empty element
                // and so yields one row with an empty value for StartAddress.
                var value = !reader.IsDBNull(2) ? reader.GetValue(2)?.ToString() ?? "" : "";

                // 値条件フィルタリング
                bool skipRow = false;
                
                // Without a time range, a device that has its own value condition is kept only at
                // the exact times that satisfied all conditions; with one, it uses the windows too.
                var hasConditionForCurrentDevice = searchParams.ValueConditions.Any(c => c.DeviceType == deviceSelection.DeviceType);
                // Matching is by device type only, so a condition on D100 also applies exact-time
                // filtering to a selection of D200..D300.
                if (hasConditionForCurrentDevice && maxTimeRangeSeconds == 0)
                {
                    if (validExactTimes != null && !validExactTimes.Contains(sampleTimeStr))
                    {
                        skipRow = true;
                    }
                }
                else if (validTimeRanges != null && validTimeRanges.Count > 0)
                {
                    // A time that cannot be parsed is dropped while windows are active, since it
                    // cannot be placed in any window.
                    if (!DateTime.TryParse(sampleTimeStr, out var sampleTime))
                    {
                        skipRow = true;
                    }
                    else
                    {
                        bool inAnyRange = validTimeRanges.Any(range => 
                            sampleTime >= range.Start && sampleTime <= range.End);
                        if (!inAnyRange)
                        {
                            skipRow = true;
                        }
                    }
                }
                else if (validExactTimes != null && !validExactTimes.Contains(sampleTimeStr))
                {
                    // Reached when no usable windows exist: with a tolerance set but no window
                    // built, the exact set is used, and an empty set drops every row.
                    skipRow = true;
                }

                if (skipRow) continue;

                // 値を展開（カンマ区切り）
                var values = value.Split(',');
                // Element i belongs to StartAddress + i; with StartAddress 100, values "5,6,7" and
                // a selection of 101..150, address 100 is skipped and 101 gets 6, 102 gets 7.
                for (int i = 0; i < values.Length; i++)
                {
                    var currentAddr = startAddr + i;
                    
                    // アドレス範囲内のみ抽出
                    if (currentAddr >= deviceSelection.AddressFrom && 
                        currentAddr <= deviceSelection.AddressTo)
                    {
                        var val = values[i].Trim();
                        // The key uses the stored time text; the same instant written differently
                        // in two files would not be recognised as a duplicate.
                        var rowKey = $"{sampleTimeStr}_{deviceSelection.DeviceType}_{currentAddr}";
                        
                        if (!addedRows.Contains(rowKey))
                        {
                            addedRows.Add(rowKey);
                            
                            var row = dataTable.NewRow();
                            row["SampleTime"] = sampleTimeStr;
                            row["Device"] = deviceSelection.DeviceType;
                            row["Address"] = FormatAddress(deviceSelection.DeviceType, currentAddr);
                            row["AddressDec"] = currentAddr;
                            row["Value"] = val;
                            dataTable.Rows.Add(row);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 値条件を満たす正確な記録時刻のセットを取得（複数DB対応）
        /// </summary>
        private HashSet<string> GetValidExactTimesMultiDb(SearchParams searchParams)
        {
            // For each condition, gathers the stored sample times at which its single address
            // satisfies the comparison, then keeps only the times common to all conditions. The
            // result holds raw SampleTime strings so SearchInSingleDb can compare them without
            // parsing.
            var resultSet = new HashSet<string>();
            var conditionSets = new List<HashSet<string>>();

            foreach (var valueCondition in searchParams.ValueConditions)
            {
                var exactSet = new HashSet<string>();

                // Passing the address as both ends normally selects the one chunk file holding it,
                // or the fallbacks when that file is missing.
                var targetDbFiles = GetTargetDbFiles(
                    valueCondition.DeviceType,
                    valueCondition.Address,
                    valueCondition.Address
                );

                foreach (var dbFile in targetDbFiles)
                {
                    try
                    {
                        using var conn = _databaseService.GetConnection(dbFile);
                        conn.Open();

                        var tableName = "Plc_" + valueCondition.DeviceType;
                        var valueColumn = GetValueColumn(valueCondition.DeviceType);

                        using var checkCmd = new SQLiteCommand(
                            "SELECT name FROM sqlite_master WHERE type='table' AND name=@TableName", conn);
                        checkCmd.Parameters.AddWithValue("@TableName", tableName);
                        // A file without the table is skipped; the condition can still find
                        // matches in its other files.
                        if (checkCmd.ExecuteScalar() == null) continue;

                        var sql = $@"
                                SELECT SampleTime, StartAddress, {valueColumn}
                                FROM {tableName}
                                WHERE SampleTime >= @StartTime
                                  AND SampleTime <= @EndTime";

                        using var cmd = new SQLiteCommand(sql, conn);
                        cmd.Parameters.AddWithValue("@StartTime", searchParams.StartDateTime.ToString("yyyy-MM-dd HH:mm:ss"));
                        cmd.Parameters.AddWithValue("@EndTime", searchParams.EndDateTime.ToString("yyyy-MM-dd HH:mm:ss"));

                        using var reader = cmd.ExecuteReader();
                        while (reader.Read())
                        {
                            var sampleTimeStr = reader.GetString(0);
                            var startAddr = reader.GetInt32(1);
                            var value = !reader.IsDBNull(2) ? reader.GetValue(2)?.ToString() ?? "" : "";

                            var values = value.Split(',');
                            // The condition's address is located inside the row's list by offset:
                            // address 105 in a row starting at 100 reads element 5, and a row
                            // starting after 105 or ending before it is ignored.
                            var offset = valueCondition.Address - startAddr;

                            if (offset >= 0 && offset < values.Length)
                            {
                                var targetValue = values[offset].Trim();
                                // Values that do not parse as numbers never match any operator,
                                // whatever the comparison.
                                if (double.TryParse(targetValue, out double numericValue))
                                {
                                    // Comparisons are on doubles with exact equality, so Equals
                                    // only matches values that parse to exactly the condition's
                                    // value.
                                    bool matches = valueCondition.Operator switch
                                    {
                                        ComparisonOperator.Equals => numericValue == valueCondition.Value,
                                        ComparisonOperator.NotEquals => numericValue != valueCondition.Value,
                                        ComparisonOperator.GreaterThan => numericValue > valueCondition.Value,
                                        ComparisonOperator.GreaterThanOrEqual => numericValue >= valueCondition.Value,
                                        ComparisonOperator.LessThan => numericValue < valueCondition.Value,
                                        ComparisonOperator.LessThanOrEqual => numericValue <= valueCondition.Value,
                                        _ => false
                                    };

                                    if (matches)
                                    {
                                        exactSet.Add(sampleTimeStr);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // エラー継続
                    }
                }

                // An entry is added even when empty, so a condition with no matches empties the
                // intersection below.
                conditionSets.Add(exactSet);
            }

            // Only reachable with no conditions, which the caller already excludes.
            if (conditionSets.Count == 0) return resultSet;

            // 全条件の積集合（すべての条件を満たす記録時刻のみ）
            resultSet = new HashSet<string>(conditionSets[0]);
            // Example: times {t1, t2} for the first condition and {t2, t3} for the second leave
            // {t2}.
            for (int i = 1; i < conditionSets.Count; i++)
            {
                resultSet.IntersectWith(conditionSets[i]);
            }

            return resultSet;
        }

        /// <summary>
        /// 値条件を満たすレコードの記録時刻±許容秒数の時間範囲リストを取得（複数DB対応）
        /// </summary>
        private List<(DateTime Start, DateTime End)> GetValidTimeRangesMultiDb(SearchParams searchParams)
        {
            // Turns condition matches into time windows: a match time of the first condition
            // counts when every other condition matched within its own tolerance of it, and it
            // then yields a window of plus or minus the largest tolerance. Overlapping windows are
            // merged so SearchInSingleDb tests fewer ranges.
            var resultRanges = new List<(DateTime Start, DateTime End)>();
            var conditionTimeSets = new List<List<DateTime>>();

            foreach (var valueCondition in searchParams.ValueConditions)
            {
                var matchTimes = new List<DateTime>();

                var targetDbFiles = GetTargetDbFiles(
                    valueCondition.DeviceType,
                    valueCondition.Address,
                    valueCondition.Address
                );

                foreach (var dbFile in targetDbFiles)
                {
                    try
                    {
                        using var conn = _databaseService.GetConnection(dbFile);
                        conn.Open();

                        var tableName = "Plc_" + valueCondition.DeviceType;
                        var valueColumn = GetValueColumn(valueCondition.DeviceType);

                        using var checkCmd = new SQLiteCommand(
                            "SELECT name FROM sqlite_master WHERE type='table' AND name=@TableName", conn);
                        checkCmd.Parameters.AddWithValue("@TableName", tableName);
                        if (checkCmd.ExecuteScalar() == null) continue;

                        var sql = $@"
                                SELECT SampleTime, StartAddress, {valueColumn}
                                FROM {tableName}
                                WHERE SampleTime >= @StartTime
                                  AND SampleTime <= @EndTime";

                        using var cmd = new SQLiteCommand(sql, conn);
                        cmd.Parameters.AddWithValue("@StartTime", searchParams.StartDateTime.ToString("yyyy-MM-dd HH:mm:ss"));
                        cmd.Parameters.AddWithValue("@EndTime", searchParams.EndDateTime.ToString("yyyy-MM-dd HH:mm:ss"));

                        using var reader = cmd.ExecuteReader();
                        while (reader.Read())
                        {
                            var sampleTimeStr = reader.GetString(0);
                            var startAddr = reader.GetInt32(1);
                            var value = !reader.IsDBNull(2) ? reader.GetValue(2)?.ToString() ?? "" : "";

                            var values = value.Split(',');
                            var offset = valueCondition.Address - startAddr;

                            if (offset >= 0 && offset < values.Length)
                            {
                                var targetValue = values[offset].Trim();
                                if (double.TryParse(targetValue, out double numericValue))
                                {
                                    bool matches = valueCondition.Operator switch
                                    {
                                        ComparisonOperator.Equals => numericValue == valueCondition.Value,
                                        ComparisonOperator.NotEquals => numericValue != valueCondition.Value,
                                        ComparisonOperator.GreaterThan => numericValue > valueCondition.Value,
                                        ComparisonOperator.GreaterThanOrEqual => numericValue >= valueCondition.Value,
                                        ComparisonOperator.LessThan => numericValue < valueCondition.Value,
                                        ComparisonOperator.LessThanOrEqual => numericValue <= valueCondition.Value,
                                        _ => false
                                    };

                                    // Times are parsed here because windows need arithmetic; a
                                    // match whose time does not parse is dropped.
                                    if (matches && DateTime.TryParse(sampleTimeStr, out DateTime sampleTime))
                                    {
                                        matchTimes.Add(sampleTime);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // エラー継続
                    }
                }

                // One list per condition in condition order, which the index pairing below depends
                // on.
                conditionTimeSets.Add(matchTimes);
            }

            if (conditionTimeSets.Count == 0) return resultRanges;

            // 各時刻について、全条件を満たす時刻があるか検索
            var firstConditionTimes = conditionTimeSets[0];
            
            // Only the first condition's times can anchor a window; the other conditions are only
            // checked for nearness.
            foreach (var baseTime in firstConditionTimes)
            {
                bool allConditionsMet = true;
                
                for (int i = 1; i < conditionTimeSets.Count; i++)
                {
                    // conditionTimeSets[i] belongs to ValueConditions[i] because both lists are
                    // filled in the same order.
                    var condition = searchParams.ValueConditions[i];
                    int timeRangeSeconds = condition.TimeRangeSeconds;

                    // Example: a first match at 10:00:00 and a second-condition match at 10:00:03
                    // with 5 seconds tolerance passes, since 3 <= 5.
                    bool hasMatchingTime = conditionTimeSets[i].Any(checkTime =>
                        Math.Abs((checkTime - baseTime).TotalSeconds) <= timeRangeSeconds);

                    if (!hasMatchingTime)
                    {
                        allConditionsMet = false;
                        break;
                    }
                }

                if (allConditionsMet)
                {
                    // The window width uses the largest tolerance of all conditions, not the one
                    // that was checked; with 5 seconds, an anchor at 10:00:00 yields
                    // 09:59:55..10:00:05.
                    int maxRange = searchParams.ValueConditions.Max(c => c.TimeRangeSeconds);
                    var rangeStart = baseTime.AddSeconds(-maxRange);
                    var rangeEnd = baseTime.AddSeconds(maxRange);

                    bool merged = false;
                    for (int i = 0; i < resultRanges.Count; i++)
                    {
                        var existing = resultRanges[i];
                        // A new window merges into the first existing one it overlaps:
                        // 10:00:03..10:00:13 against 09:59:55..10:00:05 becomes
                        // 09:59:55..10:00:13.
                        if (rangeStart <= existing.End && rangeEnd >= existing.Start)
                        {
                            resultRanges[i] = (
                                rangeStart < existing.Start ? rangeStart : existing.Start,
                                rangeEnd > existing.End ? rangeEnd : existing.End
                            );
                            merged = true;
                            break;
                        }
                    }

                    if (!merged)
                    {
                        resultRanges.Add((rangeStart, rangeEnd));
                    }
                }
            }

            // 単一条件の場合は全マッチ時刻をそのまま追加
            if (conditionTimeSets.Count == 1)
            {
                // With one condition, every match time already anchored a window above with that
                // same tolerance, so each window built here overlaps one already in the list and
                // is merged into it.
                var condition = searchParams.ValueConditions[0];
                foreach (var matchTime in firstConditionTimes)
                {
                    int timeRangeSeconds = condition.TimeRangeSeconds;
                    var rangeStart = matchTime.AddSeconds(-timeRangeSeconds);
                    var rangeEnd = matchTime.AddSeconds(timeRangeSeconds);

                    bool merged = false;
                    for (int i = 0; i < resultRanges.Count; i++)
                    {
                        var existing = resultRanges[i];
                        if (rangeStart <= existing.End && rangeEnd >= existing.Start)
                        {
                            resultRanges[i] = (
                                rangeStart < existing.Start ? rangeStart : existing.Start,
                                rangeEnd > existing.End ? rangeEnd : existing.End
                            );
                            merged = true;
                            break;
                        }
                    }

                    if (!merged)
                    {
                        resultRanges.Add((rangeStart, rangeEnd));
                    }
                }
            }

            // Empty when no anchor passes, in which case SearchInSingleDb falls back to the
            // exact-time set.
            return resultRanges;
        }

        /// <summary>
        /// 値条件によるフィルタリング（リモートモード用）
        /// </summary>
        private DataTable FilterByValueConditions(DataTable dataTable, SearchParams searchParams)
        {
            // Applies the value conditions to a table already fetched remotely, mirroring the
            // local rules: identical sample times when no tolerance is set, otherwise windows
            // around anchor times of the first condition.
            if (searchParams.ValueConditions.Count == 0) return dataTable;

            // 各値条件を満たすレコードを抽出
            var matchingRecords = new HashSet<string>();
            // Parsed times per condition, kept in condition order so index i matches
            // ValueConditions[i] below.
            var conditionTimes = new List<List<DateTime>>();
            var isFirstCondition = true;

            foreach (var condition in searchParams.ValueConditions)
            {
                var conditionMatches = new HashSet<string>();

                // Like local mode, the condition's own address is fetched, whether or not it is
                // among the selected devices.
                var conditionSelection = new DeviceSelection { DeviceType = condition.DeviceType, AddressFrom = condition.Address, AddressTo = condition.Address };
                // The condition's address is fetched with its own API call, separately from the
                // rows already in the table.
                foreach (DataRow row in ExecuteSearchForDeviceRemote(conditionSelection, searchParams).Rows)
                {
                    var device = row["Device"]?.ToString() ?? "";
                    // Compared against the decimal address, so the hex formatting of Address does
                    // not affect matching.
                    var address = Convert.ToInt32(row["AddressDec"]);

                    if (device == condition.DeviceType && address == condition.Address)
                    {
                        var valueStr = row["Value"]?.ToString() ?? "";
                        if (double.TryParse(valueStr, out double numericValue))
                        {
                            bool matches = condition.Operator switch
                            {
                                ComparisonOperator.Equals => numericValue == condition.Value,
                                ComparisonOperator.NotEquals => numericValue != condition.Value,
                                ComparisonOperator.GreaterThan => numericValue > condition.Value,
                                ComparisonOperator.GreaterThanOrEqual => numericValue >= condition.Value,
                                ComparisonOperator.LessThan => numericValue < condition.Value,
                                ComparisonOperator.LessThanOrEqual => numericValue <= condition.Value,
                                _ => false
                            };

                            if (matches)
                            {
                                var timeStr = row["SampleTime"]?.ToString() ?? "";
                                conditionMatches.Add(timeStr);
                            }
                        }
                    }
                }

                // ToList copies the times now, before the first set is narrowed by later
                // intersections, so conditionTimes[0] keeps every match of the first condition.
                conditionTimes.Add(conditionMatches.Select(DateTime.Parse).ToList());

                // 最初の条件は全て、2つ目以降は交差
                if (isFirstCondition)
                {
                    // The first condition's set itself becomes the running result and is narrowed
                    // in place by IntersectWith on later conditions.
                    matchingRecords = conditionMatches;
                    isFirstCondition = false;
                }
                else
                {
                    matchingRecords.IntersectWith(conditionMatches);
                }
            }

            // 許容秒数がある場合はローカルモードと同じく、全条件を許容秒数内で満たす最初の条件の
            // 一致時刻±最大許容秒数の範囲を有効とする
            var maxTimeRangeSeconds = searchParams.ValueConditions.Max(c => c.TimeRangeSeconds);
            // With a single condition, Range(1, 0) is empty, All returns true and every match time
            // of that condition is an anchor.
            var anchorTimes = conditionTimes[0].Where(time => Enumerable.Range(1, conditionTimes.Count - 1).All(i =>
                conditionTimes[i].Any(t => Math.Abs((t - time).TotalSeconds) <= searchParams.ValueConditions[i].TimeRangeSeconds))).ToList();

            // フィルタリング
            var filteredTable = dataTable.Clone();
            // Clone copies only the columns, so the filtered table starts empty with the same
            // layout and accepts ImportRow.
            foreach (DataRow row in dataTable.Rows)
            {
                var timeStr = row["SampleTime"]?.ToString() ?? "";
                // With a tolerance, a row is kept when it lies within the largest tolerance of any
                // anchor; without one, its time string must appear in the intersection.
                if (maxTimeRangeSeconds > 0
                    ? anchorTimes.Any(anchor => Math.Abs((DateTime.Parse(timeStr) - anchor).TotalSeconds) <= maxTimeRangeSeconds)
                    : matchingRecords.Contains(timeStr))
                {
                    filteredTable.ImportRow(row);
                }
            }

            return filteredTable;
        }

        /// <summary>
        /// ソートとLIMITを適用
        /// </summary>
        private void ApplySortAndLimit(DataTable dataTable, SearchParams searchParams)
        {
            // An empty table is left as is and keeps no sort on its DefaultView.
            if (dataTable.Rows.Count <= 0) return;

            string orderExpression;
            // Any OrderByColumn value other than "StartAddress" sorts by time.
            if (searchParams.OrderByColumn == "StartAddress")
            {
                // アドレス順（AddressDec列を使用）
                var order = searchParams.OrderDescending ? "DESC" : "ASC";
                // Address order uses the numeric AddressDec column, so hex addresses sort by
                // value: 0x10 (16) after 0xF (15).
                orderExpression = $"AddressDec {order}, Device ASC, SampleTime DESC";
            }
            else
            {
                // 日時順（SampleTime列を使用）
                var order = searchParams.OrderDescending ? "DESC" : "ASC";
                // SampleTime is a string column, so the DataView orders times by their text, which
                // matches chronological order for a fixed-width date format.
                orderExpression = $"SampleTime {order}, Device ASC, AddressDec ASC";
            }

            // The row values are copied out before clearing, since clearing the table also empties
            // the view they came from.
            dataTable.DefaultView.Sort = orderExpression;
            var sortedRows = dataTable.DefaultView
                .Cast<DataRowView>()
                .Select(rv => rv.Row.ItemArray)
                .ToList();

            // Rows are rebuilt in sorted order because the DataTable has no in-place sort; the
            // DefaultView keeps its sort expression afterwards.
            dataTable.Rows.Clear();

            // A Limit of zero or below means no limit; a Limit of 50 keeps the first 50 rows in
            // sorted order.
            var maxCount = searchParams.Limit > 0 ? searchParams.Limit : int.MaxValue;
            var count = 0;

            foreach (var rowData in sortedRows)
            {
                if (count >= maxCount) break;
                var newRow = dataTable.NewRow();
                newRow.ItemArray = rowData;
                dataTable.Rows.Add(newRow);
                count++;
            }
        }

        /// <summary>
        /// デバイスコメントを取得してDataTableに設定（リモートAPI対応）
        /// </summary>
        private void ApplyDeviceComments(DataTable dataTable)
        {
            // Rows that are not reached because of an early return keep a DBNull Comment rather
            // than an empty string.
            if (dataTable.Rows.Count == 0) return;
            if (!dataTable.Columns.Contains("Comment")) return;

            try
            {
                var commentsDict = new Dictionary<string, string>();

                // The source follows the mode: remote mode reads comments through the API query,
                // local mode opens DeviceComments.db from the log directory.
                if (_isRemoteMode && _apiClientService != null)
                {
                    // リモートモード: APIから全デバイスコメントを取得
                    try
                    {
                        var sql = "SELECT DeviceType, Address, Comment FROM DeviceComments WHERE Comment IS NOT NULL AND Comment != ''";
                        // Blocks on the thread pool the same way as the history requests.
                        var dt = Task.Run(() => _apiClientService.ExecuteQueryAsync(sql, 10000, 0)).GetAwaiter().GetResult();
                        
                        if (dt != null)
                        {
                            foreach (DataRow row in dt.Rows)
                            {
                                // Remote device types are uppercased before building keys, while
                                // local ones are used as stored, so local keys depend on the
                                // stored casing.
                                var deviceType = row["DeviceType"]?.ToString()?.ToUpper() ?? "";
                                var addressStr = row["Address"]?.ToString() ?? "";
                                var comment = row["Comment"]?.ToString() ?? "";
                                
                                // Rows with an empty type or an address that is not a decimal
                                // integer are skipped.
                                if (!string.IsNullOrEmpty(deviceType) && int.TryParse(addressStr, out int address))
                                {
                                    var key = $"{deviceType}_{address}";
                                    commentsDict[key] = comment;
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                else
                {
                    // ローカルモード: DBから直接取得
                    var commentDbPath = Path.Combine(_databaseService.DatabaseDirectory, "DeviceComments.db");
                    // Without the comments file, the method returns before any row's Comment is
                    // set.
                    if (!File.Exists(commentDbPath)) return;

                    using var conn = new SQLiteConnection($"Data Source={commentDbPath};Version=3;");
                    conn.Open();

                    using var checkCmd = new SQLiteCommand("SELECT name FROM sqlite_master WHERE type='table' AND name='DeviceComments'", conn);
                    // A file without the table also ends the method before any row's Comment is
                    // set.
                    if (checkCmd.ExecuteScalar() == null) return;

                    using var cmd = new SQLiteCommand(@"
                            SELECT DeviceType, Address, Comment
                            FROM DeviceComments
                            WHERE Comment IS NOT NULL AND Comment != ''", conn);
                    using var reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        // GetInt32 expects an integer address column; a row that cannot be read
                        // throws, and the outer catch then leaves every Comment unset.
                        var deviceType = reader.GetString(0);
                        var address = reader.GetInt32(1);
                        var comment = reader.IsDBNull(2) ? "" : reader.GetString(2);
                        var key = $"{deviceType}_{address}";
                        commentsDict[key] = comment;
                    }
                }

                // DataTableの各行にコメントを設定
                foreach (DataRow row in dataTable.Rows)
                {
                    var device = row["Device"]?.ToString() ?? "";
                    // Keys use the decimal address in both sources, so a W row shown as "1F" is
                    // looked up as "W_31".
                    int address = Convert.ToInt32(row["AddressDec"]);
                    var key = $"{device}_{address}";

                    if (commentsDict.TryGetValue(key, out var comment))
                    {
                        row["Comment"] = comment;
                    }
                    else
                    {
                        // Rows without a comment get an empty string, so the column has no DBNull
                        // after a successful pass.
                        row["Comment"] = "";
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// デバイスタイプに応じてアドレスを16進数で表示
        /// </summary>
        private string FormatAddress(string deviceType, int address)
        {
            // Hex output is uppercase without padding: 4096 becomes "1000" and 31 becomes "1F".
            if (deviceType == "W" || deviceType == "X" || deviceType == "Y" || deviceType == "B")
            {
                return $"{address:X}";
            }
            return $"{address}";
        }

        /// <summary>
        /// テーブル存在チェック
        /// </summary>
        private bool CheckTableExists(string tableName)
        {
            // Checks the given table in the connection returned by GetConnection() without a file
            // argument; any error, including failing to open, yields false.
            try
            {
                using var conn = _databaseService.GetConnection();
                conn.Open();

                using var cmd = new SQLiteCommand(
                    "SELECT name FROM sqlite_master WHERE type='table' AND name=@TableName", conn);
                cmd.Parameters.AddWithValue("@TableName", tableName);
                return cmd.ExecuteScalar() != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 検索条件のデバッグ情報を生成（UI表示用）
        /// </summary>
        public string BuildSearchSql(SearchParams searchParams)
        {
            // Builds a readable, multi-section description of the search rather than SQL text; in
            // local mode it also opens files and runs count queries, so it does disk I/O.
            var sb = new StringBuilder();
            sb.AppendLine("=== 検索条件 ===");
            sb.AppendLine();

            sb.AppendLine($"【接続モード】{(_isRemoteMode ? "リモートAPI" : "ローカルDB")}");
            sb.AppendLine();

            sb.AppendLine($"【検索対象デバイス】（{searchParams.DeviceSelections.Count}件）");
            foreach (var deviceSelection in searchParams.DeviceSelections)
            {
                // Remote mode shows a placeholder instead of file names because no local files are
                // used.
                var targetDbFiles = _isRemoteMode 
                    ? new List<string> { "(リモートAPI経由)" }
                    : GetTargetDbFiles(
                        deviceSelection.DeviceType, 
                        deviceSelection.AddressFrom, 
                        deviceSelection.AddressTo
                    );
                
                // Both ends are also printed in hex for every device type, including
                // decimal-addressed ones such as D.
                sb.AppendLine($"  {deviceSelection.DeviceType}: {deviceSelection.AddressFrom:X}～{deviceSelection.AddressTo:X} (10進: {deviceSelection.AddressFrom}～{deviceSelection.AddressTo})");
                sb.AppendLine($"    対象DBファイル: {string.Join(", ", targetDbFiles.Select(f => Path.GetFileName(f)))}");
            }
            sb.AppendLine();

            sb.AppendLine("【日時範囲】");
            sb.AppendLine($"  {searchParams.StartDateTime:yyyy-MM-dd HH:mm:ss} ～ {searchParams.EndDateTime:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine();

            if (searchParams.ValueConditions.Count > 0)
            {
                sb.AppendLine("【値条件】");
                foreach (var condition in searchParams.ValueConditions)
                {
                    var opStr = condition.Operator switch
                    {
                        ComparisonOperator.Equals => "=",
                        ComparisonOperator.NotEquals => "≠",
                        ComparisonOperator.GreaterThan => ">",
                        ComparisonOperator.GreaterThanOrEqual => "≥",
                        ComparisonOperator.LessThan => "<",
                        ComparisonOperator.LessThanOrEqual => "≤",
                        _ => "="
                    };
                    var timeRangeStr = condition.TimeRangeSeconds > 0 ? $" (±{condition.TimeRangeSeconds}秒以内)" : " (同時刻)";
                    sb.AppendLine($"  {condition.DeviceType}{FormatAddress(condition.DeviceType, condition.Address)} {opStr} {condition.Value}{timeRangeStr}");
                }
                sb.AppendLine();
            }

            sb.AppendLine("【表示設定】");
            sb.AppendLine($"  並び替え: {searchParams.OrderByColumn} {(searchParams.OrderDescending ? "降順" : "昇順")}");
            sb.AppendLine($"  最大件数: {(searchParams.Limit > 0 ? searchParams.Limit.ToString() : "無制限")}");
            sb.AppendLine();

            // 各デバイスの詳細な抽出条件
            if (!_isRemoteMode)
            {
                sb.AppendLine("【各デバイスの詳細】");
                foreach (var deviceSelection in searchParams.DeviceSelections)
                {
                    var tableName = "Plc_" + deviceSelection.DeviceType;
                    var valueColumn = GetValueColumn(deviceSelection.DeviceType);
                    
                    var targetDbFiles = GetTargetDbFiles(
                        deviceSelection.DeviceType, 
                        deviceSelection.AddressFrom, 
                        deviceSelection.AddressTo
                    );

                    sb.AppendLine($"--- {deviceSelection.DeviceType}デバイス ---");
                    sb.AppendLine($"アドレス範囲フィルタ: {deviceSelection.AddressFrom} ～ {deviceSelection.AddressTo}");
                    sb.AppendLine($"対象DBファイル数: {targetDbFiles.Count}");

                    // サンプルとして先頭3件までのDBファイルのデータ件数を確認
                    foreach (var dbFile in targetDbFiles.Take(3))
                    {
                        try
                        {
                            using var conn = _databaseService.GetConnection(dbFile);
                            conn.Open();

                            using var checkCmd = new SQLiteCommand(
                                "SELECT name FROM sqlite_master WHERE type='table' AND name=@TableName", conn);
                            checkCmd.Parameters.AddWithValue("@TableName", tableName);
                            if (checkCmd.ExecuteScalar() == null)
                            {
                                sb.AppendLine($"  [{Path.GetFileName(dbFile)}] テーブル {tableName} なし");
                                continue;
                            }

                            // The date bounds are placed directly into the SQL text here, in the
                            // same format as the parameters used by the searches.
                            var countSql = $@"
                                    SELECT COUNT(*) FROM {tableName}
                                    WHERE SampleTime >= '{searchParams.StartDateTime:yyyy-MM-dd HH:mm:ss}'
                                      AND SampleTime <= '{searchParams.EndDateTime:yyyy-MM-dd HH:mm:ss}'";
                            
                            using var countCmd = new SQLiteCommand(countSql, conn);
                            var count = countCmd.ExecuteScalar();
                            sb.AppendLine($"  [{Path.GetFileName(dbFile)}] 期間内レコード数: {count}");
                        }
                        catch (Exception ex)
                        {
                            sb.AppendLine($"  [{Path.GetFileName(dbFile)}] エラー: {ex.Message}");
                        }
                    }

                    // Files beyond the first three are only counted in this summary line, not
                    // opened.
                    if (targetDbFiles.Count > 3)
                    {
                        sb.AppendLine($"  ... 他 {targetDbFiles.Count - 3} ファイル");
                    }
                    sb.AppendLine();
                }
            }

            // The text ends with a blank line after the last section.
            return sb.ToString();
        }
    }
}
