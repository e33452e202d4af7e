using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SQLite;

using AlnoTro.Logging;

namespace DatabaseCore
{
    public partial class DBManager
    {
        //________________________________________________________________________________________________
        #region section FTDNA
        #region FTDNA_ICW2
        public async Task AddFTDNA_icw(FTDNA_ICW obj)
        {
            // The row is treated as a duplicate when any row already has this (resultId1,
            // resultId2, icw_resultId2) triple; in that case nothing is written.
            try
            {
                string sQuery = "select COUNT(*) from FTDNA_ICW where resultid1=? and resultid2=? and icw_resultId2=? limit 1";
                int iCount = await dbConnection.ExecuteScalarAsync<int>(sQuery, obj.resultId1, obj.resultId2, obj.icw_resultId2);
                if (iCount > 0) { return; }
                await dbConnection.InsertAsync(obj);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e)
            {
                // Only cancellation is rethrown. Every other failure is logged and swallowed, so
                // the caller sees the same completed task whether the row was inserted, skipped as
                // a duplicate, or failed.
                AppInsightsLogger.LogError(e, AppInsightsLogger.ServiceArea.DatabaseOperation, e.Message, "DatabaseOperation");
            }
        }

        /// <summary>
        /// Mutates the caller's list. When the call returns, lobj holds only the rows that had no
        /// existing key, unless an exception stopped it part way.
        /// </summary>
        public async Task AddFTDNA_icw2(List<FTDNA_ICW2> lobj)
        {
            try
            {
                // The loop walks a ToList copy because it removes items from lobj; removing from
                // the list being enumerated would throw InvalidOperationException.
                foreach(FTDNA_ICW2 obj in lobj.ToList())
                {
                    string sQuery = "select COUNT(*) from FTDNA_ICW2 where eKitKit=? and eKitMatch1=? and eKitMatch2=? limit 1";
                    int iCount = await dbConnection.ExecuteScalarAsync<int>(sQuery, obj.eKitKit, obj.eKitMatch1, obj.eKitMatch2);
                    // Example: three incoming rows, one of which matches a stored (eKitKit,
                    // eKitMatch1, eKitMatch2). That row gets its sharedCentimorgans updated and is
                    // removed, and the other two are inserted in the batch below.
                    if (iCount > 0) 
                    {
                            // sharedCentimorgans is the only column refreshed on an existing row,
                            // and only when the incoming value is non-null, so a null never
                            // overwrites a stored value.
                            if (obj.sharedCentimorgans.HasValue)
                            {
                                await dbConnection.ExecuteAsync("update FTDNA_ICW2 set sharedCentimorgans = ? where eKitKit = ? and eKitMatch1 = ? and eKitMatch2 = ?", obj.sharedCentimorgans, obj.eKitKit, obj.eKitMatch1, obj.eKitMatch2);
                            }
                        // List.Remove drops the first element that Equals obj.
                        lobj.Remove(obj);
                    }
                }
                // The remaining rows go in as one batch. "OR IGNORE" makes SQLite skip any row
                // that would break a unique constraint instead of failing the statement.
                if (lobj.Count > 0)
                    await dbConnection.InsertAllAsync(lobj, "OR IGNORE");
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e)
            {
                // An error part way leaves the earlier updates applied and lobj partly pruned; the
                // error is logged and not rethrown.
                AppInsightsLogger.LogError(e, AppInsightsLogger.ServiceArea.DatabaseOperation, e.Message, "DatabaseOperation");
            }
        }

