/*
 * Reads sampled PLC device values from per-type SQLite tables named Plc_ plus the type, using the
 * injected DatabaseService to pick the database file from the type and parsed address. Word
 * devices (D, W, ZR) take their value from a row's WordsText. Bit devices are stored in blocks, 10
 * wide for M and L and 16 wide for X, Y and B, and one bit is shifted out of the block value.
 * GetLatestDeviceData and GetDeviceHistory do all the querying, and the batch, change-rate,
 * statistics, mean/std-dev and anomaly methods are built on them. A failed query therefore reaches
 * those methods as null or an empty list.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using PlcAnalyzer.Database;
using PlcAnalyzer.Models;

namespace PlcAnalyzer.Services
{
    /// <summary>
    /// 設備數據服務 - PLC 設備數據查詢功能
    /// </summary>
    public class DeviceDataService : IDeviceDataProvider
    {
        /// <summary>
        /// Gives both the database file path for a type and address and the connection to that
        /// file; every query method goes through it.
        /// </summary>
        private readonly DatabaseService _databaseService;

        public DeviceDataService(DatabaseService databaseService)
        {
            _databaseService = databaseService;
        }

        /// <summary>
        /// 獲取設備的最新數據
        /// </summary>
        /// <param name="deviceType">設備類型 (D, M, X, Y, W, L, F, T, C, B)</param>
        /// <param name="deviceAddress">設備地址</param>
        /// <returns>設備數據或 null</returns>
        public DeviceData? GetLatestDeviceData(string deviceType, string deviceAddress)
        {
            // Any exception from parsing, opening or reading is swallowed and the method falls
            // through to return null. That is the same result as no matching row or a type not
            // handled below, such as F, T or C.
            try
            {
                // 處理不同的地址格式
                int actualAddress = 0;
                // W, X, Y and B addresses are hex text, so "1F" becomes 31. If hex parsing throws,
                // as on "1G", decimal TryParse is tried, and if that also fails actualAddress ends
                // as 0.
                if (deviceType == "W" || deviceType == "X" || deviceType == "Y" || deviceType == "B")
                {
                    // 這些設備使用 16 進制地址
                    try
                    {
                        actualAddress = Convert.ToInt32(deviceAddress, 16);
                    }
                    catch
                    {
                        // 如果無法解析為 16 進制，嘗試直接解析
                        int.TryParse(deviceAddress, out actualAddress);
                    }
                }
                else
                {
                    // Non-numeric text leaves actualAddress at 0 here, so a bad address reads
                    // device 0 instead of failing.
                    int.TryParse(deviceAddress, out actualAddress);
                }

                // The file depends on type and numeric address, so the address must be parsed
                // before any connection is made.
                string dbPath = _databaseService.GetDbFilePath(deviceType, actualAddress);
                
                // The using declaration closes the connection when the method returns, on every
                // path.
                using var conn = _databaseService.GetConnection(dbPath);
                conn.Open();

                // A table name can't be bound as a parameter, so the type is spliced into the SQL
                // text; only the address is bound.
                string tableName = $"Plc_{deviceType}";
                
                // 數字型設備 (D, W, ZR) 直接查詢
                if (deviceType == "D" || deviceType == "W" || deviceType == "ZR")
                {
                    int dbAddress = actualAddress;
                    // W 軟元件需要將 16 進制轉為 10 進制（分表用 10 進位存儲）
                    if (deviceType == "W")
                    {
                        // Word rows are keyed by a decimal StartAddress, so W "10" is looked up as
                        // 16.
                        try { dbAddress = Convert.ToInt32(deviceAddress, 16); }
                        catch { dbAddress = actualAddress; }
                    }
                    
                    // LIMIT 1 with descending SampleTime returns the newest sample for the exact
                    // address.
                    using var cmd = new SQLiteCommand(@"
                        SELECT SampleTime, StartAddress, WordsText
                        FROM " + tableName + @"
                        WHERE StartAddress = @Address
                        ORDER BY SampleTime DESC
                        LIMIT 1", conn);
                    cmd.Parameters.AddWithValue("@Address", dbAddress);

                    using var reader = cmd.ExecuteReader();
                    if (reader.Read())
                    {
                        // WordsText is read as text; NULL or a non-integer gives 0, so 0 can be a
                        // real zero or an unreadable value.
                        int value = reader.IsDBNull(2) ? 0 : int.TryParse(reader.GetString(2), out var val) ? val : 0;

                        // SampleTime is text parsed by DateTime.Parse; an unparsable timestamp
                        // throws into the outer catch and the method returns null.
                        return new DeviceData
                        {
                            Timestamp = DateTime.Parse(reader.GetString(0)),
                            DeviceType = deviceType,
                            Address = reader.GetInt32(1).ToString(),
                            Value = value
                        };
                    }
                }
                // 位元型設備 (M, L) 需要先查詢 10 個軟元件的區塊，然後解碼出特定位元的值
                else if (deviceType == "M" || deviceType == "L")
                {
                    // 計算該地址所屬的 10 軟元件區塊起始地址
                    int blockStart = actualAddress / 10 * 10;

                    // Integer division rounds down to the block start: address 1237 gives
                    // blockStart 1230, so the device is bit 7 of that row.
                    using var cmd = new SQLiteCommand(@"
                        SELECT SampleTime, StartAddress, Bits10Value, Bits10Text
                        FROM " + tableName + @"
                        WHERE StartAddress = @BlockStart
                        ORDER BY SampleTime DESC
                        LIMIT 1", conn);
                    cmd.Parameters.AddWithValue("@BlockStart", blockStart);

                    using var reader = cmd.ExecuteReader();
                    if (reader.Read())
                    {
                        // The offset is taken against the returned StartAddress, which the WHERE
                        // clause fixes at blockStart.
                        int blockAddress = reader.GetInt32(1);
                        int bits10Value = reader.IsDBNull(2) ? 0 : reader.GetInt32(2);
                        string bits10Text = reader.IsDBNull(3) ? "" : reader.GetString(3);

                        // 計算該地址在區塊中的位元位置 (0-9)
                        int bitOffset = actualAddress - blockAddress;

                        // 解碼出特定軟元件的值
                        int singleDeviceValue = 0;
                        // The guard keeps the shift inside the block's 10 bits. For a negative
                        // address such as -5, blockStart truncates to 0 and the offset is -5, so
                        // the value stays 0. Example: bits10Value 128 with offset 7 gives (128 >>
                        // 7) & 1 = 1.
                        if (bitOffset >= 0 && bitOffset < 10)
                        {
                            singleDeviceValue = (bits10Value >> bitOffset) & 1;
                        }

                        // Address reports the requested device in decimal, not the block start.
                        return new DeviceData
                        {
                            Timestamp = DateTime.Parse(reader.GetString(0)),
                            DeviceType = deviceType,
                            Address = actualAddress.ToString(),
                            Value = singleDeviceValue
                        };
                    }
                }
                // X, Y, B 設備需要先查詢 16 個軟元件的區塊，然後解碼出特定位元的值
                else if (deviceType == "X" || deviceType == "Y" || deviceType == "B")
                {
                    // X, Y, B 是 16 進制地址
                    int hexAddress;
                    // The hex text is parsed again; on failure this falls back to actualAddress,
                    // which then holds the decimal fallback or 0.
                    try
                    {
                        hexAddress = Convert.ToInt32(deviceAddress, 16);
                    }
                    catch
                    {
                        hexAddress = actualAddress;
                    }

                    // 計算該地址所屬的 16 軟元件區塊起始地址
                    int blockStart = hexAddress / 16 * 16;

                    // Example: X "1A" is 26, block start 16, offset 10; Bits16Value 1024 gives
                    // (1024 >> 10) & 1 = 1.
                    using var cmd = new SQLiteCommand(@"
                        SELECT SampleTime, StartAddress, Bits16Value
                        FROM " + tableName + @"
                        WHERE StartAddress = @BlockStart
                        ORDER BY SampleTime DESC
                        LIMIT 1", conn);
                    cmd.Parameters.AddWithValue("@BlockStart", blockStart);

                    using var reader = cmd.ExecuteReader();
                    if (reader.Read())
                    {
                        int blockAddress = reader.GetInt32(1);
                        int bits16Value = reader.IsDBNull(2) ? 0 : reader.GetInt32(2);

                        // 計算該地址在區塊中的位元位置 (0-15)
                        int bitOffset = hexAddress - blockAddress;

                        // 解碼出特定軟元件的值
                        int singleDeviceValue = 0;
                        if (bitOffset >= 0 && bitOffset < 16)
                        {
                            singleDeviceValue = (bits16Value >> bitOffset) & 1;
                        }

                        // Address comes back in decimal, so X "1A" is returned as "26", not as the
                        // hex text passed in.
                        return new DeviceData
                        {
                            Timestamp = DateTime.Parse(reader.GetString(0)),
                            DeviceType = deviceType,
                            Address = hexAddress.ToString(),
                            Value = singleDeviceValue
                        };
                    }
                }
            }
            catch (Exception)
            {
                // 數據查詢失敗，不拋出
            }

            // Reached when no row matched, the type isn't handled, or an exception was caught.
            return null;
        }

        /// <summary>
        /// 批量查詢設備最新數據
        /// </summary>
        /// <param name="devices">設備類型與地址元組列表</param>
        /// <returns>設備數據列表</returns>
        public List<DeviceData> GetLatestDeviceDataBatch(List<(string deviceType, string deviceAddress)> devices)
        {
            var results = new List<DeviceData>();

            // Each device opens its own connection through GetLatestDeviceData. Devices with no
            // data or a failure are dropped, so result positions need not match input positions.
            foreach (var (deviceType, deviceAddress) in devices)
            {
                var data = GetLatestDeviceData(deviceType, deviceAddress);
                if (data != null)
                {
                    results.Add(data);
                }
            }

            return results;
        }

        /// <summary>
        /// 獲取設備的歷史數據
        /// </summary>
        /// <param name="deviceType">設備類型</param>
        /// <param name="deviceAddress">設備地址</param>
        /// <param name="startTime">開始時間</param>
        /// <param name="endTime">結束時間</param>
        /// <param name="limit">最大數量</param>
        /// <returns>設備數據列表</returns>
        public List<DeviceData> GetDeviceHistory(
            string deviceType,
            string deviceAddress,
            DateTime startTime,
            DateTime endTime,
            int limit = 1000)
        {
            var results = new List<DeviceData>();

            try
            {
                // 處理不同的地址格式
                int actualAddress = 0;
                // Address parsing matches GetLatestDeviceData, so both methods pick the same file
                // and block for the same input.
                if (deviceType == "W" || deviceType == "X" || deviceType == "Y" || deviceType == "B")
                {
                    // 這些設備使用 16 進制地址
                    try
                    {
                        actualAddress = Convert.ToInt32(deviceAddress, 16);
                    }
                    catch
                    {
                        // 如果無法解析為 16 進制，嘗試直接解析
                        int.TryParse(deviceAddress, out actualAddress);
                    }
                }
                else
                {
                    int.TryParse(deviceAddress, out actualAddress);
                }

                // 根據設備類型和地址確定所在的資料庫檔案
                string dbPath = _databaseService.GetDbFilePath(deviceType, actualAddress);

                using var conn = _databaseService.GetConnection(dbPath);
                conn.Open();

                string tableName = $"Plc_{deviceType}";

                // 數字型設備
                if (deviceType == "D" || deviceType == "W" || deviceType == "ZR")
                {
                    // W uses actualAddress directly; for valid hex text this equals the decimal
                    // key used by GetLatestDeviceData.
                    int dbAddress = actualAddress;

                    using var cmd = new SQLiteCommand(@"
                        SELECT SampleTime, StartAddress, WordsText
                        FROM " + tableName + @"
                        WHERE StartAddress = @Address
                          AND SampleTime BETWEEN @StartTime AND @EndTime
                        ORDER BY SampleTime DESC
                        LIMIT @Limit", conn);
                    cmd.Parameters.AddWithValue("@Address", dbAddress);
                    // Times are bound as "yyyy-MM-dd HH:mm:ss" text, and BETWEEN includes both
                    // ends. The comparison orders correctly against SampleTime values stored in
                    // that same layout.
                    cmd.Parameters.AddWithValue("@StartTime", startTime.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.Parameters.AddWithValue("@EndTime", endTime.ToString("yyyy-MM-dd HH:mm:ss"));
                    // Rows come newest first and are capped at limit, so when the range holds more
                    // samples, the oldest ones are cut off.
                    cmd.Parameters.AddWithValue("@Limit", limit);

                    using var reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        int value = reader.IsDBNull(2) ? 0 : int.TryParse(reader.GetString(2), out var val) ? val : 0;

                        results.Add(new DeviceData
                        {
                            Timestamp = DateTime.Parse(reader.GetString(0)),
                            DeviceType = deviceType,
                            Address = reader.GetInt32(1).ToString(),
                            Value = value
                        });
                    }
                }
                // M, L 設備
                else if (deviceType == "M" || deviceType == "L")
                {
                    // Same block rounding as GetLatestDeviceData: address 1237 reads block 1230,
                    // bit 7.
                    int blockStart = actualAddress / 10 * 10;

                    using var cmd = new SQLiteCommand(@"
                        SELECT SampleTime, StartAddress, Bits10Value
                        FROM " + tableName + @"
                        WHERE StartAddress = @BlockStart
                          AND SampleTime BETWEEN @StartTime AND @EndTime
                        ORDER BY SampleTime DESC
                        LIMIT @Limit", conn);
                    cmd.Parameters.AddWithValue("@BlockStart", blockStart);
                    cmd.Parameters.AddWithValue("@StartTime", startTime.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.Parameters.AddWithValue("@EndTime", endTime.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.Parameters.AddWithValue("@Limit", limit);

                    using var reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        int blockAddress = reader.GetInt32(1);
                        int bits10Value = reader.IsDBNull(2) ? 0 : reader.GetInt32(2);
                        int bitOffset = actualAddress - blockAddress;
                        // Each history row is one block snapshot, reduced to the single requested
                        // bit, or to 0 when the offset falls outside 0–9.
                        int singleDeviceValue = (bitOffset >= 0 && bitOffset < 10) ? (bits10Value >> bitOffset) & 1 : 0;

                        results.Add(new DeviceData
                        {
                            Timestamp = DateTime.Parse(reader.GetString(0)),
                            DeviceType = deviceType,
                            Address = actualAddress.ToString(),
                            Value = singleDeviceValue
                        });
                    }
                }
                // X, Y, B 設備 (hex 地址轉換)
                else if (deviceType == "X" || deviceType == "Y" || deviceType == "B")
                {
                    int hexAddress;
                    // Same hex parse and fallback as in GetLatestDeviceData, so X "1A" reads block
                    // 16, bit 10.
                    try { hexAddress = Convert.ToInt32(deviceAddress, 16); }
                    catch { hexAddress = actualAddress; }

                    int blockStart = hexAddress / 16 * 16;

                    using var cmd = new SQLiteCommand(@"
                        SELECT SampleTime, StartAddress, Bits16Value
                        FROM " + tableName + @"
                        WHERE StartAddress = @BlockStart
                          AND SampleTime BETWEEN @StartTime AND @EndTime
                        ORDER BY SampleTime DESC
                        LIMIT @Limit", conn);
                    cmd.Parameters.AddWithValue("@BlockStart", blockStart);
                    cmd.Parameters.AddWithValue("@StartTime", startTime.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.Parameters.AddWithValue("@EndTime", endTime.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.Parameters.AddWithValue("@Limit", limit);

                    using var reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        int blockAddress = reader.GetInt32(1);
                        int bits16Value = reader.IsDBNull(2) ? 0 : reader.GetInt32(2);
                        int bitOffset = hexAddress - blockAddress;
                        // Each row's 16-bit block value is reduced to the requested bit; an
                        // out-of-range offset yields 0.
                        int singleDeviceValue = (bitOffset >= 0 && bitOffset < 16) ? (bits16Value >> bitOffset) & 1 : 0;

                        results.Add(new DeviceData
                        {
                            Timestamp = DateTime.Parse(reader.GetString(0)),
                            DeviceType = deviceType,
                            Address = hexAddress.ToString(),
                            Value = singleDeviceValue
                        });
                    }
                }
            }
            catch (Exception)
            {
                // 數據查詢失敗，不拋出；不把讀到一半的結果當作完整歷史返回
                results.Clear();
            }

            // Both "nothing matched" and "any step failed" return an empty list, because the catch
            // clears partial rows.
            return results;
        }

        /// <summary>
        /// 獲取設備變化率 (首尾數值的百分比變化)
        /// </summary>
        /// <param name="deviceType">設備類型</param>
        /// <param name="deviceAddress">設備地址</param>
        /// <param name="timeWindow">時間窗口</param>
        /// <returns>變化率或 null</returns>
        public double? GetDeviceChangeRate(string deviceType, string deviceAddress, TimeSpan timeWindow)
        {
            // The window is measured back from local DateTime.Now, so it compares correctly only
            // with samples stored in local time.
            var now = DateTime.Now;
            var startTime = now.Subtract(timeWindow);

            // At most 1000 newest samples are fetched, so on a busy device the first value is the
            // oldest of those 1000, not the value at the window start.
            var data = GetDeviceHistory(deviceType, deviceAddress, startTime, now, 1000);

            if (data.Count < 2)
                return null;

            // History arrives newest first, so it is re-sorted ascending; First is then the oldest
            // value and Last the newest.
            var sortedData = data.OrderBy(d => d.Timestamp).ToList();
            var firstValue = sortedData.First().Value;
            var lastValue = sortedData.Last().Value;

            // A zero base gives no percentage. For bit devices this means any window that starts
            // at 0 returns null.
            if (firstValue == 0)
                return null;

            // Subtraction is done in int and then cast; for example 200 to 250 gives (50 / 200) *
            // 100 = 25.0.
            return ((double)(lastValue - firstValue) / firstValue) * 100;
        }

        /// <summary>
        /// 檢查設備是否存在於分表中
        /// </summary>
        /// <param name="deviceType">設備類型</param>
        /// <returns>是否存在</returns>
        public bool TableExists(string deviceType)
        {
            // Uses the parameterless GetConnection, not the per-type, per-address file that the
            // query methods open.
            using var conn = _databaseService.GetConnection();
            conn.Open();

            using var cmd = new SQLiteCommand(@"
                SELECT COUNT(*)
                FROM sqlite_master
                WHERE type='table' AND name=@TableName", conn);
            
            cmd.Parameters.AddWithValue("@TableName", $"Plc_{deviceType}");

            // ExecuteScalar returns COUNT(*) as an object; Convert.ToInt64 turns it into a number
            // for the > 0 test.
            return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
        }

        /// <summary>
        /// 獲取設備統計資料 (最大、最小、平均值等)
        /// </summary>
        /// <param name="deviceType">設備類型</param>
        /// <param name="deviceAddress">設備地址</param>
        /// <param name="timeWindow">時間窗口</param>
        /// <returns>統計字典</returns>
        public Dictionary<string, object> GetDeviceStatistics(string deviceType, string deviceAddress, TimeSpan timeWindow)
        {
            var stats = new Dictionary<string, object>();
            var now = DateTime.Now;
            var startTime = now.Subtract(timeWindow);

            // Up to 10000 newest samples in the window feed the statistics.
            var data = GetDeviceHistory(deviceType, deviceAddress, startTime, now, 10000);

            // An empty history still fills all four keys with zeros, so callers can index them
            // without checking. Average is a double in both branches, while Count, Minimum and
            // Maximum are int.
            if (data.Count == 0)
            {
                stats["Count"] = 0;
                stats["Average"] = 0.0;
                stats["Minimum"] = 0;
                stats["Maximum"] = 0;
                return stats;
            }

            // For bit devices, Average is the fraction of samples that were 1, and Minimum and
            // Maximum are 0 or 1.
            var values = data.Select(d => d.Value).ToList();

            stats["Count"] = values.Count;
            stats["Average"] = values.Average();
            stats["Minimum"] = values.Min();
            stats["Maximum"] = values.Max();

            return stats;
        }

        /// <summary>
        /// 計算設備數值的平均值和標準差
        /// </summary>
        /// <param name="deviceType">設備類型</param>
        /// <param name="deviceAddress">設備地址</param>
        /// <param name="periodHours">週期時數（用於統計檢測）</param>
        /// <returns>統計元組 (平均值, 標準差, 數據點數)</returns>
        public (double mean, double stdDev, int sampleCount)? GetDeviceMeanAndStdDev(
            string deviceType, 
            string deviceAddress, 
            int periodHours)
        {
            var now = DateTime.Now;
            // A negative periodHours puts startTime after now, which gives an empty range and a
            // null result.
            var startTime = now.AddHours(-periodHours);

            var data = GetDeviceHistory(deviceType, deviceAddress, startTime, now, 10000);
            
            // Sample standard deviation divides by n - 1, so at least two points are required.
            if (data.Count < 2)
                return null;

            var values = data.Select(d => (double)d.Value).ToList();
            
            // 計算平均值
            var mean = values.Average();

            // 計算標準差
            var sumSquaredDifferences = values.Sum(v => Math.Pow(v - mean, 2));
            // Example: values 2, 4 and 6 give mean 4, squared differences summing to 8, variance 8
            // / 2 = 4 and stdDev 2.
            var variance = sumSquaredDifferences / (values.Count - 1); // 樣本標準差
            var stdDev = Math.Sqrt(variance);

            return (mean, stdDev, values.Count);
        }

        /// <summary>
        /// 檢測設備數值是否異常（超過 n 個標準差）
        /// </summary>
        /// <param name="deviceType">設備類型</param>
        /// <param name="deviceAddress">設備地址</param>
        /// <param name="periodHours">週期時數</param>
        /// <param name="sigmaMultiplier">標準差倍數</param>
        /// <returns>異常檢測結果 (isAnomaly, zScore, mean, stdDev)</returns>
        public (bool isAnomaly, double? zScore, double? mean, double? stdDev)? CheckStatisticalAnomaly(
            string deviceType,
            string deviceAddress,
            int periodHours,
            double sigmaMultiplier)
        {
            // 取得最新數據
            var latestData = GetLatestDeviceData(deviceType, deviceAddress);
            // The latest value comes from its own query, separate from the history window, and
            // both queries must succeed. A null result means missing data, which differs from a
            // result with isAnomaly false.
            if (latestData == null)
                return null;

            // 計算平均值和標準差
            var stats = GetDeviceMeanAndStdDev(deviceType, deviceAddress, periodHours);
            if (stats == null)
                return null;

            // Constant history gives stdDev 0. The method then reports no anomaly with zScore 0
            // instead of dividing by zero.
            var (mean, stdDev, _) = stats.Value;

            // 避免標準差為零
            if (stdDev == 0)
                return (false, 0, mean, stdDev);

            // 計算 Z-Score
            var zScore = (latestData.Value - mean) / stdDev;
            // Example: latest 10, mean 4, stdDev 2 gives z = 3, which is an anomaly at
            // sigmaMultiplier 2.5. The test is strict, so a z exactly equal to the multiplier is
            // not flagged.
            var isAnomaly = Math.Abs(zScore) > sigmaMultiplier;

            return (isAnomaly, zScore, mean, stdDev);
        }
    }
}
