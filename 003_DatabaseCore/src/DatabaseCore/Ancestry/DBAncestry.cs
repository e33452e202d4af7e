/*
 * Creates and upgrades the Ancestry side of the SQLite store. AncestryCreateDB builds each table
 * and index through TryMigrationStep in a fixed order, and AncestryInitDB then runs data fixes on
 * those tables. Both use the dbConnection from the DBManager base and log failures through
 * AppInsightsLogger instead of rethrowing, so failures show up only in the log. AncestryCreateDB
 * has to run first, because the init queries read and rewrite tables it creates. The GUID
 * upper-case migration runs once, gated by a Settings marker row, while the duplicate cleanup runs
 * on every init.
 */
using AlnoTro.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SQLite;


namespace DatabaseCore
{
    public class DBAncestry : DBManager
    {
        #region Constructor
        public DBAncestry()
        {
        }
        #endregion

        #region Database Creation
        /// <summary>
        /// Steps run strictly in sequence because later ones depend on earlier ones: each index
        /// follows the CreateTableAsync for its table, and the matchTrees dedup must come before
        /// the unique index on (matchid, personid). Each step is passed as a lambda, so
        /// TryMigrationStep starts it itself under the given name.
        /// </summary>
        public async Task AncestryCreateDB()
        {
            try
            {
                await TryMigrationStep("Ancestry_Kit", () => dbConnection.CreateTableAsync<Ancestry_Kit>());
                await TryMigrationStep("Ancestry_Profiles", () => dbConnection.CreateTableAsync<Ancestry_Profiles>());
                await TryMigrationStep("IDX_Ancestry_Profiles_guid", () => dbConnection.CreateIndexAsync("IDX_Ancestry_Profiles_guid", "Ancestry_Profiles", new string[] { "guid" }));

                try
                {
                    // SQLite has no ADD COLUMN IF NOT EXISTS, so on a later launch this statement
                    // throws a duplicate-column error, and the empty catch lets the sequence go on
                    // to Ancestry_TreeData.
                    await dbConnection.ExecuteAsync("ALTER TABLE Ancestry_Profiles ADD COLUMN treeId TEXT");
                }
                catch
                {
                    // the column may already exist
                }

                await TryMigrationStep("Ancestry_TreeData", () => dbConnection.CreateTableAsync<Ancestry_TreeData>());
                // This index is unique on testGuid alone. Upper-casing a mixed-case TestGuid while
                // an upper-case twin exists would violate it, which is why
                // MigrateAncestryGuidsToUpperCase deletes case-variant duplicates before its
                // update.
                await TryMigrationStep("IDX_Ancestry_TreeData", () => dbConnection.CreateIndexAsync("IDX_Ancestry_TreeData", "Ancestry_TreeData", new string[] { "testGuid" }, unique: true));
                await TryMigrationStep("AncestryAncestorCouple", () => dbConnection.CreateTableAsync<AncestryAncestorCouple>());
                await TryMigrationStep("IDX_AncestryAncestorCouple", () => dbConnection.CreateIndexAsync("IDX_AncestryAncestorCouple", "AncestryAncestorCouple", new string[] { "testGuid", "matchGuid" }, unique: true));
                await TryMigrationStep("Ancestry_Ethnicity", () => dbConnection.CreateTableAsync<Ancestry_Ethnicity>());
                await TryMigrationStep("Ancestry_matchGroups", () => dbConnection.CreateTableAsync<Ancestry_matchGroups>());
                await TryMigrationStep("IDX_Ancestry_matchGroups", () => dbConnection.CreateIndexAsync("IDX_Ancestry_matchGroups", "Ancestry_matchGroups", new string[] { "testGuid", "matchGuid" }, unique: true));
                await TryMigrationStep("IDX_Ancestry_matchGroups2", () => dbConnection.CreateIndexAsync("IDX_Ancestry_matchGroups2", "Ancestry_matchGroups", new string[] { "matchGuid" }));
                // IDX_Ancestry_matchGroups already makes (testGuid, matchGuid) unique, so each
                // wider unique index on this table adds a column order for lookups rather than a
                // tighter constraint.
                await TryMigrationStep("IDX_Ancestry_matchGroups3", () => dbConnection.CreateIndexAsync("IDX_Ancestry_matchGroups3", "Ancestry_matchGroups", new string[] { "testGuid", "matchGuid", "groupName" }, unique: true));
                await TryMigrationStep("IDX_Ancestry_matchGroups4", () => dbConnection.CreateIndexAsync("IDX_Ancestry_matchGroups4", "Ancestry_matchGroups", new string[] { "testGuid", "matchGuid", "sharedCentimorgans" }, unique: true));
                await TryMigrationStep("IDX_Ancestry_matchGroups5", () => dbConnection.CreateIndexAsync("IDX_Ancestry_matchGroups5", "Ancestry_matchGroups", new string[] { "matchGuid", "testGuid", "sharedCentimorgans", "groupName" }, unique: true));
                await TryMigrationStep("Ancestry_matchTrees", () => dbConnection.CreateTableAsync<Ancestry_matchTrees>());
                await TryMigrationStep("IDX_Ancestry_matchTrees", () => dbConnection.CreateIndexAsync("IDX_Ancestry_matchTrees", "Ancestry_matchTrees", new string[] { "matchid", "relid" }));

                // Remove duplicate (matchid, personId) rows before the unique index is created.
                await TryMigrationStep("Ancestry_matchTrees_dedup", () =>
                    dbConnection.ExecuteAsync("DELETE FROM Ancestry_matchTrees WHERE matchid IS NOT NULL AND personId IS NOT NULL AND Id NOT IN (SELECT MIN(Id) FROM Ancestry_matchTrees WHERE matchid IS NOT NULL AND personId IS NOT NULL GROUP BY matchid, personId)"));

                // Creating this unique index fails if duplicates already exist, hence the dedup
                // step just above it. That pass keeps the lowest Id per pair: rows with Ids 4 and
                // 9 that share matchid and personId leave only 4. Rows with a NULL in either
                // column are left alone, and SQLite's unique index treats NULLs as distinct, so
                // those rows never conflict.
                await TryMigrationStep("IDX_Ancestry_matchTrees_personid", () => dbConnection.CreateIndexAsync("IDX_Ancestry_matchTrees_personid", "Ancestry_matchTrees", new string[] { "matchid", "personid" }, unique: true));
                await TryMigrationStep("Ancestry_matchDetail", () => dbConnection.CreateTableAsync<Ancestry_matchDetail>());
                await TryMigrationStep("IDX_Ancestry_matchDetail", () => dbConnection.CreateIndexAsync("IDX_Ancestry_matchDetail", "Ancestry_matchDetail", new string[] { "testGuid", "matchGuid" }, unique: true));
                await TryMigrationStep("Ancestry_ICW", () => dbConnection.CreateTableAsync<Ancestry_ICW>());
                await TryMigrationStep("IDX_Ancestry_ICW", () => dbConnection.CreateIndexAsync("IDX_Ancestry_ICW", "Ancestry_ICW", new string[] { "matchid", "icwid" }, unique: true));
                await TryMigrationStep("IDX_Ancestry_ICW2", () => dbConnection.CreateIndexAsync("IDX_Ancestry_ICW2", "Ancestry_ICW", new string[] { "icwid", "matchid" }, unique: true));
                await TryMigrationStep("Ancestry_Locations", () => dbConnection.CreateTableAsync<Ancestry_Locations>());
                await TryMigrationStep("IDX_Ancestry_Locations", () => dbConnection.CreateIndexAsync("IDX_Ancestry_Locations", "Ancestry_Locations", new string[] { "locationName" }, unique: true));
                await TryMigrationStep("Ancestry_SharedBirthLocations", () => dbConnection.CreateTableAsync<Ancestry_SharedBirthLocations>());
                await TryMigrationStep("IDX_Ancestry_SharedBirthLocations", () => dbConnection.CreateIndexAsync("IDX_Ancestry_SharedBirthLocations", "Ancestry_SharedBirthLocations", new string[] { "testGuid", "matchGuid", "locationId" }, unique: true));
                await TryMigrationStep("Ancestry_RelationshipPredictions", () => dbConnection.CreateTableAsync<Ancestry_RelationshipPredictions>());
                await TryMigrationStep("IDX_ARP_match", () => dbConnection.CreateIndexAsync("IDX_ARP_match", "Ancestry_RelationshipPredictions", new string[] { "testGuid", "matchGuid" }));
                await TryMigrationStep("Ancestry_EthnicityRegion", () => dbConnection.CreateTableAsync<Ancestry_EthnicityRegion>());
                await TryMigrationStep("Ancestry_MatchEthnicityRegion", () => dbConnection.CreateTableAsync<Ancestry_MatchEthnicityRegion>());
                await TryMigrationStep("IDX_AMER_match", () => dbConnection.CreateIndexAsync("IDX_AMER_match", "Ancestry_MatchEthnicityRegion", new string[] { "matchGuid" }));
                await TryMigrationStep("Ancestry_EthnicitySegment", () => dbConnection.CreateTableAsync<Ancestry_EthnicitySegment>());
                await TryMigrationStep("IDX_AES_kit", () => dbConnection.CreateIndexAsync("IDX_AES_kit", "Ancestry_EthnicitySegment", new string[] { "testGuid", "version" }));
                await TryMigrationStep("Ancestry_SharedJourneys", () => dbConnection.CreateTableAsync<Ancestry_SharedJourneys>());
                await TryMigrationStep("Ancestry_MatchProfile", () => dbConnection.CreateTableAsync<Ancestry_MatchProfile>());

                try
                {
                    // Runs after Ancestry_MatchProfile exists, so any
                    // IDX_Ancestry_MatchProfile_matchGuid index is removed on every launch. IF
                    // EXISTS turns a missing index into a no-op, and the empty catch covers any
                    // other error.
                    await dbConnection.ExecuteAsync("DROP INDEX IF EXISTS IDX_Ancestry_MatchProfile_matchGuid");
                }
                catch
                {
                }
            }
            catch (Exception ex3)
            {
                // An exception that reaches here skips every later step. The log records
                // ExportDir, or the temp folder when it is null, plus the inner exception's
                // message or "none".
                string exportPath = ExportDir ?? System.IO.Path.GetTempPath();
                AppInsightsLogger.LogErrorWithProperties(ex3, AppInsightsLogger.ServiceArea.DataStore, "Error creating Ancestry database tables",
                    new Dictionary<string, object>
                    {
                        { "Service", "Ancestry" },
                        { "ExportDir", exportPath },
                        { "InnerException", ex3.InnerException?.Message ?? "none" }
                    }, "AncestryCreateDB");
            }
        }
        #endregion

