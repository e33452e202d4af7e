using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SQLite;
using System.Globalization;
using System.Data.SQLite;
using AlnoTro.Logging;

namespace DatabaseCore
{
    public partial class DBManager
    {
        public async Task<Ancestry_matchGroups> AddGroupItem(Ancestry_matchGroups obj)
        {
            Ancestry_matchGroups existingRow = null;
            // Quotes are stripped and null is treated as empty only for the placeholder checks
            // below; obj's own names are left as they are.
            string strName = (obj.matchTestDisplayName ?? string.Empty).Replace("\"", string.Empty);
            string strAdmin = (obj.matchTestAdminDisplayName ?? string.Empty).Replace("\"", string.Empty);
            try
            {
                var findit = "select * from Ancestry_matchGroups where matchGuid=? and testGuid=? limit 1";
                // A null matchGuid or testGuid throws here. The catch logs it, and the save still
                // goes ahead without any merge. SQLite's = on text is case-sensitive by default,
                // so only rows stored with uppercase guids are found.
                var rowFound = await dbConnection.QueryAsync<Ancestry_matchGroups>(findit, obj.matchGuid.ToUpper(), obj.testGuid.ToUpper());
                if (rowFound.Count > 0)
                    existingRow = rowFound[0];
                // When a row exists and either name carries the "name unavailable" placeholder,
                // the stored row is left untouched and nothing is written, because this return
                // skips the InsertOrReplace below.
                if (rowFound.Count > 0 && strName.Contains("name unavailable"))
                {
                    return existingRow;
                }
                else if (rowFound.Count > 0 && strAdmin.Contains("name unavailable"))
                {
                    return existingRow;
                }
                else if (rowFound.Count > 0)
                {
                    // preserve fields which can't be recalculated on subsequent saves
                    // never overwrite a real value with a zero/default placeholder
                    obj.icwRunDate = rowFound[0].icwRunDate;
                    obj.treeRunDate = rowFound[0].treeRunDate;
                    obj.created_date = rowFound[0].created_date;
                    // created_date always comes from the stored row, so it keeps the date of the
                    // first insert.
                    obj.matchRunDate = rowFound[0].matchRunDate;

                    // never overwrite a real cM/confidence with the 0 default of a later partial save
                    if (obj.totalSharedCentimorgans % 1 == 0 && rowFound[0].totalSharedCentimorgans % 1 != 0)
                        obj.totalSharedCentimorgans = rowFound[0].totalSharedCentimorgans;
                    else if (obj.totalSharedCentimorgans == 0 && rowFound[0].totalSharedCentimorgans > 0)
                        obj.totalSharedCentimorgans = rowFound[0].totalSharedCentimorgans;

                    // Worked example for these cM guards: a new 88 against a stored 87.5 keeps
                    // 87.5, because a whole number is taken as a rounded value. A new 0 against a
                    // stored 88 keeps 88. A new 87.3 always replaces the stored value.
                    if (obj.longestSegmentCentimorgans % 1 == 0 && rowFound[0].longestSegmentCentimorgans % 1 != 0)
                        obj.longestSegmentCentimorgans = rowFound[0].longestSegmentCentimorgans;
                    else if (obj.longestSegmentCentimorgans == 0 && rowFound[0].longestSegmentCentimorgans > 0)
                        obj.longestSegmentCentimorgans = rowFound[0].longestSegmentCentimorgans;

                    // Only a 0 is replaced. Any other new confidence, even a lower one, overwrites
                    // the stored value.
                    if (obj.confidence == 0 && rowFound[0].confidence > 0)
                        obj.confidence = rowFound[0].confidence;

                    // preserve the stored fractional value when the caller only has an integer one
                    // (mirrors the totalSharedCentimorgans / longestSegmentCentimorgans guard above)
                    if (obj.sharedCentimorgans % 1 == 0 && rowFound[0].sharedCentimorgans % 1 != 0)
                        obj.sharedCentimorgans = rowFound[0].sharedCentimorgans;
                    else if (obj.sharedCentimorgans == 0 && rowFound[0].sharedCentimorgans > 0)
                        obj.sharedCentimorgans = rowFound[0].sharedCentimorgans;

                    if (obj.sharedSegment == 0 && rowFound[0].sharedSegment > 0)
                        obj.sharedSegment = rowFound[0].sharedSegment;

                    if (obj.meiosisValue == 0 && rowFound[0].meiosisValue > 0)
                        obj.meiosisValue = rowFound[0].meiosisValue;  // don't wipe it out if it didn't come back this time.

                    // never wipe out a classification that is already stored
                    string existingCluster = rowFound[0].parentCluster ?? "";
                    string newCluster = obj.parentCluster ?? "";
                    // A stored "blocked" counts as no classification, so it is never carried
                    // forward. A new "blocked" on an existing row falls back to the stored
                    // cluster, or to "". For example, stored "A" with new "blocked" gives "A", and
                    // stored "blocked" with new "blocked" gives "". Only a brand-new row can be
                    // saved as "blocked".
                    if (existingCluster == "blocked")
                        existingCluster = "";
                    if (newCluster == "blocked")
                        obj.parentCluster = string.IsNullOrEmpty(existingCluster) ? "" : existingCluster;
                    else if (string.IsNullOrEmpty(newCluster) && !string.IsNullOrEmpty(existingCluster))
                        obj.parentCluster = existingCluster;

                    // Once fetchedSegmentInfo is true, it stays true.
                    if (rowFound[0].fetchedSegmentInfo == true)
                        obj.fetchedSegmentInfo = rowFound[0].fetchedSegmentInfo;  // no need to collect already existing data again

                    // matchTreeNodeCount always comes from the stored row, whatever the caller
                    // sends.
                    obj.matchTreeNodeCount = rowFound[0].matchTreeNodeCount;

                    // preserve tree IDs when the caller sends none or 0
                    if (string.IsNullOrEmpty(obj.treeId) || obj.treeId == "0")
                        obj.treeId = rowFound[0].treeId;
                    // A tree id of "0" is treated the same as a missing one.
                    if (string.IsNullOrEmpty(obj.matchTreeId) || obj.matchTreeId == "0")
                        obj.matchTreeId = rowFound[0].matchTreeId;

                    // maternal and paternal always come from the stored row, so on an existing row
                    // this method never changes them. UpdateRelationshipData is the path that can.
                    obj.maternal = rowFound[0].maternal;
                    obj.paternal = rowFound[0].paternal;

                    if (string.IsNullOrEmpty(obj.groupName))
                        obj.groupName = rowFound[0].groupName;

                    obj.commonAncestor = obj.commonAncestor || rowFound[0].commonAncestor;  // if one says that it is, then it is true

                    // Preserve existing username/profile name when caller didn't supply a real one
                    if (string.IsNullOrEmpty(obj.matchTestDisplayName))
                        obj.matchTestDisplayName = rowFound[0].matchTestDisplayName;
                    if (string.IsNullOrEmpty(obj.matchTestAdminDisplayName))
                        obj.matchTestAdminDisplayName = rowFound[0].matchTestAdminDisplayName;
                    if (string.IsNullOrEmpty(obj.userPhoto))
                        obj.userPhoto = rowFound[0].userPhoto;

                    // Preserve existing subject gender when caller didn't supply one
                    if (string.IsNullOrEmpty(obj.subjectGender))
                        obj.subjectGender = rowFound[0].subjectGender;

                    // Preserve matchTestAdminUcdmId if the new save didn't capture one
                    if (string.IsNullOrEmpty(obj.matchTestAdminUcdmId))
                        obj.matchTestAdminUcdmId = rowFound[0].matchTestAdminUcdmId;

                    // The stored Id is carried over so the replace below writes over the same row.
                    obj.Id = rowFound[0].Id;
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DatabaseOperation, ex.Message, "DatabaseOperation");
            }
            obj.loginUsername = Username;
            // loginUsername and sync are set on every write, including the case where the lookup
            // threw.
            obj.sync = "0";
            await dbConnection.InsertOrReplaceAsync(obj);
            // Returns the row as it was read before the merge, or null when none was found or the
            // lookup failed.
            return existingRow;
        }

