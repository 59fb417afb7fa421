/*
 * Provides a throwaway temporary folder where tests write logger-format SQLite files through
 * LoggerApi.Record. Disposing first clears the SQLite connection pools, so no pooled connection
 * still holds a file when the folder is deleted recursively.
 */
using System.Data.SQLite;

namespace PlcAnalyzer.Tests;

/// <summary>
/// ロガーと同じスキーマの分割ファイルを書き込む一時フォルダ
/// </summary>
public sealed class LogFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("plc").FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

    /// <summary>現在から指定分前の記録時刻</summary>
    public static string MinutesAgo(double minutes) => DateTime.Now.AddMinutes(-minutes).ToString(LoggerApi.TimeFormat);

    /// <summary>1行を書き込む（D/W/ZRはWordsText、M/LはBits10Value、X/Y/BはBits16Value）</summary>
    public void Add(string fileName, string type, int startAddress, int value, string sampleTime) =>
        LoggerApi.Record(File(fileName), type, startAddress, value, sampleTime);

    public void Dispose()
    {
        SQLiteConnection.ClearAllPools();
        Directory.Delete(Path, true);
    }
}
