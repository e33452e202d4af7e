/*
 * Stores and reads per-kit tree assignments, enrichment trees, match tree overrides, match
 * exclusions, computed ancestor results and cached WikiTree data on the SQLite connection exposed
 * by the wrapped DBManager. Each kit and match method first awaits EnsureTablesAsync, which
 * creates the enrichment and exclusion tables once per instance, then runs plain SQL through the
 * async connection. Kit and match GUIDs are compared through upper() on both sides, so lookups
 * ignore letter case. WikiTree reads only check whether their tables exist and return empty
 * results when they don't, while WikiTree writes create the tables first, so reading never changes
 * the schema.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SQLite;

namespace DatabaseCore.People
{
    /// <summary>
    /// "Gather" implementation — wraps DBManager.
    /// </summary>
    public class GatherPeopleRegistry : PeopleRegistryBase
    {
        public GatherPeopleRegistry(DBManager gather)
        {
            // A registry without a DBManager has no connection, so a null argument fails here
            // rather than on the first query.
            Gather = gather ?? throw new System.ArgumentNullException(nameof(gather));
        }
        protected DBManager Gather { get; }

        /// <summary>
        /// Read on every use, so each query goes through whatever connection DBManager holds at
        /// that moment.
        /// </summary>
        private SQLiteAsyncConnection Db => Gather.Connection;

        /// <summary>
        /// Set only after all four DDL statements succeed; if one throws, the next call retries the
        /// whole set.
        /// </summary>
        private bool _ensured;
        private readonly System.Threading.SemaphoreSlim _ensureLock = new System.Threading.SemaphoreSlim(1, 1);

        // Tables introduced by the WikiTree integration aren't part of
        // DBManager.CreateTables2. They're created lazily on first write so
        // an older database gets them without an app update.
        private bool _wikiTreeTables;
        private readonly System.Threading.SemaphoreSlim _wikiTreeLock = new System.Threading.SemaphoreSlim(1, 1);
        /// <summary>
        /// Caches a positive answer from HasQueryStatusTableAsync or a successful create, so
        /// sqlite_master is queried until the table is known to exist.
        /// </summary>
        private bool _queryStatusTable;

        // -- Kit_EnrichmentTree / Match_Excluded / index DDL ---------------------
        private async Task EnsureTablesAsync()
        {
            // Checked before and again after taking the lock: the first check skips the semaphore
            // once set up, and the second stops a caller that waited on the lock from repeating
            // the DDL another caller just finished.
            if (_ensured) return;
            await _ensureLock.WaitAsync();
            try
            {
                if (_ensured) return;
                // Only these two tables and their KitGuid indexes are created here;
                // Kit_TreeAssignment, Match_TreeOverride and the Computed tables queried below are
                // not created by this class.
                await Db.CreateTableAsync<Kit_EnrichmentTree>();
                await Db.CreateTableAsync<Match_Excluded>();
                await Db.CreateIndexAsync("IDX_Kit_EnrichmentTree_Kit", "Kit_EnrichmentTree", "KitGuid", false);
                await Db.CreateIndexAsync("IDX_Match_Excluded_Kit", "Match_Excluded", "KitGuid", false);
                _ensured = true;
            }
            finally
            {
                _ensureLock.Release();
            }
        }

        // ========================================================================
        // Kit / People / Matches sync -- no-op in Gather mode.
        // ========================================================================
        public override Task<(int New, int Enriched, int Links, int Skipped)>
            SyncGedcomTreeToPersons(int treeId, string sourceName,
                                   List<DGIndividual> individuals,
                                   Action<int, int>? onProgress = null)
        {
            // Gather mode: return zeros so callers treat the operation as a
            // no-op rather than a failure.
            return Task.FromResult((0, 0, 0, 0));
        }

        // ========================================================================
        // Kit <-> tree links (Kit_TreeAssignment lives here; table created by DBManager / AltDNA.Common migrations)
        // ========================================================================
        public override async Task AssignTreeToKit(string kitGuid, string company, string treeSource, int treeId, string sourceKitGuid, string notes)
        {
            // Delete-then-insert keeps at most one assignment row per kit, matched
            // case-insensitively; the two steps are separate statements, not one transaction.
            await EnsureTablesAsync();
            await RemoveTreeAssignment(kitGuid);
            var row = new Kit_TreeAssignment
            {
                KitGuid = kitGuid,
                Company = company,
                TreeSource = treeSource,
                TreeId = treeId,
                SourceKitGuid = sourceKitGuid,
                AssignDate = DateTime.UtcNow,
                Notes = notes,
            };
            await Db.InsertAsync(row);
        }

        public override async Task<Kit_TreeAssignment> GetTreeAssignmentForKit(string kitGuid)
        {
            await EnsureTablesAsync();
            // Both sides are upper-cased, so "abc-1" finds a row stored as "ABC-1". A null kitGuid
            // throws on ToUpper before any query.
            var rows = await Db.QueryAsync<Kit_TreeAssignment>(
                "SELECT * FROM Kit_TreeAssignment WHERE upper(KitGuid) = ?", kitGuid.ToUpper());
            // Null when the kit has no assignment; if several rows share the GUID, whichever
            // SQLite returns first wins.
            return rows.FirstOrDefault();
        }

        public override async Task<List<Kit_TreeAssignment>> GetAllTreeAssignments()
        {
            await EnsureTablesAsync();
            return await Db.QueryAsync<Kit_TreeAssignment>("SELECT * FROM Kit_TreeAssignment");
        }

        // ========================================================================
        // Kit_EnrichmentTree -- additional gedcom-token/tree rows beyond
        // Kit_TreeAssignment.
        // Gather mode backs the table directly on the Gather database.
        // ========================================================================
        public override async Task<List<Kit_EnrichmentTree>> GetEnrichmentTreesForKit(
            string kitGuid)
        {
            await EnsureTablesAsync();
            // Unlike the other kit methods, a null or empty GUID yields an empty list instead of
            // throwing.
            if (string.IsNullOrEmpty(kitGuid)) return new List<Kit_EnrichmentTree>();
            return await Db.QueryAsync<Kit_EnrichmentTree>(
                "SELECT * FROM Kit_EnrichmentTree WHERE upper(KitGuid) = ? ORDER BY AssignDate",
                kitGuid.ToUpper());
        }

        /// <summary>
        /// Each call adds a row, so one kit can hold several enrichment trees and nothing here
        /// prevents the same tree being added twice.
        /// </summary>
        public override async Task<int> AddEnrichmentTree(
            string kitGuid, string treeSource, int treeId,
            string sourceKitGuid = null, string notes = null)
        {
            await EnsureTablesAsync();
            var row = new Kit_EnrichmentTree
            {
                KitGuid = kitGuid,
                TreeSource = treeSource,
                TreeId = treeId,
                SourceKitGuid = sourceKitGuid,
                AssignDate = DateTime.UtcNow,
                Notes = notes,
            };
            await Db.InsertAsync(row);
            // Read from the row after the insert, so the caller gets whatever key the insert left
            // on the object for use with RemoveEnrichmentTree.
            return row.Id;
        }

        public override async Task RemoveEnrichmentTree(int id)
        {
            await EnsureTablesAsync();
            // Targets a single row by key, while RemoveEnrichmentTreesForKit below clears every
            // row of one kit.
            await Db.ExecuteAsync(
                "DELETE FROM Kit_EnrichmentTree WHERE Id = ?", id);
        }

        public override async Task RemoveEnrichmentTreesForKit(string kitGuid)
        {
            await EnsureTablesAsync();
            await Db.ExecuteAsync(
                "DELETE FROM Kit_EnrichmentTree WHERE upper(KitGuid) = ?",
                kitGuid.ToUpper());
        }

        public override async Task RemoveTreeAssignment(string kitGuid)
        {
            await EnsureTablesAsync();
            await Db.ExecuteAsync(
                "DELETE FROM Kit_TreeAssignment WHERE upper(KitGuid) = ?", kitGuid.ToUpper());
        }

        // Match-level tree overrides -- same pattern as kit assignments above.
        // Lives in the Gather database alongside Kit_TreeAssignment.
        public override async Task OverrideMatchTree(string matchGuid, string company, int overrideTreeId, string notes)
        {
            await EnsureTablesAsync();
            // Same replace pattern as AssignTreeToKit: at most one override row per match GUID.
            await RemoveMatchTreeOverride(matchGuid);
            var row = new Match_TreeOverride
            {
                MatchGuid = matchGuid,
                Company = company,
                OverrideTreeId = overrideTreeId,
                AssignDate = DateTime.UtcNow,
                Notes = notes,
            };
            await Db.InsertAsync(row);
        }

        public override async Task<Match_TreeOverride> GetMatchTreeOverride(string matchGuid)
        {
            await EnsureTablesAsync();
            var rows = await Db.QueryAsync<Match_TreeOverride>(
                "SELECT * FROM Match_TreeOverride WHERE upper(MatchGuid) = ?", matchGuid.ToUpper());
            return rows.FirstOrDefault();
        }

        public override async Task RemoveMatchTreeOverride(string matchGuid)
        {
            await EnsureTablesAsync();
            await Db.ExecuteAsync(
                "DELETE FROM Match_TreeOverride WHERE upper(MatchGuid) = ?", matchGuid.ToUpper());
        }

        public override async Task<HashSet<string>> GetAllMatchTreeOverrideGuids()
        {
            await EnsureTablesAsync();
            // Only MatchGuid is selected, so the other properties of the returned objects stay at
            // their defaults and must not be read.
            var rows = await Db.QueryAsync<Match_TreeOverride>(
                "SELECT MatchGuid FROM Match_TreeOverride");
            // The case-insensitive set collapses GUIDs that differ only in case, and Contains
            // checks by callers ignore case too.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in rows)
            {
                // Rows with a null or empty GUID are skipped rather than added as an empty entry.
                if (!string.IsNullOrEmpty(r.MatchGuid)) set.Add(r.MatchGuid);
            }
            return set;
        }

        public override async Task<HashSet<string>> GetExcludedMatchGuids(string kitGuid)
        {
            await EnsureTablesAsync();
            var rows = await Db.QueryAsync<Match_Excluded>(
                "SELECT * FROM Match_Excluded WHERE upper(KitGuid) = ?",
                kitGuid.ToUpper());
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in rows)
                if (!string.IsNullOrEmpty(r.MatchGuid)) set.Add(r.MatchGuid);
            return set;
        }

        public override async Task ExcludeMatch(string kitGuid, string matchGuid, string company, string reason)
        {
            await EnsureTablesAsync();
            // Removing first keeps one exclusion per kit and match pair, so excluding twice
            // replaces the reason and ExcludedAt instead of adding a second row.
            await UnexcludeMatch(kitGuid, matchGuid);
            var row = new Match_Excluded
            {
                KitGuid = kitGuid,
                MatchGuid = matchGuid,
                Company = company,
                Reason = reason,
                ExcludedAt = DateTime.UtcNow,
            };
            await Db.InsertAsync(row);
        }

        public override async Task UnexcludeMatch(string kitGuid, string matchGuid)
        {
            await EnsureTablesAsync();
            await Db.ExecuteAsync(
                "DELETE FROM Match_Excluded WHERE upper(KitGuid) = ? AND upper(MatchGuid) = ?",
                kitGuid.ToUpper(), matchGuid.ToUpper());
        }

        // ========================================================================
        // Computed_CommonAncestors / Computed_AncestorStatus — Gather mode
        // stores these on the Gather DB directly.
        // ========================================================================
        public override async Task SaveComputedAncestors(
            List<Computed_CommonAncestors> ancestors)
        {
            await EnsureTablesAsync();
            // Null or empty input returns after the table check without touching the database.
            if (ancestors == null || ancestors.Count == 0) return;
            // Rows are appended; nothing here removes earlier rows for the same kit, which is what
            // ClearComputedAncestorsForKit does.
            await Db.InsertAllAsync(ancestors);
        }

        public override async Task<List<Computed_CommonAncestors>> GetComputedAncestorsForKit(
            string kitGuid)
        {
            await EnsureTablesAsync();
            // Ordered by match then generation, so each match's ancestors come back grouped,
            // nearest generation first.
            return await Db.QueryAsync<Computed_CommonAncestors>(
                "SELECT * FROM Computed_CommonAncestors WHERE upper(KitGuid) = ? ORDER BY MatchGuid, Generation",
                kitGuid.ToUpper());
        }

        public override async Task<Computed_AncestorStatus> GetComputedAncestorStatus(
            string kitGuid)
        {
            await EnsureTablesAsync();
            var rows = await Db.QueryAsync<Computed_AncestorStatus>(
                "SELECT * FROM Computed_AncestorStatus WHERE upper(KitGuid) = ?",
                kitGuid.ToUpper());
            return rows.FirstOrDefault();
        }

        public override async Task SaveComputedAncestorStatus(
            Computed_AncestorStatus status)
        {
            await EnsureTablesAsync();
            // Deleting the kit's old status before inserting keeps one status row per kit; a null
            // status or KitGuid throws here before anything is deleted.
            await Db.ExecuteAsync(
                "DELETE FROM Computed_AncestorStatus WHERE upper(KitGuid) = ?",
                status.KitGuid.ToUpper());
            await Db.InsertAsync(status);
        }

        public override async Task ClearComputedAncestorsForKit(string kitGuid)
        {
            await EnsureTablesAsync();
            // Clears both the ancestor rows and the status row, so the kit shows up again in
            // GetKitsNeedingComputation.
            await Db.ExecuteAsync(
                "DELETE FROM Computed_CommonAncestors WHERE upper(KitGuid) = ?",
                kitGuid.ToUpper());
            await Db.ExecuteAsync(
                "DELETE FROM Computed_AncestorStatus WHERE upper(KitGuid) = ?",
                kitGuid.ToUpper());
        }

        public override async Task<List<Computed_AncestorStatus>> GetAllComputedAncestorStatuses()
        {
            await EnsureTablesAsync();
            return await Db.QueryAsync<Computed_AncestorStatus>(
                "SELECT * FROM Computed_AncestorStatus");
        }

        /// <summary>
        /// Returns tree assignments whose kit has no status row. Example: assignments for A, B and
        /// C with a status row for "b" gives A and C, because matching ignores case.
        /// </summary>
        public override async Task<List<Kit_TreeAssignment>> GetKitsNeedingComputation()
        {
            await EnsureTablesAsync();
            var assignments = await GetAllTreeAssignments();
            var computed = await Db.QueryAsync<Computed_AncestorStatus>(
                "SELECT * FROM Computed_AncestorStatus");
            var computedKits = new HashSet<string>(
                computed.Select(c => c.KitGuid.ToUpper()),
                StringComparer.OrdinalIgnoreCase);
            return assignments
                .Where(a => !computedKits.Contains(a.KitGuid.ToUpper()))
                .ToList();
        }

        // ========================================================================
        // WikiTree anchor fetch helpers (lazy table init)
        // ========================================================================
        private async Task<bool> HasWikiTreeTablesAsync()
        {
            if (_wikiTreeTables) return true;
            var rows = await Db.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name IN ('WikiTreePersonRow', 'WikiTreeAnchorFetch')");
            // True only when both tables exist; a false result is not cached, so later calls query
            // sqlite_master again until the tables appear.
            _wikiTreeTables = rows == 2;
            return _wikiTreeTables;
        }

        private async Task EnsureWikiTreeTablesAsync()
        {
            // Shares _wikiTreeTables with HasWikiTreeTablesAsync, so once that method has found
            // both tables this one skips creation, indexes included.
            if (_wikiTreeTables) return;
            await _wikiTreeLock.WaitAsync();
            try
            {
                if (_wikiTreeTables) return;
                await Db.CreateTableAsync<WikiTreePersonRow>();
                await Db.CreateTableAsync<WikiTreeAnchorFetch>();
                // The father, mother and anchor indexes support lookups by those id columns.
                await Db.CreateIndexAsync("IDX_WTPerson_Father", "WikiTreePersonRow", "FatherWtId", false);
                await Db.CreateIndexAsync("IDX_WTPerson_Mother", "WikiTreePersonRow", "MotherWtId", false);
                await Db.CreateIndexAsync("IDX_WTAnchorFetch_Anchor", "WikiTreeAnchorFetch", "AnchorWikiTreeId", false);
                _wikiTreeTables = true;
            }
            finally
            {
                _wikiTreeLock.Release();
            }
        }

        private async Task<bool> HasQueryStatusTableAsync()
        {
            if (_queryStatusTable) return true;
            var rows = await Db.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'DNA_WikiTreeQueryStatus'");
            _queryStatusTable = rows == 1;
            return _queryStatusTable;
        }

        public override async Task SaveWikiTreeQueryStatus(DNA_WikiTreeQueryStatus status)
        {
            // A status without a PersonGuid is dropped silently.
            if (status == null || string.IsNullOrEmpty(status.PersonGuid)) return;
            if (!await HasQueryStatusTableAsync())
            {
                // Created on the first save only; readers use HasQueryStatusTableAsync and never
                // create it.
                await Db.CreateTableAsync<DNA_WikiTreeQueryStatus>();
                _queryStatusTable = true;
            }
            // InsertOrReplace overwrites any existing row with the same primary key, so repeated
            // saves update in place.
            await Db.InsertOrReplaceAsync(status);
        }

        protected async Task<Dictionary<string, DNA_WikiTreeQueryStatus>>
            GetWikiTreeQueryStatusesAsync()
        {
            var byGuid = new Dictionary<string, DNA_WikiTreeQueryStatus>(
                StringComparer.OrdinalIgnoreCase);
            if (!await HasQueryStatusTableAsync())
                return byGuid;
            var rows = await Db.QueryAsync<DNA_WikiTreeQueryStatus>(
                "SELECT * FROM DNA_WikiTreeQueryStatus");
            // Keys ignore case, so if two rows differ only in the case of PersonGuid, the later
            // row read wins.
            foreach (var r in rows)
                byGuid[r.PersonGuid] = r;
            return byGuid;
        }

        public override async Task UpsertWikiTreePerson(WikiTreePersonRow row)
        {
            // Rows without a WikiTreeId are ignored instead of raising an error.
            if (row == null || string.IsNullOrEmpty(row.WikiTreeId)) return;
            await EnsureWikiTreeTablesAsync();
            await Db.InsertOrReplaceAsync(row);
        }

        public override async Task UpsertWikiTreePersons(IEnumerable<WikiTreePersonRow> rows)
        {
            if (rows == null) return;
            // Nulls and rows lacking a WikiTreeId are filtered before deciding whether any work
            // remains, so an all-invalid batch neither creates tables nor opens a transaction.
            var list = rows.Where(r => r != null && !string.IsNullOrEmpty(r.WikiTreeId)).ToList();
            if (list.Count == 0) return;
            await EnsureWikiTreeTablesAsync();
            // One transaction for the whole batch: either every row is written or, if one fails,
            // none are.
            await Db.RunInTransactionAsync(conn =>
            {
                foreach (var row in list) conn.InsertOrReplace(row);
            });
        }

        public override async Task<WikiTreePersonRow> GetWikiTreePerson(string wikiTreeId)
        {
            // Matches WikiTreeId exactly, case included, unlike the upper()-based kit and match
            // lookups.
            if (string.IsNullOrEmpty(wikiTreeId) || !await HasWikiTreeTablesAsync()) return null;
            var rows = await Db.QueryAsync<WikiTreePersonRow>(
                "SELECT * FROM WikiTreePersonRow WHERE WikiTreeId = ? LIMIT 1", wikiTreeId);
            return rows.Count > 0 ? rows[0] : null;
        }

        public override async Task<List<WikiTreePersonRow>> GetAllWikiTreePersons()
        {
            if (!await HasWikiTreeTablesAsync()) return new List<WikiTreePersonRow>();
            var all = await Db.QueryAsync<WikiTreePersonRow>(
                "SELECT * FROM WikiTreePersonRow");
            return all;
        }

        public override async Task<List<WikiTreeAnchorFetch>> GetAnchorFetchesForAnchor(string anchorWikiTreeId)
        {
            // Newest fetch first, since FetchedAt holds Unix seconds.
            if (string.IsNullOrEmpty(anchorWikiTreeId) || !await HasWikiTreeTablesAsync()) return new List<WikiTreeAnchorFetch>();
            return await Db.QueryAsync<WikiTreeAnchorFetch>(
                "SELECT * FROM WikiTreeAnchorFetch WHERE AnchorWikiTreeId = ? ORDER BY FetchedAt DESC",
                anchorWikiTreeId);
        }

        public override async Task<List<WikiTreeAnchorFetch>> GetAllAnchorFetches()
        {
            if (!await HasWikiTreeTablesAsync()) return new List<WikiTreeAnchorFetch>();
            var all = await Db.QueryAsync<WikiTreeAnchorFetch>(
                "SELECT * FROM WikiTreeAnchorFetch");
            return all;
        }

        public override async Task RecordAnchorFetch(string anchorWikiTreeId, string direction, int depth, int peopleCount)
        {
            // Each call inserts a new row, so repeated fetches of one anchor build up a history
            // instead of replacing it.
            if (string.IsNullOrEmpty(anchorWikiTreeId) || string.IsNullOrEmpty(direction)) return;
            await EnsureWikiTreeTablesAsync();
            var rec = new WikiTreeAnchorFetch
            {
                AnchorWikiTreeId = anchorWikiTreeId,
                Direction = direction,
                Depth = depth,
                FetchedAt = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                PeopleCount = peopleCount
            };
            await Db.InsertAsync(rec);
        }

        public override async Task DeleteAnchorFetchesForAnchor(string anchorWikiTreeId)
        {
            // With no tables there is nothing to delete, so this neither creates tables nor fails
            // on an older database.
            if (string.IsNullOrEmpty(anchorWikiTreeId) || !await HasWikiTreeTablesAsync()) return;
            await Db.ExecuteAsync(
                "DELETE FROM WikiTreeAnchorFetch WHERE AnchorWikiTreeId = ?", anchorWikiTreeId);
        }
    }
}