        /// <summary>
        /// Each decimal is inlined as a literal with the invariant culture so the decimal point is
        /// always '.', whatever the machine locale. In fractionalCm, {0} is the fresh value and {1}
        /// the column name. For example, fresh 87 with stored 86.5 keeps 86.5, fresh 87.2 always
        /// wins, and fresh 87 with stored 87 writes 87. Confidence is always overwritten.
        /// </summary>
        public async Task<int> UpdateGroupItem(string testGuid, string matchGuid, decimal totalSharedCentimorgans, decimal longestSegmentCentimorgans, decimal confidence, decimal sharedCentimorgans)
        {
            // keep whichever value carries a fractional cM: the fresh one first, then the stored column
            string fractionalCm = "CASE WHEN {0} != CAST({0} AS INTEGER) THEN {0} WHEN {1} != CAST({1} AS INTEGER) THEN {1} ELSE {0} END";

            string combined = "update Ancestry_matchGroups set fetchedSegmentInfo=true, " +
                             "confidence=" + confidence.ToString(CultureInfo.InvariantCulture) +
                             ", totalSharedCentimorgans = " + string.Format(CultureInfo.InvariantCulture, fractionalCm, totalSharedCentimorgans, "totalSharedCentimorgans") +
                             ", longestSegmentCentimorgans = " + string.Format(CultureInfo.InvariantCulture, fractionalCm, longestSegmentCentimorgans, "longestSegmentCentimorgans") +
                             ", sharedCentimorgans = " + string.Format(CultureInfo.InvariantCulture, fractionalCm, sharedCentimorgans, "sharedCentimorgans") +
                             " where testGuid=? and matchGuid=?";
            return await dbConnection.ExecuteAsync(combined, testGuid, matchGuid);
        }

