// stubs/Gdat: a small working replacement for the GDAT library, which no package registry serves.
// It holds only the members TalleRix calls (GdatSyncService, GdatSyncWindow) and keeps its own plain
// schema in a SQLite file: profiles, their kit keys, and the people, matches, segments, ICWs and tree
// people imported from an AlnoTro (DNAGedcom) client database.
using Microsoft.Data.Sqlite;

namespace Gdat.Data;

/// <summary>An open GDAT database file.</summary>
public sealed class GdatDatabase : IAsyncDisposable
{
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS profile (id INTEGER PRIMARY KEY, name TEXT NOT NULL, key TEXT, notes TEXT, is_default INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS kit_key (profile_id INTEGER NOT NULL, source INTEGER NOT NULL, key TEXT NOT NULL, name TEXT, PRIMARY KEY (profile_id, source, key));
        CREATE TABLE IF NOT EXISTS person (id INTEGER PRIMARY KEY, profile_id INTEGER NOT NULL, source INTEGER NOT NULL, external_id TEXT NOT NULL, name TEXT, UNIQUE (profile_id, source, external_id));
        CREATE TABLE IF NOT EXISTS dna_match (id INTEGER PRIMARY KEY, profile_id INTEGER NOT NULL, source INTEGER NOT NULL, kit_key TEXT, person_id INTEGER NOT NULL REFERENCES person(id), shared_cm REAL, segments INTEGER);
        CREATE TABLE IF NOT EXISTS segment (match_id INTEGER NOT NULL REFERENCES dna_match(id) ON DELETE CASCADE, chromosome TEXT, start_pos INTEGER, end_pos INTEGER, cm REAL);
        CREATE TABLE IF NOT EXISTS icw (profile_id INTEGER NOT NULL, source INTEGER NOT NULL, kit_key TEXT, match_a TEXT NOT NULL, match_b TEXT NOT NULL, shared_cm REAL);
        CREATE TABLE IF NOT EXISTS tree_person (profile_id INTEGER NOT NULL, source INTEGER NOT NULL, match_external_id TEXT NOT NULL, person_id TEXT, given TEXT, surname TEXT, birth TEXT, death TEXT);
        """;

    private GdatDatabase(SqliteConnection connection, string path)
    {
        Connection = connection;
        Path = path;
    }

    public SqliteConnection Connection { get; }

    public string Path { get; }

    /// <summary>Opens an existing GDAT file for reading; fails when it is not SQLite or holds no GDAT tables.</summary>
    public static async Task<GdatDatabase> OpenReadOnlyAsync(string path, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException("No GDAT database at " + path, path);
        var db = await OpenConnectionAsync(path, SqliteOpenMode.ReadOnly, cancellationToken);
        try
        {
            await using var cmd = db.Connection.CreateCommand();
            cmd.CommandText = "SELECT count(*) FROM sqlite_master WHERE type='table' AND name IN ('profile','kit_key')";
            if (Convert.ToInt64(await cmd.ExecuteScalarAsync(cancellationToken)) < 2)
                throw new InvalidDataException(path + " holds no GDAT tables.");
            return db;
        }
        catch (SqliteException ex)
        {
            await db.DisposeAsync();
            throw new InvalidDataException(path + " is not a readable GDAT (SQLite) database: " + ex.Message, ex);
        }
        catch
        {
            await db.DisposeAsync();
            throw;
        }
    }

    /// <summary>Opens a GDAT file for reading and writing, creating the file and its tables when missing.</summary>
    public static async Task<GdatDatabase> OpenAsync(string path, CancellationToken cancellationToken = default)
    {
        var db = await OpenConnectionAsync(path, SqliteOpenMode.ReadWriteCreate, cancellationToken);
        try
        {
            await db.ExecuteAsync(Schema, cancellationToken);
            return db;
        }
        catch
        {
            await db.DisposeAsync();
            throw;
        }
    }

    private static async Task<GdatDatabase> OpenConnectionAsync(string path, SqliteOpenMode mode, CancellationToken ct)
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path, Mode = mode, Pooling = false, ForeignKeys = true,
        }.ToString());
        await connection.OpenAsync(ct);
        return new GdatDatabase(connection, path);
    }

    /// <summary>Runs a statement with $name parameters given as (name, value) pairs.</summary>
    public async Task<int> ExecuteAsync(string sql, CancellationToken ct, params (string Name, object? Value)[] parameters)
    {
        await using var cmd = Command(sql, parameters);
        return await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>The first value a query with $name parameters returns, or null.</summary>
    public async Task<object?> ScalarAsync(string sql, CancellationToken ct, params (string Name, object? Value)[] parameters)
    {
        await using var cmd = Command(sql, parameters);
        return await cmd.ExecuteScalarAsync(ct);
    }

    public SqliteCommand Command(string sql, params (string Name, object? Value)[] parameters)
    {
        var cmd = Connection.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in parameters)
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    public ValueTask DisposeAsync() => Connection.DisposeAsync();
}
