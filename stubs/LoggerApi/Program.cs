// ロガーのHTTP APIサーバーの代替（スタンドイン）。
// 本物のロガーはここでは入手できないため、フォルダ内のロガー形式のSQLiteファイルを
// プロジェクト自身の DatabaseService / DeviceDataService で読み、同じエンドポイントを提供する。
// PLCがなくてもデータを作れるように record / comment コマンドも持つ。
//
//   dotnet run --project stubs/LoggerApi -- --folder <データフォルダ> [--api-key <キー>] [--urls http://127.0.0.1:5080]
//   dotnet run --project stubs/LoggerApi -- record <フォルダ> <タイプ> <開始アドレス> <値> [<記録時刻>]
//   dotnet run --project stubs/LoggerApi -- comment <フォルダ> <タイプ> <アドレス> <コメント>
using System.Data;
using System.Data.SQLite;
using PlcAnalyzer.Database;
using PlcAnalyzer.Services;

switch (args)
{
    case ["record", var folder, var type, var address, var value, .. var time]:
        var recordDb = new DatabaseService(folder, true);
        var startAddress = LoggerApi.ParseAddress(type, address);
        LoggerApi.Record(recordDb.GetDbFilePath(type, startAddress), type, startAddress, int.Parse(value),
            time.Length > 0 ? time[0] : DateTime.Now.ToString(LoggerApi.TimeFormat));
        break;
    case ["comment", var folder, var type, var address, var text]:
        LoggerApi.Comment(folder, type, LoggerApi.ParseAddress(type, address), text);
        break;
    default:
        LoggerApi.Create(args).Run();
        break;
}

public static class LoggerApi
{
    public const string TimeFormat = "yyyy-MM-dd HH:mm:ss.fff";

    private static readonly string[] HexDevices = { "W", "X", "Y", "B" };

    /// <summary>W, X, Y, B のアドレスは16進、その他は10進</summary>
    public static int ParseAddress(string type, string address) =>
        HexDevices.Contains(type) ? Convert.ToInt32(address, 16) : int.Parse(address);

    /// <summary>
    /// 設定: --folder（データフォルダ）、--api-key（X-API-Key と照合）、--urls（既定はループバックのみ）
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (builder.Configuration["urls"] == null)
        {
            builder.WebHost.UseUrls("http://127.0.0.1:5080");
        }
        var folder = builder.Configuration["folder"] ?? Directory.GetCurrentDirectory();
        var apiKey = builder.Configuration["api-key"] ?? "";
        var db = new DatabaseService(folder, true);
        var devices = new DeviceDataService(db);

        var app = builder.Build();
        app.Use(async (context, next) =>
        {
            if (apiKey != "" && context.Request.Headers["X-API-Key"] != apiKey)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            await next();
        });

        app.MapGet("/api/health", () => new { status = "ok" });

        app.MapGet("/api/tables", () => new
        {
            tables = Directory.GetFiles(folder, "*.db")
                .SelectMany(file => db.ExecuteQuery("SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%'", file)
                    .AsEnumerable().Select(row => (string)row["name"]))
                .Distinct().Order().Select(name => new { name })
        });

        app.MapGet("/api/table-info", (string table) =>
        {
            using var conn = db.GetConnection(db.GuessDbFileFromTableName(table));
            conn.Open();
            using var cmd = new SQLiteCommand("SELECT name, type FROM pragma_table_info(@Table)", conn);
            cmd.Parameters.AddWithValue("@Table", table);
            using var reader = cmd.ExecuteReader();
            var columns = new List<object>();
            while (reader.Read())
            {
                columns.Add(new { name = reader.GetString(0), type = reader.GetString(1) });
            }
            return new { columns };
        });

