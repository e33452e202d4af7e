/*
 * Reads and writes Ancestry DNA-match data through the shared SQLite connection `dbConnection`:
 * match profiles, match groups, in-common-with (ICW) pairs, ancestor couples, kits and match
 * details. Upserts look up an existing row by its guid pair, copy its Id and selected fields onto
 * the incoming object, then insert-or-replace, so earlier work survives a fresh download. The
 * `AncestryNeed…` checks return whether a download step should run, based on run dates or the
 * absence of rows. Guids are upper-cased in some methods and compared exactly in others, so stored
 * casing decides what matches. Some writers wait on `_dbWriteGate` or run in one transaction;
 * others write directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlnoTro.Logging;
namespace DatabaseCore
{
    public partial class DBManager
    {
        /// <summary>
        /// Returns without doing anything when the profile or its matchGuid is missing. Errors are
        /// logged and swallowed, so the caller cannot tell a failed save from a successful one.
        /// </summary>
        public async Task UpsertAncestryMatchProfile(Ancestry_MatchProfile profile)
        {
            if (profile == null || string.IsNullOrWhiteSpace(profile.matchGuid))
            {
                return;
            }

            // Taken only after the guard above, so the early return needs no release; the finally
            // block frees the gate on every later exit, including errors.
            await _dbWriteGate.WaitAsync();
            try
            {
                // Upper-casing happens before the lookup, which compares with plain equality, so
                // rows written here are found again on the next upsert of the same guid in any
                // casing.
                profile.matchGuid = profile.matchGuid.ToUpper();
                if (string.IsNullOrEmpty(profile.created_date))
                {
                    // Local time is used, formatted as year-month-day hours:minutes:seconds in
                    // 24-hour form.
                    profile.created_date = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                }

                // Ensure stable upsert behavior even if Id is not populated by caller.
                var existing = await dbConnection.QueryAsync<Ancestry_MatchProfile>(
                    "SELECT * FROM Ancestry_MatchProfile WHERE matchGuid = ? LIMIT 1",
                    profile.matchGuid);

                // Reusing the stored Id makes the replace overwrite that row rather than add a
                // second one. A non-empty stored created_date wins even over one the caller
                // supplied.
                if (existing.Count > 0)
                {
                    profile.Id = existing[0].Id;
                    // Preserve the original first-login date across upserts
                    if (!string.IsNullOrEmpty(existing[0].created_date))
                    {
                        profile.created_date = existing[0].created_date;
                    }
                }

                // Replacement is keyed on the primary key, so with the Id copied above this
                // updates the existing profile in place.
                await dbConnection.InsertOrReplaceAsync(profile);
            }
            catch (Exception e)
            {
                AppInsightsLogger.LogError(e, AppInsightsLogger.ServiceArea.DBManager,
                    "Error in UpsertAncestryMatchProfile for " + profile.matchGuid,
                    nameof(UpsertAncestryMatchProfile));
            }
            finally
            {
                _dbWriteGate.Release();
            }
        }

        /// <summary>
        /// Only ever sets commonAncestor to 1; guids left out of the list keep whatever flag they
        /// had. Guids are compared exactly, so their casing must match the stored values; a guid
        /// with no row changes nothing, and duplicates just repeat the same update. A null or empty
        /// list returns without taking the gate.
        /// </summary>
        public async Task SetAncestryCommonAncestorFlags(string testGuid, List<string> matchGuidsInTree)
        {
            if (matchGuidsInTree == null || matchGuidsInTree.Count == 0)
            {
                return;
            }

            await _dbWriteGate.WaitAsync();
            try
            {
                // The lambda runs on a synchronous connection inside one transaction, so a
                // throwing update rolls back the whole batch and the exception is logged below.
                await dbConnection.RunInTransactionAsync((SQLite.SQLiteConnection db) =>
                {
                    foreach (var mg in matchGuidsInTree)
                    {
                        db.Execute(
                            "UPDATE Ancestry_matchGroups SET commonAncestor = 1 WHERE testGuid = ? AND matchGuid = ?",
                            testGuid, mg);
                    }
                });
            }
            catch (Exception e)
            {
                AppInsightsLogger.LogError(e, AppInsightsLogger.ServiceArea.DBManager,
                    "Error in SetAncestryCommonAncestorFlags",
                    nameof(SetAncestryCommonAncestorFlags));
            }
            finally
            {
                _dbWriteGate.Release();
            }
        }

        /// <summary>
        /// Upper-casing is needed because the query compares against upper(mgm.testguid); a null
        /// guid throws here.
        /// </summary>
        public async Task<List<Ancestry_ICW>> GetAncestryICWDataForGuid(string guid)
        {
            guid = guid.ToUpper();
            // The inner union makes ICW pairs symmetric: each stored row appears as-is, plus
            // reversed unless its reverse is already stored. Example: a row (A,B) alone yields
            // (A,B) and (B,A); with rows (A,B) and (B,A) each appears once. Both ends must be
            // match groups of the same test, and only rows never synced or synced on a date before
            // created_date are returned. Reversed entries keep the stored row's Id, which is what
            // AncestryICWGF_Sync stamps.
            String commandSQL = @"select distinct matchid, icwid, icw.Id
                                from ancestry_matchgroups mgm
                                    INNER
                                    join (select a1.matchid, a1.icwid, a1.created_date, a1.GF_Sync, a1.Id
                                from Ancestry_ICW a1
                                    union
                                    select a2.icwid, a2.matchid, a2.created_date, a2.GF_Sync, a2.Id
                                    from Ancestry_ICW a2
                                    left join Ancestry_ICW a3 on upper(a2.matchid) = upper(a3.icwid) and upper(a2.icwid) = upper(a3.matchid)
                                    where a3.matchid is null)
                                    icw on upper(mgm.matchguid) = upper(icw.matchid)
                                    INNER join ancestry_matchgroups mgi on upper(mgi.matchguid) = upper(icw.icwid) and upper(mgi.testguid) = upper(mgm.testguid)
                                    where upper(mgm.testguid) = ? and (icw.GF_Sync is null or date(icw.GF_Sync) < date(icw.created_date))";
            return await this.dbConnection.QueryAsync<Ancestry_ICW>(commandSQL, guid);
        }

        /// <summary>
        /// Returns the distinct GUIDs of other DNA matches that share both the subject
        /// AND <paramref name="matchGuid"/> in common according to the per-kit ICW tables.
        /// This mirrors the SQL pattern used in <see cref="GetAncestryICWDataForGuid"/> but
        /// only tests/icws involving the specified match, which keeps it cheap for the UI.
        /// <para>
        /// FTDNA and GEDmatch require a kit guid to stay consistent with their ICW table
        /// design (FTDNA_ICW2 stores pairs from two parent kits; GM_ICW stores pairs within
        /// a downloaded tool). When the caller passes an empty <paramref name="kitGuid"/>,
        /// FTDNA/GEDmatch will return empty.
        /// </para>
        /// </summary>
        public async Task<List<string>> GetIcwGuidsForMatch(string company, string kitGuid, string matchGuid)
        {
            // Null or empty matchGuid returns an empty list before any query is built.
            if (string.IsNullOrEmpty(matchGuid))
            {
                return new List<string>();
            }

            // Escape single quotes in GUIDs (SQLite literal) — kit/match GUIDs aren't user-controlled
            // but the existing code base uses this style, so match it.
            string matchEsc = matchGuid.Replace("'", "''");
            // Doubling single quotes keeps the guid inside the SQL string literal; a null kitGuid
            // becomes empty. Only the FTDNA query uses the kit value.
            string kitEsc = (kitGuid ?? string.Empty).Replace("'", "''");
            // Normalizes the company name, so " Ancestry " and "ANCESTRY" both select the ancestry
            // case.
            string brand = (company ?? string.Empty).Trim().ToLowerInvariant();

            string sql;
            switch (brand)
            {
                case "ancestry":
                    // A match can sit on either side of a stored pair, so each half returns the
                    // other side and UNION merges them without duplicates; upper() on both sides
                    // makes the comparison case-insensitive.
                    sql = "SELECT DISTINCT icwid AS Guid FROM Ancestry_ICW WHERE upper(matchid)=upper('" + matchEsc + "') " +
                          "UNION " +
                          "SELECT DISTINCT matchid AS Guid FROM Ancestry_ICW WHERE upper(icwid)=upper('" + matchEsc + "')";
                    break;

                case "ftdna":
                    // Same two-direction pattern, limited to pairs recorded under the given kit;
                    // an empty kit matches only rows whose eKitKit is empty.
                    sql = "SELECT DISTINCT eKitMatch2 AS Guid FROM FTDNA_ICW2 " +
                          "WHERE upper(eKitKit)=upper('" + kitEsc + "') AND upper(eKitMatch1)=upper('" + matchEsc + "') " +
                          "UNION " +
                          "SELECT DISTINCT eKitMatch1 AS Guid FROM FTDNA_ICW2 " +
                          "WHERE upper(eKitKit)=upper('" + kitEsc + "') AND upper(eKitMatch2)=upper('" + matchEsc + "')";
                    break;

                case "myheritage":
                    // MyHeritage, 23andMe and GEDmatch use the same two-direction query as
                    // Ancestry, filtering only on the match guid.
                    sql = "SELECT DISTINCT id2 AS Guid FROM MH_ICW WHERE upper(id1)=upper('" + matchEsc + "') " +
                          "UNION " +
                          "SELECT DISTINCT id1 AS Guid FROM MH_ICW WHERE upper(id2)=upper('" + matchEsc + "')";
                    break;

                case "meand23":
                // Both spellings select the same table.
                case "23andme":
                    sql = "SELECT DISTINCT id2 AS Guid FROM MeAnd23W_ICW WHERE upper(id1)=upper('" + matchEsc + "') " +
                          "UNION " +
                          "SELECT DISTINCT id1 AS Guid FROM MeAnd23W_ICW WHERE upper(id2)=upper('" + matchEsc + "')";
                    break;

                case "gedmatch":
                    sql = "SELECT DISTINCT kitb AS Guid FROM GM_ICW WHERE upper(kita)=upper('" + matchEsc + "') " +
                          "UNION " +
                          "SELECT DISTINCT kita AS Guid FROM GM_ICW WHERE upper(kitb)=upper('" + matchEsc + "')";
                    break;

                default:
                    // An unknown company leaves sql null, which yields an empty list below.
                    sql = null;
                    break;
            }

            if (sql == null)
            {
                return new List<string>();
            }

            try
            {
                // IcwGuidRow receives the column aliased as Guid; ConfigureAwait(false) lets the
                // continuation run without returning to the caller's context.
                var rows = await this.dbConnection.QueryAsync<IcwGuidRow>(sql).ConfigureAwait(false);
                // Null or empty guids are dropped. Any non-cancellation error returns an empty
                // list, indistinguishable from "no ICW matches".
                return rows.Select(r => r.Guid).Where(g => !string.IsNullOrEmpty(g)).ToList();
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Ancestry per-kit ICW: for each other match the subject shares with
        /// <paramref name="matchGuid"/>, returns the pairwise shared cM from
        /// <c>Ancestry_ICW.sharedCentimorgans</c>.
        /// </summary>
        public async Task<List<(string Guid, decimal Cm)>> GetAncestryIcwSharedCmForMatch(string matchGuid)
        {
            // Null or empty matchGuid returns an empty list without querying.
            if (string.IsNullOrEmpty(matchGuid))
            {
                return new List<(string, decimal)>();
            }

            string matchEsc = matchGuid.Replace("'", "''");
            // UNION removes duplicates over both columns, so one guid can appear twice with
            // different cM. Example: for match A, rows (A,X,10) and (X,A,12) give X with 10 and X
            // with 12.
            string sql = "SELECT icwid AS Guid, sharedCentimorgans AS Cm FROM Ancestry_ICW WHERE upper(matchid)=upper('" + matchEsc + "') " +
                         "UNION " +
                         "SELECT matchid AS Guid, sharedCentimorgans AS Cm FROM Ancestry_ICW WHERE upper(icwid)=upper('" + matchEsc + "')";
            try
            {
                var rows = await this.dbConnection.QueryAsync<IcwSharedCmRow>(sql).ConfigureAwait(false);
                // Rows with an empty guid are dropped before projecting to tuples; failures below
                // return an empty list, while cancellation still propagates.
                return rows
                    .Where(r => !string.IsNullOrEmpty(r.Guid))
                    .Select(r => (r.Guid, r.Cm))
                    .ToList();
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return new List<(string, decimal)>();
            }
        }

        /// <summary>
        /// Inserts or updates an Ancestry ancestor couple report (one row per test/match pair).
        /// </summary>
        public async Task SaveAncestryAncestorCoupleAsync(AncestryAncestorCouple ancestorCouple)
        {
            // Looks up the row by exact TestGuid and MatchGuid. If found, its Id is copied so
            // UpdateAsync rewrites that row; otherwise a new row is inserted. A null argument
            // throws, and this method does not take the write gate.
            var existing = await this.dbConnection.Table<AncestryAncestorCouple>()
                .Where(x => x.TestGuid == ancestorCouple.TestGuid && x.MatchGuid == ancestorCouple.MatchGuid)
                .FirstOrDefaultAsync();

            if (existing != null)
            {
                ancestorCouple.Id = existing.Id;
                await this.dbConnection.UpdateAsync(ancestorCouple);
            }
            else
            {
                await this.dbConnection.InsertAsync(ancestorCouple);
            }
        }

        /// <summary>
        /// Gets Ancestry kits that have at least one ancestor couple report.
        /// </summary>
        public async Task<List<DNA_Kits>> GetAncestryKitsWithAncestorCouples()
        {
            // DISTINCT collapses the join, which produces one row per couple report, back to one
            // row per kit. The company comparison is case-sensitive by default.
            string commandSQL = @"SELECT DISTINCT dk.*
                             FROM DNA_Kits dk
                             INNER JOIN AncestryAncestorCouple ac ON ac.TestGuid = dk.guid
                             WHERE dk.company = 'Ancestry'
                             ORDER BY dk.name";

            return await this.dbConnection.QueryAsync<DNA_Kits>(commandSQL);
        }

        /// <summary>
        /// Gets detailed ancestor couple matches for the specified Ancestry kit.
        /// </summary>
        public async Task<List<CommonAncestorMatch>> GetAncestryAncestorCouplesForKit(string testGuid)
        {
            // The inner join drops couple reports with no matching match group for the same test.
            // The left join keeps matches without a profile, whose display name then falls back to
            // matchTestDisplayName through coalesce. Joins use exact equality, so guid casing must
            // agree across tables. Results run highest shared cM first.
            string commandSQL = @"SELECT
                ac.TestGuid,
                ac.MatchGuid,
                coalesce(mp.matchName, mg.matchTestDisplayName) AS MatchDisplayName,
                mg.sharedCentimorgans AS SharedCm,
                mg.longestSegmentCentimorgans AS LongestSegmentCm,
                mg.sharedSegment AS SharedSegments,
                mg.groupName AS PredictedRelationship,
                ac.FatherDisplayName,
                ac.FatherBirthYear,
                ac.FatherDeathYear,
                ac.FatherKinshipPathToSampleId,
                ac.FatherKinshipPathFromSampleToMatch,
                ac.FatherRelationshipToSampleId,
                ac.FatherRelationshipFromSampleToMatch,
                ac.FatherPotential,
                ac.FatherNotFound,
                ac.FatherVeiled,
                ac.MotherDisplayName,
                ac.MotherBirthYear,
                ac.MotherDeathYear,
                ac.MotherKinshipPathToSampleId,
                ac.MotherKinshipPathFromSampleToMatch,
                ac.MotherRelationshipToSampleId,
                ac.MotherRelationshipFromSampleToMatch,
                ac.MotherPotential,
                ac.MotherNotFound,
                ac.MotherVeiled,
                mg.paternal,
                mg.maternal,
                mg.parentCluster
            FROM AncestryAncestorCouple ac
            INNER JOIN Ancestry_matchGroups mg
                ON ac.TestGuid = mg.testGuid
                AND ac.MatchGuid = mg.matchGuid
            LEFT JOIN Ancestry_MatchProfile mp
                ON mp.matchGuid = mg.matchGuid
            WHERE ac.TestGuid = ?
            ORDER BY mg.sharedCentimorgans DESC";

            return await this.dbConnection.QueryAsync<CommonAncestorMatch>(commandSQL, testGuid);
        }

        public async Task AncestryICWGF_Sync(int id)
        {
            // Stamps the row with today's local date. GetAncestryICWDataForGuid then skips the row
            // until its created_date moves past that date; Id is an int, so the concatenated text
            // is numeric.
            string commandSQL = @"update Ancestry_ICW set GF_Sync = '" + DateTime.Now.ToString("yyyy-MM-dd") + @"' where Id = " + id.ToString();
            await this.dbConnection.ExecuteAsync(commandSQL);
        }

        /// <summary>
        /// Returns match groups eligible for bulk tree discovery: trees not yet run, no prior
        /// ancestor tree link, not a private tree, with a tree ID, within the cM band.
        /// Ordered highest cM first.
        /// </summary>
        public async Task<List<Ancestry_matchGroups>> GetAncestryTreeGroupData(string guid, decimal minCm, decimal maxCm)
        {
            // The query compares against upper(testGuid), hence the upper-casing; a null guid
            // throws.
            guid = guid.ToUpper();
            // Eligible rows: tree never run, no Ancestry_matchTrees row for the match, a non-empty
            // matchTreeId, and a cM value inside the band. The cM bounds are inclusive, so minCm
            // 20 and maxCm 90 keep rows at exactly 20 and 90. Rows with a null matchtreeisprivate
            // drop out, because comparing NULL with 'True' is never true.
            string commandSQL = "select * from Ancestry_matchGroups mg " +
                                "where upper(testGuid) = ? " +
                                "and (treeRunDate is null) " +
                                "and not exists (select * from Ancestry_matchTrees mt where upper(mt.matchid)=upper(mg.matchguid)) " +
                                "and ifnull(matchTreeId,'') <> '' " +
                                "and matchtreeisprivate<>'True' " +
                                "and sharedCentimorgans >= ? " +
                                "and sharedCentimorgans <= ? " +
                                "order by sharedCentimorgans desc";

            return await this.dbConnection.QueryAsync<Ancestry_matchGroups>(commandSQL, guid, minCm, maxCm);
        }

        /// <summary>
        /// Returns true if the match's public, linked and available tree has not been scanned yet,
        /// when the scan is older than <paramref name="refreshDaysThreshold"/> days,
        /// or when <paramref name="forceRefresh"/> is true.
        /// </summary>
        public async Task<bool> AncestryNeedTree(string matchGuid, bool forceRefresh = false, int refreshDaysThreshold = 365)
        {
            // Runs before the forceRefresh check, so a null matchGuid throws even when forcing.
            matchGuid = matchGuid.ToUpper();
            if (forceRefresh)
            {
                return true;
            }

            try
            {
                // A row qualifies when the tree was never run, or julianday subtraction gives more
                // than the threshold in fractional days: with 365, a run 365.5 days ago qualifies.
                // A match with no group row yields no result and so returns false.
                String commandSQL = "select * from Ancestry_matchGroups g left join Ancestry_TreeData d on d.testguid = g.matchguid where g.matchguid=?  " +
                    "and (treeRunDate is null OR julianday('now') - julianday(treeRunDate) > " + refreshDaysThreshold.ToString() + ") " +
                    "and PublicTree=1 and UnlinkedTree=0 and TreeUnavailable=0 ";
                // A non-null scalar is taken as at least one qualifying row.
                var result = await dbConnection.ExecuteScalarAsync<string>(commandSQL, matchGuid);
                return result != null;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                // A failed check answers true, so the caller fetches again instead of skipping.
                return true;
            }
        }

        /// <summary>
        /// Inserts an Ancestry DNA kit record if it is not already saved in <c>Ancestry_Kit</c>.
        /// </summary>
        public async Task AddAncestry_kit(Ancestry_Kit obj)
        {
            // Quotes are removed only in these local copies used for the duplicate lookup; the
            // object is inserted with its own values. A null username or password throws before
            // the try.
            string strUsername = obj.username.Replace("\"", string.Empty);
            string strPassword = obj.password.Replace("\"", string.Empty);
            try
            {
                string commandSQL = "select COUNT(*) from Ancestry_Kit where username=? and password=? limit 1";
                // A matching kit already stored ends the method without inserting.
                if (await dbConnection.ExecuteScalarAsync<int>(commandSQL, strUsername, strPassword) > 0)
                {
                    return;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // A failed lookup is logged and the insert below still runs.
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DBManager, ex.Message, "DatabaseOperation");
            }

            // Every new kit is tagged with the current login and sync "0".
            obj.loginUsername = this.Username;
            obj.sync = "0";
            await dbConnection.InsertAsync(obj);
        }

        /// <summary>
        /// Returns true if segment information hasn't been fetched for this match pair.
        /// </summary>
        public async Task<bool> AncestryNeedSegmentInfo(string testGuid, string matchGuid)
        {
            try
            {
                // Guids are compared exactly, so their casing must match the stored row.
                string commandSQL = "select * from Ancestry_matchGroups where matchGuid=? and testGuid=?";
                List<Ancestry_matchGroups> items = await dbConnection.QueryAsync<Ancestry_matchGroups>(commandSQL, matchGuid, testGuid);
                
                // Only the first row is inspected. A missing row or an unset fetchedSegmentInfo
                // both mean the information is needed.
                if (items.Count == 0 || !items[0].fetchedSegmentInfo)
                {
                    return true;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DBManager, ex.Message, "DatabaseOperation");
            }
            // Reached when the flag is already set or the lookup failed, so errors mean "not
            // needed".
            return false;
        }

        /// <summary>
        /// Returns true if ethnicity regions have never been downloaded for the given Ancestry match.
        /// </summary>
        public async Task<bool> AncestryNeedEthnicity(string matchGuid)
        {
            try
            {
                string sql = "SELECT COUNT(*) FROM Ancestry_MatchEthnicityRegion WHERE matchGuid = ?";
                // Upper-cased before the count, so only region rows stored with upper-case guids
                // are counted. A null matchGuid throws inside the try and ends up returning false.
                int count = await dbConnection.ExecuteScalarAsync<int>(sql, matchGuid.ToUpper());
                return count == 0;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                // Errors answer false, so the ethnicity download is skipped rather than retried.
                return false;
            }
        }

        /// <summary>
        /// Inserts an Ancestry match detail row if it is not already present.
        /// </summary>
        public async Task AddAncestryMatchDetail(Ancestry_matchDetail obj)
        {
            try
            {
                string commandSQL = "select COUNT(*) from Ancestry_matchDetail where testGuid=? and matchGuid=? limit 1";
                // An existing detail row for the pair stops the insert; guids are compared
                // exactly.
                if (await dbConnection.ExecuteScalarAsync<int>(commandSQL, obj.testGuid, obj.matchGuid) > 0)
                {
                    return;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // A failed lookup is logged and the insert still goes ahead.
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DBManager, ex.Message, "DatabaseOperation");
            }

            obj.sync = "0";
            await dbConnection.InsertAsync(obj);
        }

        /// <summary>
        /// Returns true if no Ancestry match detail row exists for the given test and match.
        /// </summary>
        public async Task<bool> AncestryNeedMatchDetail(string testGuid, string matchGuid)
        {
            try
            {
                // Only the number of returned rows is used.
                string commandSQL = "select * from Ancestry_matchDetail where testGuid=? and matchGuid=?";
                List<Ancestry_Kit> items = await dbConnection.QueryAsync<Ancestry_Kit>(commandSQL, testGuid, matchGuid);
                return items.Count == 0;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                // Errors answer false, so the detail fetch is skipped.
                return false;
            }
        }

        /// <summary>
        /// Returns true if the in-common-with (ICW) scan has not yet been run for the given pair,
        /// has a stale run, or <paramref name="forceRefresh"/> is set.
        /// </summary>
        public async Task<bool> AncestryNeedICW(string testGuid, string matchGuid, bool forceRefresh = false, int refreshDaysThreshold = 365)
        {
            // Both guids are upper-cased and then compared exactly, so only upper-case stored
            // guids are found; with no matching row the answer is false.
            testGuid = testGuid.ToUpper();
            matchGuid = matchGuid.ToUpper();
            if (forceRefresh)
            {
                return true;
            }

            try
            {
                // A row qualifies when icwRunDate is null or older than the threshold in days;
                // with 30 days, a run 31 days ago gives true and one 10 days ago gives false.
                String commandSQL = "select * from Ancestry_matchGroups where matchguid=? and testguid=? and (icwRunDate is null OR julianday('now') - julianday(icwRunDate) > " + refreshDaysThreshold.ToString() + ")";
                var result = await dbConnection.ExecuteScalarAsync<string>(commandSQL, matchGuid, testGuid);
                return result != null;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Same pattern as AncestryNeedICW, driven by matchRunDate: forceRefresh short-circuits to
        /// true, a missing group row yields false, and errors yield true.
        /// </summary>
        public async Task<bool> AncestryNeedMatch(string testGuid, string matchGuid, bool forceRefresh = false, int refreshDaysThreshold = 365)
        {
            testGuid = testGuid.ToUpper();
            matchGuid = matchGuid.ToUpper();
            if (forceRefresh)
            {
                return true;
            }

            try
            {
                String commandSQL = "select * from Ancestry_matchGroups where matchGuid=? and testGuid=? and (matchRunDate is null OR julianday('now') - julianday(matchRunDate) > " + refreshDaysThreshold.ToString() + ")";
                var result = await dbConnection.ExecuteScalarAsync<string>(commandSQL, matchGuid, testGuid);
                return result != null;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Merges each incoming group with its stored row, then writes all survivors in one batch.
        /// Per-item failures drop only that item. This method does not take the write gate.
        /// </summary>
        public async Task AddGroupItemsAsync(List<Ancestry_matchGroups> groupItems)
        {
            var itemsToInsertOrUpdate = new List<Ancestry_matchGroups>();

            foreach (var obj in groupItems)
            {
                var strName = (obj.matchTestDisplayName ?? string.Empty).Replace("\"", string.Empty);
                var strAdmin = (obj.matchTestAdminDisplayName ?? string.Empty).Replace("\"", string.Empty);

                try
                {
                    // Use parameterized query to prevent SQL injection and improve performance
                    string query = "SELECT * FROM Ancestry_matchGroups WHERE upper(matchGuid) = ? AND upper(testGuid) = ? LIMIT 1";
                    var matchGuidUpper = obj.matchGuid?.ToUpper();
                    var testGuidUpper = obj.testGuid?.ToUpper();
                    
                    var existing = await dbConnection.QueryAsync<Ancestry_matchGroups>(query, matchGuidUpper, testGuidUpper);

                    // A new item whose name contains "name unavailable" is still inserted; only
                    // updates of stored rows are skipped. Contains here is case-sensitive.
                    if (existing.Any())
                    {
                        // Skip if either display name is invalid and there's an existing record
                        if (strName.Contains("name unavailable") || strAdmin.Contains("name unavailable"))
                        {
                            // Skipping leaves the stored row exactly as it was, keeping its good
                            // names.
                            continue;
                        }

                        // Preserve fields set asynchronously (tree discovery, phasing) that
                        // the matchgroups response never carries.
                        obj.icwRunDate = existing[0].icwRunDate;
                        // Run dates, created_date and the maternal/paternal flags always come from
                        // the stored row, discarding any incoming values.
                        obj.treeRunDate = existing[0].treeRunDate;
                        obj.created_date = existing[0].created_date;
                        obj.matchRunDate = existing[0].matchRunDate;
                        // fetchedSegmentInfo and commonAncestor are ORed, so once true they stay
                        // true.
                        obj.fetchedSegmentInfo = obj.fetchedSegmentInfo || existing[0].fetchedSegmentInfo;
                        obj.maternal = existing[0].maternal;
                        obj.paternal = existing[0].paternal;
                        if (string.IsNullOrEmpty(obj.parentCluster)) obj.parentCluster = existing[0].parentCluster;
                        // A treeId of "0" counts as missing, like an empty one, and falls back to
                        // the stored value.
                        if (string.IsNullOrEmpty(obj.treeId) || obj.treeId == "0") obj.treeId = existing[0].treeId;
                        if (string.IsNullOrEmpty(obj.matchTreeId) || obj.matchTreeId == "0") obj.matchTreeId = existing[0].matchTreeId;
                        obj.commonAncestor = obj.commonAncestor || existing[0].commonAncestor;
                        // Strings are filled from the stored row only when the incoming value is
                        // empty.
                        if (string.IsNullOrEmpty(obj.matchTestDisplayName)) obj.matchTestDisplayName = existing[0].matchTestDisplayName;
                        if (string.IsNullOrEmpty(obj.matchTestAdminDisplayName)) obj.matchTestAdminDisplayName = existing[0].matchTestAdminDisplayName;
                        if (string.IsNullOrEmpty(obj.userPhoto)) obj.userPhoto = existing[0].userPhoto;
                        if (string.IsNullOrEmpty(obj.subjectGender)) obj.subjectGender = existing[0].subjectGender;
                        if (string.IsNullOrEmpty(obj.matchTestAdminUcdmId)) obj.matchTestAdminUcdmId = existing[0].matchTestAdminUcdmId;

                        // Replace the old record in the batch insert below
                        obj.Id = existing[0].Id;
                    }

                    // New and merged items alike are tagged with the current login and sync "0".
                    obj.loginUsername = this.Username;
                    obj.sync = "0";
                    itemsToInsertOrUpdate.Add(obj);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception)
                {
                    // Continue processing other items;
                    // one bad item does not fail the entire batch
                }
            }

            // Batch insert all valid items at once
            if (itemsToInsertOrUpdate.Any())
            {
                // The "OR REPLACE" extra lets rows with a copied Id overwrite their stored rows,
                // and the final true runs the whole batch in one transaction.
                await dbConnection.InsertAllAsync(itemsToInsertOrUpdate, "OR REPLACE", true);
            }
        }

        /// <summary>
        /// Bulk-upsert match groups inside a single SQLite transaction (one fsync for all
        /// items instead of per-item), preserving existing metrics and parentCluster values.
        /// </summary>
        public async Task AddGroupItemsBulk(List<Ancestry_matchGroups> items)
        {
            // Username is read once outside the lambda, and each item is merged and written on the
            // synchronous connection the lambda receives.
            string username = this.Username;
            await RunInTransactionGatedAsync((db) =>
            {
                foreach (var obj in items)
                {
                    string strName = obj.matchTestDisplayName?.Replace("\"", string.Empty) ?? string.Empty;
                    string strAdmin = obj.matchTestAdminDisplayName?.Replace("\"", string.Empty) ?? string.Empty;
                    try
                    {
                        string query = "select * from Ancestry_matchGroups where matchGuid=? and testGuid=? limit 1";
                        // Unlike AddGroupItemsAsync, the guids are compared exactly here, so
                        // casing must match the stored row.
                        var existing = db.Query<Ancestry_matchGroups>(query, obj.matchGuid, obj.testGuid);
                        // With a stored row, an unavailable name skips the item; new items are
                        // still written.
                        if (existing.Count > 0 && strName.Contains("name unavailable")) continue;
                        if (existing.Count > 0 && strAdmin.Contains("name unavailable")) continue;

                        if (existing.Count > 0)
                        {
                            obj.icwRunDate = existing[0].icwRunDate;
                            obj.treeRunDate = existing[0].treeRunDate;
                            obj.created_date = existing[0].created_date;
                            obj.matchRunDate = existing[0].matchRunDate;
                            // Only preserve metrics from existing row when incoming value is missing.
                            // Using strict > 0 check for doubles/decimals would treat legitimate 0.0 as valid,
                            // so we only fallback when the incoming value is exactly .00 (whole number placeholder).
                            if (obj.totalSharedCentimorgans % 1 == 0m && existing[0].totalSharedCentimorgans % 1 != 0m)
                                obj.totalSharedCentimorgans = existing[0].totalSharedCentimorgans;
                            else if (obj.totalSharedCentimorgans == 0 && existing[0].totalSharedCentimorgans > 0)
                                obj.totalSharedCentimorgans = existing[0].totalSharedCentimorgans;
                            
                            if (obj.longestSegmentCentimorgans % 1 == 0m && existing[0].longestSegmentCentimorgans % 1 != 0m)
                                obj.longestSegmentCentimorgans = existing[0].longestSegmentCentimorgans;
                            else if (obj.longestSegmentCentimorgans == 0 && existing[0].longestSegmentCentimorgans > 0)
                                obj.longestSegmentCentimorgans = existing[0].longestSegmentCentimorgans;
                            
                            // confidence is a float and falls back only when the incoming value is
                            // exactly zero.
                            if (obj.confidence == 0f && existing[0].confidence > 0f)
                                obj.confidence = existing[0].confidence;
                            
                            // Preserve decimal placeholders
                            if (obj.sharedCentimorgans % 1 == 0m && existing[0].sharedCentimorgans % 1 != 0m)
                                obj.sharedCentimorgans = existing[0].sharedCentimorgans;
                            else if (obj.sharedCentimorgans == 0 && existing[0].sharedCentimorgans > 0)
                                obj.sharedCentimorgans = existing[0].sharedCentimorgans;
                            
                            // Integer counts fall back only when the incoming value is zero and
                            // the stored one is positive.
                            if (obj.sharedSegment == 0 && existing[0].sharedSegment > 0)
                                obj.sharedSegment = existing[0].sharedSegment;
                            
                            if (obj.meiosisValue == 0 && existing[0].meiosisValue > 0)
                                obj.meiosisValue = existing[0].meiosisValue;

                            // A stored "blocked" counts as empty, and an incoming "blocked" is
                            // replaced by the stored value or "". Either way "blocked" is never
                            // written; stored and incoming "blocked" together become "".
                            string existingPC = existing[0].parentCluster ?? "";
                            string newPC = obj.parentCluster ?? "";
                            if (existingPC == "blocked") existingPC = "";
                            
                            if (newPC == "blocked")
                                obj.parentCluster = string.IsNullOrEmpty(existingPC) ? "" : existingPC;
                            else if (string.IsNullOrEmpty(newPC) && !string.IsNullOrEmpty(existingPC))
                                obj.parentCluster = existingPC;

                            // fetchedSegmentInfo can only move from false to true.
                            if (existing[0].fetchedSegmentInfo)
                            {
                                obj.fetchedSegmentInfo = existing[0].fetchedSegmentInfo;
                            }
                            // matchTreeNodeCount and the maternal/paternal flags always come from
                            // the stored row.
                            obj.matchTreeNodeCount = existing[0].matchTreeNodeCount;
                            if (string.IsNullOrEmpty(obj.treeId) || obj.treeId == "0") obj.treeId = existing[0].treeId;
                            if (string.IsNullOrEmpty(obj.matchTreeId) || obj.matchTreeId == "0") obj.matchTreeId = existing[0].matchTreeId;
                            obj.maternal = existing[0].maternal;
                            obj.paternal = existing[0].paternal;
                            // groupName, like the names, photo, gender and admin id below, is
                            // filled from the stored row only when empty.
                            if (string.IsNullOrEmpty(obj.groupName)) obj.groupName = existing[0].groupName;
                            obj.commonAncestor = obj.commonAncestor || existing[0].commonAncestor;
                            if (string.IsNullOrEmpty(obj.matchTestDisplayName)) obj.matchTestDisplayName = existing[0].matchTestDisplayName;
                            if (string.IsNullOrEmpty(obj.matchTestAdminDisplayName)) obj.matchTestAdminDisplayName = existing[0].matchTestAdminDisplayName;
                            if (string.IsNullOrEmpty(obj.userPhoto)) obj.userPhoto = existing[0].userPhoto;
                            if (string.IsNullOrEmpty(obj.subjectGender)) obj.subjectGender = existing[0].subjectGender;
                            if (string.IsNullOrEmpty(obj.matchTestAdminUcdmId)) obj.matchTestAdminUcdmId = existing[0].matchTestAdminUcdmId;

                            // The copied Id makes InsertOrReplace overwrite the stored row.
                            obj.Id = existing[0].Id;
                        }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch { }

                    obj.loginUsername = username;
                    obj.sync = "0";
                    // Runs even after a swallowed lookup error, writing the item with whatever
                    // merging was done. Errors from this write leave the lambda.
                    db.InsertOrReplace(obj);
                }
            });
        }
    }
}
