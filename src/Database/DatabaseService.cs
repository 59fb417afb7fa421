/*
 * Maps PLC device types and addresses to one of many SQLite log files in one directory, then runs
 * read-only queries against the chosen file. For W, D and ZR, GetDbFilePath builds a numbered
 * chunk path without checking that the file exists. For X, Y, M, L and B it tries a chunk file,
 * then a per-device file, then the shared PlcDeviceLog_Bit.db. When only SQL text is at hand,
 * GuessDbFileFromSql picks the file from table names and a StartAddress in the text. Only
 * InitializeSchema opens a writable connection, to create the alert tables. Every lookup probes
 * the file system on each call, so results follow files added or removed while the service lives.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace PlcAnalyzer.Database
{
    /// <summary>
    /// SQLiteデータベースサービス（複数DB分割対応）
    ///
    /// W: 100点ごとにDB分割
    /// D: 100点ごとにDB分割
    /// ZR: 100点ごとにDB分割
    /// M: 1000点ごとにDB分割
    /// L: 1000点ごとにDB分割
    /// X,Y,B: 2047点ごとにDB分割
    /// </summary>
    public class DatabaseService
    {
        /// <summary>
        /// The file used when no device-specific file matches, and the last resort of every lookup.
        /// _databaseDirectory below is the folder that all file probing and directory listing runs
        /// against.
        /// </summary>
        private readonly string _databasePath;
        private readonly string _databaseDirectory;

        // 分割サイズ定義
        public const int W_CHUNK_SIZE = 100;    // W: 100点ごと
        public const int D_CHUNK_SIZE = 100;    // D: 100点ごと
        public const int ZR_CHUNK_SIZE = 100;   // ZR: 100点ごと
        public const int M_CHUNK_SIZE = 1000;   // M: 1000点ごと
        public const int L_CHUNK_SIZE = 1000;   // L: 1000点ごと
        public const int B_CHUNK_SIZE = 2047;   // B: 2047点ごと
        public const int X_CHUNK_SIZE = 2047;   // X: 2047点ごと
        public const int Y_CHUNK_SIZE = 2047;   // Y: 2047点ごと

        public string DatabasePath => _databasePath;
        public string DatabaseDirectory => _databaseDirectory;

        /// <summary>
        /// Keeps the given file as the fallback path and takes its folder as the probe directory.
        /// Path.GetDirectoryName returns null for a root path or a null argument, and "." is used
        /// then. For a bare file name it returns an empty string, so probing then resolves against
        /// the current directory.
        /// </summary>
        public DatabaseService(string databasePath)
        {
            _databasePath = databasePath;
            _databaseDirectory = Path.GetDirectoryName(databasePath) ?? ".";
        }

        /// <summary>
        /// ディレクトリパスを指定してデータベースサービスを初期化
        /// </summary>
        public DatabaseService(string directoryPath, bool isDirectory)
        {
            // The X-file check runs once, here, so a PlcDeviceLog_X.db created later does not
            // change the fallback path. When that file is absent the fallback is PlcDeviceLog.db,
            // which need not exist.
            _databaseDirectory = directoryPath;
            // 分離形式のXファイルが存在する場合はそちらを使用
            string splitXFile = Path.Combine(directoryPath, "PlcDeviceLog_X.db");
            if (File.Exists(splitXFile))
            {
                _databasePath = splitXFile;
            }
            else
            {
                _databasePath = Path.Combine(directoryPath, "PlcDeviceLog.db");
            }
        }

        /// <summary>
        /// 標準モード用の接続を取得（最初に見つかったDBファイル）
        /// </summary>
        public SQLiteConnection GetConnection()
        {
            // 分離DBファイルを優先的に探す
            var xFile = Path.Combine(_databaseDirectory, "PlcDeviceLog_X.db");
            // Probe order is the per-device X file, then the Bit file, then the fallback path. The
            // connection comes back unopened, and the caller must open and dispose it.
            if (File.Exists(xFile))
            {
                // Connections from GetConnection are opened read-only; only InitializeSchema writes.
                return new SQLiteConnection($"Data Source={xFile};Version=3;Read Only=True;");
            }
            
            var bitFile = Path.Combine(_databaseDirectory, "PlcDeviceLog_Bit.db");
            if (File.Exists(bitFile))
            {
                return new SQLiteConnection($"Data Source={bitFile};Version=3;Read Only=True;");
            }

            return new SQLiteConnection($"Data Source={_databasePath};Version=3;Read Only=True;");
        }

        /// <summary>
        /// 分割モード用：指定したデバイスのDBファイルから接続を取得
        /// </summary>
        public SQLiteConnection GetConnection(string dbFilePath)
        {
            // Makes no existence check and opens nothing. Because the connection is read-only,
            // Open fails on a missing file instead of creating one.
            return new SQLiteConnection($"Data Source={dbFilePath};Version=3;Read Only=True;");
        }

        /// <summary>
        /// 指定デバイスの適切なDBファイルパスを取得
        /// </summary>
        public string GetDbFilePath(string deviceType, int address)
        {
            // The chunk index is the integer quotient address / chunk size. W, X, Y and B format
            // it as four hex digits; D, ZR, M and L format it as four decimal digits. Example: W
            // address 1650 gives 1650 / 100 = 16, so PlcDeviceLog_W_0010.db, while D address 1650
            // gives PlcDeviceLog_D_0016.db.
            int chunkIndex, chunkSize;

            // deviceType is matched case-insensitively through ToUpper, so "w" and "W" are the
            // same case, and a null deviceType throws here.
            switch (deviceType.ToUpper())
            {
                case "W":
                    chunkSize = W_CHUNK_SIZE;
                    chunkIndex = address / chunkSize;
                    // W, D and ZR paths are returned unchecked. A caller that needs a real file
                    // must test it, as GuessDbFileFromSql does before it uses an address.
                    return Path.Combine(_databaseDirectory, $"PlcDeviceLog_W_{chunkIndex:X4}.db");

                case "D":
                    chunkSize = D_CHUNK_SIZE;
                    chunkIndex = address / chunkSize;
                    return Path.Combine(_databaseDirectory, $"PlcDeviceLog_D_{chunkIndex:D4}.db");

                case "ZR":
                    chunkSize = ZR_CHUNK_SIZE;
                    chunkIndex = address / chunkSize;
                    return Path.Combine(_databaseDirectory, $"PlcDeviceLog_ZR_{chunkIndex:D4}.db");

                case "X":
                    chunkSize = X_CHUNK_SIZE;
                    // Example: X address 5000 gives 5000 / 2047 = 2, so PlcDeviceLog_X_0002.db. If
                    // that file is missing, PlcDeviceLog_X.db is tried, and then the Bit path is
                    // returned whether or not it exists.
                    chunkIndex = address / chunkSize;
                    // X分割ファイルが存在するかチェック
                    var xSplitPath = Path.Combine(_databaseDirectory, $"PlcDeviceLog_X_{chunkIndex:X4}.db");
                    if (File.Exists(xSplitPath)) return xSplitPath;
                    // 分離専用DBを探す
                    var separateXPath = Path.Combine(_databaseDirectory, "PlcDeviceLog_X.db");
                    if (File.Exists(separateXPath)) return separateXPath;
                    // フォールバック
                    return Path.Combine(_databaseDirectory, "PlcDeviceLog_Bit.db");

                case "Y":
                    chunkSize = Y_CHUNK_SIZE;
                    chunkIndex = address / chunkSize;
                    // Y分割ファイルが存在するかチェック
                    var ySplitPath = Path.Combine(_databaseDirectory, $"PlcDeviceLog_Y_{chunkIndex:X4}.db");
                    if (File.Exists(ySplitPath)) return ySplitPath;
                    // 分離専用DBを探す
                    var separateYPath = Path.Combine(_databaseDirectory, "PlcDeviceLog_Y.db");
                    if (File.Exists(separateYPath)) return separateYPath;
                    // フォールバック
                    return Path.Combine(_databaseDirectory, "PlcDeviceLog_Bit.db");

                case "M":
                    chunkSize = M_CHUNK_SIZE;
                    // M and L use decimal chunk names: M address 2500 gives 2500 / 1000 = 2, so
                    // PlcDeviceLog_M_0002.db. Missing files fall through to PlcDeviceLog_M.db and
                    // then the Bit path, as for X.
                    chunkIndex = address / chunkSize;
                    // 分割ファイルが存在するかチェック
                    var mSplitPath = Path.Combine(_databaseDirectory, $"PlcDeviceLog_M_{chunkIndex:D4}.db");
                    if (File.Exists(mSplitPath)) return mSplitPath;
                    // 分離専用DBを探す
                    var separateMPath = Path.Combine(_databaseDirectory, "PlcDeviceLog_M.db");
                    if (File.Exists(separateMPath)) return separateMPath;
                    // フォールバック
                    return Path.Combine(_databaseDirectory, "PlcDeviceLog_Bit.db");

                case "L":
                    chunkSize = L_CHUNK_SIZE;
                    chunkIndex = address / chunkSize;
                    // 分割ファイルが存在するかチェック
                    var lSplitPath = Path.Combine(_databaseDirectory, $"PlcDeviceLog_L_{chunkIndex:D4}.db");
                    if (File.Exists(lSplitPath)) return lSplitPath;
                    // 分離専用DBを探す
                    var separateLPath = Path.Combine(_databaseDirectory, "PlcDeviceLog_L.db");
                    if (File.Exists(separateLPath)) return separateLPath;
                    // フォールバック
                    return Path.Combine(_databaseDirectory, "PlcDeviceLog_Bit.db");

                case "B":
                    chunkSize = B_CHUNK_SIZE;
                    // Example with a hex name: B address 40000 gives 40000 / 2047 = 19 (19 × 2047
                    // = 38893). 19 is 0x13, so the file is PlcDeviceLog_B_0013.db.
                    chunkIndex = address / chunkSize;
                    // B分割ファイルが存在するかチェック
                    var bSplitPath = Path.Combine(_databaseDirectory, $"PlcDeviceLog_B_{chunkIndex:X4}.db");
                    if (File.Exists(bSplitPath)) return bSplitPath;
                    // 分離専用DBを探す
                    var separateBPath = Path.Combine(_databaseDirectory, "PlcDeviceLog_B.db");
                    if (File.Exists(separateBPath)) return separateBPath;
                    // フォールバック
                    return Path.Combine(_databaseDirectory, "PlcDeviceLog_Bit.db");

                // Any other device type maps straight to the fallback path, with no chunking and
                // no probing.
                default:
                    // デフォルトは分割なし
                    return _databasePath;
            }
        }

        /// <summary>
        /// SQLから対象DBファイルを推測してクエリを実行
        /// </summary>
        public System.Data.DataTable ExecuteQuery(string sql)
        {
            // The file is chosen only from text found in the SQL: the table name, and for W, D and
            // ZR the first StartAddress it names. A query that spans several devices or chunks runs
            // against a single file.
            string dbFile = GuessDbFileFromSql(sql);
            return ExecuteQuery(sql, dbFile);
        }

        /// <summary>
        /// テーブル名から対象DBファイルを推測して返すヘルパー
        /// </summary>
        public string GuessDbFileFromTableName(string tableName)
        {
            // Table names compare exactly and case-sensitively, so "plc_x" matches none of the
            // branches and ends at the fallback path. For Plc_X and Plc_Y only the per-device file
            // is tried, not the numbered chunk files. B, M and L try a chunk file first and then
            // the per-device file.
            if (tableName == "Plc_X")
            {
                var xPath = Path.Combine(_databaseDirectory, "PlcDeviceLog_X.db");
                if (File.Exists(xPath)) return xPath;
            }
            else if (tableName == "Plc_Y")
            {
                var yPath = Path.Combine(_databaseDirectory, "PlcDeviceLog_Y.db");
                if (File.Exists(yPath)) return yPath;
            }
            else if (tableName == "Plc_B")
            {
                // Directory.GetFiles does not guarantee an order. With several chunk files, the
                // one returned is whichever the listing yields first, not necessarily chunk 0000.
                var bFiles = Directory.GetFiles(_databaseDirectory, "PlcDeviceLog_B_*.db");
                if (bFiles.Length > 0) return bFiles[0];
                var path = Path.Combine(_databaseDirectory, "PlcDeviceLog_B.db");
                if (File.Exists(path)) return path;
            }
            else if (tableName == "Plc_M")
            {
                var mFiles = Directory.GetFiles(_databaseDirectory, "PlcDeviceLog_M_*.db");
                if (mFiles.Length > 0) return mFiles[0];
                var path = Path.Combine(_databaseDirectory, "PlcDeviceLog_M.db");
                if (File.Exists(path)) return path;
            }
            else if (tableName == "Plc_L")
            {
                var lFiles = Directory.GetFiles(_databaseDirectory, "PlcDeviceLog_L_*.db");
                if (lFiles.Length > 0) return lFiles[0];
                var path = Path.Combine(_databaseDirectory, "PlcDeviceLog_L.db");
                if (File.Exists(path)) return path;
            }

            if (tableName == "DeviceComments")
            {
                // Returned without an existence check, unlike every other table here.
                return Path.Combine(_databaseDirectory, "DeviceComments.db");
            }

            // アラート関連のテーブルはX.dbまたはPlcDeviceLog.dbにある
            if (tableName == "AlertRules" || tableName == "AlertLogs" || tableName == "StatisticsCache")
            {
                // Alert tables go to the X file first, the same first choice InitializeSchema
                // makes when it creates them. That match lets reads through this method find them.
                var xPath = Path.Combine(_databaseDirectory, "PlcDeviceLog_X.db");
                if (File.Exists(xPath)) return xPath;
            }

            // Reached only when the device-specific files above were absent or the table is an
            // alert table. These tables then fall back to the Bit file if it exists. Example:
            // Plc_M with no M files but with a Bit file gives PlcDeviceLog_Bit.db.
            if (tableName == "Plc_X" || tableName == "Plc_Y" || tableName == "Plc_B" || tableName == "Plc_M" || tableName == "Plc_L" 
                || tableName == "AlertRules" || tableName == "AlertLogs" || tableName == "StatisticsCache")
            {
                var bitPath = Path.Combine(_databaseDirectory, "PlcDeviceLog_Bit.db");
                if (File.Exists(bitPath)) return bitPath;
            }

            // 分割されたワードDB
            if (tableName == "Plc_W")
            {
                // No address is known here, so a word table maps to whichever chunk file the
                // listing returns first, whatever rows the caller wants.
                var wFiles = Directory.GetFiles(_databaseDirectory, "PlcDeviceLog_W_*.db");
                if (wFiles.Length > 0) return wFiles[0];
            }
            else if (tableName == "Plc_D")
            {
                var dFiles = Directory.GetFiles(_databaseDirectory, "PlcDeviceLog_D_*.db");
                if (dFiles.Length > 0) return dFiles[0];
            }
            else if (tableName == "Plc_ZR")
            {
                var zrFiles = Directory.GetFiles(_databaseDirectory, "PlcDeviceLog_ZR_*.db");
                if (zrFiles.Length > 0) return zrFiles[0];
            }

            // Everything unmatched ends here, including a word table with no chunk files and a bit
            // table with no bit files at all.
            return _databasePath;
        }

        /// <summary>
        /// SQLから対象DBファイルを推測して返すヘルパー
        /// </summary>
        public string GuessDbFileFromSql(string sql)
        {
            // Upper-casing once makes every keyword and table-name check below case-insensitive. A
            // null sql throws here. DeviceComments is routed only when its file exists; otherwise
            // the checks below continue.
            var upper = sql.ToUpper();
            if (upper.Contains("DEVICECOMMENTS"))
            {
                var dbPath = Path.Combine(_databaseDirectory, "DeviceComments.db");
                if (File.Exists(dbPath)) return dbPath;
            }

            // W, D, ZRは分割ファイルを優先（テーブル名でマッチング）
            // 注意: Plc_W と Plc_W_0000 の両形式に対応
            // SQLにアドレス（StartAddress = 10進 / StartAddressHex = '16進'）があれば、その分割ファイルを使う
            var addressMatch = Regex.Match(upper, @"STARTADDRESS\s*=\s*(\d{1,9})\b|STARTADDRESSHEX\s*=\s*'([0-9A-F]{1,7})'");
            // Only the first match in the text counts. Group 1 is a decimal address of up to nine
            // digits and group 2 a quoted hex address of up to seven; both fit in an int. Example:
            // StartAddressHex = '1F4' gives 0x1F4 = 500, the same as StartAddress = 500. With
            // neither present, sqlAddress is null.
            int? sqlAddress = addressMatch.Groups[1].Success ? int.Parse(addressMatch.Groups[1].Value)
                : addressMatch.Groups[2].Success ? Convert.ToInt32(addressMatch.Groups[2].Value, 16) : null;
            // The name checks are substring tests taken in code order, so a query naming several
            // device tables is routed by the earliest branch that matches, not by table order in
            // the text. If a word branch matches but finds no files, the bit-device checks below
            // still run.
            if (upper.Contains("PLC_W"))
            {
                // The address is used only when its chunk file exists, because GetDbFilePath
                // returns word chunk paths unchecked. Example: Plc_W with StartAddress = 250 and
                // PlcDeviceLog_W_0002.db present returns that file. Otherwise the first listed W
                // chunk is used.
                if (sqlAddress.HasValue && File.Exists(GetDbFilePath("W", sqlAddress.Value))) return GetDbFilePath("W", sqlAddress.Value);
                var wFiles = Directory.GetFiles(_databaseDirectory, "PlcDeviceLog_W_*.db");
                if (wFiles.Length > 0) return wFiles[0];
            }
            else if (upper.Contains("PLC_D"))
            {
                if (sqlAddress.HasValue && File.Exists(GetDbFilePath("D", sqlAddress.Value))) return GetDbFilePath("D", sqlAddress.Value);
                var dFiles = Directory.GetFiles(_databaseDirectory, "PlcDeviceLog_D_*.db");
                if (dFiles.Length > 0) return dFiles[0];
            }
            else if (upper.Contains("PLC_ZR"))
            {
                if (sqlAddress.HasValue && File.Exists(GetDbFilePath("ZR", sqlAddress.Value))) return GetDbFilePath("ZR", sqlAddress.Value);
                var zrFiles = Directory.GetFiles(_databaseDirectory, "PlcDeviceLog_ZR_*.db");
                if (zrFiles.Length > 0) return zrFiles[0];
            }

            // X, Y, B, M, Lは分割ファイルを優先
            if (upper.Contains("PLC_X"))
            {
                // 分割X.db を探す
                var xFiles = Directory.GetFiles(_databaseDirectory, "PlcDeviceLog_X_*.db");
                // Bit tables ignore any address in the SQL: the first listed chunk file is taken,
                // then the per-device file.
                if (xFiles.Length > 0) return xFiles[0];
                // 単独X.db
                var xPath = Path.Combine(_databaseDirectory, "PlcDeviceLog_X.db");
                if (File.Exists(xPath)) return xPath;
            }
            else if (upper.Contains("PLC_Y"))
            {
                var yFiles = Directory.GetFiles(_databaseDirectory, "PlcDeviceLog_Y_*.db");
                if (yFiles.Length > 0) return yFiles[0];
                var yPath = Path.Combine(_databaseDirectory, "PlcDeviceLog_Y.db");
                if (File.Exists(yPath)) return yPath;
            }
            else if (upper.Contains("PLC_B"))
            {
                var bFiles = Directory.GetFiles(_databaseDirectory, "PlcDeviceLog_B_*.db");
                if (bFiles.Length > 0) return bFiles[0];
                var bPath = Path.Combine(_databaseDirectory, "PlcDeviceLog_B.db");
                if (File.Exists(bPath)) return bPath;
            }
            else if (upper.Contains("PLC_M"))
            {
                var mFiles = Directory.GetFiles(_databaseDirectory, "PlcDeviceLog_M_*.db");
                if (mFiles.Length > 0) return mFiles[0];
                var mPath = Path.Combine(_databaseDirectory, "PlcDeviceLog_M.db");
                if (File.Exists(mPath)) return mPath;
            }
            else if (upper.Contains("PLC_L"))
            {
                var lFiles = Directory.GetFiles(_databaseDirectory, "PlcDeviceLog_L_*.db");
                if (lFiles.Length > 0) return lFiles[0];
                var lPath = Path.Combine(_databaseDirectory, "PlcDeviceLog_L.db");
                if (File.Exists(lPath)) return lPath;
            }
            
            // SQLからテーブルが特定できなかった場合は分離DBを優先
            var bitPath = Path.Combine(_databaseDirectory, "PlcDeviceLog_Bit.db");
            // Reached when no table name matched, or when the matched device had no files. Order
            // is the Bit file, the first listed X chunk, the per-device X file, then the fallback
            // path, which may not exist.
            if (File.Exists(bitPath)) return bitPath;
            
            var fallbackXFiles = Directory.GetFiles(_databaseDirectory, "PlcDeviceLog_X_*.db");
            if (fallbackXFiles.Length > 0) return fallbackXFiles[0];
            
            var fallbackXPath = Path.Combine(_databaseDirectory, "PlcDeviceLog_X.db");
            if (File.Exists(fallbackXPath)) return fallbackXPath;

            return _databasePath;
        }



        /// <summary>
        /// 全DBファイルを取得
        /// </summary>
        public List<string> GetAllDbFiles()
        {
            // The list is built in a fixed order: bit-device chunk files, per-device bit files,
            // the Bit file, then W, D and ZR chunks. Last, the fallback path goes to the front if
            // it exists and is not already listed. TestConnection opens element 0, so this order
            // decides which file it probes. Example: with the directory constructor and
            // PlcDeviceLog_X.db present, the fallback path is that X file. It is already listed,
            // so it keeps its place instead of moving first.
            var files = new List<string>();

            // Returns an empty list for a missing directory instead of letting Directory.GetFiles
            // throw.
            if (!Directory.Exists(_databaseDirectory))
                return files;

            // X分割ファイル
            var xFiles = Directory.GetFiles(_databaseDirectory, "PlcDeviceLog_X_*.db");
            foreach (var f in xFiles) files.Add(f);

            // Y分割ファイル
            var yFiles = Directory.GetFiles(_databaseDirectory, "PlcDeviceLog_Y_*.db");
            foreach (var f in yFiles) files.Add(f);

            // B分割ファイル
            var bFiles = Directory.GetFiles(_databaseDirectory, "PlcDeviceLog_B_*.db");
            foreach (var f in bFiles) files.Add(f);

            // M分割ファイル
            var mFiles = Directory.GetFiles(_databaseDirectory, "PlcDeviceLog_M_*.db");
            foreach (var f in mFiles) files.Add(f);

            // L分割ファイル
            var lFiles = Directory.GetFiles(_databaseDirectory, "PlcDeviceLog_L_*.db");
            foreach (var f in lFiles) files.Add(f);

            // 分離専用DB（分割形式でないもの、重複防止）
            var separateDbs = new[] { "X", "Y", "B", "M", "L" };
            foreach (var device in separateDbs)
            {
                var path = Path.Combine(_databaseDirectory, $"PlcDeviceLog_{device}.db");
                // Contains compares whole path strings. These match because every path here comes
                // from Path.Combine on the same directory string.
                if (File.Exists(path) && !files.Contains(path))
                    files.Add(path);
            }

            // 汎用分離DB
            var bitDbPath = Path.Combine(_databaseDirectory, "PlcDeviceLog_Bit.db");
            if (File.Exists(bitDbPath) && !files.Contains(bitDbPath))
                files.Add(bitDbPath);

            // W分割ファイル
            var wFiles = Directory.GetFiles(_databaseDirectory, "PlcDeviceLog_W_*.db");
            foreach (var f in wFiles) files.Add(f);

            // D分割ファイル
            var dFiles = Directory.GetFiles(_databaseDirectory, "PlcDeviceLog_D_*.db");
            foreach (var f in dFiles) files.Add(f);

            // ZR分割ファイル
            var zrFiles = Directory.GetFiles(_databaseDirectory, "PlcDeviceLog_ZR_*.db");
            foreach (var f in zrFiles) files.Add(f);

            // 通常DB（先頭に追加）
            if (File.Exists(_databasePath) && !files.Contains(_databasePath))
                files.Insert(0, _databasePath);

            return files;
        }

        /// <summary>
        /// データベースファイルの存在確認（分割対応）
        /// </summary>
        public bool DatabaseExists()
        {
            // Any listed file gives true. The direct check covers a fallback file that exists
            // while GetAllDbFiles returned early because the directory string was not found as a
            // folder.
            return GetAllDbFiles().Count > 0 || File.Exists(_databasePath);
        }

        /// <summary>
        /// 分割データベースモードかどうか
        /// </summary>
        public bool IsSplitMode()
        {
            // X分割ファイル、X分離DB、またはBit DBの存在で判定
            if (Directory.GetFiles(_databaseDirectory, "PlcDeviceLog_X_*.db").Length > 0) return true;
            // Only bit-device files decide split mode: a folder holding just W, D or ZR chunks and
            // the plain file reports false. The Directory.GetFiles call above throws if the
            // directory does not exist.
            if (File.Exists(Path.Combine(_databaseDirectory, "PlcDeviceLog_X.db"))) return true;
            if (File.Exists(Path.Combine(_databaseDirectory, "PlcDeviceLog_Bit.db"))) return true;
            
            return false;
        }

        /// <summary>
        /// データベースのスキーマを初期化（アラートテーブルを作成）
        /// X.dbのようにテーブルがない場合も初期化は安全
        /// </summary>
        public void InitializeSchema()
        {
            // アラートテーブルはXの分離DBまたは通常のBitDBに作る
            var dbFile = Path.Combine(_databaseDirectory, "PlcDeviceLog_X.db");
            // The target is the first existing file among the X file, the Bit file and the
            // fallback path. This is the same order GuessDbFileFromTableName uses for alert
            // tables. No file is created here.
            if (!File.Exists(dbFile))
            {
                dbFile = Path.Combine(_databaseDirectory, "PlcDeviceLog_Bit.db");
            }
            if (!File.Exists(dbFile))
            {
                dbFile = _databasePath;
            }

            if (!File.Exists(dbFile))
            {
                // The message names the fallback path even when all three candidates were missing.
                throw new FileNotFoundException($"データベースファイルが見つかりません: {_databasePath}");
            }

            // テーブルを作成するため、この接続だけは読み書き可能で開く
            using var connection = new SQLiteConnection($"Data Source={dbFile};Version=3;");
            // Every statement below uses IF NOT EXISTS or a column check, so calling this method
            // again on an initialized file leaves it unchanged.
            connection.Open();

            // ★ AlertRulesテーブル作成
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
            // These calls run after CREATE TABLE. On a fresh table each column already exists and
            // the call returns early. An AlertRules table made before these columns existed gains
            // them here. Any failure is swallowed inside TryAddColumn.
            TryAddColumn(connection, "AlertRules", "CombinedConditionsJson", "TEXT");
            TryAddColumn(connection, "AlertRules", "StatisticsPeriodHours", "INTEGER DEFAULT 24");
            TryAddColumn(connection, "AlertRules", "SigmaMultiplier", "REAL DEFAULT 3.0");

            // ★ AlertLogsテーブル作成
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

            // ★ StatisticsCacheテーブル作成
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

            // ★ インデックス作成
            ExecuteNonQuery(connection, "CREATE INDEX IF NOT EXISTS idx_alertrules_device ON AlertRules(DeviceType, DeviceAddress)");
            // Indexes come after all three tables because CREATE INDEX fails when its table is
            // missing.
            ExecuteNonQuery(connection, "CREATE INDEX IF NOT EXISTS idx_alertrules_enabled ON AlertRules(IsEnabled)");
            ExecuteNonQuery(connection, "CREATE INDEX IF NOT EXISTS idx_alertlogs_ruleid ON AlertLogs(RuleId)");
            ExecuteNonQuery(connection, "CREATE INDEX IF NOT EXISTS idx_alertlogs_triggered ON AlertLogs(TriggeredAt)");
            ExecuteNonQuery(connection, "CREATE INDEX IF NOT EXISTS idx_alertlogs_device ON AlertLogs(DeviceType, DeviceAddress)");
            ExecuteNonQuery(connection, "CREATE INDEX IF NOT EXISTS idx_statistics_device ON StatisticsCache(DeviceType, DeviceAddress)");
        }

        /// <summary>
        /// Runs a statement on an already open connection and drops the affected-row count.
        /// Exceptions propagate, so a failing CREATE stops InitializeSchema partway through.
        /// </summary>
        private void ExecuteNonQuery(SQLiteConnection connection, string sql)
        {
            using var command = new SQLiteCommand(sql, connection);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// 指定DBファイルからデータを読み取り専用で取得
        /// </summary>
        public System.Data.DataTable ExecuteQuery(string sql, string dbFilePath)
        {
            // Each call opens a new read-only connection and disposes it on return, so the filled
            // DataTable no longer depends on the file. A missing path makes Open throw, and any
            // write statement in sql fails because the connection is read-only.
            var dataTable = new System.Data.DataTable();

            using var connection = GetConnection(dbFilePath);
            connection.Open();

            // ロック競合時の待機時間を設定
            using (var busyTimeout = new SQLiteCommand("PRAGMA busy_timeout=5000;", connection))
            {
                // busy_timeout applies per connection, so it must be set on each new connection
                // before the query. A read blocked by a writer then waits up to 5000 ms before
                // failing.
                busyTimeout.ExecuteNonQuery();
            }

            using var command = new SQLiteCommand(sql, connection);
            using var adapter = new SQLiteDataAdapter(command);
            adapter.Fill(dataTable);

            return dataTable;
        }

        /// <summary>
        /// データベース接続テストを実行
        /// </summary>
        public bool TestConnection()
        {
            try
            {
                // With no log files, the result is whether the fallback file exists. Otherwise it
                // is whether element 0 of the list opens. Any exception gives false.
                var dbFiles = GetAllDbFiles();
                if (dbFiles.Count == 0)
                {
                    return File.Exists(_databasePath);
                }
                
                var firstDb = dbFiles[0];
                using var connection = GetConnection(firstDb);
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
    }
}