        public async Task<List<FTDNA_ICW>> Todo_ICW2(string resultId1)
        {
            // A left join with "fi2.id is null" is an anti-join. It keeps the ftdna_icw2 rows for
            // this ekit1 that have no ftdna_chromo2 row for the same (ekit1, ekit2) pair.
            string sQuery = "select fi.* from ftdna_icw2 fi left join ftdna_chromo2 fi2 on fi.ekit1 = fi2.ekit1 and fi.ekit2 = fi2.ekit2 where fi2.id is null and fi.ekit1=?";
            return (await dbConnection.QueryAsync<FTDNA_ICW>(sQuery, resultId1)).ToList();
        }
        public async Task<List<FTDNA_Matches>> Todo_ICW(string resultId1)
        {
            // Selects matches whose in-common fetch is still pending: icw_date is null, 0, or
            // inside the hard-coded range. distinct removes identical whole rows.
            string sQuery = "select distinct fm.* from FTDNA_Matches fm where (fm.icw_date is null or fm.icw_date=0 or (fm.icw_date >= '2018-02-06' and fm.icw_date <= '2018-02-10')) and fm.resultId1=?";
            return (await dbConnection.QueryAsync<FTDNA_Matches>(sQuery, resultId1)).ToList();
        }
        #endregion
        //_____________________________________________________________________________________________
        #region FTDNA_Tree
        public async Task<List<FTDNA_Matches>> Todo_FTDNA_Tree(string resultId1)
        {
            // Keeps matches with a non-empty familyTreeUrl that has no FTDNA_Tree row yet. The
            // join strips a fixed URL prefix and compares the rest to personKitNum, and the
            // largest totalCM comes first.
            string sQuery = "select fm.* from FTDNA_Matches fm left join FTDNA_Tree ft on replace(fm.familyTreeUrl,'https://www.familytreedna.com/my/family-tree/Share?k=','')=ft.personKitNum where ft.treeid is null and familyTreeUrl is not null and familyTreeUrl <>'' and fm.resultId1=? order by totalCM desc";
            return (await dbConnection.QueryAsync<FTDNA_Matches>(sQuery, resultId1)).ToList();
        }
        #endregion
        //_____________________________________________________________________________________________
        #region FTDNA_Chromo
        public async Task AddFTDNA_Chromo(FTDNA_Chromo obj)
        {
            try
            {
                string sQuery = "select COUNT(*) from FTDNA_Chromo where resultId1=? and resultId2=? and chromosome=? and snps=? and p1=? limit 1";
                // chromosome and p1 are passed as text. SQLite's column affinity decides how they
                // compare with the stored values. The duplicate key is the five-column tuple.
                int iCount = await dbConnection.ExecuteScalarAsync<int>(sQuery, obj.resultId1, obj.resultId2, obj.chromosome.ToString(), obj.snps, obj.p1.ToString());
                if (iCount > 0) { return; }
                // Reached only when the COUNT found no row with the same five key values.
                await dbConnection.InsertAsync(obj);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e)
            {
                // Errors other than cancellation are logged and the segment is silently dropped.
                AppInsightsLogger.LogError(e, AppInsightsLogger.ServiceArea.DatabaseOperation, e.Message, "DatabaseOperation");
            }
        }

        public async Task AddFTDNA_Chromo2(FTDNA_Chromo2 obj)
        {
            try
            {
                string sQuery = "select COUNT(*) from FTDNA_Chromo2 where ekit1=? and ekit2=? and chromosome=? and snpsI=? and p1=? limit 1";

                // Same duplicate rule as AddFTDNA_Chromo, keyed on eKit1 and eKit2 and using snpsI
                // in place of snps.
                int iCount = await dbConnection.ExecuteScalarAsync<int>(sQuery, obj.eKit1, obj.eKit2, obj.chromosome.ToString(), obj.snpsI.ToString(), obj.p1.ToString());

                if (iCount > 0) { return; }

                await dbConnection.InsertAsync(obj);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e)
            {
                AppInsightsLogger.LogError(e, AppInsightsLogger.ServiceArea.DatabaseOperation, e.Message, "DatabaseOperation");
            }
        }

        public async Task<List<FTDNA_Matches>> Todo_Chromo(string resultId1)
        {
            // Anti-join on the (resultId1, resultId2) pair. As soon as one FTDNA_Chromo segment is
            // stored for a match, that match drops out of this list.
            string sQuery = "select fm.* from FTDNA_Matches fm left join FTDNA_Chromo fc on fm.resultId1 = fc.resultid1 and fm.resultId2 = fc.resultid2 where fc.resultId1 is null and fm.resultId1=?";
            return (await dbConnection.QueryAsync<FTDNA_Matches>(sQuery, resultId1)).ToList();
        }

        #endregion
        //_____________________________________________________________________________________________
        #region Tree
        public async Task AddFTDNA_Tree(FTDNA_Tree obj)
        {
            try
            {
                // A tree person counts as a duplicate on the (treeId, personKitNum) pair alone.
                string sQuery = "select COUNT(*) from FTDNA_Tree where treeId=? and personKitNum=? limit 1";
                int iCount = await dbConnection.ExecuteScalarAsync<int>(sQuery, obj.treeId, obj.personKitNum);
                if (iCount > 0) { return; }
                await dbConnection.InsertAsync(obj);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e)
            {
                AppInsightsLogger.LogError(e, AppInsightsLogger.ServiceArea.DatabaseOperation, e.Message, "DatabaseOperation");
            }
        }
        public async Task<List<FTDNA_Matches>> GetFTDNA_Matches(string resultId1)
        {
            string sQuery = "select fm.* from FTDNA_Matches fm INNER join DGTree ft on ft.source='FTDNA' and Replace(fm.familyTreeUrl,'https://tree.familytreedna.com/?sharedView=' ,'') = ft.treeid where fm.resultId1=?";
            return (await dbConnection.QueryAsync<FTDNA_Matches>(sQuery, resultId1)).ToList();
        }


