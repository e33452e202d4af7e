/*
 * Manages the SQLite connection that the partial DBManager class shares: opening it for normal use
 * or for maintenance, closing it, and recording user-facing failures in ErrorMessages as
 * pipe-separated entries. Opening and closing are serialized through _dbLock, and gated writes go
 * through _dbWriteGate, with a flag that turns a nested acquisition into an exception instead of a
 * deadlock. Maintenance routines run SQLite's integrity check and rebuild indexes, verify a list
 * of critical tables and columns and re-run their fix handlers, and add UNIQUE indexes after
 * removing duplicate rows. Query helpers read match and segment rows per company and normalize
 * stored company names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SQLite;
using AlnoTro.Logging;

namespace DatabaseCore
{
    public partial class DBManager
    {
        /// <summary>
        /// Facade over ErrorMessages: reading gives the oldest message, and writing appends or
        /// clears. For example, setting "a" then "b" leaves ErrorMsg returning "a", and setting
        /// null or "" empties the whole list.
        /// </summary>
        public string ErrorMsg
        {
            get
            {
                // An empty list reads as string.Empty, never null, so callers can test with
                // string.IsNullOrEmpty.
                return ErrorMessages.Count > 0 ? ErrorMessages[0] : string.Empty;
            }
            set
            {
                // Null or empty is the clear signal, so a blank message can never be recorded as
                // an error.
                if (string.IsNullOrEmpty(value))
                    ErrorMessages.Clear();
                else
                    ErrorMessages.Add(value);
            }
        }
        /// <summary>
        /// The live connection. StartDB and OpenWithoutMigrationAsync replace it under _dbLock, and
        /// CloseDB sets it to null, so it is null between a close and the next open.
        /// </summary>
        protected SQLiteAsyncConnection dbConnection;
        /// <summary>
        /// Exposes whichever connection is current at the moment of the call, including null after
        /// CloseDB.
        /// </summary>
        public SQLiteAsyncConnection Connection { get{ return dbConnection;}}
        /// <summary>
        /// Folder that StartDB, OpenWithoutMigrationAsync and WarnIfRiskyDatabaseLocation combine
        /// with dbName to build the database file path.
        /// </summary>
        public string ExportDir { get; set; }

        /// <summary>
        /// File name of the database inside ExportDir; OpenWithoutMigrationAsync overwrites it with
        /// the name it is given.
        /// </summary>
        public string dbName { get; set; }

        /// <summary>
        /// Row cap for EnsureUniqueIndexAsync; a table with more rows than this is left without the
        /// UNIQUE index so that deduplication does not run on it at startup.
        /// </summary>
        private const int UniqueIndexMaxTableRows = 5_000_000;

        /// <summary>
        /// Called before waiting on the gate, so a nested gated write fails immediately with a
        /// descriptive message instead of hanging.
        /// </summary>
        private static void AssertNotInWriteGate(string gate)
        {
            if (_inWriteGate.Value)
            {
                throw new InvalidOperationException(
                    "Re-entrant _dbWriteGate acquisition (" + gate + "): a gated DB write " +
                    "must not call another gated write — it would deadlock the non-reentrant " +
                    "gate. Do direct dbConnection writes inside the held region instead.");
            }
        }

        /// <summary>
        /// Runs a transaction while holding the write gate.
        /// Throws if the gate is already held in this async context, because the
        /// semaphore is not reentrant.
        /// </summary>
       private async Task RunInTransactionGatedAsync(Action<SQLiteConnection> action)
        {
            // The check must come before WaitAsync; once the semaphore is held, a second wait from
            // the same flow would never return.
            AssertNotInWriteGate(nameof(RunInTransactionGatedAsync));

            await _dbWriteGate.WaitAsync();
            // The flag is set only after the gate is actually acquired, so a caller still waiting
            // is not mistaken for one inside the region.
            _inWriteGate.Value = true;
            try
            {
                await dbConnection.RunInTransactionAsync(action);
            }
            finally
            {
                // The flag is cleared before the release in finally, so a failed transaction still
                // frees the gate and no stale flag survives into later writes.
                _inWriteGate.Value = false;
                _dbWriteGate.Release();
            }
        }

        /// <summary>
        /// True when the failure is a transient busy/locked condition, so the
        /// PRAGMA or the REINDEX could not run. Anything else on this path is
        /// treated as real damage.
        /// </summary>
        private static bool IsTransientLock(Exception ex)
        {
            // Walks the whole InnerException chain, because a wrapper exception may carry a
            // generic message while the inner SQLite error names the lock.
            for (Exception cur = ex; cur != null; cur = cur.InnerException)
            {
                var msg = cur.Message;
                if (string.IsNullOrEmpty(msg)) continue;
                // Case-insensitive substring match: a message such as "database is locked" or
                // "Database Busy" counts as transient.
                if (msg.IndexOf("locked", StringComparison.OrdinalIgnoreCase) >= 0
                    || msg.IndexOf("busy", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            // No message in the chain mentioned a lock or busy state, so the caller treats the
            // failure as real damage.
            return false;
        }

        /// <summary>
        /// Shared user message for both the check and the REINDEX paths when the failure was only a
        /// lock.
        /// </summary>
        private const string DbBusyMessage =
            "The database was busy, so it could not be checked. Close any other DNAGedcom " +
            "windows, let any running gather finish, then try Fix Database again.";

        /// <summary>
        /// Verify the store and repair a damaged index on the spot.
        ///
        /// A clean integrity_check proves the store sound and proceeds; anything
        /// else (a problem row, or the check itself failing) is repaired with
        /// REINDEX.
        /// </summary>
        public async Task<(bool ok, string maintenanceNote)> CheckAndRepairIntegrityAsync()
        {
            // Set on both paths that reach the repair: the number of problem rows, or -1 when the
            // check itself threw.
            int problemCount;
            try
            {
                var problems = await ReadIntegrityCheckAsync();
                if (problems.Count == 0)
                    return (true, null);

                // Only the first ten problem lines go into the log text, so a badly damaged file
                // does not produce an unbounded log entry.
                problemCount = problems.Count;
                AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Database,
                    $"Database integrity check reported {problems.Count} problem(s): {string.Join("; ", problems.Take(10))}",
                    "Database.IntegrityCheckFailed");
            }
            catch (System.OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // A "locked"/"busy" failure means another connection held the file.
                // That says nothing about the file being damaged.
                if (IsTransientLock(ex))
                {
                    AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Database,
                        "Integrity check skipped — database busy/locked: " + ex.Message,
                        "Database.IntegrityCheckBusy");
                    // A busy database reports ok with a note: the file was not judged damaged, so
                    // callers should not block on it.
                    return (true, DbBusyMessage);
                }

                // -1 marks "check could not run" and shows up in the post-repair log as "was -1
                // problem(s)".
                problemCount = -1;
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Database,
                    "Integrity check could not be completed — treating the database as damaged",
                    "Database.IntegrityCheckError");
            }

            // Conservative repair: rebuild the indexes.
            return await RebuildIndexesAsync(problemCount);
        }

        /// <summary>
        /// Run REINDEX, then say whether that actually fixed it.
        /// </summary>
        private async Task<(bool ok, string maintenanceNote)> RebuildIndexesAsync(int problemCount)
        {
            try
            {
                // REINDEX with no argument rebuilds every index in the database; it does not touch
                // table rows.
                await dbConnection.ExecuteAsync("REINDEX");

                // Verify our own work.
                var remaining = await ReadIntegrityCheckAsync();
                // Success is judged by a fresh integrity check, not by REINDEX returning, so
                // remaining damage outside the indexes is still reported.
                if (remaining.Count == 0)
                {
                    AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Database,
                        $"Rebuilt the database indexes; integrity check is now clean (was {problemCount} problem(s))",
                        "Database.ReindexRepaired");
                    return (true,
                        "A problem was found in the database indexes and has been repaired. None of your " +
                        "data was lost, but any report you ran before this may have been missing rows — " +
                        "it is worth running it again.");
                }

                AppInsightsLogger.LogError(AppInsightsLogger.ServiceArea.Database,
                    $"Database still reports {remaining.Count} problem(s) after REINDEX: " +
                    string.Join("; ", remaining.Take(10)), "Database.IntegrityUnrepaired");
            }
            catch (System.OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // A lock is not damage, but the damage found is still there: not ok.
                if (IsTransientLock(ex))
                {
                    AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Database,
                        "REINDEX skipped — database busy/locked: " + ex.Message,
                        "Database.ReindexBusy");
                    // Unlike the check path, a lock here returns false: damage was already found
                    // and is still present.
                    return (false, DbBusyMessage);
                }
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Database,
                    "REINDEX could not repair the database", "Database.IntegrityUnrepaired");
            }

            // Reached both when problems remain after REINDEX and when REINDEX failed for a reason
            // other than a lock.
            return (false,
                "A problem was found in the database that could not be repaired automatically. " +
                "Please send your logs to support so we can help.");
        }

        /// <summary>
        /// Every non-"ok" line of PRAGMA integrity_check.
        /// </summary>
        private async Task<List<string>> ReadIntegrityCheckAsync()
        {
            // integrity_check returns one row per problem, or a single "ok" row when the file is
            // sound.
            var rows = await dbConnection.QueryScalarsAsync<string>("PRAGMA integrity_check");
            if (rows == null)
                return new List<string>();
            // Blank rows and "ok" (any case, surrounding spaces ignored) are dropped, so a sound
            // database yields an empty list.
            return rows
                .Where(r => !string.IsNullOrWhiteSpace(r))
                .Where(r => !string.Equals(r.Trim(), "ok", StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        /// <summary>
        /// Quote a SQLite identifier, doubling any embedded quote so a name can
        /// never terminate the literal.
        /// </summary>
        private static string Quote(string identifier)
            => "\"" + identifier.Replace("\"", "\"\"") + "\"";

        /// <summary>Delete a file, swallowing any failure.</summary>
        private static void TryDelete(string path)
        {
            // Checking File.Exists first avoids throwing on a missing file; any other failure,
            // such as the file being in use, is swallowed.
            try { if (File.Exists(path)) File.Delete(path); }
            catch { /* best-effort cleanup only */ }
        }

        /// <summary>
        /// Builds a new sibling path that neither a finished file nor its ".partial" working copy
        /// already occupies.
        /// </summary>
        private static string BuildRebuildTargetPath(string dbPath)
        {
            string dir = System.IO.Path.GetDirectoryName(dbPath) ?? string.Empty;
            string name = System.IO.Path.GetFileNameWithoutExtension(dbPath);
            string ext = System.IO.Path.GetExtension(dbPath);
            // An extension-less database name still gets ".db", so the rebuilt file keeps a
            // recognizable extension.
            if (string.IsNullOrEmpty(ext)) ext = ".db";

            // Minute resolution, so two rebuilds in the same minute collide and fall through to
            // the numbered loop below.
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmm");
            string target = System.IO.Path.Combine(dir, $"{name}-rebuilt-{stamp}{ext}");
            int suffix = 2;
            // For "kits.db", the first candidate is "kits-rebuilt-{stamp}.db"; if it or its
            // ".partial" exists, the loop tries "-2", then "-3", and so on until both are free.
            while (File.Exists(target) || File.Exists(target + ".partial"))
            {
                target = System.IO.Path.Combine(dir, $"{name}-rebuilt-{stamp}-{suffix}{ext}");
                suffix++;
            }
            return target;
        }

        /// <summary>
        /// Open ExportDir\&lt;databaseName&gt; for maintenance, without running
        /// any migration. The file must already exist.
        /// </summary>
        public async Task<bool> OpenWithoutMigrationAsync(string databaseName)
        {
            // dbName is updated before the existence check, so it holds the requested name even
            // when the open is refused.
            dbName = databaseName;
            string dbPath = System.IO.Path.Combine(ExportDir ?? string.Empty, databaseName ?? string.Empty)
                .Replace("file://", string.Empty);

            // The open flags below omit Create, and this check refuses early with a Missing error
            // entry and no connection change.
            if (!File.Exists(dbPath))
            {
                ErrorMessages.Add($"DB_ERROR|Missing|{dbPath}|The database file does not exist.");
                AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Database,
                    "Maintenance open refused — file does not exist: " + dbPath,
                    "Database.OpenWithoutMigration.Missing");
                return false;
            }

            try
            {
                // Held for the whole check-and-replace so a concurrent StartDB or CloseDB cannot
                // swap the connection midway.
                lock (_dbLock)
                {
                    // Reuse rule shared with StartDB: an open connection to the exact same path
                    // string is kept as it is.
                    if (dbConnection != null && !string.IsNullOrEmpty(dbConnection.DatabasePath)
                        && dbConnection.DatabasePath == dbPath)
                        return true;

                    // The previous connection, if any, is replaced without being closed here.
                    dbConnection = new SQLiteAsyncConnection(
                        DatabaseCore.SqliteConnections.For(
                            dbPath,
                            SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.FullMutex,
                            true));
                    // Blocking wait because C# does not allow await inside a lock block; SQLite
                    // then retries a locked file for up to 30 seconds before reporting busy.
                    dbConnection.SetBusyTimeoutAsync(TimeSpan.FromSeconds(30)).GetAwaiter().GetResult();
                    dbConnection.TimeExecution = false;
                }
                // The work is already done synchronously under the lock; this just yields the
                // result as an awaited task.
                return await System.Threading.Tasks.Task.FromResult(true);
            }
            catch (System.OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Database,
                    "Could not open the database for maintenance", "Database.OpenWithoutMigration");
                ErrorMessages.Add($"DB_ERROR|Connection|{dbPath}|Database connection failed: {ex.Message}");
                return false;
            }
        }

        #region BMI DATABASE
        /// <summary>
        /// Closes and reopens around a VACUUM, which rewrites the whole file. Any failure other
        /// than cancellation is logged and not rethrown, so callers learn nothing from the return.
        /// </summary>
        public async Task RefreshDB()
        {
            try {
                await ResetDB();
                // Runs on the connection that the first ResetDB just opened.
                await dbConnection.ExecuteAsync("PRAGMA writable_schema=ON;");
                await dbConnection.ExecuteAsync("VACUUM;");
                // A second reset so later work uses a fresh handle on the vacuumed file.
                await ResetDB();
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Database, ex.Message, "DatabaseOperation");
            }
        }
        /// <summary>
        /// Forces a new handle: CloseDB nulls dbConnection, so StartDB's same-path reuse check
        /// cannot keep the old one.
        /// </summary>
        public async Task<bool> ResetDB()
        {
            await CloseDB(); 
            return await StartDB();
        }
        /// <summary>
        /// Runs caller-supplied SQL text as-is and maps the rows onto T.
        /// </summary>
        public async Task<List<T>> GdatQueryAsync<T>(string sql) where T: new()
        {
            // StartDB keeps an existing connection to the same file, so this is cheap when the
            // database is already open; its result is not checked here.
            await StartDB();
            return await dbConnection.QueryAsync<T>(sql);
        }

        #endregion

        #region CENTROMIC

        /// <summary>
        /// Returns one CB_Match per MatchID found, in the order of MatchIDs, each carrying its
        /// segment rows in Chromo. An unrecognized company or an ID with no row adds nothing.
        /// </summary>
        public async Task<List<CB_Match>> GetCBMatches(string company, List<string> MatchIDs)
        {
            List<CB_Match> matches = new List<CB_Match>();
            // Two queries per ID, so the cost grows linearly with the list; an empty list returns
            // an empty result.
            foreach (string MatchID in MatchIDs)
            {
                // Only two company keys are recognized, each reading from its own pair of match
                // and segment tables with column aliases mapped to CB_Match and CB_Chromo.
                switch (company)
                {
                    case "FTDNA":
                        var fmatches = await dbConnection.QueryAsync<CB_Match>("select ekit1 as KitID, Name, TotalCM as SharedcM, familyTreeUrl as TreeURL " +
                                                                                                "from FTDNA_Matches2 " +
                                                                                                "where Id = ? limit 1", MatchID);
                        // The segment query runs only when the match row exists, so no list ever
                        // carries segments without a match.
                        if (fmatches != null && fmatches.Count > 0)
                        {
                            // Segments are found by joining on the match's kit pair, not by the
                            // segment table holding the match Id.
                            var fChromo = await dbConnection.QueryAsync<CB_Chromo>("select c.chromosome as Chromosome, c.cmfloat as cM, c.p1 as Start, c.p2 as End, c.snpsI as SNPs " +
                                                                                                                 "from FTDNA_Chromo2 c join FTDNA_Matches2 m on m.eKit1 = c.eKit1 and m.eKit2 = c.eKit2 " +
                                                                                                                 "where m.Id = ?", MatchID);
                            fmatches[0].Chromo = fChromo;
                            matches.Add(fmatches[0]);
                        }
                        break;
                    case "Gedmatch":
                        var gmatches = await dbConnection.QueryAsync<CB_Match>("select m.kita as KitID, k.name as Name, m.shared as SharedcM, '' as TreeURL " +
                                                                                                "from GM_Match m inner join GM_Kit k on m.kitb = k.kit_num " +
                                                                                                "where m.Id = ? limit 1", MatchID);
                        if (gmatches != null && gmatches.Count > 0)
                        {
                            var gChromo = await dbConnection.QueryAsync<CB_Chromo>("select s.chromosome as Chromosome, s.cm as cM, s.p1 as Start, s.p2 as End, s.snps as SNPs " +
                                                                                                                 "from GM_Segment s inner join GM_Match m on s.kita = m.kita and s.kitb = m.kitb " +
                                                                                                                 "where m.Id = ?", MatchID);
                            gmatches[0].Chromo = gChromo;
                            matches.Add(gmatches[0]);
                        }
                        break;
                }
            }
            // Never null; callers get an empty list when nothing matched.
            return matches;
        }

        /// <summary>
        /// Normalizes DNA_Kits.company values to their canonical vendor spellings.
        /// </summary>
        private async Task NormalizeDnaKitsCompanyNames()
        {
            try
            {
                // A legacy spelling is folded into one canonical name first; the loop below then
                // leaves those rows alone because they already equal the canonical value.
                await dbConnection.ExecuteAsync(
                    "UPDATE DNA_Kits SET company = 'Gedmatch' WHERE upper(company) = 'GENESIS'");

                (string Canonical, string Variant)[] canonicals =
                {
                    ("Ancestry", "ANCESTRY"),
                    ("FTDNA", "FTDNA"),
                    ("23andMe", "23ANDME"),
                    ("MyHeritage", "MYHERITAGE"),
                    ("Gedmatch", "GEDMATCH"),
                    ("LivingDNA", "LIVINGDNA"),
                    ("Genomelink", "GENOMELINK"),
                };

                // Each pair rewrites values that differ from the canonical spelling only by case,
                // such as an all-lowercase variant; the "<>" test skips rows already correct, so
                // repeated runs change nothing.
                foreach (var pair in canonicals)
                {
                    await dbConnection.ExecuteAsync(
                        "UPDATE DNA_Kits SET company = ? WHERE upper(company) = ? AND company <> ?",
                        pair.Canonical, pair.Variant, pair.Canonical);
                }
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Database,
                    "Error normalizing DNA_Kits.company values", "NormalizeDnaKitsCompanyNames");
            }
        }

        #endregion

        /// <summary>
        /// Classifies an initialization failure by message text, logs it with properties, and
        /// appends one UI entry in "TYPE|table|path|text" form to ErrorMessages.
        /// </summary>
        private void HandleDatabaseError(Exception ex, string tableType)
        {
            // Specific handling for database locking errors
            bool isDiskIoError = ex.Message.IndexOf("disk I/O error", StringComparison.OrdinalIgnoreCase) >= 0;
            // A message containing both phrases is classified as a disk I/O error, because that
            // branch is tested first below.
            bool isLockedError = ex.Message.IndexOf("database is locked", StringComparison.OrdinalIgnoreCase) >= 0;
            // Critical here means only these two message patterns; every other exception is logged
            // as a plain DB_ERROR.
            bool isCriticalError = isDiskIoError || isLockedError;

            string logMessage;
            string errorType;
            if (isDiskIoError)
            {
                logMessage = $"CRITICAL: SQLite disk I/O error initializing {tableType}";
                errorType = "DISK_IO_ERROR";
            }
            else if (isLockedError)
            {
                logMessage = $"CRITICAL: Database locked error initializing {tableType}";
                errorType = "DATABASE_LOCKED";
            }
            else
            {
                logMessage = $"Error initializing database ({tableType})";
                errorType = "DB_ERROR";
            }

            // The path falls back to "unknown" when no connection exists, for example when the
            // open itself failed.
            AppInsightsLogger.LogErrorWithProperties(ex, AppInsightsLogger.ServiceArea.Database, logMessage, new Dictionary<string, object>
            {
                { "ErrorType", errorType },
                { "TableType", tableType },
                { "DatabasePath", dbConnection?.DatabasePath ?? "unknown" },
                { "IsCriticalError", isCriticalError }
            }, "HandleDatabaseError");

            // Add detailed error message for UI
            if (isLockedError)
            {
                string lockedMessage = $"DATABASE_LOCKED|{tableType}|{dbConnection?.DatabasePath ?? "unknown"}|Database Locked: Another application is accessing the database.\n\n" +
                        $"Database location: {dbConnection?.DatabasePath ?? "unknown location"}\n\n" +
                        $"Solutions:\n" +
                        $"1. Close all other instances of DNAGedcom\n" +
                        $"2. Close any database browser tools (DB Browser for SQLite, etc.)\n" +
                        $"3. Restart your computer if the lock persists\n" +
                        $"4. Move the database to a local drive if on network storage";
                ErrorMessages.Add(lockedMessage);
            }
            else if (isDiskIoError)
            {
                ErrorMessages.Add($"DISK_IO_ERROR|{tableType}|{dbConnection?.DatabasePath ?? "unknown"}|Database Error: Cannot access database at {dbConnection?.DatabasePath ?? "unknown location"}.\n\n" +
                        $"The database file may be corrupt or locked.\n\n" +
                        $"Solutions:\n" +
                        $"1. Close all instances of DNAGedcom and try again\n" +
                        $"2. Delete the database file and let it recreate\n" +
                        $"3. Check if antivirus is blocking access\n" +
                        $"4. Ensure you have write permissions to the folder");
            }
            else
            {
                // Unlike the other two formats, the third field carries the exception message
                // rather than the database path.
                ErrorMessages.Add($"DB_ERROR|{tableType}|{ex.Message}|Database initialization error: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs synchronously under _dbLock, so it cannot interleave with StartDB or
        /// OpenWithoutMigrationAsync; a null connection makes it a no-op.
        /// </summary>
        public async Task CloseDB()
        {
            // Serialized with StartDB through _dbLock.
            lock (_dbLock)
            {
                if (dbConnection != null)
                {
                    try
                    {
                        // Best-effort PRAGMA optimize before closing; never blocks the close.
                        try
                        {
                            dbConnection.ExecuteAsync("PRAGMA optimize").GetAwaiter().GetResult();
                        }
                        catch { }

                        dbConnection.CloseAsync().GetAwaiter().GetResult();
                    }
                    catch (Exception ex)
                    {
                        AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Database, "Error closing database connection", "CloseDB");
                    }
                    finally
                    {
                        // Cleared in finally, so even a failed close leaves no half-closed handle
                        // and the next StartDB opens a new connection.
                        dbConnection = null;
                    }
                }
            }
        }
        /// <summary>
        /// Opens ExportDir\dbName, creating the file when absent, or keeps an existing connection
        /// to the same path. Returns false and records a Connection error entry on failure.
        /// </summary>
        public async Task<bool> StartDB()
        {
            // Unlike OpenWithoutMigrationAsync, this builds the path outside the try with no null
            // fallbacks, so ExportDir and dbName must both be set.
            string dbPath = System.IO.Path.Combine(ExportDir, dbName).Replace("file://", string.Empty);

            try
            {
                lock (_dbLock)
                {
                    // If dbConnection is already bound to this file, keep it.
                    if (dbConnection != null && !string.IsNullOrEmpty(dbConnection.DatabasePath)
                        && dbConnection.DatabasePath == dbPath)
                    {
                        return true;
                    }

                    // Create is included here, unlike the maintenance open, so a missing file
                    // becomes a new empty database.
                    dbConnection = new SQLiteAsyncConnection(
                        DatabaseCore.SqliteConnections.For(
                            dbPath,
                            SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex,
                            true));
                    // Same pattern as the maintenance open: a blocking wait inside the lock, and a
                    // 30-second busy timeout before SQLite reports a lock.
                    dbConnection.SetBusyTimeoutAsync(TimeSpan.FromSeconds(30)).GetAwaiter().GetResult();
                    dbConnection.TimeExecution = false;  // Disable performance tracking for better performance
                }

                return true;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Log detailed error information about the database connection issue
                AppInsightsLogger.LogErrorWithProperties(ex, AppInsightsLogger.ServiceArea.Database, "Database initialization failed - could not open database connection", new Dictionary<string, object>
                {
                    { "DatabasePath", dbConnection?.DatabasePath ?? Path.Combine(ExportDir, dbName) },
                    { "ExportDir", ExportDir },
                    { "DatabaseName", dbName }
                }, "InitDB_Connection");

                // Add detailed error message about database connection failure
                ErrorMessages.Add($"DB_ERROR|Connection|{dbPath}|Database connection failed: {ex.Message}");
                // The failure is reported only through the return value and ErrorMessages; the
                // exception does not propagate.
                return false;
            }
        }
        /// <summary>
        /// Runs one migration step so that a failing step is logged as a warning and the following
        /// steps still run; only cancellation propagates.
        /// </summary>
        protected async Task TryMigrationStep(string step, Func<Task> op)
        {
            try { await op(); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Database,
                    $"DB migration step failed (continuing): {step} — {ex.Message}", "InitDB.MigrationStep");
            }
        }

        /// <summary>
        /// Logs a warning when the database sits in a cloud-synced folder or on a
        /// network share. Advisory only: it never moves the database.
        /// </summary>
        private void WarnIfRiskyDatabaseLocation()
        {
            try
            {
                string dbPath = System.IO.Path.Combine(ExportDir ?? string.Empty,
                                                       dbName ?? string.Empty);
                // Lower-cased once, so the substring tests below match folder names in any case.
                string p = dbPath.ToLowerInvariant();

                string where = null;
                // The first match wins in this order; the UNC test uses the original path and
                // fires only when no sync-folder name matched.
                if (p.IndexOf("onedrive", StringComparison.Ordinal) >= 0)       where = "OneDrive";
                else if (p.IndexOf("dropbox", StringComparison.Ordinal) >= 0)   where = "Dropbox";
                else if (p.IndexOf("google drive", StringComparison.Ordinal) >= 0
                      || p.IndexOf("googledrive", StringComparison.Ordinal) >= 0) where = "Google Drive";
                else if (p.IndexOf("icloud", StringComparison.Ordinal) >= 0)    where = "iCloud";
                else if (dbPath.StartsWith("\\\\", StringComparison.Ordinal))   where = "network share (UNC)";

                // Only a log warning is written; nothing is added to ErrorMessages, and startup
                // continues.
                if (where != null)
                {
                    AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Database,
                        "Database is on a cloud-synced/network location (" + where + "); " +
                        "this can interrupt SQLite writes and corrupt schema migrations. " +
                        "Path: " + dbPath, "InitDB.RiskyDbLocation");
                }
            }
            catch { /* advisory only — never block startup on a path check */ }
        }

        /// <summary>
        /// Create a UNIQUE index on a table so duplicate inserts become SQL errors,
        /// and stop accumulating duplicate rows on existing databases.
        ///
        /// Idempotent and best-effort: skips when the table is missing, too large or
        /// the index already exists, deduplicates pre-existing rows by keeping the
        /// SMALLEST rowid, and never throws.
        ///
        /// coalesceColumns: before deleting duplicates, each blank column listed here
        /// is filled from the first non-blank value any duplicate in the set holds.
        /// </summary>
        private async Task EnsureUniqueIndexAsync(string table, string[] keyColumns, string uniqueIndexName, string[] indexesToDrop, string[] coalesceColumns = null)
        {
            // Every path ends in a return or the catch, so a failure here cannot stop the caller's
            // startup sequence.
            try
            {
                // Already present?
                int exists = await dbConnection.ExecuteScalarAsync<int>(
                    "SELECT count(*) FROM sqlite_master WHERE type='index' AND name=? AND sql LIKE '%UNIQUE%'", uniqueIndexName);
                // An index of this name counts as present only when its SQL text contains UNIQUE.
                if (exists > 0) return;

                // Table missing or not created yet.
                int tableExists = await dbConnection.ExecuteScalarAsync<int>(
                    "SELECT count(*) FROM sqlite_master WHERE type='table' AND name=?", table);
                // Returns quietly so the method can run before the table has been created.
                if (tableExists == 0) return;

                // Key columns are spliced into the SQL as written, so they must be valid column
                // names of the table.
                string cols = string.Join(", ", keyColumns);
                // For keys (A, B) on table T this yields "s.A = T.A AND s.B = T.B", correlating
                // the alias s with the outer row. With "=", rows whose key holds NULL never match
                // each other, so they are kept; SQLite's UNIQUE index also treats NULLs as
                // distinct, so it can still be built.
                string keyMatch = string.Join(" AND ", keyColumns.Select(k => "s." + k + " = " + table + "." + k));

                // Size guard: count at most cap+1 rows in a LIMITed subquery so the
                // check stays bounded; above the cap the UNIQUE index is skipped.
                int rowCount = await dbConnection.ExecuteScalarAsync<int>(
                    $"SELECT count(*) FROM (SELECT 1 FROM {table} LIMIT {UniqueIndexMaxTableRows + 1})");
                // The inner LIMIT stops the count at cap+1, so a table of 9,000,000 rows reads as
                // 5,000,001 and is skipped.
                if (rowCount > UniqueIndexMaxTableRows)
                {
                    AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Database,
                        $"Skipping UNIQUE index on {table}: more than {UniqueIndexMaxTableRows} rows. " +
                        $"Duplicates will keep accumulating on this database, but startup is not delayed.",
                        "InitDB.UniqueIndexSkippedLarge");
                    return;
                }

                // Remove duplicate rows, keeping the SMALLEST rowid.
                // Count first so the eviction is visible in the log.
                int dupRows = await dbConnection.ExecuteScalarAsync<int>(
                    $"SELECT ifnull(sum(c - 1), 0) FROM (SELECT count(*) AS c FROM {table} GROUP BY {cols} HAVING count(*) > 1)");
                // dupRows counts surplus rows per key group: groups of 3 and 2 give (3-1)+(2-1)=3.
                if (dupRows > 0)
                {
                    AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Database,
                        $"Deduplicating {table} on ({cols}) — removing {dupRows} duplicate row(s) before adding a UNIQUE index",
                        "InitDB.DedupeBeforeUnique");

                    // The merge must run before the DELETE, otherwise values held only by the rows
                    // about to be removed would be lost.
                    if (coalesceColumns != null && coalesceColumns.Length > 0)
                    {
                        // Fill each blank preserved column from the first non-blank
                        // value any duplicate in the key group holds.
                        string setList = string.Join(", ", coalesceColumns.Select(c =>
                            c + " = COALESCE(NULLIF(" + table + "." + c + ", ''), " +
                            "(SELECT NULLIF(s." + c + ", '') FROM " + table + " s WHERE " + keyMatch +
                            " AND NULLIF(s." + c + ", '') IS NOT NULL LIMIT 1), " + table + "." + c + ")"));
                        // Only rows that have at least one other row with the same key are
                        // updated. Example: rowids 4 (note blank) and 9 (note "x") share a key, so
                        // rowid 4 gets "x" here and rowid 9 is then deleted.
                        await dbConnection.ExecuteAsync($"UPDATE {table} SET {setList} " +
                            $"WHERE EXISTS (SELECT 1 FROM {table} s WHERE {keyMatch} AND s.rowid <> {table}.rowid)");
                    }

                    // A row is deleted when some other row with its key has a smaller rowid, so
                    // each group keeps only its smallest rowid.
                    await dbConnection.ExecuteAsync(
                        $"DELETE FROM {table} WHERE EXISTS (SELECT 1 FROM {table} s WHERE {keyMatch} AND s.rowid < {table}.rowid)");
                }

                // Drop the old non-unique indexes, then create the UNIQUE one.
                foreach (var oldIdx in indexesToDrop)
                    await dbConnection.ExecuteAsync($"DROP INDEX IF EXISTS \"{oldIdx}\"");
                // If duplicates still remain, creating the index fails and the catch logs the
                // error; rows deleted above stay deleted because the steps are separate
                // statements.
                await dbConnection.ExecuteAsync(
                    $"CREATE UNIQUE INDEX IF NOT EXISTS \"{uniqueIndexName}\" ON {table} ({cols})");

                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Database,
                    $"{table}: UNIQUE index {uniqueIndexName} on ({cols}) is in place; {dupRows} duplicate row(s) removed",
                    "InitDB.UniqueIndexReady");
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Swallowed on purpose: the method is documented as never throwing, so startup
                // proceeds without the index.
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Database,
                    $"Could not add UNIQUE index {uniqueIndexName} on {table} — leaving existing schema untouched",
                    "InitDB.EnsureUniqueIndex");
            }
        }

        /// <summary>
        /// Returns the critical tables/columns (from CriticalSchema) that are absent from the database.
        /// Checks sqlite_master for each table and pragma_table_info for each declared column.
        /// </summary>
        private async Task<List<string>> GetMissingCriticalSchema()
        {
            // Entries are table names for absent tables and "Table.column" for absent columns; an
            // empty list means the schema is complete.
            var missing = new List<string>();
            foreach (var entry in CriticalSchema)
            {
                int tableCount = await dbConnection.ExecuteScalarAsync<int>(
                    "SELECT count(*) FROM sqlite_master WHERE type='table' AND name=?", entry.Table);
                // A missing table skips its column checks, so it is reported once rather than once
                // per column.
                if (tableCount <= 0)
                {
                    missing.Add(entry.Table);
                    continue;
                }
                // Table exists — verify every critical column is present.
                // pragma_table_info must be interpolated (it takes no bind parameter).
                foreach (var col in entry.Columns)
                {
                    // The table name goes into the SQL text while the column name is bound, so the
                    // entry's table name must not contain a single quote.
                    int colCount = await dbConnection.ExecuteScalarAsync<int>(
                        $"SELECT count(*) FROM pragma_table_info('{entry.Table}') WHERE name=?", col);
                    if (colCount <= 0)
                        missing.Add($"{entry.Table}.{col}");
                }
            }
            return missing;
        }

        /// <summary>
        /// Integrity gate: confirms the critical schema exists, and if not, reopens
        /// the connection and re-runs every fix handler once.
        /// Returns false only when a required object is still missing after the
        /// repair attempt; returns true when healthy OR when the check itself
        /// could not run.
        /// </summary>
        private async Task<bool> VerifyAndRepairSchema()
        {
            // Returns false in one case only: schema still missing after a full repair pass that
            // could be re-verified.
            List<string> missing;
            try
            {
                missing = await GetMissingCriticalSchema();
            }
            catch (Exception ex)
            {
                // The check itself died — not a schema problem. Do not block startup.
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Database,
                    "Schema verification query failed; skipping integrity gate", "InitDB.SchemaVerify");
                // A failing query counts as healthy so that a broken check cannot block startup.
                return true;
            }

            // The common path: nothing is missing, so no reset or repair runs.
            if (missing.Count == 0)
                return true;

            AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Database,
                $"Critical schema missing after init ({string.Join(", ", missing)}); reopening connection and repairing",
                "InitDB.SchemaRepair");

            // Reopen the connection so the repairs run on a clean handle.
            try { await ResetDB(); }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Database,
                    "Schema repair could not reopen the database connection", "InitDB.SchemaRepair");
            }

            // Re-run every fix handler once more. A handler that throws is logged
            // as a warning and skipped.
            foreach (var entry in CriticalSchema)
            {
                // Every entry's Fix runs, including those whose schema was present, with the
                // connection that ResetDB has just reopened.
                try { await entry.Fix(dbConnection); }
                catch (Exception ex)
                {
                    AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Database,
                        $"Schema repair step failed (continuing): {entry.Table} — {ex.Message}",
                        "InitDB.SchemaRepair");
                }
            }

            // Re-verify after the repair attempt.
            try { missing = await GetMissingCriticalSchema(); }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Database,
                    "Schema re-verification query failed after repair", "InitDB.SchemaVerify");
                // As with the first check, an unverifiable repair does not block startup.
                return true;
            }

            // Re-run after the repair, so success means every entry's table and columns were found
            // on a fresh read.
            if (missing.Count == 0)
            {
                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Database,
                    "Schema repair succeeded — all critical tables/columns present", "InitDB.SchemaRepair");
                return true;
            }

            string missingList = string.Join(", ", missing);
            AppInsightsLogger.LogErrorWithProperties(
                new Exception("Critical schema still missing after repair: " + missingList),
                AppInsightsLogger.ServiceArea.Database,
                "Database schema incomplete after repair — blocking startup to avoid gathers against a broken schema",
                new Dictionary<string, object>
                {
                    ["MissingSchema"] = missingList,
                    ["DatabasePath"] = dbConnection?.DatabasePath ?? "unknown"
                }, "InitDB.SchemaRepair");

            // Uses the SCHEMA_INCOMPLETE type with the same "TYPE|table|path|text" layout as
            // HandleDatabaseError, so the UI can parse it the same way.
            ErrorMessages.Add($"SCHEMA_INCOMPLETE|Schema|{dbConnection?.DatabasePath ?? "unknown"}|Database upgrade did not complete (missing: {missingList}).\n\n" +
                              $"Database location: {dbConnection?.DatabasePath ?? "unknown location"}\n\n" +
                              $"This usually happens when the database is on a cloud-synced or network drive (OneDrive, Dropbox, Google Drive) that interrupted the upgrade.\n\n" +
                              $"Solutions:\n1. Close all instances of DNAGedcom and restart\n2. Pause file syncing on the database folder, then restart\n3. Move the database to a local drive (not a synced/network folder)");
            // The only false return: the caller is expected to stop rather than gather data
            // against an incomplete schema.
            return false;
        }
    }
}
