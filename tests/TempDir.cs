using Microsoft.Data.Sqlite;

namespace Tests;

/// <summary>A new folder under the temp path, deleted on dispose.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("tallerix-test-").FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

    /// <summary>The first value of a query on a SQLite file of this folder.</summary>
    public object Scalar(string dbName, string sql)
    {
        // Without pooling, disposing closes the file.
        using var c = new SqliteConnection($"Data Source={File(dbName)};Pooling=False");
        c.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        return cmd.ExecuteScalar();
    }

    public long Count(string dbName, string table, string where = "1=1")
        => Convert.ToInt64(Scalar(dbName, $"select count(*) from {table} where {where}"));

    public void Dispose()
    {
        // Pooled connections opened elsewhere hold files open until cleared.
        SqliteConnection.ClearAllPools();
        // A folder that is still locked is left behind rather than failing the test.
        try { Directory.Delete(Path, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