        public async Task<List<FTDNA_Matches2>> GetFTDNA_Matches2(string eKit1)
        {

            // Same tree join as GetFTDNA_Matches, run against FTDNA_Matches2 and filtered by
            // eKit1.
            string sQuery = "select fm.* from FTDNA_Matches2 fm INNER join DGTree ft on ft.source='FTDNA' and Replace(fm.familyTreeUrl,'https://tree.familytreedna.com/?sharedView=' ,'') = ft.treeid where fm.eKit1=?";
            return (await dbConnection.QueryAsync<FTDNA_Matches2>(sQuery, eKit1)).ToList();
        }

        public async Task<List<FTDNA_Matches>> Todo_FTDNA_Family(string resultId1)
        {
            // No filter beyond the kit: returns every match for resultId1.
            string sQuery = "select fm.* from FTDNA_Matches fm where fm.resultId1=?";
            return (await dbConnection.QueryAsync<FTDNA_Matches>(sQuery, resultId1)).ToList();
        }
        #endregion

        //_________________________________________________________________________________________________
        #region HasMetric
        public async Task<bool> FTDNA_HasChromo(FTDNA_Matches rl)
        {
            try
            {
                // LIMIT 1 applies to the single aggregate row, not to the counted rows, so iCount
                // is the full join count. Only whether it is above zero matters.
                string sQuery = "select COUNT(*) from FTDNA_Matches fm INNER join FTDNA_Chromo fc on fm.resultId1 = fc.resultid1 and fm.resultId2 = fc.resultid2 where fm.resultId1=? and fm.resultId2=? limit 1";
                int iCount = await dbConnection.ExecuteScalarAsync<int>(sQuery, rl.resultId1, rl.resultId2);
                return (iCount > 0);
            }
            catch (OperationCanceledException) { throw; }
            catch { return false;  }
        }

        public async Task<bool> FTDNA_HasChromo2(FTDNA_Matches2 rl)
        {
            try
            {
                // True when FTDNA_Chromo2 holds at least one segment for this (eKit1, eKit2) pair.
                string sQuery = "select COUNT(*) from FTDNA_Matches2 fm INNER join FTDNA_Chromo2 fc on fm.eKit1 = fc.eKit1 and fm.eKit2 = fc.eKit2 where fm.ekit1=? and fm.ekit2=? limit 1";
                int iCount = await dbConnection.ExecuteScalarAsync<int>(sQuery, rl.eKit1, rl.eKit2);
                return (iCount > 0);
            }
            catch (OperationCanceledException) { throw; }
            catch { return false; }
        }

        public async Task<bool> FTDNA_HasICW(FTDNA_Matches2 rl)
        {
            try
            {
                // The test is inverted. It counts the pair's row while icw_date is still null or
                // 0, and the method returns true when no such row exists.
                string sQuery = "select COUNT(*) from FTDNA_Matches2 fm where (fm.icw_date is null or fm.icw_date=0) and fm.eKit1=? and fm.eKit2=? limit 1";
                int iCount = await dbConnection.ExecuteScalarAsync<int>(sQuery, rl.eKit1, rl.eKit2);
                // Example: after FTDNA_SetICWDate stamps the pair, the count is 0 and this returns
                // true. A pair with no FTDNA_Matches2 row at all also gives 0 and returns true. A
                // query error returns false.
                return (iCount == 0);
            }
            catch (OperationCanceledException) { throw; }
            catch { return false; }
        }

        public async Task<bool> FTDNA_HasTree(FTDNA_Matches2 rl)
        {
            try
            {
                // Uses the same prefix-stripped familyTreeUrl-to-treeid join as GetFTDNA_Matches,
                // limited to one (eKit1, eKit2) pair.
                string sQuery = "select COUNT(*) from FTDNA_Matches2 fm INNER join DGTree ft on ft.source='FTDNA' and Replace(fm.familyTreeUrl,'https://tree.familytreedna.com/?sharedView=' ,'') = ft.treeid where fm.eKit1=? and fm.eKit2=? limit 1";
                int iCount = await dbConnection.ExecuteScalarAsync<int>(sQuery, rl.eKit1, rl.eKit2);
                return (iCount > 0);
            }
            catch (OperationCanceledException) { throw; }
            catch { return false; }
        }

