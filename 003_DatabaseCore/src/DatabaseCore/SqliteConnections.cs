using System.Runtime.InteropServices;
using SQLite;
using SQLitePCL;

namespace DatabaseCore
{
    public static class SqliteConnections
    {
        public static SQLiteConnectionString For(string path, SQLiteOpenFlags flags, bool storeDateTimeAsTicks = true)
        {
            // AllowDoubleQuotedStrings is the post-key action, so it runs on every connection
            // opened from this string. The date format applies only when ticks storage is off.
            // TimeSpans are stored as ticks.
            return new SQLiteConnectionString(
                path,
                flags,
                storeDateTimeAsTicks,
                null,
                null,
                AllowDoubleQuotedStrings,
                null,
                "yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff",
                true);
        }

        // SQLite 3.41 disables double-quoted string literal fallback by default, which makes identifiers
        // like "Source"."SiteUserName" fail as columns and match wrong columns that collide with table names.
        // Restore the legacy DQS_DML/DQS_DDL behavior so the existing queries continue to work.
        public static void AllowDoubleQuotedStrings(SQLiteConnection connection)
        {
            raw.sqlite3_db_config(connection.Handle, raw.SQLITE_DBCONFIG_DQS_DML, 1, out _);
            raw.sqlite3_db_config(connection.Handle, raw.SQLITE_DBCONFIG_DQS_DDL, 1, out _);
        }
    }
}