        #region Database Methods
        private static readonly object _init = new object();


        /// <summary>
        /// Expects the Settings table and the tables from AncestryCreateDB to exist; otherwise the
        /// first query throws and the catch below logs it.
        /// </summary>
        public async Task AncestryInitDB()
        {
            try
            {
                String sqlstmt = "select * from Settings where key='DGVer'";
                List<Settings> version = await dbConnection.QueryAsync<Settings>(sqlstmt);
                // A missing DGVer row means the one-time reset has not run; the insert that
                // follows makes later launches skip it. If the update throws, the insert is
                // skipped as well, so the reset is tried again on the next launch.
                if (version.Count == 0)
                {
                    // first time: reset icwRunDate values from 2019-07-01 on so ICW downloads run again.
                    await dbConnection.ExecuteAsync("update Ancestry_MatchGroups set icwRunDate=null where  icwRunDate >= '2019-07-01'");
                    await dbConnection.ExecuteAsync("insert into Settings (key, val) values ('DGVer','3.0.6.7')");
                }

                AncestryConvertTreeDates();
                // Upper-casing runs before the cleanup because CleanupDuplicateMatchTreeRows
                // groups by the exact stored text, so case variants count as duplicates only once
                // they share one case. Each method catches its own errors, so a failed migration
                // still lets the cleanup run.
                await MigrateAncestryGuidsToUpperCase();
                await CleanupDuplicateMatchTreeRows();
            }
            catch (Exception ex)
            {
                string exportPath = ExportDir ?? System.IO.Path.GetTempPath();
                AppInsightsLogger.LogErrorWithProperties(ex, AppInsightsLogger.ServiceArea.DataStore, "Error initializing Ancestry database schema",
                    new Dictionary<string, object>
                    {
                        { "Service", "Ancestry" },
                        { "ExportDir", exportPath },
                        { "InnerException", ex.InnerException?.Message ?? "none" }
                    }, "AncestryInitDB");
            }
        }