        /// <summary>
        /// Is this FTDNA match already parsed in DGTree as a WikiTree card? Source 
        /// is 'WikiTree' and matchID = the FTDNA match's eKit2. The DGTree row's 
        /// treeid is the WikiTree ID (URL slug), extracted here from wikiTreeUrl.
        /// </summary>
        public async Task<bool> FTDNA_HasWikiTree(FTDNA_Matches2 rl)
        {
            try
            {
                if (string.IsNullOrEmpty(rl.wikiTreeUrl)) return false;
                // Example: a wikiTreeUrl ending in "/wiki/Abc-12#Ancestors" becomes "Abc-12". Any
                // other host or form is left mostly unchanged and will usually not match a stored
                // treeid.
                string wikiTreeId = rl.wikiTreeUrl
                    .Replace("https://www.wikitree.com/wiki/", "")
                    .Replace("http://www.wikitree.com/wiki/", "")
                    .Replace("#Ancestors", "")
                    .Trim();
                // A URL made only of the stripped parts leaves an empty id, which is reported as
                // not parsed.
                if (string.IsNullOrEmpty(wikiTreeId)) return false;
                string sQuery = "select COUNT(*) from DGTree where source='WikiTree' and matchID=? and treeid=? limit 1";
                // Both matchID and treeid must match, so a card stored under a different eKit2
                // does not count.
                int iCount = await dbConnection.ExecuteScalarAsync<int>(sQuery, rl.eKit2, wikiTreeId);
                return (iCount > 0);
            }
            catch (OperationCanceledException) { throw; }
            catch { return false; }
        }

        /// <summary>
        /// One-shot data migration. For every WikiTree record id N that maps to a 
        /// canonical slug, re-point the DGIndividual rows (personId, fatherId, motherId) 
        /// and DGTree.basePersonId values that referenced N to the slug, in one transaction.
        /// </summary>
        public async Task MigrateWikiTreeIdsToSlugs(IReadOnlyDictionary<string, string> idToSlug)
        {
            // A null or empty map returns before any transaction is opened.
            if (idToSlug == null || idToSlug.Count == 0) return;
            try
            {
                // The updates run inside the callback given to RunInTransactionGatedAsync, using
                // the synchronous db connection it passes in.
                await RunInTransactionGatedAsync(db =>
                {
                    foreach (var kvp in idToSlug)
                    {
                        // Null keys or values become empty here and are skipped by the next check.
                        var oldId = kvp.Key ?? "";
                        var newSlug = kvp.Value ?? "";
                        if (string.IsNullOrEmpty(oldId) || string.IsNullOrEmpty(newSlug)) continue;
                        // The comparison is ordinal and case-sensitive, so mapping "abc" to "ABC"
                        // still runs the updates.
                        if (string.Equals(oldId, newSlug, StringComparison.Ordinal)) continue;
                        // Re-point DGIndividual rows that referenced record N (as personId, 
                        // fatherId, or motherId) to the canonical slug.
                        db.Execute("UPDATE DGIndividual SET personId = ? WHERE source='WikiTree' AND personId = ?", newSlug, oldId);
                        // Each column gets its own UPDATE, so a row whose personId and fatherId
                        // both equal oldId has both rewritten. Entries run in the dictionary's
                        // enumeration order, so if one entry's slug is another entry's key, rows
                        // rewritten by the first are rewritten again by the second.
                        db.Execute("UPDATE DGIndividual SET fatherId = ? WHERE source='WikiTree' AND fatherId = ?", newSlug, oldId);
                        db.Execute("UPDATE DGIndividual SET motherId = ? WHERE source='WikiTree' AND motherId = ?", newSlug, oldId);
                        // Also re-point DGTree.basePersonId.
                        db.Execute("UPDATE DGTree       SET basePersonId = ? WHERE source='WikiTree' AND basePersonId = ?", newSlug, oldId);
                    }
                });
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e)
            {
                // A failure is logged as a warning and swallowed, so callers continue as if the
                // migration had run.
                AlnoTro.Logging.AppInsightsLogger.LogWarning(
                    AlnoTro.Logging.AppInsightsLogger.ServiceArea.Database,
                    "WikiTree slug migration failed: " + e.Message,
                    "MigrateWikiTreeIdsToSlugs");
            }
        }

        /// <summary>
        /// WikiTree cache TTL check. Returns true when a cached DGTree row exists and 
        /// its UpdateDate is no older than maxAgeDays (any age when maxAgeDays is not 
        /// positive, or when the stored date cannot be parsed).
        /// </summary>
        public async Task<bool> HasFreshWikiTree(string wikiTreeId, int maxAgeDays)
        {
            try
            {
                // A null or blank id never counts as cached.
                if (string.IsNullOrWhiteSpace(wikiTreeId)) return false;
                // Escape single quotes before embedding the id in the query.
                string escaped = wikiTreeId.Replace("'", "''");
                // The id is placed in the SQL as a quoted literal after each single quote is
                // doubled, instead of being bound as a parameter.
                string sQuery = "SELECT UpdateDate FROM DGTree WHERE source='WikiTree' AND treeid='" + escaped + "' LIMIT 1";
                // ExecuteScalarAsync<string> gives null when no row matches, and the next line
                // treats that as not cached.
                string dateStr = await dbConnection.ExecuteScalarAsync<string>(sQuery);
                if (string.IsNullOrEmpty(dateStr)) return false;
                // Any stored row is fresh when maxAgeDays is 0 or negative; the date is never
                // parsed in that case.
                if (maxAgeDays <= 0) return true; // unlimited TTL
                // DGTree.UpdateDate is a DateTime stored as ticks.
                DateTime cached;
                // A purely numeric value is read as ticks, anything else as date text. Text that
                // fails both parses is treated as fresh.
                if (long.TryParse(dateStr, out long ticks)) cached = new DateTime(ticks);
                else if (!DateTime.TryParse(dateStr, out cached)) return true;
                // Compares against local DateTime.Now. Example: with maxAgeDays 7, a row cached
                // 3.5 days ago gives 3.5 <= 7, which is true; one cached 8 days ago gives false.
                return ((DateTime.Now - cached).TotalDays <= maxAgeDays);
            }
            catch (OperationCanceledException) { throw; }
            catch { return false; }
        }