        /// <summary>
        /// confidence is written only when supplied. sharedCentimorgans is left untouched by this
        /// overload.
        /// </summary>
        public async Task<int> UpdateGroupItem(string testGuid, string matchGuid, decimal totalSharedCentimorgans, decimal longestSegmentCentimorgans, decimal? confidence = null)
        {
            string fractionalCm = "CASE WHEN {0} != CAST({0} AS INTEGER) THEN {0} WHEN {1} != CAST({1} AS INTEGER) THEN {1} ELSE {0} END";

            string combined = "update Ancestry_matchGroups set fetchedSegmentInfo=true, " +
                             "totalSharedCentimorgans = " + string.Format(CultureInfo.InvariantCulture, fractionalCm, totalSharedCentimorgans, "totalSharedCentimorgans") +
                             ", longestSegmentCentimorgans = " + string.Format(CultureInfo.InvariantCulture, fractionalCm, longestSegmentCentimorgans, "longestSegmentCentimorgans");
            if (confidence.HasValue)
                combined += ", confidence=" + confidence.Value.ToString(CultureInfo.InvariantCulture);
            combined += " where testGuid=? and matchGuid=?";
            return await dbConnection.ExecuteAsync(combined, testGuid, matchGuid);
        }

        public async Task<int> ExecuteRawSQL(string query)
        {
            return await dbConnection.ExecuteAsync(query);
        }


        public async Task<int> InsertItem<T>(T item)
        {
            return await dbConnection.InsertAsync(item);
        }
        public async Task<List<T>> QueryAsync<T>(string query) where T : new()
        {
            return await dbConnection.QueryAsync<T>(query);

        }
        public async Task<int> ExecuteQuery(string query)
        {
            return await dbConnection.ExecuteAsync(query);
        }
        /// <summary>
        /// Returns the first column of the first row, converted to int.
        /// </summary>
        public async Task<int> ExecuteScalar(string query)
        {
            return await dbConnection.ExecuteScalarAsync<int>(query);
        }

        /// <summary>Lightweight lookup to fetch the current match-list cM for a pair (empty result -> 0).</summary>
        public async Task<decimal> GetMatchSharedCm(string testGuid, string matchGuid)
        {
            try
            {
                var rows = await dbConnection.QueryAsync<Ancestry_matchGroups>(
                    "SELECT sharedCentimorgans FROM Ancestry_matchGroups WHERE testGuid = ? AND matchGuid = ?",
                    testGuid.ToUpper(), matchGuid.ToUpper());
                // A result of 0 can mean no row, a stored 0, or a query that threw, because the
                // catch also returns 0.
                return rows.Count > 0 ? rows[0].sharedCentimorgans : 0;
            }
            catch { return 0; }
        }