        private void AncestryConvertTreeDates()
        {
        }

        /// <summary>
        /// Rewrites GUIDs table by table. Where a unique key covers the GUID, case-variant
        /// duplicates are deleted first so that upper-casing cannot collide. Every update is
        /// filtered by x &lt;&gt; upper(x), so a rerun after a failure touches only rows still in
        /// mixed case. The marker is written last, so any exception, caught and logged below,
        /// leaves it absent and the whole migration repeats on the next init.
        /// </summary>
        private async Task MigrateAncestryGuidsToUpperCase()
        {
            try
            {
                // One-shot guard: once the marker row exists in Settings the migration is skipped.
                List<Settings> marker = await dbConnection.QueryAsync<Settings>("select * from Settings where key='GuidUpperMigration'");
                if (marker.Count > 0)
                {
                    return;
                }

                // Update GUIDs in Ancestry_matchGroups to be uppercase
                await dbConnection.ExecuteAsync("update Ancestry_matchGroups set testGuid = upper(testGuid) where testGuid <> upper(testGuid)");
                await dbConnection.ExecuteAsync("update Ancestry_matchGroups set matchGuid = upper(matchGuid) where matchGuid <> upper(matchGuid)");

                // update and remove any duplicates from Ancestry_TreeData
                await dbConnection.ExecuteAsync("DELETE FROM Ancestry_TreeData WHERE Id NOT IN (SELECT MAX(Id) FROM Ancestry_TreeData GROUP BY UPPER(TestGuid))");
                await dbConnection.ExecuteAsync("update Ancestry_TreeData set TestGuid = upper(TestGuid) where TestGuid <> upper(TestGuid)");

                // Update and remove GUIDs in AncestryAncestorCouple
                await dbConnection.ExecuteAsync("DELETE FROM AncestryAncestorCouple WHERE Id NOT IN (SELECT MAX(Id) FROM AncestryAncestorCouple GROUP BY UPPER(TestGuid), UPPER(MatchGuid))");
                // The delete just before this keeps the highest Id per case-folded (TestGuid,
                // MatchGuid) pair, so upper-casing both columns cannot break the unique
                // IDX_AncestryAncestorCouple.
                await dbConnection.ExecuteAsync("update AncestryAncestorCouple set TestGuid = upper(TestGuid) where TestGuid <> upper(TestGuid)");
                await dbConnection.ExecuteAsync("update AncestryAncestorCouple set MatchGuid = upper(MatchGuid) where MatchGuid <> upper(MatchGuid)");

                // Only rows with a personId are de-duplicated, keyed by case-folded matchid. Rows
                // without a personId are kept and cannot clash with
                // IDX_Ancestry_matchTrees_personid, since it treats NULL as distinct.
                await dbConnection.ExecuteAsync("DELETE FROM Ancestry_matchTrees WHERE personId IS NOT NULL AND Id NOT IN (SELECT MAX(Id) FROM Ancestry_matchTrees WHERE personId IS NOT NULL GROUP BY UPPER(matchid), personId)");

                await dbConnection.ExecuteAsync("update Ancestry_matchTrees set matchid = upper(matchid) where matchid <> upper(matchid)");

                await dbConnection.ExecuteAsync("update Ancestry_Profiles set guid = upper(guid) where guid <> upper(guid)");

                await dbConnection.ExecuteAsync("update Ancestry_ICW set matchid = upper(matchid) where matchid <> upper(matchid)");

                await dbConnection.ExecuteAsync("update Ancestry_ICW set icwid = upper(icwid) where icwid <> upper(icwid)");

                await dbConnection.ExecuteAsync("update Ancestry_matchDetail set testGuid = upper(testGuid) where testGuid <> upper(testGuid)");

                await dbConnection.ExecuteAsync("update Ancestry_matchDetail set matchGuid = upper(matchGuid) where matchGuid <> upper(matchGuid)");
                await dbConnection.ExecuteAsync("update Ancestry_SharedBirthLocations set testGuid = upper(testGuid) where testGuid <> upper(testGuid)");
                await dbConnection.ExecuteAsync("update Ancestry_SharedBirthLocations set matchGuid = upper(matchGuid) where matchGuid <> upper(matchGuid)");

                // Only DNA_Kits rows whose company is exactly 'Ancestry' are changed; kits from
                // other companies keep their GUID case.
                await dbConnection.ExecuteAsync("update DNA_Kits set guid = upper(guid) where company = 'Ancestry' and guid <> upper(guid)");

                // Record that we have run this migration so the next launch's short-circuit fires.
                string markerValue = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // Later launches check only that this key exists; the local-time stamp in
                // yyyy-MM-dd HH:mm:ss form is never read by this class.
                await dbConnection.ExecuteAsync("insert into Settings (key, val) values ('GuidUpperMigration', '" + markerValue + "')");
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DataStore,
                    "Error during Ancestry GUID uppercase migration", "MigrateAncestryGuidsToUpperCase");
            }
        }