        public async Task<bool> FTDNA_HasMyHeritageTree(FTDNA_Matches2 rl)
        {
            try
            {
                if (string.IsNullOrEmpty(rl.mhTreeUrl)) { return false; }
                // Strips either scheme form of the fixed pedigree-tree prefix, leaving the path
                // that starts with the tree id.
                string treeId = rl.mhTreeUrl.Replace("https://www.myheritage.com/pedigree-tree-", "").Replace("http://www.myheritage.com/pedigree-tree-", "");
                int slashIndex = treeId.IndexOf("/");
                // The cut happens only when a slash follows at least one character. With no slash,
                // the whole remainder is used as the tree id unchanged.
                if (slashIndex > 0)
                {
                    treeId = treeId.Substring(0, slashIndex);
                    if (treeId.Contains("-"))
                    {
                        int lastDash = treeId.LastIndexOf("-");
                        string trailing = treeId.Substring(lastDash + 1);
                        // Drops a final dash segment made only of digits. Example: "tree-12-3/x"
                        // becomes "tree-12-3" and then "tree-12". If the text ends with a dash,
                        // the trailing part is empty, All returns true on it, and the dash is
                        // removed.
                        if (trailing.All(char.IsDigit)) { treeId = treeId.Substring(0, lastDash); }
                    }
                }
                if (string.IsNullOrEmpty(treeId)) { return false; }
                string sQuery = "select COUNT(*) from DGTree where source='MyHeritage' and matchID=? and treeid=? limit 1";
                // The cached tree must be stored under this match's eKit2 as matchID and carry the
                // extracted treeId.
                int iCount = await dbConnection.ExecuteScalarAsync<int>(sQuery, rl.eKit2, treeId);
                return (iCount > 0);
            }
            catch (OperationCanceledException) { throw; }
            catch { return false; }
        }
        #endregion

        //_________________________________________________________________________________________________
        #region FTDNAGF_Sync
        ////________________________________________________________________________________________________
        #region FTDNA
        public async Task<List<FTDNA_Matches2>> GetPendingFTDNA_MHTreeUrls()
        {
            try
            {
                // Select distinct match rows with a mhTreeUrl that don't yet have a DGTree record
                // for the MyHeritage source.
                string sQuery = @"select distinct f.* from FTDNA_Matches2 f
                    left join DGTree t on t.matchID = f.eKit2 and t.source = 'MyHeritage'
                    where f.mhTreeUrl is not null and f.mhTreeUrl <> '' and t.Id is null";
                // Not filtered by kit: this returns pending rows across every eKit1.
                var l = await dbConnection.QueryAsync<FTDNA_Matches2>(sQuery);
                // Null guard on the query result; an error also yields an empty list, so callers
                // never get null.
                return l ?? new List<FTDNA_Matches2>();
            }
            catch (OperationCanceledException) { throw; }
            catch { return new List<FTDNA_Matches2>(); }
        }