        /// <summary>Targeted update of the relationship fields only (upserts would overwrite the other columns).
        /// A supplied value overwrites whatever is stored, while an empty/false/zero value never erases a stored one.</summary>
        public async Task<int> UpdateRelationshipData(string testGuid, string matchGuid, string groupName, bool paternal, bool maternal, int percentDna)
        {
            // groupName is user (and scraper) supplied -- SQL-quote it so a stray apostrophe can't break the statement
            var safeGroup = (groupName ?? "").Replace("'", "''");
            // paternal and maternal can only be raised to 1 here, never cleared. For example, a
            // stored paternal of 1 stays 1 when the call passes false. percentDna is replaced only
            // by a value above 0.
            string strSQL = "UPDATE Ancestry_matchGroups SET " +
                            "groupName = CASE WHEN '" + safeGroup + "' != '' THEN '" + safeGroup + "' ELSE groupName END, " +
                            string.Format("paternal = CASE WHEN {0} = 1 THEN 1 ELSE paternal END, ", paternal ? 1 : 0) +
                            string.Format("maternal = CASE WHEN {0} = 1 THEN 1 ELSE maternal END, ", maternal ? 1 : 0) +
                            string.Format("percentDna = CASE WHEN {0} > 0 THEN {1} ELSE percentDna END ", percentDna, percentDna) +
                            "WHERE testGuid = ? AND matchGuid = ?";
            // The write gate serialises this update with the other gated writers.
            await _dbWriteGate.WaitAsync();
            try { return await dbConnection.ExecuteAsync(strSQL, testGuid.ToUpper(), matchGuid.ToUpper()); }
            finally { _dbWriteGate.Release(); }
        }

        /// <summary>Replaces the stored model predictions for one pair (delete + insert under the write gate so the
        /// statements can't be interleaved with other writers), so stale rows from an older capture are gone.</summary>
        public async Task AddRelationshipPredictions(string testGuid, string matchGuid, List<Ancestry_RelationshipPredictions> items)
        {
            await _dbWriteGate.WaitAsync();
            try
            {
                // The delete compares upper() on both sides so it matches any stored case. An
                // empty items list leaves the pair with no predictions.
                await dbConnection.ExecuteAsync(
                    "DELETE FROM Ancestry_RelationshipPredictions WHERE upper(testGuid) = upper(?) AND upper(matchGuid) = upper(?)",
                    testGuid, matchGuid);

                foreach (var p in items)
                {
                    await dbConnection.ExecuteAsync(
                        "INSERT INTO Ancestry_RelationshipPredictions (testGuid, matchGuid, label, path, distributionProbability, predictionRank, created_date) " +
                        "VALUES (?, ?, ?, ?, ?, ?, ?)",
                        p.testGuid, p.matchGuid, p.label, p.path, p.distributionProbability, p.predictionRank, p.created_date);
                }
            }
            finally { _dbWriteGate.Release(); }
        }