        /// <summary>
        /// Runs on every AncestryInitDB call and keeps the highest Id per key. For example,
        /// matchTrees rows with Ids 5 and 12 that share matchid and personId leave only 12.
        /// Grouping uses the stored text as it is, so it catches case-variant duplicates only after
        /// the upper-case migration has run.
        /// </summary>
        private async Task CleanupDuplicateMatchTreeRows()
        {
            try
            {
                // Keep only the newest tree row per match and person
                await dbConnection.ExecuteAsync("DELETE FROM Ancestry_matchTrees WHERE personId IS NOT NULL AND Id NOT IN (SELECT MAX(Id) FROM Ancestry_matchTrees WHERE personId IS NOT NULL GROUP BY matchid, personId)");
                // remove older ancestors
                await dbConnection.ExecuteAsync("DELETE FROM AncestryAncestorCouple WHERE Id NOT IN (SELECT MAX(Id) FROM AncestryAncestorCouple GROUP BY TestGuid, MatchGuid)");
            }
            catch (Exception ex)
            {
                // Both deletes share this catch, so if the first one throws, the
                // AncestryAncestorCouple cleanup is skipped until the next init.
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DataStore,
                    "Error during tree data duplicate cleanup", "CleanupDuplicateMatchTreeRows");
            }
        }
        #endregion
    }
}
