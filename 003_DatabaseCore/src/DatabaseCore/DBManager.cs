/*
 * Opens the named SQLite database and gets it ready for use, optionally creating or upgrading
 * every table and index and running one-off data migrations. InitDB first calls ResetDB, because
 * every later step goes through dbConnection. When init is true, it probes for a write lock held
 * elsewhere and then builds the schema in sections, one per table group, each with its own try
 * block. A failure in one section is handed to HandleDatabaseError and the later sections still
 * run, while OperationCanceledException is always rethrown. Problems are reported as a false
 * result, with pipe-separated entries added to ErrorMessages. The schema check at the end runs at
 * most once per database path per session, unless init forces it again.
 */
using SQLite;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AlnoTro.Logging;
using Newtonsoft.Json;

namespace DatabaseCore
{
    public partial class DBManager
    {
        /// <summary>
        /// Create tables and indexes if they don't exist
        /// </summary>
        /// <returns></returns>
        public async Task<bool> InitDB(string dbName, bool init = false)
        {
            // Stored on the instance before anything else so that later steps can read it: the
            // DBAncestry copy below takes it, and the schema cache key falls back to it when there
            // is no connection path.
            this.dbName = dbName;

            // The outer try turns a missing directory or any other unexpected exception into a
            // false result; cancellation is rethrown instead.
            try
            {
                // Ensure DB is available for initialization/updates
                if (!await ResetDB())
                    return false;

                // Probe for a lock held by another application before initializing
                if (init)
                {
                    // Lock probe. If another process holds a write lock, BEGIN IMMEDIATE waits up
                    // to the short busy timeout and then throws, so the caller gets a clear
                    // "locked" error instead of half-built tables.
                    try
                    {
                        // A short 3 second timeout keeps the probe from stalling start-up when the
                        // database is held elsewhere.
                        await dbConnection.SetBusyTimeoutAsync(TimeSpan.FromSeconds(3));
                        // In SQLite, BEGIN IMMEDIATE takes the write (RESERVED) lock at once, so
                        // it fails if another connection is already writing.
                        await dbConnection.ExecuteAsync("BEGIN IMMEDIATE");
                        // Nothing was written, so rolling back only releases the lock that the
                        // probe just took.
                        await dbConnection.ExecuteAsync("ROLLBACK");
                        // After a successful probe, the longer 30 second busy timeout is set for
                        // normal work.
                        await dbConnection.SetBusyTimeoutAsync(TimeSpan.FromSeconds(30));
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        // The exception is logged for diagnostics, and a message the user can act
                        // on is queued below.
                        AppInsightsLogger.LogError(
                            ex,
                            AppInsightsLogger.ServiceArea.Database,
                            "Database is locked by another application — cannot initialize",
                            "InitDB.LockProbe");
                        // Entries follow the layout CODE|source|path|text, the same layout as the
                        // DB_ERROR entry in the outer catch, so whatever reads ErrorMessages can
                        // split them on '|'. The database path is filled in twice: once as a field
                        // and once inside the readable text.
                        ErrorMessages.Add(
                            "DATABASE_LOCKED|LockProbe|" + (dbConnection?.DatabasePath ?? "unknown") + "|" +
                            "Database is locked by another application.\n\n" +
                            "Database location: " + (dbConnection?.DatabasePath ?? "unknown location") + "\n\n" +
                            "Please close any database browser tools or other instances of DNAGedcom, then restart.");
                        // Returns before any schema work, so no table is created while the lock is
                        // held elsewhere.
                        return false;
                    }
                }

                // Everything from here to the end of this block runs only on an explicit init.
                // Plain calls skip to the schema check.
                if (init)
                {
                    // Warn if this DB lives in a location that path-length-limit tools can't reach.
                    this.WarnIfRiskyDatabaseLocation();

                    // General section. Each step is passed as a lambda, with a label, to
                    // TryMigrationStep and awaited in turn.
                    try
                    {
                        // CreateTableAsync and CreateIndexAsync in sqlite-net use IF NOT EXISTS,
                        // so running them again on an existing database leaves the existing
                        // objects in place.
                        await TryMigrationStep("DNA_Login", () => dbConnection.CreateTableAsync<DNA_Login>());
                        // The unique index on (company, username) allows one row for each such
                        // pair in DNA_Login.
                        await TryMigrationStep("IDX_DNA_Login", () => dbConnection.CreateIndexAsync(indexName: "IDX_DNA_Login", tableName: "DNA_Login", columnNames: new[] { "company", "username" }, unique: true));

                        // DNA_Kits is keyed the same way, with a unique index on (company, guid).
                        await TryMigrationStep("DNA_Kits", () => dbConnection.CreateTableAsync<DNA_Kits>());
                        await TryMigrationStep("IDX_DNA_Kits", () => dbConnection.CreateIndexAsync(indexName: "IDX_DNA_Kits", tableName: "DNA_Kits", columnNames: new[] { "company", "guid" }, unique: true));

                        // Drop the legacy DNA_KitSummary table that still has a SummaryKey column
                        await TryMigrationStep("DNA_KitSummary_DropLegacy", async () =>
                        {
                            try
                            {
                                // GetTableInfoAsync returns an empty list when the table does not
                                // exist, so a new database skips the drop.
                                var cols = await dbConnection.GetTableInfoAsync("DNA_KitSummary");
                                // The table is dropped only when the old SummaryKey column is
                                // present. This has to happen before
                                // CreateTableAsync<DNA_KitSummary> below; otherwise IF NOT EXISTS
                                // would keep the old layout.
                                if (cols.Any() && cols.Any(c => c.Name == "SummaryKey"))
                                    await dbConnection.ExecuteAsync("DROP TABLE IF EXISTS DNA_KitSummary");
                            }
                            catch { /* best effort */ }
                        });

                        // Retag historical DNA_Kits.company values to their canonical form.
                        await TryMigrationStep("NormalizeDnaKitsCompanyNames",
                            () => NormalizeDnaKitsCompanyNames());

                        // Runs after the legacy drop, so a table without SummaryKey gets created
                        // fresh here.
                        await TryMigrationStep("DNA_KitSummary", () => dbConnection.CreateTableAsync<DNA_KitSummary>());
                        await TryMigrationStep("IDX_DNA_KitSummary_Company", () => dbConnection.CreateIndexAsync(indexName: "IDX_DNA_KitSummary_Company", tableName: "DNA_KitSummary", columnNames: new[] { "Company" }));

                        // The index on (dk_id, start_time) supports lookups of DNA_Process rows by
                        // dk_id, ordered by start time.
                        await TryMigrationStep("DNA_Process", () => dbConnection.CreateTableAsync<DNA_Process>());
                        await TryMigrationStep("IDX_DNA_Process", () => dbConnection.CreateIndexAsync(indexName: "IDX_DNA_Process", tableName: "DNA_Process", columnNames: new[] { "dk_id", "start_time" }));

                        // Settings must exist, with its unique key index, before the DGVer check
                        // further down. That check uses REPLACE INTO, which relies on this unique
                        // key to overwrite rather than add a row.
                        await TryMigrationStep("Settings", () => dbConnection.CreateTableAsync<Settings>());
                        // The unique index on key means that a REPLACE on the same key deletes the
                        // old row and inserts the new one.
                        await TryMigrationStep("IDX_Settings", () => dbConnection.CreateIndexAsync(indexName: "IDX_Settings", tableName: "Settings", columnNames: new[] { "key" }, unique: true));

                        await TryMigrationStep("DNA_Tag", () => dbConnection.CreateTableAsync<DNA_Tag>());
                        // Dropping and then creating the index makes it always end up with the
                        // four listed columns. A plain create with IF NOT EXISTS would keep any
                        // older index of the same name unchanged.
                        await TryMigrationStep("IDX_DNA_Tag", async () =>
                        {
                            // Errors from the drop are ignored so that the create still runs.
                            try { await dbConnection.ExecuteAsync("DROP INDEX IF EXISTS IDX_DNA_Tag"); } catch { }
                            await dbConnection.CreateIndexAsync(indexName: "IDX_DNA_Tag", tableName: "DNA_Tag", columnNames: new[] { "company", "matchguid", "testguid", "name" });
                        });

                        // Logged after the last general step. If an exception escapes a step, this
                        // line is skipped and the catch below runs instead.
                        AppInsightsLogger.LogInfo(
                            AppInsightsLogger.ServiceArea.Database,
                            "Database init completed: General",
                            "InitDB.SectionComplete");
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        // The section tag passed here names the block that failed. Execution then
                        // continues with the next section.
                        this.HandleDatabaseError(ex, "kits");
                    }

                    // DG section. These statements are not wrapped one by one, so the first one
                    // that throws skips the rest of this block.
                    try
                    {
                        // Six tables are created before any index, because each CreateIndexAsync
                        // below names a table that must already exist.
                        await dbConnection.CreateTableAsync<DGIndividual>();
                        await dbConnection.CreateTableAsync<DGTree>();
                        await dbConnection.CreateTableAsync<Kit_TreeAssignment>();
                        await dbConnection.CreateTableAsync<Match_TreeOverride>();
                        await dbConnection.CreateTableAsync<Computed_CommonAncestors>();
                        await dbConnection.CreateTableAsync<Computed_AncestorStatus>();
                        // DGIndividual is indexed by source combined with match, person, father
                        // and mother ids, so lookups on each of these pairs can use an index.
                        await dbConnection.CreateIndexAsync("IDX_DGIndividualTM", "DGIndividual", new string[] { "treeid", "matchid" });
                        await dbConnection.CreateIndexAsync("IDX_DGIndividualSM", "DGIndividual", new string[] { "source", "matchid" });
                        await dbConnection.CreateIndexAsync("IDX_DGIndividualSP", "DGIndividual", new string[] { "source", "personId" });
                        await dbConnection.CreateIndexAsync("IDX_DGIndividualSF", "DGIndividual", new string[] { "source", "fatherId" });
                        await dbConnection.CreateIndexAsync("IDX_DGIndividualSMo", "DGIndividual", new string[] { "source", "motherId" });
                        // Called with positional arguments: index name, table, columns.
                        await dbConnection.CreateIndexAsync("IDX_DGTreeID", "DGTree", new string[] { "Id" });
                        await dbConnection.CreateIndexAsync("IDX_DGTreeSource", "DGTree", new string[] { "source" });
                        await dbConnection.CreateIndexAsync("IDX_DGTree_MatchSource", "DGTree", new string[] { "matchID", "source" });
                        await dbConnection.CreateIndexAsync("IDX_DGTree_TreeId", "DGTree", new string[] { "treeid" });

                        AppInsightsLogger.LogInfo(
                            AppInsightsLogger.ServiceArea.Database,
                            "Database init completed: DG",
                            "InitDB.SectionComplete");
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        this.HandleDatabaseError(ex, "DG");
                    }

                    // Ancestry section. Its tables are handled by a separate DBAncestry object
                    // rather than through dbConnection.
                    try
                    {
                        // The new DBAncestry instance gets the same ExportDir and dbName, so it
                        // works on the same database file.
                        var dba = new DBAncestry();
                        dba.ExportDir = ExportDir;
                        dba.dbName = this.dbName;
                        // StartDB is awaited before the create and init calls, which run in that
                        // order.
                        await dba.StartDB();
                        await dba.AncestryCreateDB();

                        if (init)
                            await dba.AncestryInitDB();

                        AppInsightsLogger.LogInfo(
                            AppInsightsLogger.ServiceArea.Database,
                            "Database init completed: Ancestry",
                            "InitDB.SectionComplete");
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        this.HandleDatabaseError(ex, "Ancestry");
                    }

                    // FTDNA_ section. As in the DG block, one failing statement ends the whole
                    // block.
                    try
                    {
                        // FTDNA_Kit is created without an index.
                        await dbConnection.CreateTableAsync<FTDNA_Kit>();
                        await dbConnection.CreateTableAsync<FTDNA_Matches2>();
                        // FTDNA_Matches2 gets separate indexes on eKit1 and on eKit2, so a kit can
                        // be looked up from either side of a match.
                        await dbConnection.CreateIndexAsync(indexName: "IDX_FTDNA_Matches", tableName: "FTDNA_Matches2", columnNames: new[] { "eKit1" });
                        await dbConnection.CreateIndexAsync(indexName: "IDX_FTDNA_Matches2", tableName: "FTDNA_Matches2", columnNames: new[] { "eKit2" });

                        await dbConnection.CreateTableAsync<FTDNA_Chromo2>();
                        await dbConnection.CreateIndexAsync(indexName: "IDX_FTDNA_Chromo12", tableName: "FTDNA_Chromo2", columnNames: new[] { "eKit1" });
                        await dbConnection.CreateIndexAsync(indexName: "IDX_FTDNA_Chromo22", tableName: "FTDNA_Chromo2", columnNames: new[] { "eKit2" });
                        await dbConnection.CreateIndexAsync(indexName: "IDX_FTDNA_ChromoB2", tableName: "FTDNA_Chromo2", columnNames: new[] { "eKit1", "eKit2" });

                        await dbConnection.CreateTableAsync<FTDNA_ICW2>();
                        await dbConnection.CreateIndexAsync(indexName: "IDX_FTDNA_ICW_RR2", tableName: "FTDNA_ICW2", columnNames: new[] { "eKitKit", "eKitMatch1" });
                        await dbConnection.CreateIndexAsync(indexName: "IDX_FTDNA_ICW_RI2", tableName: "FTDNA_ICW2", columnNames: new[] { "eKitKit", "eKitMatch2" });

                        // This creates a non-unique index on the three ICW columns. The
                        // EnsureUniqueIndexAsync call below names this same index both as the
                        // index to drop and as the unique index to produce.
                        await dbConnection.CreateIndexAsync(indexName: "IDX_FTDNA_ICW_RRI2", tableName: "FTDNA_ICW2", columnNames: new[] { "eKitKit", "eKitMatch1", "eKitMatch2" });
                        await dbConnection.CreateIndexAsync(indexName: "IDX_FTDNA_ICW12", tableName: "FTDNA_ICW2", columnNames: new[] { "eKitKit" });
                        await dbConnection.CreateIndexAsync(indexName: "IDX_FTDNA_ICW22", tableName: "FTDNA_ICW2", columnNames: new[] { "eKitMatch1" });
                        await dbConnection.CreateIndexAsync(indexName: "IDX_FTDNA_ICW32", tableName: "FTDNA_ICW2", columnNames: new[] { "eKitMatch2" });
                        // Comes after all the FTDNA_ICW2 indexes have been created, so the listed
                        // index already exists when it is handed over for dropping.
                        await EnsureUniqueIndexAsync("FTDNA_ICW2", new[] { "eKitKit", "eKitMatch1", "eKitMatch2" }, uniqueIndexName: "IDX_FTDNA_ICW_RRI2", indexesToDrop: new[] { "IDX_FTDNA_ICW_RRI2" });

                        await dbConnection.CreateTableAsync<FTDNA_Tree>();
                        await dbConnection.CreateIndexAsync(indexName: "IDX_FTDNA_Tree", tableName: "FTDNA_Tree", columnNames: new[] { "personKitNum" });

                        AppInsightsLogger.LogInfo(
                            AppInsightsLogger.ServiceArea.Database,
                            "Database init completed: FTDNA",
                            "InitDB.SectionComplete");
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        this.HandleDatabaseError(ex, "FTDNA");
                    }

                    // MeAnd23W_ section, with its own try. An inner try around the version cleanup
                    // keeps a failure there from skipping the completion log.
                    try
                    {
                        await dbConnection.CreateTableAsync<MeAnd23W_Kit>();

                        await dbConnection.CreateTableAsync<MeAnd23W_Relatives>();
                        // The drop has to come before the create: with IF NOT EXISTS, an existing
                        // index of the same name would be left as it is.
                        await dbConnection.ExecuteAsync("DROP INDEX IF EXISTS IDX_MeAnd23W_Relatives"); // Temporary fix for duplicate index names
                        await dbConnection.CreateIndexAsync(indexName: "IDX_MeAnd23W_Relatives", tableName: "MeAnd23W_Relatives", columnNames: new[] { "psid", "ehid" });

                        await dbConnection.CreateTableAsync<MeAnd23W_Matches>();
                        await dbConnection.CreateIndexAsync(indexName: "IDX_MeAnd23W_Matches", tableName: "MeAnd23W_Matches", columnNames: new[] { "psid" });

                        await dbConnection.CreateTableAsync<MeAnd23W_FIANew>();
                        await dbConnection.CreateIndexAsync(indexName: "IDX_MeAnd23W_FIANews", tableName: "MeAnd23W_FIANew", columnNames: new[] { "shareId", "shareId1" });

                        await dbConnection.CreateTableAsync<MeAnd23W_Profiles>();

                        await dbConnection.CreateTableAsync<MeAnd23W_FamilyTree>();
                        await dbConnection.CreateIndexAsync(indexName: "IDX_MeAnd23W_FamilyTree", tableName: "MeAnd23W_FamilyTree", columnNames: new[] { "psid", "node_id" });

                        await dbConnection.CreateTableAsync<MeAnd23W_Shares>();
                        await dbConnection.CreateIndexAsync(indexName: "IDX_MeAnd23W_Shares", tableName: "MeAnd23W_Shares", columnNames: new[] { "psid", "guid" });

                        await dbConnection.CreateTableAsync<MeAnd23W_Haplo>();

                        await dbConnection.CreateTableAsync<MeAnd23W_ICW>();
                        // Indexes in both column orders, (id1, id2) and (id2, id1), let a pair be
                        // found whichever id is known.
                        await dbConnection.CreateIndexAsync(indexName: "IDX_MeAnd23W_ICW1", tableName: "MeAnd23W_ICW", columnNames: new[] { "id1", "id2" });
                        await dbConnection.CreateIndexAsync(indexName: "IDX_MeAnd23W_ICW2", tableName: "MeAnd23W_ICW", columnNames: new[] { "id2", "id1" });

                        await dbConnection.CreateTableAsync<MeAnd23W_Triag>();
                        await dbConnection.CreateIndexAsync(indexName: "IDX_MeAnd23W_Triag", tableName: "MeAnd23W_Triag", columnNames: new[] { "psid", "id1", "id2" });

                        await dbConnection.CreateTableAsync<MeAnd23W_AncestryCompSummary>();
                        await dbConnection.CreateIndexAsync(indexName: "IDX_MeAnd23W_AncCompSum", tableName: "MeAnd23W_AncestryCompSummary", columnNames: new[] { "psid", "threshold" });

                        await dbConnection.CreateTableAsync<MeAnd23W_AncestryCompSegments>();
                        await dbConnection.CreateIndexAsync(indexName: "IDX_MeAnd23W_AncCompSeg", tableName: "MeAnd23W_AncestryCompSegments", columnNames: new[] { "psid", "threshold" });

                        // Data cleanup that runs only on an explicit init.
                        if (init)
                        {
                            // Haplogroup columns holding the literal text 'True' or 'False' are
                            // set to null. Rows with real values are not touched.
                            await dbConnection.ExecuteAsync("update MeAnd23W_Relatives set MaternalHaplogroup=null, PaternalHaplogroup=null where MaternalHaplogroup='True' or MaternalHaplogroup='False' or PaternalHaplogroup='True' or PaternalHaplogroup='False'");
                        }

                        // Version-gated cleanup. Errors are handled inside this block, so the
                        // section still reaches its completion log.
                        try
                        {
                            // Reads the DGVer row from Settings. The unique key index means at
                            // most one row can match.
                            var oldest23Ver = await dbConnection.QueryAsync<Settings>("select * from Settings where key='DGVer'");
                            if (oldest23Ver.Count == 0 || oldest23Ver[0].val.CompareTo("3.1.3.4") <= 0)
                            {   // Delete DNA-Gedcom 3.1.5 FIANews records that conflicts with 3.1.7
                                await dbConnection.ExecuteAsync("delete from MeAnd23W_FIANew where substr(created_date,7,4)='2020' and substr(created_date,1,2) = '05' and substr(created_date,4,1)>= '1'");
                                // Depends on the unique index on Settings.key: REPLACE overwrites
                                // the existing DGVer row instead of adding a second one.
                                await dbConnection.ExecuteAsync("replace into Settings (key, val) values ('DGVer','3.1.3.7')");
                                }
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex)
                        {
                            this.HandleDatabaseError(ex, "23andMe");
                        }

                        // Reached even if the inner cleanup failed, because that failure was
                        // already handled.
                        AppInsightsLogger.LogInfo(
                            AppInsightsLogger.ServiceArea.Database,
                            "Database init completed: 23andMe",
                            "InitDB.SectionComplete");
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        // The inner block reports with the same section tag, so both kinds of
                        // failure show up under one label.
                        this.HandleDatabaseError(ex, "23andMe");
                    }

                    // GM_ section. Besides tables and indexes, it rebuilds GM_Kit when the table
                    // has an old layout.
                    try
                    {
                        // Index calls below use the name GM_MATCH. SQLite table names are
                        // case-insensitive, so this refers to the GM_Match table.
                        await dbConnection.CreateTableAsync<GM_Match>();
                        await dbConnection.CreateIndexAsync(indexName: "IDX_GM_MATCHKITa", tableName: "GM_MATCH", columnNames: new[] { "kita", "kitb" });
                        await dbConnection.CreateIndexAsync(indexName: "IDX_GM_MATCHKITb", tableName: "GM_MATCH", columnNames: new[] { "kitb", "kita" });
                        await dbConnection.CreateIndexAsync(indexName: "IDX_GM_MATCHKITs", tableName: "GM_MATCH", columnNames: new[] { "kita", "shared", "kitb" });

                        await dbConnection.CreateTableAsync<GM_Segment>();
                        await dbConnection.CreateIndexAsync(indexName: "IDX_GM_Segmenta", tableName: "GM_Segment", columnNames: new[] { "kita", "kitb" });
                        await dbConnection.CreateIndexAsync(indexName: "IDX_GM_Segmentb", tableName: "GM_Segment", columnNames: new[] { "kitb", "kita" });

                        await dbConnection.CreateTableAsync<GM_ICW>();
                        await dbConnection.CreateIndexAsync(indexName: "IDX_GM_ICWa", tableName: "GM_ICW", columnNames: new[] { "kita", "kitb" });
                        await dbConnection.CreateIndexAsync(indexName: "IDX_GM_ICWb", tableName: "GM_ICW", columnNames: new[] { "kitb", "kita" });
                        // As with FTDNA_ICW2, the non-unique IDX_GM_ICWa created just above is
                        // named both as the index to drop and as the unique index for (kita,
                        // kitb).
                        await EnsureUniqueIndexAsync("GM_ICW", new[] { "kita", "kitb" }, uniqueIndexName: "IDX_GM_ICWa", indexesToDrop: new[] { "IDX_GM_ICWa" });

                        // Migrate legacy GM_Kit that lacks an Id column (old key: kit_num text only).
                        // If detected, rename it to GM_Kit_legacy so CreateTableAsync<GM_Kit>() can
                        // build the new schema, then re-populate from the legacy data after the fact.
                        try
                        {
                            // sqlite_master holds one row per table, so the count is 1 if GM_Kit
                            // exists and 0 if it does not.
                            var legacyGmKitExistsCnt = await dbConnection.ExecuteScalarAsync<int>(
                                "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='GM_Kit'");
                            if (legacyGmKitExistsCnt > 0)
                            {
                                var hasIdCol = await dbConnection.ExecuteScalarAsync<int>(
                                    "SELECT count(*) FROM pragma_table_info('GM_Kit') WHERE name='Id'");
                                // Only the old layout is renamed. A table that already has Id is
                                // left for CreateTableAsync to keep.
                                if (hasIdCol == 0)
                                {
                                    AppInsightsLogger.LogInfo(
                                        AppInsightsLogger.ServiceArea.Database,
                                        "Rebuilding GM_Kit — legacy schema missing Id column",
                                        "InitDB.GMKitRebuild");
                                    // Clears any earlier GM_Kit_legacy first, so the rename below
                                    // has a free name.
                                    await dbConnection.ExecuteAsync("DROP TABLE IF EXISTS GM_Kit_legacy");
                                    // After the rename, the name GM_Kit is free, so the next
                                    // CreateTableAsync builds the new layout.
                                    await dbConnection.ExecuteAsync("ALTER TABLE GM_Kit RENAME TO GM_Kit_legacy");
                                }
                            }
                        }
                        catch (Exception gmMigrateEx)
                        {
                            // Detection failures are only logged. CreateTableAsync below still
                            // runs against whatever GM_Kit exists.
                            AppInsightsLogger.LogError(
                                gmMigrateEx,
                                AppInsightsLogger.ServiceArea.Database,
                                "Failed to detect/prepare GM_Kit legacy rebuild",
                                "InitDB.GMKitDetect");
                        }

                        // Creates the new layout when GM_Kit was renamed or has never existed.
                        // Otherwise IF NOT EXISTS keeps the current table.
                        await dbConnection.CreateTableAsync<GM_Kit>();
                        await dbConnection.CreateIndexAsync(indexName: "IDX_GM_KIT", tableName: "GM_Kit", columnNames: new[] { "kit_num" });
                        await dbConnection.CreateIndexAsync(indexName: "IDX_GM_Kit_WTNameID", tableName: "GM_Kit", columnNames: new[] { "WTNameID" });
                        // The coalesceColumns list names the descriptive columns passed along with
                        // the kit_num uniqueness request.
                        await EnsureUniqueIndexAsync("GM_Kit", new[] { "kit_num" }, uniqueIndexName: "IDX_GM_KIT", indexesToDrop: new[] { "IDX_GM_KIT" }, coalesceColumns: new[]
                        {"name", "sex", "email", "mtHaplo", "YHaplo", "WTNameID", "id_ged", "Source"});

                        // Restore legacy GM_Kit rows into the rebuilt table, then drop the _legacy
                        // table. INSERT OR IGNORE respects the UNIQUE(kit_num) constraint.
                        try
                        {
                            // Checked on every init, not just after a rename in this call, so a
                            // GM_Kit_legacy left behind by an earlier interrupted run is also
                            // copied.
                            var legacyRemain = await dbConnection.ExecuteScalarAsync<int>(
                                "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='GM_Kit_legacy'");
                            // When there is no GM_Kit_legacy table, nothing is copied and nothing
                            // is dropped.
                            if (legacyRemain > 0)
                            {
                                // Id is left out of both column lists, so the rebuilt table
                                // supplies Id for each copied row. The other fourteen named
                                // columns are copied in the same order.
                                await dbConnection.ExecuteAsync(
                                    "INSERT OR IGNORE INTO GM_Kit (kit_num, name, sex, WTId, WTNameID, email, id_ged, " +
                                    "mtHaplo, YHaplo, familyID, gedID, k2, kittype, Source) " +
                                    "SELECT kit_num, name, sex, WTId, WTNameID, email, id_ged, " +
                                    "mtHaplo, YHaplo, familyID, gedID, k2, kittype, Source FROM GM_Kit_legacy");
                                // The legacy table is dropped only after the copy succeeds. If the
                                // copy throws, the legacy data stays for the next init.
                                await dbConnection.ExecuteAsync("DROP TABLE GM_Kit_legacy");
                                AppInsightsLogger.LogInfo(
                                    AppInsightsLogger.ServiceArea.Database,
                                    "GM_Kit rebuild complete — data copied from legacy table",
                                    "InitDB.GMKitRebuildDone");
                            }
                        }
                        catch (Exception rebuildEx)
                        {
                            // Copy failures are logged and the section continues with the
                            // remaining GM_ tables.
                            AppInsightsLogger.LogError(
                                rebuildEx,
                                AppInsightsLogger.ServiceArea.Database,
                                "Failed to copy data after GM_Kit rebuild",
                                "InitDB.GMKitCopy");
                        }

                        // GM_CommonAncestor is indexed on the (kita, kitb) pair.
                        await dbConnection.CreateTableAsync<GM_CommonAncestor>();
                        await dbConnection.CreateIndexAsync(indexName: "IDX_GM_CA_kits", tableName: "GM_CommonAncestor", columnNames: new[] { "kita", "kitb" });

                        await dbConnection.CreateTableAsync<GM_CommonLocation>();
                        await dbConnection.CreateIndexAsync(indexName: "IDX_GM_CL_kita", tableName: "GM_CommonLocation", columnNames: new[] { "kita" });

                        await dbConnection.CreateTableAsync<GM_TriangulatedSegment>();
                        await dbConnection.CreateIndexAsync(indexName: "IDX_GM_TS_kits", tableName: "GM_TriangulatedSegment", columnNames: new[] { "kita", "kitb" });
                        await dbConnection.CreateIndexAsync(indexName: "IDX_GM_TS_cluster", tableName: "GM_TriangulatedSegment", columnNames: new[] { "kita", "cluster" });

                        // Data normalization that runs only on an explicit init.
                        if (init)
                        {
                            // Spaces are removed from kita, for example 'AB 12' becomes 'AB12',
                            // only in rows that contain a space. The next statement, though it is
                            // in this block, rewrites company in dna_kits.
                            await dbConnection.ExecuteAsync("update gm_segment set kita = replace(kita, ' ', '') where kita like '% %'");
                            // Migrate historical 'Genesis' rows to canonical 'Gedmatch' company name
                            await dbConnection.ExecuteAsync("update dna_kits set company='Gedmatch' where company='Genesis'");

                        }

                        // Reached only if every GM_ statement outside the inner try blocks
                        // succeeded.
                        AppInsightsLogger.LogInfo(
                            AppInsightsLogger.ServiceArea.Database,
                            "Database init completed: GEDmatch",
                            "InitDB.SectionComplete");
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        this.HandleDatabaseError(ex, "GEDmatch");
                    }

                    // LivingDNA_ section: three tables, all indexed by barcode.
                    try
                    {
                        await dbConnection.CreateTableAsync<LivingDNA_Matches>();
                        await dbConnection.CreateIndexAsync(indexName: "IDX_LivingDNA_Matches", tableName: "LivingDNA_Matches", columnNames: new[] { "barcode", "matchId" });
                        await dbConnection.CreateIndexAsync(indexName: "IDX_LivingDNA_Matches_rel", tableName: "LivingDNA_Matches", columnNames: new[] { "barcode", "rel_id" });

                        await dbConnection.CreateTableAsync<LivingDNA_Segments>();
                        await dbConnection.CreateIndexAsync(indexName: "IDX_LivingDNA_Segments", tableName: "LivingDNA_Segments", columnNames: new[] { "barcode", "rel_id" });

                        await dbConnection.CreateTableAsync<LivingDNA_Dashboard>();
                        await dbConnection.CreateIndexAsync(indexName: "IDX_LivingDNA_Dashboard", tableName: "LivingDNA_Dashboard", columnNames: new[] { "barcode" });

                        AppInsightsLogger.LogInfo(
                            AppInsightsLogger.ServiceArea.Database,
                            "Database init completed: LivingDNA",
                            "InitDB.SectionComplete");
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        this.HandleDatabaseError(ex, "LivingDNA");
                    }

                    // Genomelink tables
                    try
                    {
                        // The type is written with its namespace, DatabaseCore.Genomelink_Matches,
                        // and indexed by owner and user ids.
                        await dbConnection.CreateTableAsync<DatabaseCore.Genomelink_Matches>();
                        await dbConnection.CreateIndexAsync(indexName: "IDX_Genomelink_Matches", tableName: "Genomelink_Matches", columnNames: new[] { "ownerUserId", "userId" });

                        await dbConnection.CreateTableAsync<DatabaseCore.Genomelink_ICW>();
                        await dbConnection.CreateIndexAsync(indexName: "IDX_Genomelink_ICW", tableName: "Genomelink_ICW", columnNames: new[] { "ownerUserId", "matchUserId", "icwUserId" });

                        AppInsightsLogger.LogInfo(
                            AppInsightsLogger.ServiceArea.Database,
                            "Database init completed: Genomelink",
                            "InitDB.SectionComplete");
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        this.HandleDatabaseError(ex, "Genomelink");
                    }

                    // MH_ section. Several indexes here are unique, and in SQLite creating a
                    // unique index fails if the table already holds duplicate keys. That would
                    // throw and skip the rest of this block.
                    try
                    {
                        await dbConnection.CreateTableAsync<MH_Match>();
                        // Unique on guid, so each MH_Match guid can appear only once.
                        await dbConnection.CreateIndexAsync(indexName: "IDX_MH_MATCH", tableName: "MH_Match", columnNames: new[] { "guid" }, unique: true);
                        await dbConnection.CreateIndexAsync(indexName: "IDX_MH_MATCH_testid", tableName: "MH_Match", columnNames: new[] { "testid" });
                        await dbConnection.CreateIndexAsync(indexName: "IDX_MH_MATCH_matchid", tableName: "MH_Match", columnNames: new[] { "matchid" });
                        await dbConnection.CreateIndexAsync(indexName: "IDX_MH_MATCH_tree_url", tableName: "MH_Match", columnNames: new[] { "tree_url" });

                        await dbConnection.CreateTableAsync<MH_Chromo>();
                        // Unique on (guid, chromosome, start), so a segment cannot be stored twice
                        // for the same guid.
                        await dbConnection.CreateIndexAsync(indexName: "IDX_MH_Chromo", tableName: "MH_Chromo", columnNames: new[] { "guid", "chromosome", "start" }, unique: true);
                        await dbConnection.CreateIndexAsync(indexName: "IDX_MH_Chromo_guid1", tableName: "MH_Chromo", columnNames: new[] { "guid1" });

                        await dbConnection.CreateTableAsync<MH_ICW>();
                        // Both orders of (id1, id2) are unique, which also blocks duplicate pairs
                        // whichever column is searched.
                        await dbConnection.CreateIndexAsync(indexName: "IDX_MH_ICW1", tableName: "MH_ICW", columnNames: new[] { "id1", "id2" }, unique: true);
                        await dbConnection.CreateIndexAsync(indexName: "IDX_MH_ICW2", tableName: "MH_ICW", columnNames: new[] { "id2", "id1" }, unique: true);

                        await dbConnection.CreateTableAsync<MH_Tree>();
                        await dbConnection.CreateIndexAsync(indexName: "IDX_MH_Tree", tableName: "MH_Tree", columnNames: new[] { "treeurl" }, unique: true);

                        await dbConnection.CreateTableAsync<MH_Ancestors>();
                        await dbConnection.CreateIndexAsync(indexName: "IDX_MH_Ancestors", tableName: "MH_Ancestors", columnNames: new[] { "treeid" });
                        await dbConnection.CreateIndexAsync(indexName: "IDX_MH_Ancestors2", tableName: "MH_Ancestors", columnNames: new[] { "matchid" });

                        await dbConnection.CreateTableAsync<MH_Triangulate>();
                        await dbConnection.CreateIndexAsync(indexName: "IDX_MH_Triangulate", tableName: "MH_Triangulate", columnNames: new[] { "kitid" });

                        // Backfills derived columns and only fills values that are missing, so
                        // running init again changes nothing new.
                        if (init)
                        {
                            // testid is taken as the 38 characters starting at position 10 of
                            // guid, and matchid as the 38 starting at position 49 (SQLite substr
                            // counts from 1).
                            await dbConnection.ExecuteAsync("update mh_match set testid = substr(guid,10,38), matchid = substr(guid,49,38) where testid is null or matchid is null");
                            // guid1 and guid2 in mh_chromo are filled from the same two slices of
                            // guid.
                            await dbConnection.ExecuteAsync("update mh_chromo set guid1 = substr(guid,10,38), guid2 = substr(guid,49,38) where guid1 is null or guid2 is null");
                            // Adds the prefix 'D-' to kitid when it is missing: '123' becomes
                            // 'D-123', and 'D-123' stays as it is.
                            await dbConnection.ExecuteAsync("update MH_Triangulate set kitid = 'D-' || kitid where kitid not like 'D-%'");
                        }

                        AppInsightsLogger.LogInfo(
                            AppInsightsLogger.ServiceArea.Database,
                            "Database init completed: MyHeritage",
                            "InitDB.SectionComplete");
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        this.HandleDatabaseError(ex, "MyHeritage");
                    }

                    // DNA_Schedule gets its own try, so a failure here does not stop
                    // Gather_History below.
                    try
                    {
                        await dbConnection.CreateTableAsync<DNA_Schedule>();
                        AppInsightsLogger.LogInfo(
                            AppInsightsLogger.ServiceArea.Database,
                            "Database init completed: DNA_Schedule",
                            "InitDB.SectionComplete");
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        this.HandleDatabaseError(ex, "DNA_Schedule");
                    }

                    // Gather_History section. It creates only the table.
                    try
                    {
                        await dbConnection.CreateTableAsync<Gather_History>();
                        AppInsightsLogger.LogInfo(
                            AppInsightsLogger.ServiceArea.Database,
                            "Database init completed: Gather_History",
                            "InitDB.SectionComplete");
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        this.HandleDatabaseError(ex, "Gather_History");
                    }

                    // Runs outside any section try. An exception here reaches the outer catch, and
                    // InitDB returns false.
                    await this.RepairImplausibleAncestryRelationships();

                    // Logged once all sections have run, including sections whose errors were
                    // handed to HandleDatabaseError.
                    AppInsightsLogger.LogInfo(
                        AppInsightsLogger.ServiceArea.Database,
                        "Database initialization completed successfully",
                        "InitDB.Complete");
                }

                // Verify and repair the schema whenever init is set, and otherwise on the
                // first InitDB of this session for a given database path.
                string schemaCacheKey = dbConnection?.DatabasePath ?? System.IO.Path.Combine(ExportDir ?? string.Empty, dbName ?? string.Empty);
                // The cache key is the connection path, or ExportDir combined with dbName when
                // there is no connection, with null parts treated as empty. On a plain call,
                // verification happens only the first time a path is seen.
                if (init || !_schemaVerifiedPaths.ContainsKey(schemaCacheKey))
                {
                    // A failed verification returns false before the path is cached, so the next
                    // call tries again.
                    if (!await VerifyAndRepairSchema())
                        return false;
                    // Recorded only after success, so later plain InitDB calls for this path skip
                    // verification.
                    _schemaVerifiedPaths[schemaCacheKey] = true;
                }

                // True means ResetDB succeeded, the lock probe (when init is set) passed, and the
                // schema check either passed or had already passed for this path.
                return true;
            }
            catch (DirectoryNotFoundException)
            {
                // Uses the same pipe layout as the lock message, with ExportDir as the path field.
                this.ErrorMessages.Add("DB_ERROR|Directory|" + ExportDir + "|Directory not found");
                return false;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Logs the database name, export directory and connection path as properties, so a
                // failure can be traced to a specific file.
                AppInsightsLogger.LogErrorWithProperties(
                    ex,
                    AppInsightsLogger.ServiceArea.Database,
                    "Database schema initialization failed",
                    new Dictionary<string, object>
                    {
                        ["DatabaseName"] = dbName,
                        ["ExportDir"] = ExportDir,
                        ["DatabasePath"] = dbConnection?.DatabasePath ?? "unknown"
                    },
                    "InitDB_Schema");

                // No ErrorMessages entry is added here. The failure is reported only through the
                // log and the false result.
                return false;
            }
        }
    }
}