        public async Task<string> GetFTDNAeKitForGuid(string guid)
        {
            // The input is the fallback result when no kit row is found.
            string eKit = guid;
            // Looks up the kit by id2 and turns the percent-encoded "%3D%3D" back into "==" in the
            // guid it returns.
            string sQuery = "select replace(guid,'%3D%3D','==') as guid from DNA_Kits where Company = 'FTDNA' and id2 = ? limit 1";
            // This query runs outside the try, so its exceptions reach the caller; only the result
            // handling below is guarded.
            var kits = await dbConnection.QueryAsync<DNA_Kits>(sQuery, guid);
            try
            {
                if (kits != null && kits.Count > 0)
                {
                    eKit = kits[0].guid;
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e)
            {
                AppInsightsLogger.LogError(e, AppInsightsLogger.ServiceArea.DatabaseOperation, e.Message, "DatabaseOperation");
            }
            return eKit;
        }

        public async Task<List<FTDNA_Matches>> GetFTDNAMatchDataForGuid(string guid)
        {
            // Joins matches to their kit through id3 = resultid1 and keeps those whose GF_Sync is
            // still null, highest totalCMf first.
            string sQuery = "select m.* from FTDNA_Matches m join DNA_Kits k on k.id3 = m.resultid1 where k.id2 = ? and GF_Sync is null order by totalCMf desc";
            return await dbConnection.QueryAsync<FTDNA_Matches>(sQuery, guid);
        }

        public async Task<List<KSMatch>> GetFTDNAMatchDataForGuid_KS(string guid)
        {
            // Maps one FTDNA_Matches2 row per match onto KSMatch for eKit1 = guid. TreeCount
            // counts the DGIndividual rows in this match's DGTree trees across three sources. The
            // CM values become one-decimal text, for example 45.678 gives "45.7". Because the
            // segment count comes through a left join, it is null for matches with no
            // FTDNA_Chromo2 rows.
            string sQuery = "select m.eKit2 as MatchId, m.Id, COALESCE((select count(*) from DGIndividual di inner join DGTree dt on di.treeid = dt.Id where dt.source IN ('FTDNA','WikiTree','MyHeritage') and dt.matchID = m.eKit2), 0) as TreeCount, printf('%.1f', TotalCM) as SharedCM, printf('%.1f', longestCentimorgansf) as LargestCM, strRelationshipRange as CompanyRelationship, familyTreeURL as FamilyTree, note as Notes, 'https://www.cm-calculator.example/tools/sharedcm.html?' || printf('%.1f', totalCM) as CalculatedRelationship, Name as Name, ' ' as Contact, c.ChromosomeCount as NumberofSegments, 'https://www.google.com' as MatchLink, familyTreeURL as TreeURL from FTDNA_Matches2 m left join (select mc.ekit1, mc.ekit2, count(*) as ChromosomeCount from FTDNA_matches2 mc inner join FTDNA_Chromo2 cc on mc.ekit1 = cc.ekit1 and mc.ekit2 = cc.ekit2 group by mc.ekit1, mc.ekit2) c on m.ekit1 = c.ekit1 and m.ekit2 = c.ekit2 where m.ekit1 = ? order by totalCMf desc";
            return await dbConnection.QueryAsync<KSMatch>(sQuery, guid);
        }

        public async Task FTDNAMatchGF_Sync(int id)
        {
            // Writes the local date as yyyy-MM-dd text on one FTDNA_Matches2 row by Id. The row
            // then no longer has a null GF_Sync.
            string sQuery = "update FTDNA_Matches2 set GF_Sync = '" + DateTime.Now.ToString("yyyy-MM-dd") + "' where Id = " + id.ToString();
            await dbConnection.ExecuteAsync(sQuery);
        }

        public async Task<List<FTDNA_ICW>> GetFTDNAICWDataForGuid(string guid)
        {
            // Turns each unsynced FTDNA_ICW row into a pair of match eKits by joining both of its
            // result ids to FTDNA_Matches2.resultid2, restoring "==" padding. A row whose ids have
            // no FTDNA_Matches2 entry is left out.
            string sQuery = @"select distinct i.id, replace(m1.eKit2,'%3D%3D','==') as resultid1, replace(m2.eKit2,'%3D%3D','==') as resultid2 from FTDNA_ICW i
                                join FTDNA_Matches2 m1 on m1.resultid2 = i.resultid2
                                join FTDNA_Matches2 m2 on m2.resultid2 = i.icw_resultid2
                                join DNA_Kits k on k.id3 = i.resultid1
                                where k.eKit1 = ? and i.GF_Sync is null";

            return await dbConnection.QueryAsync<FTDNA_ICW>(sQuery, guid);
        }

        public async Task FTDNAICWGF_Sync(int id)
        {
            // Stamps one FTDNA_ICW row with the local date, the same way FTDNAMatchGF_Sync does.
            string sQuery = "update FTDNA_ICW set GF_Sync = '" + DateTime.Now.ToString("yyyy-MM-dd") + "' where Id = " + id.ToString();
            await dbConnection.ExecuteAsync(sQuery);
        }

        public async Task<List<FTDNA_Chromo2>> GetFTDNAChromoDataForGuid(string guid)
        {
            // Takes unsynced segments whose ekit1 or ekit2 equals the id3 of the kit whose id2
            // matches guid.
            string sQuery = @"select c.* from FTDNA_Chromo2 c join DNA_Kits k on k.id3 = ekit1 or k.id3 = ekit2 where k.id2 = ? and c.GF_Sync is null";

            return await dbConnection.QueryAsync<FTDNA_Chromo2>(sQuery, guid);
        }

        public async Task FTDNAChromoGF_Sync(int id)
        {
            // Stamps one FTDNA_Chromo2 row so that queries filtering on a null GF_Sync skip it.
            string sQuery = "update FTDNA_Chromo2 set GF_Sync = '" + DateTime.Now.ToString("yyyy-MM-dd") + "' where Id = " + id.ToString();
            await dbConnection.ExecuteAsync(sQuery);
        }

        public async Task FTDNAClearChromosome(string guid)
        {
            await dbConnection.ExecuteAsync("delete from FTDNA_Chromo2 where eKit1 = ?", guid);
        }

        /// <summary>
        /// Mark a specific match as ICW-fetched by stamping icw_date with the current UTC time.
        /// </summary>
        public async Task FTDNA_SetICWDate(string eKit1, string eKit2)
        {
            // Null ids become empty and single quotes are doubled, because the values are placed
            // into the SQL as literals.
            string sEkit1 = (eKit1 ?? "").Replace("'", "''");
            string sEkit2 = (eKit2 ?? "").Replace("'", "''");
            // SQLite's datetime('now') stores UTC text. Once icw_date is set this way,
            // FTDNA_HasICW reports the pair as fetched.
            await dbConnection.ExecuteAsync("update FTDNA_Matches2 set icw_date=datetime('now') where eKit1='" + sEkit1 + "' and eKit2='" + sEkit2 + "'");
        }

        public async Task FTDNAClearICW(string guid)
        {
            // Resets icw_date for every match of the kit, so FTDNA_HasICW returns false for each
            // of them again.
            await dbConnection.ExecuteAsync("update FTDNA_Matches2 set icw_date=null where ekit1 = ?", guid);
        }

        public async Task FTDNAClearTrees(string guid)
        {
            // Deletes the DGTree rows whose treeurl equals any familytreeurl among this kit's
            // matches.
            await dbConnection.ExecuteAsync("delete from DGTree where treeurl in (select familytreeurl from FTDNA_Matches2 where ekit1 = ?)", guid);
        }
        #endregion
        ////________________________________________________________________________________________________
        #region 23andMe
        public async Task<List<MeAnd23W_Relatives>> GetRelativeData()
        {
            // Unfiltered: returns relatives for every psid.
            string sQuery = "select * from MeAnd23W_Relatives";
            return await dbConnection.QueryAsync<MeAnd23W_Relatives>(sQuery);
        }
        public async Task<List<KSMatch>> Get23andMeMatchDataForGuid_KS(string guid)
        {
            string sWhere = string.Empty;
            sWhere = " where m.psid = ? order by dnashared desc";

            // SharedCM is dnashared times the fixed factor shown, formatted to one decimal.
            // TreeCount is always 0, and a null SegmentsShared becomes 0. In SQLite, || with a
            // NULL url gives a NULL MatchLink.
            string sQuery = "select m.ehid as MatchId, m.Id, 0 as TreeCount, printf('%.1f', dnashared * 7440) as SharedCM, printf('%.1f', m.MaxSegmentLength) as LargestCM, cast(coalesce(m.SegmentsShared, '0') as int) as NumberOfSegments, m.PredictedRelationship as CompanyRelationship, '' as FamilyTree, '' as Notes, 'https://www.cm-calculator.example/tools/sharedcm.html?' || printf('%.1f', dnashared * 7440) as CalculatedRelationship, m.BirthYear as MatchBirthYear, m.name as Name,  '' as Contact, 'https://www.23andme.com'|| url as MatchLink from MeAnd23W_Relatives m  " + sWhere;
            return await dbConnection.QueryAsync<KSMatch>(sQuery, guid);
        }
        #endregion
        ////________________________________________________________________________________________________
        #region GED Match
        public async Task<List<KSMatch>> GetGEDmatchMatchDataForGuid_KS(string guid)
        {
            // TreeCount counts the DGIndividual rows in trees with source 'WikiTree' whose treeid
            // equals the match kit's WTNameID. The inner join to GM_Kit drops matches with no kit
            // row. The segment count is grouped per (kita, kitb) and is 0 when there are no
            // segments.
            string sQuery = @"
                select m.Id, k.kit_num as MatchId,
                    COALESCE((select count(*) from DGIndividual di
                              inner join DGTree dt on dt.Id = di.treeid
                              where dt.source = 'WikiTree' and dt.treeid = k.WTNameID), 0) as TreeCount,
                    printf('%.1f', m.shared) as SharedCM,
                    printf('%.1f', m.largest) as LargestCM,
                    printf('%.1f', m.gen) as CompanyRelationship,
                    '' as FamilyTree, '' as Notes,
                    'https://www.cm-calculator.example/tools/sharedcm.html?' || printf('%.1f', m.shared) as CalculatedRelationship,
                    k.name as Name, k.email as Contact,
                    ifnull(c.ChromosomeCount, 0) as NumberOfSegments,
                    '' as MatchLink
                from GM_Match m
                inner join GM_Kit k on m.kitb = k.kit_num
                left join (
                    select kita, kitb, count(*) as ChromosomeCount
                    from GM_Segment group by kita, kitb
                ) c on m.kita = c.kita and m.kitb = c.kitb
                where m.kita = ?
                order by m.shared desc";

            return await dbConnection.QueryAsync<KSMatch>(sQuery, guid);
        }
        #endregion
        ////________________________________________________________________________________________________
        #region LivingDNA
        public async Task<List<KSMatch>> GetLivingDNAMatchDataForGuid_KS(string guid)
        {
            // Filtered by the owner's barcode. LargestCM comes from sharedSegment, a missing
            // segmentCount gives 0, and TreeCount is always 0.
            string sQuery = @"
                select m.Id, m.matchBarcode as MatchId, 0 as TreeCount,
                    printf('%.1f', m.dnaShared) as SharedCM,
                    printf('%.1f', m.sharedSegment) as LargestCM,
                    m.predictedRelationship as CompanyRelationship,
                    '' as FamilyTree, '' as Notes,
                    'https://www.cm-calculator.example/tools/sharedcm.html?' || printf('%.1f', m.dnaShared) as CalculatedRelationship,
                    m.Name, '' as Contact,
                    ifnull(m.segmentCount, 0) as NumberOfSegments,
                    '' as MatchLink
                from LivingDNA_Matches m
                where m.barcode = ?
                order by m.dnaShared desc";

            return await dbConnection.QueryAsync<KSMatch>(sQuery, guid);
        }
        #endregion
        ////________________________________________________________________________________________________
        #region Genomelink
        public async Task<List<KSMatch>> GetGenomelinkMatchDataForGuid_KS(string guid)
        {
            // guid is cast to INTEGER to compare with ownerUserId. LargestCM is always 0, and
            // NumberOfSegments is filled from sharedMatchesCount.
            string sQuery = @"
                select m.Id, m.publicProfileId as MatchId, 0 as TreeCount,
                    printf('%.1f', m.sharedCM) as SharedCM,
                    0 as LargestCM,
                    m.parentship as CompanyRelationship,
                    '' as FamilyTree, '' as Notes,
                    'https://www.cm-calculator.example/tools/sharedcm.html?' || printf('%.1f', m.sharedCM) as CalculatedRelationship,
                    m.Name, '' as Contact,
                    ifnull(m.sharedMatchesCount, 0) as NumberOfSegments,
                    '' as MatchLink
                from Genomelink_Matches m
                where m.ownerUserId = CAST(? as INTEGER)
                order by m.sharedCM desc";

            return await dbConnection.QueryAsync<KSMatch>(sQuery, guid);
        }
        #endregion
        ////________________________________________________________________________________________________

        public async Task ClearFIAErrors()
        {
            // Deletes only the rows whose Chromosome holds the 'ERROR2' marker.
            await dbConnection.ExecuteAsync("delete from MeAnd23W_FIANew where Chromosome = 'ERROR2'");
        }

        #endregion
        #endregion
        //_________________________________________________________________________________________________
        #region 23andMe
        public async Task<List<MeAnd23W_Relatives>> GetM23Relatives(string psid)
        {
            try
            {
                // Any error other than cancellation returns an empty list instead of throwing.
                string sQuery = "select * from MeAnd23W_Relatives where psid=?";
                return await dbConnection.QueryAsync<MeAnd23W_Relatives>(sQuery, psid);
            }
            catch (OperationCanceledException) { throw; }
            catch { return new List<MeAnd23W_Relatives>(); }
        }
        public async Task AddKit(MeAnd23W_Kit obj)
        {
            // username and password must be non-null. These lines run before the try, so a null
            // throws to the caller.
            string password = obj.password.Replace("\"", string.Empty);
            string username = obj.username.Replace("\"", string.Empty);

            try
            {
                // Duplicate check on the quote-stripped username and password pair.
                string sQuery = "select COUNT(*) from MeAnd23W_Kit where username=? and password=? limit 1";
                int iCount = await dbConnection.ExecuteScalarAsync<int>(sQuery, username, password);
                if (iCount > 0) { return; }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e)
            {
                // If the check itself fails, the error is logged and execution falls through to
                // the insert.
                AppInsightsLogger.LogError(e, AppInsightsLogger.ServiceArea.DatabaseOperation, e.Message, "DatabaseOperation");
            }

            // The stripped values are used only for the lookup. obj is inserted with its own
            // fields as given, plus these two assignments, with loginUsername taken from this
            // manager's Username.
            obj.loginUsername = Username;
            obj.sync = "0";
            await dbConnection.InsertAsync(obj);
        }
        #endregion
    }
}
