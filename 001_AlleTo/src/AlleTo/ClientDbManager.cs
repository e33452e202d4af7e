using DatabaseCore;

namespace AlleTo;

/// <summary>
/// Database manager with local connection capabilities.
/// <see cref="AllowDoubleQuotedStrings"/> enables SQLite's legacy handling of
/// double-quoted string literals on the current connection.
/// </summary>
internal sealed class ClientDbManager : DBManager
{
    private SQLitePCL.sqlite3 configured;

    public void AllowDoubleQuotedStrings()
    {
        var db = dbConnection?.GetConnection().Handle;
        // Applies once per native handle; a reopened connection gets configured again, and no
        // connection is a no-op.
        if (db is null || db == configured) return;
        foreach (var key in new[] { SQLitePCL.raw.SQLITE_DBCONFIG_DQS_DML, SQLitePCL.raw.SQLITE_DBCONFIG_DQS_DDL })
        {
            var rc = SQLitePCL.raw.sqlite3_db_config(db, key, 1, out _);
            if (rc != SQLitePCL.raw.SQLITE_OK)
                throw new InvalidOperationException(
                    $"Could not enable double-quoted string literals on the AlnoTro database (SQLite error {rc}).");
        }
        // Set only after both settings succeed, so a failed call retries next time.
        configured = db;
    }
}
