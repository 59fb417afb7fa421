using System.Data.SQLite;

namespace PlcAnalyzer.Tests;

/// <summary>
/// ロガーと同じスキーマの分割ファイルを書き込む一時フォルダ
/// </summary>
public sealed class LogFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("plc").FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

    /// <summary>1行を書き込む（D/W/ZRはWordsText、M/LはBits10Value、X/Y/BはBits16Value）</summary>
    public void Add(string fileName, string type, int startAddress, int value, string sampleTime)
    {
        using var conn = new SQLiteConnection($"Data Source={File(fileName)};Version=3;");
        conn.Open();
        var (columns, valueColumn, width) = type switch
        {
            "M" or "L" => ("Bits10Value INTEGER NOT NULL, Bits10Text TEXT", "Bits10Value", 10),
            "X" or "Y" or "B" => ("StartAddressHex TEXT, EndAddressHex TEXT, Bits16Value INTEGER NOT NULL", "Bits16Value", 16),
            _ => ("StartAddressHex TEXT, EndAddressHex TEXT, WordsPacked BLOB, WordsText TEXT, WordsAscii TEXT", "WordsText", 1)
        };
        using (var create = new SQLiteCommand($"CREATE TABLE IF NOT EXISTS Plc_{type} (Id INTEGER PRIMARY KEY AUTOINCREMENT, " +
            $"StartAddress INTEGER NOT NULL, EndAddress INTEGER NOT NULL, {columns}, SampleTime TEXT NOT NULL)", conn))
            create.ExecuteNonQuery();
        using var insert = new SQLiteCommand($"INSERT INTO Plc_{type} (StartAddress, EndAddress, {valueColumn}, SampleTime) " +
            "VALUES (@Start, @End, @Value, @Time)", conn);
        insert.Parameters.AddWithValue("@Start", startAddress);
        insert.Parameters.AddWithValue("@End", startAddress + width - 1);
        insert.Parameters.AddWithValue("@Value", valueColumn == "WordsText" ? value.ToString() : value);
        insert.Parameters.AddWithValue("@Time", sampleTime);
        insert.ExecuteNonQuery();
    }

    public void Dispose()
    {
        SQLiteConnection.ClearAllPools();
        Directory.Delete(Path, true);
    }
}
