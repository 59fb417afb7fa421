/*
 * Reads data from a remote logging server over HTTP with JSON replies: table names, column info,
 * SQL query results as a DataTable, and the latest and historical values of devices. One
 * HttpClient with a 30-second timeout and an optional X-API-Key header serves every request. The
 * schema and query methods throw on HTTP or parse errors, while the device methods log failures to
 * a shared file and return null or an empty list. Synchronous wrappers run the async methods on
 * the thread pool and block, and the change-rate, mean/standard-deviation and anomaly checks build
 * on those wrappers. Only TestConnectionAsync sets IsConnected and LastError.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net.Http;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using PlcAnalyzer.Models;

namespace PlcAnalyzer.Services
{
    /// <summary>
    /// APIエンドポイント経由でデータを取得するクライアント
    /// ngrok等のトンネリングやLAN経由でPlcDeviceLoggerのAPIサーバーに接続
    /// </summary>
    public class ApiClientService : IDeviceDataProvider, IDisposable
    {
        /// <summary>
        /// Shared by every request and owned by this instance; Dispose releases it, so the instance
        /// cannot make requests after that.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly string _baseUrl;
        private readonly string _apiKey;

        public string BaseUrl => _baseUrl;
        /// <summary>
        /// Changed only by TestConnectionAsync; other requests neither read nor update it, so it
        /// reflects the last health check.
        /// </summary>
        public bool IsConnected { get; private set; }
        public bool HasApiKey => !string.IsNullOrEmpty(_apiKey);

        public ApiClientService(string baseUrl, string apiKey = "")
        {
            _baseUrl = baseUrl.TrimEnd('/');
            _apiKey = apiKey;
            // A request that runs past 30 seconds is cancelled and surfaces as
            // TaskCanceledException, which TestConnectionAsync reports as a timeout.
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            if (!string.IsNullOrEmpty(_apiKey))
            {
                // Added to the default headers so every request carries the key; with an empty key
                // no header is sent.
                _httpClient.DefaultRequestHeaders.Add("X-API-Key", _apiKey);
            }
        }

        /// <summary>
        /// Cleared at the start of each TestConnectionAsync and set only there, when the check
        /// fails; other methods leave it unchanged.
        /// </summary>
        public string? LastError { get; private set; }

        /// <summary>
        /// PlcDeviceLoggerサーバーへの接続テスト（/api/healthで確認）
        /// </summary>
        public async Task<bool> TestConnectionAsync()
        {
            try
            {
                LastError = null;
                var response = await _httpClient.GetAsync($"{_baseUrl}/api/health");
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    var doc = JsonSerializer.Deserialize<JsonElement>(json);
                    // Success needs both a 2xx reply and a JSON body whose "status" string is
                    // exactly "ok"; a missing status property throws and lands in the general
                    // catch below.
                    IsConnected = doc.GetProperty("status").GetString() == "ok";
                    return IsConnected;
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    // A 401 reply gets its own message asking for the key, separate from other
                    // HTTP errors.
                    LastError = "APIキー認証に失敗しました。PlcDeviceLoggerで設定したAPIキーを入力してください。";
                }
                else
                {
                    // For example, a 404 reply gives "接続エラー: HTTP 404 NotFound".
                    LastError = $"接続エラー: HTTP {(int)response.StatusCode} {response.StatusCode}";
                }
                IsConnected = false;
                return false;
            }
            catch (HttpRequestException ex)
            {
                LastError = $"接続できません: {ex.Message}";
                IsConnected = false;
                return false;
            }
            catch (TaskCanceledException)
            {
                // HttpClient reports its timeout as a cancellation, so this branch covers the
                // 30-second limit set in the constructor.
                LastError = "接続がタイムアウトしました。URLが正しいか確認してください。";
                IsConnected = false;
                return false;
            }
            catch (Exception ex)
            {
                LastError = $"エラー: {ex.Message}";
                IsConnected = false;
                return false;
            }
        }

        /// <summary>
        /// テーブル一覧を取得（/api/tables使用）
        /// </summary>
        public async Task<List<string>> GetTablesAsync()
        {
            var result = new List<string>();

            // Unlike the device methods, this call, GetTableInfoAsync and ExecuteQueryAsync let
            // failures propagate: EnsureSuccessStatusCode throws HttpRequestException on a non-2xx
            // reply.
            var response = await _httpClient.GetAsync($"{_baseUrl}/api/tables");
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync();
            var doc = JsonSerializer.Deserialize<JsonElement>(json);

            foreach (var table in doc.GetProperty("tables").EnumerateArray())
            {
                var name = table.GetProperty("name").GetString();
                // A null name is kept as an empty string, so the list holds one entry per table in
                // the reply.
                result.Add(name ?? "");
            }

            return result;
        }

        /// <summary>
        /// テーブルカラム情報を取得（/api/table-info使用）
        /// </summary>
        public async Task<List<(string Name, string Type)>> GetTableInfoAsync(string tableName)
        {
            var result = new List<(string Name, string Type)>();

            // The table name is URL-escaped so that names with spaces or symbols survive the query
            // string.
            var response = await _httpClient.GetAsync($"{_baseUrl}/api/table-info?table={Uri.EscapeDataString(tableName)}");
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync();
            var doc = JsonSerializer.Deserialize<JsonElement>(json);

            foreach (var col in doc.GetProperty("columns").EnumerateArray())
            {
                var name = col.GetProperty("name").GetString() ?? "";
                var type = col.GetProperty("type").GetString() ?? "";
                result.Add((name, type));
            }

            return result;
        }

        /// <summary>
        /// SQLクエリを実行（/api/query POST使用）
        /// </summary>
        public async Task<DataTable?> ExecuteQueryAsync(string sql, int limit = 1000, int offset = 0)
        {
            // The body carries the SQL text with limit and offset as JSON numbers, for example
            // {"sql":"SELECT 1","limit":1000,"offset":0}.
            var request = new
            {
                sql = sql,
                limit = limit,
                offset = offset
            };

            var content = new StringContent(
                JsonSerializer.Serialize(request),
                Encoding.UTF8,
                "application/json");

            var response = await _httpClient.PostAsync($"{_baseUrl}/api/query", content);
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync();
            var doc = JsonSerializer.Deserialize<JsonElement>(json);

            var dt = new DataTable();

            // カラム作成
            var columns = doc.GetProperty("columns");
            foreach (var col in columns.EnumerateArray())
            {
                // Columns are created in reply order, and since the reply gives only names, no
                // column type is set.
                dt.Columns.Add(col.GetString());
            }

            // 行追加
            var rows = doc.GetProperty("rows");
            foreach (var row in rows.EnumerateArray())
            {
                var dr = dt.NewRow();
                foreach (DataColumn col in dt.Columns)
                {
                    // Each row is read as a JSON object keyed by column name; a column absent from
                    // the object stays unset in the new row, and JSON null becomes DBNull.
                    if (row.TryGetProperty(col.ColumnName, out var value))
                    {
                        dr[col.ColumnName] = value.ValueKind == JsonValueKind.Null
                            ? DBNull.Value
                            : ConvertJsonValue(value);
                    }
                }
                dt.Rows.Add(dr);
            }

            return dt;
        }

        /// <summary>
        /// SQLクエリを実行（同期版）
        /// </summary>
        public DataTable? ExecuteQuerySync(string sql, int limit = 100, int offset = 0)
        {
            try
            {
                // Blocks the calling thread until the request finishes; any failure, including
                // HTTP errors, is logged and turned into null. Task.Run keeps the awaits off the
                // caller's context, so blocking from the WPF UI thread does not deadlock.
                return Task.Run(() => ExecuteQueryAsync(sql, limit, offset)).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                // Callers receive null with no exception, and the reason is recorded only in the
                // log file.
                WriteLog($"[ExecuteQuerySync] エラー: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 最新のデバイスデータを取得（IDeviceDataProvider実装）
        /// </summary>
        public async Task<DeviceData?> GetLatestDeviceDataAsync(string deviceType, string address)
        {
            try
            {
                // Device type and address are both escaped into the query string; type "D" and
                // address "100" request /api/device/latest?type=D&address=100.
                var response = await _httpClient.GetAsync($"{_baseUrl}/api/device/latest?type={Uri.EscapeDataString(deviceType)}&address={Uri.EscapeDataString(address)}");
                response.EnsureSuccessStatusCode();

                var json = await response.Content.ReadAsStringAsync();
                // The raw reply is logged on every call before any parsing, so the log shows what
                // the server sent even when parsing then fails.
                WriteLog($"[GetLatestDeviceDataAsync] 応答: {deviceType}{address} -> {json}");

                var doc = JsonSerializer.Deserialize<JsonElement>(json);

                // A reply with no timestamp, or an empty one, is treated as no data and gives null
                // rather than an exception.
                if (!doc.TryGetProperty("timestamp", out var tsElement))
                {
                    WriteLog($"[GetLatestDeviceDataAsync] timestampプロパティなし: {deviceType}{address}");
                    return null;
                }

                var tsString = tsElement.GetString() ?? "";
                if (string.IsNullOrEmpty(tsString))
                {
                    WriteLog($"[GetLatestDeviceDataAsync] timestamp空: {deviceType}{address}");
                    return null;
                }

                // A missing rawValue throws and is caught below. Numbers are read as Int32,
                // numeric strings are parsed, and any other kind leaves 0. An unparsable string
                // also gives 0 because TryParse sets its out value to 0 on failure. A fractional
                // or out-of-range number makes GetInt32 throw, which ends in null.
                var rawVal = doc.GetProperty("rawValue");
                int value = 0;
                if (rawVal.ValueKind == JsonValueKind.Number)
                    value = rawVal.GetInt32();
                else if (rawVal.ValueKind == JsonValueKind.String)
                    int.TryParse(rawVal.GetString(), out value);

                // DateTime.Parse uses the current culture; a timestamp it cannot read throws, and
                // the whole call returns null.
                return new DeviceData
                {
                    Timestamp = DateTime.Parse(tsString),
                    DeviceType = deviceType,
                    Address = address,
                    Value = value
                };
            }
            catch (Exception ex)
            {
                // Null covers both "no data" and any network, HTTP or parse error; only the log
                // tells them apart.
                WriteLog($"[GetLatestDeviceDataAsync] 例外: {deviceType}{address} - {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// デバイスデータの履歴を取得
        /// </summary>
        public async Task<List<DeviceData>> GetDeviceHistoryAsync(string deviceType, string address,
            DateTime startTime, DateTime endTime, int limit = 1000)
        {
            var result = new List<DeviceData>();

            try
            {
                // Start and end are sent as local "yyyy-MM-dd HH:mm:ss" text, escaped so the space
                // between date and time becomes %20.
                var url = $"{_baseUrl}/api/device/history" +
                    $"?type={Uri.EscapeDataString(deviceType)}&address={Uri.EscapeDataString(address)}" +
                    $"&start={Uri.EscapeDataString(startTime.ToString("yyyy-MM-dd HH:mm:ss"))}" +
                    $"&end={Uri.EscapeDataString(endTime.ToString("yyyy-MM-dd HH:mm:ss"))}" +
                    $"&limit={limit}";

                var response = await _httpClient.GetAsync(url);
                response.EnsureSuccessStatusCode();

                var json = await response.Content.ReadAsStringAsync();
                var doc = JsonSerializer.Deserialize<JsonElement>(json);

                foreach (var row in doc.GetProperty("rows").EnumerateArray())
                {
                    // Each row needs a timestamp and a rawValue. A missing one, an unreadable
                    // timestamp or a non-Int32 number throws and sends control to the catch.
                    // rawValue is read as in GetLatestDeviceDataAsync.
                    var tsString = row.GetProperty("timestamp").GetString() ?? "";
                    var rawVal = row.GetProperty("rawValue");

                    int value = 0;
                    if (rawVal.ValueKind == JsonValueKind.Number)
                        value = rawVal.GetInt32();
                    else if (rawVal.ValueKind == JsonValueKind.String)
                        int.TryParse(rawVal.GetString(), out value);

                    result.Add(new DeviceData
                    {
                        Timestamp = DateTime.Parse(tsString),
                        DeviceType = deviceType,
                        Address = address,
                        Value = value
                    });
                }
            }
            catch (Exception ex)
            {
                // 途中までの行を完全な履歴として返さない
                WriteLog($"[GetDeviceHistoryAsync] 例外: {deviceType}{address} - {ex.Message}");
                // The caller therefore gets an empty list on any error, the same as for a period
                // with no rows.
                result.Clear();
            }

            return result;
        }

        /// <summary>
        /// JsonElement値を.NET値に変換
        /// </summary>
        private object ConvertJsonValue(JsonElement value)
        {
            // JSON numbers become long when they fit in an Int64 (42) and double otherwise (4.2);
            // objects and arrays fall through to their raw JSON text.
            return value.ValueKind switch
            {
                JsonValueKind.String => value.GetString() ?? "",
                JsonValueKind.Number => value.TryGetInt64(out var l) ? l : value.GetDouble(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Null => DBNull.Value,
                _ => value.ToString()
            };
        }

        /// <summary>
        /// The log sits in the application's base directory and is shared by all instances, as are
        /// the lock and WriteLog.
        /// </summary>
        private static readonly string _logFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ApiClient.log");
        private static readonly object _logLock = new object();

        private static void WriteLog(string message)
        {
            // Logging must never throw into callers, so any file error is swallowed and that
            // message is lost.
            try
            {
                // The static lock serializes appends from concurrent calls within this process so
                // that lines do not interleave.
                lock (_logLock)
                {
                    var logMessage = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}";
                    File.AppendAllText(_logFilePath, logMessage + Environment.NewLine);
                }
            }
            catch { }
        }

        public void Dispose()
        {
            _httpClient.Dispose();
        }

        /// <summary>
        /// リアルタイム監視画面用: 最新値取得（同期）
        /// </summary>
        public DeviceData? GetLatestDeviceData(string deviceType, string deviceAddress)
        {
            try
            {
                // Task.Run keeps the awaits off the caller's synchronization context so blocking
                // here does not deadlock. GetResult rethrows the original exception rather than an
                // AggregateException.
                return Task.Run(async () =>
                    await GetLatestDeviceDataAsync(deviceType, deviceAddress).ConfigureAwait(false)
                ).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                WriteLog($"[GetLatestDeviceData] 失敗: {deviceType}{deviceAddress} - {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 一括でデバイスの最新値を取得
        /// </summary>
        public List<DeviceData> GetLatestDeviceDataBatch(List<(string deviceType, string deviceAddress)> devices)
        {
            var result = new List<DeviceData>();
            // Devices are queried one at a time, each call blocking. Those that yield null are
            // dropped, so the result can be shorter than the input and positions need not match.
            foreach (var (type, addr) in devices)
            {
                var data = GetLatestDeviceData(type, addr);
                if (data != null) result.Add(data);
            }
            return result;
        }

        /// <summary>
        /// デバイス履歴取得（同期）
        /// </summary>
        public List<DeviceData> GetDeviceHistory(string deviceType, string deviceAddress, DateTime startTime, DateTime endTime, int limit = 1000)
        {
            try
            {
                // GetDeviceHistoryAsync already turns its own failures into an empty list, so an
                // empty result here means either no rows or an error.
                return Task.Run(async () =>
                    await GetDeviceHistoryAsync(deviceType, deviceAddress, startTime, endTime, limit).ConfigureAwait(false)
                ).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                WriteLog($"[GetDeviceHistory] 失敗: {deviceType}{deviceAddress} - {ex.Message}");
                return new List<DeviceData>();
            }
        }

        /// <summary>
        /// 指定期間の変化率（同期）
        /// </summary>
        public double? GetDeviceChangeRate(string deviceType, string deviceAddress, TimeSpan timeWindow)
        {
            // The window ends at local now, matching the local time text that
            // GetDeviceHistoryAsync sends, and the history uses the default limit of 1000 rows.
            var end = DateTime.Now;
            var start = end.Subtract(timeWindow);
            var data = GetDeviceHistory(deviceType, deviceAddress, start, end);

            // At least two samples are needed to have a distinct first point and last point.
            if (data.Count < 2) return null;

            // Sorted by timestamp so that first and last are the oldest and newest samples,
            // whatever order the reply used.
            var sorted = data.OrderBy(d => d.Timestamp).ToList();
            var startValue = sorted.First().Value;
            var endValue = sorted.Last().Value;

            // A zero start value would mean dividing by zero, so it gives null.
            if (startValue == 0) return null;

            // Percent change from the oldest to the newest value: start 200 and end 250 give (250
            // - 200) / 200 * 100 = 25, and end 150 gives -25.
            return ((double)(endValue - startValue) / startValue) * 100;
        }

        /// <summary>
        /// 平均値と標準偏差（同期）
        /// </summary>
        public (double mean, double stdDev, int sampleCount)? GetDeviceMeanAndStdDev(
            string deviceType, string deviceAddress, int periodHours)
        {
            var end = DateTime.Now;
            var start = end.AddHours(-periodHours);
            // Reads up to 10000 rows covering the last periodHours hours.
            var data = GetDeviceHistory(deviceType, deviceAddress, start, end, 10000);

            if (data.Count < 2) return null;

            var values = data.Select(d => (double)d.Value).ToList();
            var mean = values.Average();
            // Sample variance, dividing by n - 1: values 2, 4 and 6 give mean 4, squared
            // deviations 4 + 0 + 4 = 8, variance 8 / 2 = 4 and standard deviation 2. The count
            // check above keeps n - 1 from being zero.
            var variance = values.Select(v => Math.Pow(v - mean, 2)).Sum() / (values.Count - 1);
            var stdDev = Math.Sqrt(variance);

            return (mean, stdDev, values.Count);
        }

        /// <summary>
        /// 統計的異常検知（ベースライン vs現在、同期）
        /// </summary>
        public (bool isAnomaly, double? zScore, double? mean, double? stdDev)? CheckStatisticalAnomaly(
            string deviceType, string deviceAddress,
            int periodHours, double sigmaMultiplier)
        {
            // The latest value and the baseline come from separate requests, and a failure in
            // either gives null overall.
            var current = GetLatestDeviceData(deviceType, deviceAddress);
            if (current == null) return null;

            var baseline = GetDeviceMeanAndStdDev(deviceType, deviceAddress, periodHours);
            if (baseline == null) return null;

            var (mean, stdDev, _) = baseline.Value;

            // A flat history has no spread, so no z-score can be computed; it is reported as not
            // anomalous with a z-score of 0.
            if (stdDev == 0)
            {
                return (false, 0, mean, stdDev);
            }

            // The z-score of the latest value: mean 4, stdDev 2 and current 10 give (10 - 4) / 2 =
            // 3. That is flagged when sigmaMultiplier is 2.5 but not when it is 3, because the
            // test is strictly greater.
            var sigma = (current.Value - mean) / stdDev;
            var isAbnormal = Math.Abs(sigma) > sigmaMultiplier;

            return (isAbnormal, sigma, mean, stdDev);
        }
    }
}