        app.MapPost("/api/query", (QueryRequest request) =>
        {
            var table = db.ExecuteQuery(request.Sql);
            return new
            {
                columns = table.Columns.Cast<DataColumn>().Select(c => c.ColumnName),
                rows = table.AsEnumerable().Skip(request.Offset).Take(request.Limit).Select(row =>
                    table.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c => row.IsNull(c) ? null : row[c]))
            };
        });

        app.MapGet("/api/device/latest", (string type, string address) =>
            devices.GetLatestDeviceData(type, address) is { } data
                ? Results.Ok(new { timestamp = data.Timestamp.ToString(TimeFormat), rawValue = data.Value })
                : Results.NotFound());

        app.MapGet("/api/device/history", (string type, string address, DateTime start, DateTime end, int? limit) => new
        {
            rows = devices.GetDeviceHistory(type, address, start, end, limit ?? 1000)
                .Select(data => new { timestamp = data.Timestamp.ToString(TimeFormat), rawValue = data.Value })
        });

        return app;
    }

    /// <summary>
    /// 1行を書き込む（テーブルがなければ結合DBと同じスキーマで作成）。
    /// 値は D/W/ZR が WordsText、M/L が Bits10Value、X/Y/B が Bits16Value に入る。
    /// </summary>
    public static void Record(string dbPath, string type, int startAddress, int value, string sampleTime)
    {
        var hex = HexDevices.Contains(type);
        var (columns, valueColumn, width) = type switch
        {
            "M" or "L" => ("Bits10Value INTEGER NOT NULL, Bits10Text TEXT", "Bits10Value", 10),
            "X" or "Y" or "B" => ("StartAddressHex TEXT, EndAddressHex TEXT, Bits16Value INTEGER NOT NULL", "Bits16Value", 16),
            "W" => ("StartAddressHex TEXT, EndAddressHex TEXT, WordsPacked BLOB, WordsText TEXT, WordsAscii TEXT", "WordsText", 1),
            _ => ("WordsPacked BLOB, WordsText TEXT, WordsAscii TEXT", "WordsText", 1)
        };
        using var conn = new SQLiteConnection($"Data Source={dbPath};Version=3;");
        conn.Open();
        Execute(conn, $"CREATE TABLE IF NOT EXISTS Plc_{type} (Id INTEGER PRIMARY KEY AUTOINCREMENT, " +
            $"StartAddress INTEGER NOT NULL, EndAddress INTEGER NOT NULL, {columns}, SampleTime TEXT NOT NULL)");
        Execute(conn, $"INSERT INTO Plc_{type} (StartAddress, EndAddress, {valueColumn}, SampleTime" +
                (hex ? ", StartAddressHex, EndAddressHex" : "") + ") VALUES (@Start, @End, @Value, @Time" +
                (hex ? ", @StartHex, @EndHex" : "") + ")",
            ("@Start", startAddress), ("@End", startAddress + width - 1),
            ("@Value", valueColumn == "WordsText" ? value.ToString() : value), ("@Time", sampleTime),
            ("@StartHex", startAddress.ToString("X")), ("@EndHex", (startAddress + width - 1).ToString("X")));
    }

    /// <summary>DeviceComments.db にコメントを書き込む</summary>
    public static void Comment(string folder, string type, int address, string text)
    {
        using var conn = new SQLiteConnection($"Data Source={Path.Combine(folder, "DeviceComments.db")};Version=3;");
        conn.Open();
        Execute(conn, "CREATE TABLE IF NOT EXISTS DeviceComments (Id INTEGER PRIMARY KEY AUTOINCREMENT, " +
            "DeviceType TEXT NOT NULL, Address INTEGER NOT NULL, AddressHex TEXT, Comment TEXT, " +
            "UpdatedAt TEXT DEFAULT (datetime('now', 'localtime')), UNIQUE(DeviceType, Address))");
        Execute(conn, "INSERT OR REPLACE INTO DeviceComments (DeviceType, Address, AddressHex, Comment) " +
            "VALUES (@Type, @Address, @AddressHex, @Comment)",
            ("@Type", type), ("@Address", address), ("@AddressHex", address.ToString("X")), ("@Comment", text));
    }

    private static void Execute(SQLiteConnection conn, string sql, params (string Name, object Value)[] parameters)
    {
        using var cmd = new SQLiteCommand(sql, conn);
        foreach (var (name, value) in parameters)
        {
            cmd.Parameters.AddWithValue(name, value);
        }
        cmd.ExecuteNonQuery();
    }
}

public record QueryRequest(string Sql, int Limit = 1000, int Offset = 0);