        /// <summary>Idempotent startup fix-up: the summary-panel "Biological relationship" text can read
        /// "Mother or Father" with ~0 cM shared, which the scraper blindly copied into groupName. A real parent/child or
        /// full-sibling match always shares well over 1,000 cM, and most 2nd cousins share 60-220, so a low cM cannot
        /// support those labels -- clear them. Also drops zero-probability junk prediction rows
        /// (a 0% entry is never more informative than no row at all).</summary>
        public async Task RepairImplausibleAncestryRelationships()
        {
            try
            {
                // Gated by its own settings row so the table scan doesn't run again on every launch.
                if (await dbConnection.ExecuteScalarAsync<int>("SELECT count(*) FROM Settings WHERE key = ?", "RepairKinshipJunk_v2") > 0)
                    return;

                // Each list matches only the label before the first " or ", lowercased, so "Half
                // Sister or Aunt" is judged as "half sister" and cleared only below 500 cM. These
                // statements run outside a transaction. If one throws, the earlier ones stay
                // applied, and the retry on next launch repeats them harmlessly because each one
                // only clears labels.
                int cleared = 0;
                // parent/child and full-sibling labels need >~1,000 cM; no "or" form
                cleared += await dbConnection.ExecuteAsync(
                    "UPDATE Ancestry_matchGroups SET groupName='' WHERE groupName<>'' AND sharedCentimorgans < 2000 AND " +
                    "lower(CASE WHEN instr(groupName,' or ')>0 THEN substr(groupName,1,instr(groupName,' or ')-1) ELSE groupName END) " +
                    "IN ('mother','father','parent','son','daughter','child','self','twin')");
                // "or"-forms like "Mother or Father" stay plausible as Half Sister at ~500-800 cM -- the labels
                // below need at least 1,100 cM
                cleared += await dbConnection.ExecuteAsync(
                    "UPDATE Ancestry_matchGroups SET groupName='' WHERE groupName<>'' AND sharedCentimorgans < 1100 AND " +
                    "lower(CASE WHEN instr(groupName,' or ')>0 THEN substr(groupName,1,instr(groupName,' or ')-1) ELSE groupName END) " +
                    "IN ('sister','brother','sibling')");
                // grand/aunt/uncle/niece/nephew share ~25% DNA (650-1350 cM) in real life, but the summary-panel text
                // reliably confuses these pairs with the 2nd cousin band -- below ~500 cM the genetics are unambiguous
                cleared += await dbConnection.ExecuteAsync(
                    "UPDATE Ancestry_matchGroups SET groupName='' WHERE groupName<>'' AND sharedCentimorgans < 500 AND " +
                    "lower(CASE WHEN instr(groupName,' or ')>0 THEN substr(groupName,1,instr(groupName,' or ')-1) ELSE groupName END) " +
                    "IN ('half sister','half brother','half sibling','grandmother','grandfather','grandparent',"
                    + "'grandson','granddaughter','grandchild','aunt','uncle','aunt/uncle','niece','nephew','niece/nephew')");
                cleared += await dbConnection.ExecuteAsync(
                    "UPDATE Ancestry_matchGroups SET groupName='' WHERE groupName<>'' AND sharedCentimorgans < 150 AND " +
                    "lower(CASE WHEN instr(groupName,' or ')>0 THEN substr(groupName,1,instr(groupName,' or ')-1) ELSE groupName END) IN " +
                    "('1st cousin','half aunt','half uncle','half niece','half nephew','grandaunt','granduncle','grandniece','grandnephew')");
                cleared += await dbConnection.ExecuteAsync(
                    "UPDATE Ancestry_matchGroups SET groupName='' WHERE groupName<>'' AND sharedCentimorgans < 40 AND " +
                    "lower(CASE WHEN instr(groupName,' or ')>0 THEN substr(groupName,1,instr(groupName,' or ')-1) ELSE groupName END) " +
                    "IN ('1st cousin 1x removed','half 1st cousin','1st cousin 2x removed')");

                // Rows with a NULL probability are kept, since NULL <= 0 is not true in SQL.
                int purged = await dbConnection.ExecuteAsync("DELETE FROM Ancestry_RelationshipPredictions WHERE distributionProbability <= 0");

                // record the attempt only after the statements succeeded, so a statement that throws leaves the
                // gate clear and the repair retries on next launch
                await dbConnection.ExecuteAsync("INSERT OR REPLACE INTO Settings (key, val) VALUES (?, ?)",
                    "RepairKinshipJunk_v2", DateTime.Now.ToString("yyyy-MM-dd"));

                if (cleared > 0 || purged > 0)
                    AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.DatabaseOperation,
                        $"Repaired Ancestry relationship junk: cleared {cleared} implausible groupName labels, purged {purged} zero-probability prediction rows",
                        "RepairImplausibleAncestryRelationships");
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // a failed repair must never block startup
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DatabaseOperation,
                    "Ancestry relationship junk repair failed (will retry next launch)",
                    "RepairImplausibleAncestryRelationships");
            }
        }

        /// <summary>Stores the estimated-ethnicity breakdown for one match: the region catalog rows and the match's
        /// percentages.</summary>
        public async Task AddMatchEthnicity(string matchGuid, List<Ancestry_EthnicityRegion> regions, List<Ancestry_MatchEthnicityRegion> matchRegions)
        {
            foreach (var r in regions)
            {
                await dbConnection.ExecuteAsync(
                    "INSERT OR REPLACE INTO Ancestry_EthnicityRegion (regionKey, regionDisplayName, macroRegionKey, macroRegionDisplayName, version) " +
                    "VALUES (?, ?, ?, ?, ?)",
                    r.regionKey, r.regionDisplayName, r.macroRegionKey, r.macroRegionDisplayName, r.version);
            }
            // drop the match's old rows first, so regions no longer reported can never persist from an older capture
            await dbConnection.ExecuteAsync("DELETE FROM Ancestry_MatchEthnicityRegion WHERE upper(matchGuid) = upper(?)", matchGuid);
            foreach (var m in matchRegions)
            {
                await dbConnection.ExecuteAsync(
                    "INSERT INTO Ancestry_MatchEthnicityRegion (matchGuid, regionKey, percent, created_date) VALUES (?, ?, ?, ?)",
                    m.matchGuid, m.regionKey, m.percent, m.created_date);
            }
        }

        /// <summary>Replaces the own-kit chromosome-painting segments for the version(s) being imported. Only the versions
        /// present in the batch are deleted first, so an existing v1 import survives importing v2 alongside it.</summary>
        public async Task ReplaceAncestryEthnicitySegments(List<Ancestry_EthnicitySegment> segments)
        {
            // The deletes and the insert share one transaction, so a failed insert also rolls back
            // the deletes. The false flag stops InsertAll opening a transaction of its own inside
            // this one. An empty list deletes nothing.
            await dbConnection.RunInTransactionAsync(c =>
            {
                foreach (var kit in segments.Select(s => (s.testGuid, s.version)).Distinct())
                    c.Execute("DELETE FROM Ancestry_EthnicitySegment WHERE upper(testGuid) = upper(?) AND version = ?", kit.testGuid, kit.version);
                c.InsertAll(segments, false);
            });
        }

        /// <summary>Stores the match page's shared-journey labels for one match.</summary>
        public async Task AddSharedJourneys(string testGuid, string matchGuid, List<Ancestry_SharedJourneys> items)
        {
            // Rows are only added or replaced, never removed, so a journey missing from a later
            // capture stays stored.
            foreach (var j in items)
            {
                await dbConnection.ExecuteAsync(
                    "INSERT OR REPLACE INTO Ancestry_SharedJourneys (testGuid, matchGuid, journeyId, displayName, created_date) VALUES (?, ?, ?, ?, ?)",
                    j.testGuid, j.matchGuid, j.journeyId, j.displayName, j.created_date);
            }
        }

        public async Task<List<Ancestry_matchTrees>> GetMatchTreeDataForKit(string testGuid)
        {
            string strSQL = "SELECT t.* FROM Ancestry_matchTrees t " +
                            "INNER JOIN Ancestry_matchGroups g ON t.matchid = g.matchGuid " +
                            "WHERE g.testguid = ? " +
                            "ORDER BY t.matchid, t.relid";
            return await dbConnection.QueryAsync<Ancestry_matchTrees>(strSQL, testGuid.ToUpper());
        }

        /// <summary>The subject's own Ancestry tree — captured as match rows keyed by the kit guid.</summary>
        public async Task<List<Ancestry_matchTrees>> GetOwnAncestryTree(string kitGuid)
        {
            // relid is cast so that ordering is numeric, putting "10" after "9" instead of between
            // "1" and "2".
            string strSQL = "SELECT * FROM Ancestry_matchTrees WHERE matchid = ? ORDER BY CAST(relid AS INTEGER)";
            return await dbConnection.QueryAsync<Ancestry_matchTrees>(strSQL, kitGuid);
        }

        /// <summary>Persons from FTDNA referenced kits: all captured relatives' synthetic trees (Source FTDNA, WikiTree or MyHeritage),
        /// including the match person themselves.</summary>
        public async Task<List<DGIndividual>> GetFtdnaTreeDataForKit(string testGuid)
        {
            string strSQL = "SELECT di.* " +
                            "FROM DGIndividual di " +
                            "INNER JOIN DGTree dt ON di.treeid = dt.Id " +
                            "INNER JOIN FTDNA_Matches2 fm ON dt.matchID = fm.eKit2 " +
                            "WHERE dt.source IN ('FTDNA','WikiTree','MyHeritage') " +
                            "AND fm.eKit1 = ? " +
                            "ORDER BY dt.matchID";
            return await dbConnection.QueryAsync<DGIndividual>(strSQL, testGuid);
        }

        /// <summary>One row per kit that has captured match trees, with match and person counts.</summary>
        public async Task<List<KitTreeInfo>> GetKitsWithTreeCounts()
        {
            // Each source has its own try, so a query that fails leaves the rows from the other
            // sources in the result.
            var results = new List<KitTreeInfo>();

            // Ancestry: kit guid on the groups side, trees captured into match rows.
            // Counted fields get distinct aliases: the reader maps columns by name, so a duplicate alias
            // collapses to one value and sinks the whole query into the catch below.
            try
            {
                // Because of the inner join, only matches with at least one tree row are counted.
                // PersonCount is the total of tree rows across all of the kit's matches.
                string strSQL = "SELECT p.guid AS KitGuid, p.name AS KitName, 'Ancestry' AS Company, " +
                                "count(distinct g.matchGuid) AS MatchTreeCount, count(t.Id) AS PersonCount " +
                                "FROM Ancestry_Profiles p " +
                                "INNER JOIN Ancestry_matchGroups g ON p.guid = g.testguid " +
                                "INNER JOIN Ancestry_matchTrees t ON t.matchid = g.matchGuid " +
                                "GROUP BY p.guid, p.name";
                results.AddRange(await dbConnection.QueryAsync<KitTreeInfo>(strSQL));
            }
            catch { }

            // FTDNA: eKit2 hop, same bridge as GetFtdnaTreeDataForKit. Already counts every source family.
            try
            {
                string strSQL = "SELECT dk.guid AS KitGuid, dk.name AS KitName, 'FTDNA' AS Company, " +
                                "count(distinct dt.matchID) AS MatchTreeCount, count(di.Id) AS PersonCount " +
                                "FROM DNA_Kits dk " +
                                "INNER JOIN FTDNA_Matches2 fm ON fm.eKit1 = dk.guid " +
                                "INNER JOIN DGTree dt ON dt.matchID = fm.eKit2 AND dt.source IN ('FTDNA','WikiTree','MyHeritage') " +
                                "INNER JOIN DGIndividual di ON di.treeid = dt.Id " +
                                "WHERE dk.company = 'FTDNA' " +
                                "GROUP BY dk.guid, dk.name";
                results.AddRange(await dbConnection.QueryAsync<KitTreeInfo>(strSQL));
            }
            catch { }

            // MyHeritage: per-match ancestor trees.
            try
            {
                string strSQL = "SELECT dk.guid AS KitGuid, dk.name AS KitName, 'MyHeritage' AS Company, " +
                                "count(distinct a.matchid) AS MatchTreeCount, count(a.Id) AS PersonCount " +
                                "FROM DNA_Kits dk " +
                                "INNER JOIN MH_Match m ON m.kitId = dk.Id " +
                                "INNER JOIN MH_Ancestors a ON a.matchid = m.guid " +
                                "WHERE dk.company = 'MyHeritage' " +
                                "GROUP BY dk.guid, dk.name";
                results.AddRange(await dbConnection.QueryAsync<KitTreeInfo>(strSQL));
            }
            catch { }

            return results;
        }

        public async Task AssignTreeToKit(string kitGuid, string company, string treeSource, int treeId, string sourceKitGuid, string notes)
        {
            // Removing first keeps at most one assignment per kit, so GetTreeAssignmentForKit's
            // FirstOrDefault returns this one.
            await RemoveTreeAssignment(kitGuid);
            var assignment = new Kit_TreeAssignment
            {
                KitGuid = kitGuid,
                Company = company,
                TreeSource = treeSource,
                TreeId = treeId,
                SourceKitGuid = sourceKitGuid,
                AssignDate = DateTime.UtcNow,
                Notes = notes
            };
            await dbConnection.InsertAsync(assignment);
        }

        public async Task<Kit_TreeAssignment> GetTreeAssignmentForKit(string kitGuid)
        {
            var assignments = await dbConnection.QueryAsync<Kit_TreeAssignment>("SELECT * FROM Kit_TreeAssignment WHERE upper(KitGuid) = ?", kitGuid.ToUpper());
            return assignments.FirstOrDefault();
        }

        public async Task<List<Kit_TreeAssignment>> GetAllTreeAssignments()
        {
            return await dbConnection.QueryAsync<Kit_TreeAssignment>("SELECT * FROM Kit_TreeAssignment");
        }

        public async Task RemoveTreeAssignment(string kitGuid)
        {
            await dbConnection.ExecuteAsync("DELETE FROM Kit_TreeAssignment WHERE upper(KitGuid) = ?", kitGuid.ToUpper());
        }

        public async Task OverrideMatchTree(string matchGuid, string company, int overrideTreeId, string notes)
        {
            // Removing first keeps at most one override per match.
            await RemoveMatchTreeOverride(matchGuid);
            var overrideRow = new Match_TreeOverride
            {
                MatchGuid = matchGuid,
                Company = company,
                OverrideTreeId = overrideTreeId,
                AssignDate = DateTime.UtcNow,
                Notes = notes
            };
            await dbConnection.InsertAsync(overrideRow);
        }

        public async Task<Match_TreeOverride> GetMatchTreeOverride(string matchGuid)
        {
            var overrides = await dbConnection.QueryAsync<Match_TreeOverride>("SELECT * FROM Match_TreeOverride WHERE upper(MatchGuid) = ?", matchGuid.ToUpper());
            return overrides.FirstOrDefault();
        }

        public async Task RemoveMatchTreeOverride(string matchGuid)
        {
            await dbConnection.ExecuteAsync("DELETE FROM Match_TreeOverride WHERE upper(MatchGuid) = ?", matchGuid.ToUpper());
        }

        // === Common Ancestor Computation Storage ===

        /// <summary>
        /// Saves computed common ancestors for a kit. Assigns auto-increment IDs.
        /// Does not delete existing rows — caller handles that via ClearComputedAncestorsForKit.
        /// </summary>
        public async Task SaveComputedAncestors(List<Computed_CommonAncestors> ancestors)
        {
            // A null or empty list is a no-op. Otherwise the whole batch is inserted
            // all-or-nothing in one transaction.
            if (ancestors == null || ancestors.Count == 0)
                return;

            await dbConnection.InsertAllAsync(ancestors, runInTransaction: true);
        }

        /// <summary>
        /// Returns all computed ancestors for a kit, ordered by MatchGuid then Generation.
        /// </summary>
        public async Task<List<Computed_CommonAncestors>> GetComputedAncestorsForKit(string kitGuid)
        {
            return await dbConnection.QueryAsync<Computed_CommonAncestors>(
                "SELECT * FROM Computed_CommonAncestors WHERE upper(KitGuid) = ? ORDER BY MatchGuid, Generation", kitGuid.ToUpper());
        }

        /// <summary>
        /// Returns the status row for a kit, or null if no computation has been done.
        /// </summary>
        public async Task<Computed_AncestorStatus> GetComputedAncestorStatus(string kitGuid)
        {
            var results = await dbConnection.QueryAsync<Computed_AncestorStatus>(
                "SELECT * FROM Computed_AncestorStatus WHERE upper(KitGuid) = ?", kitGuid.ToUpper());
            return results.FirstOrDefault();
        }

        /// <summary>
        /// Saves or replaces the computation status for a kit.
        /// </summary>
        public async Task SaveComputedAncestorStatus(Computed_AncestorStatus status)
        {
            // Deleting by upper(KitGuid) first keeps one status row per kit, whatever case the
            // stored guid has.
            await dbConnection.ExecuteAsync(
                "DELETE FROM Computed_AncestorStatus WHERE upper(KitGuid) = ?", status.KitGuid.ToUpper());
            await dbConnection.InsertAsync(status);
        }

        /// <summary>
        /// Clears all computed ancestor data for a kit (both results and status).
        /// </summary>
        public async Task ClearComputedAncestorsForKit(string kitGuid)
        {
            await dbConnection.ExecuteAsync(
                "DELETE FROM Computed_CommonAncestors WHERE upper(KitGuid) = ?", kitGuid.ToUpper());
            await dbConnection.ExecuteAsync(
                "DELETE FROM Computed_AncestorStatus WHERE upper(KitGuid) = ?", kitGuid.ToUpper());
        }

        /// <summary>
        /// Returns all ancestor status rows (for list display).
        /// </summary>
        public async Task<List<Computed_AncestorStatus>> GetAllComputedAncestorStatuses()
        {
            return await dbConnection.QueryAsync<Computed_AncestorStatus>("SELECT * FROM Computed_AncestorStatus");
        }

        /// <summary>
        /// Returns kits that have an assignment but no computation yet.
        /// </summary>
        public async Task<List<Kit_TreeAssignment>> GetKitsNeedingComputation()
        {
            var assignments = await GetAllTreeAssignments();
            var computed = await dbConnection.QueryAsync<Computed_AncestorStatus>("SELECT * FROM Computed_AncestorStatus");
            // A status row with a null KitGuid throws here.
            var computedKits = new HashSet<string>(computed.Select(c => c.KitGuid.ToUpper()), StringComparer.OrdinalIgnoreCase);
            return assignments.Where(a => !computedKits.Contains(a.KitGuid.ToUpper())).ToList();
        }
    }
}
