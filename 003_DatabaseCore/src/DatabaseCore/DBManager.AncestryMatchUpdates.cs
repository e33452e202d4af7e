/*
 * Keeps the Ancestry match tables in a SQLite database in step with fetching work. Run-date
 * columns on Ancestry_matchGroups record which matches have had their match, ICW or tree data
 * fetched, and the clear methods reset those marks so the work is picked up again.
 * GetAncestryICWTodo selects rows whose icwRunDate is unset, and the UpdateAncestryICW overloads
 * stamp them done. In-common-with rows are upserted one at a time or in bulk, with GUIDs
 * upper-cased so lookups match however the caller spelled them. The location and shared
 * birth-location helpers insert only when no matching row exists and swallow most database errors.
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
        public async Task UpdateAncestryMatch(string testGuid, string matchGuid)
        {
            // GUIDs are stored upper case, so both keys are upper-cased before matching; a null
            // argument throws here.
            testGuid = testGuid.ToUpper();
            matchGuid = matchGuid.ToUpper();
            await dbConnection.ExecuteAsync("update Ancestry_matchGroups set matchRunDate=date('now') where testGuid=? and matchGuid=?", testGuid, matchGuid);
        }
        public async Task UpdateKSMatchNotes(KSMatch match)
        {
            // Matches on matchGuid only, so the note is written to every group row for that match
            // across all tests.
            await dbConnection.ExecuteAsync("update Ancestry_matchGroups set note=? where matchGuid=?", match.Notes, match.MatchId);
        }
        public async Task <List<Ancestry_matchGroups>> GetAncestryICWTodo(string guid, decimal minCm, decimal maxCm)
        {
            // A null icwRunDate is treated as 2018-01-01, so rows that were never run and rows
            // dated on or before that day both qualify. The cM bounds are inclusive and the
            // largest matches come first. Example: minCm 20 and maxCm 90 return a 90 cM row but
            // not a 90.5 cM one.
            string strSql = "select * from Ancestry_matchGroups mg where testGuid = ? and ifnull(icwRunDate,'2018-01-01') <= '2018-01-01' and sharedCentimorgans >= ? and sharedCentimorgans <= ? order by sharedCentimorgans desc";
            return await dbConnection.QueryAsync<Ancestry_matchGroups>(strSql, guid, minCm, maxCm);
        }
        public async Task UpdateAncestryICW(int id)
        {
            // Stamping today's date removes the row from GetAncestryICWTodo's result.
            await dbConnection.ExecuteAsync("update Ancestry_matchGroups set icwRunDate=date('now') where id=?", id);
        }
        public async Task UpdateAncestryICW(string testGuid, string matchGuid)
        {
            testGuid = testGuid.ToUpper();
            matchGuid = matchGuid.ToUpper();
            await dbConnection.ExecuteAsync("update Ancestry_matchGroups set icwRunDate=date('now') where testguid=? and matchguid=?", testGuid, matchGuid);
        }

        public async Task AddICWtem(Ancestry_ICW obj)
        {
            // Quotes are stripped and the id is upper-cased before both the lookup and the write,
            // so stored keys stay consistent; matchid must not be null.
            var strId = obj.matchid.Replace("\"", string.Empty).ToUpper();
            obj.matchid = strId;
            obj.icwid = obj.icwid?.ToUpper();
            try
            {
                string strSql = "select COUNT(*) from Ancestry_ICW where matchid=? and icwid=? limit 1";

                int intRows = await dbConnection.ExecuteScalarAsync<int>(strSql, strId, obj.icwid);
                // An existing pair is updated only when the incoming item carries at least one
                // data field. An item with all four fields null leaves the stored values
                // untouched, and nothing else is written.
                if (intRows > 0)
                {
                    if (obj.meiosis != null
                        || obj.confidence != null
                        || obj.sharedCentimorgans != null
                        || obj.numSharedSegments != null)
                    {
                        await dbConnection.ExecuteAsync(
                            "update Ancestry_ICW set meiosis=?, confidence=?, sharedCentimorgans=?, numSharedSegments=? where matchid=? and icwid=?",
                            obj.meiosis, obj.confidence, obj.sharedCentimorgans, obj.numSharedSegments, strId, obj.icwid);
                    }
                    return;
                }
            }
            catch (OperationCanceledException oex)
            {
                // Cancellation propagates; any other failure of the lookup is logged and the code
                // falls through to the insert below.
                throw;
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DatabaseOperation, ex.Message);
            }

            // Reached when the pair is absent or the lookup failed; InsertOrReplace writes the
            // whole object.
            await dbConnection.InsertOrReplaceAsync(obj);
        }

        // Inserts a batch of ICW items; writes are serialized via _dbWriteGate.
        public async Task AddICWItemsBulk(List<Ancestry_ICW> items)
        {
            // A null or empty list returns before the write gate is taken.
            if (items == null || items.Count == 0) return;
            foreach (var item in items)
            {
                // Same normalisation as AddICWtem, but a null id is passed through instead of
                // throwing.
                item.matchid = item.matchid?.Replace("\"", string.Empty).ToUpper();
                item.icwid = item.icwid?.ToUpper();
            }

            // Items with data overwrite existing rows; items without data are inserted only if absent.
            var withData    = items.Where(i => i.meiosis != null || i.confidence != null
                                               || i.sharedCentimorgans != null || i.numSharedSegments != null).ToList();
            // The two filters are exact complements, so each item lands in exactly one list.
            var withoutData = items.Where(i =>  i.meiosis == null && i.confidence == null
                                               && i.sharedCentimorgans == null && i.numSharedSegments == null).ToList();

            // The gate is held across both transactions and released in finally even if one
            // throws; if the first transaction throws, the second does not run.
            await _dbWriteGate.WaitAsync();
            try
            {
                if (withData.Count > 0)
                {
                    await dbConnection.RunInTransactionAsync(db =>
                    {
                        foreach (var item in withData)
                            db.InsertOrReplace(item);
                    });
                }
                // Runs after the data-bearing rows are written, so a data-less item whose key was
                // written earlier in the same call is ignored rather than blanking that row.
                if (withoutData.Count > 0)
                {
                    await dbConnection.RunInTransactionAsync(db =>
                    {
                        foreach (var item in withoutData)
                            db.Insert(item, "OR IGNORE");
                    });
                }
            }
            finally { _dbWriteGate.Release(); }
        }

        public async Task AncestryClearSegmentInfo(string guid)
        {
            guid = guid.ToUpper();
            // upper() on the stored column makes the match case-insensitive, including for rows
            // saved without upper-casing.
            await dbConnection.ExecuteAsync("update Ancestry_MatchGroups set fetchedSegmentInfo=false, totalSharedCentimorgans=0, longestSegmentCentimorgans=0 where upper(testGuid) = ?", guid);
        }

        public async Task AncestryClearICW(string guid)
        {
            guid = guid.ToUpper();
            // Removes only ICW rows where both sides are matches of this test. The icwRunDate
            // reset then makes every match of the test eligible again in GetAncestryICWTodo.
            await dbConnection.ExecuteAsync("delete from Ancestry_ICW where upper(matchid) in (select upper(matchguid) from Ancestry_matchGroups where upper(testGuid) = ?) and upper(icwid) in (select upper(matchguid) from Ancestry_matchGroups where upper(testGuid) = ?)", guid, guid);
            await dbConnection.ExecuteAsync("update Ancestry_MatchGroups set icwRunDate=null where upper(testGuid) = ?", guid);
        }

        public async Task AncestryClearMatchEthnicity(string guid)
        {
            guid = guid.ToUpper();
            // Clears ethnicity regions and shared journeys for all matches of the test; no
            // run-date column is reset here.
            await dbConnection.ExecuteAsync("DELETE FROM Ancestry_MatchEthnicityRegion WHERE upper(matchGuid) IN (SELECT upper(matchGuid) FROM Ancestry_matchGroups WHERE upper(testGuid) = ?)", guid);
            await dbConnection.ExecuteAsync("DELETE FROM Ancestry_SharedJourneys WHERE upper(matchGuid) IN (SELECT upper(matchGuid) FROM Ancestry_matchGroups WHERE upper(testGuid) = ?)", guid);
        }

        public async Task AncestryClearTrees(string guid)
        {
            guid = guid.ToUpper();
            await dbConnection.ExecuteAsync("delete from Ancestry_matchTrees where upper(matchid) in (select upper(matchguid) from Ancestry_matchGroups where upper(testGuid) = ?)", guid);
            // Clearing treeRunDate goes with the tree deletion, so the trees are fetched again.
            await dbConnection.ExecuteAsync("update Ancestry_MatchGroups set treeRunDate=null where upper(testGuid) = ?", guid);
        }

        /// <summary>
        /// Returns the Id of the location with this exact name, creating the row when it is
        /// missing; 0 means no id could be obtained.
        /// </summary>
        public async Task<int> GetOrCreateLocationAsync(string name, string coords)
        {
            try
            {
                var existing = await dbConnection.QueryAsync<Ancestry_Locations>(
                    "select * from Ancestry_Locations where locationName = ? limit 1", name);
                // Lookup errors other than cancellation are ignored, and the insert is attempted
                // anyway.
                if (existing.Count > 0)
                    return existing[0].Id ?? 0;
            }
            catch (OperationCanceledException) { throw; }
            catch { }

            var loc = new Ancestry_Locations
            {
                locationName = name,
                coords = coords,
                loginUsername = Username
            };
            try
            {
                await dbConnection.InsertAsync(loc);
                // The Id is read back from the object after the insert; a null Id yields 0.
                return loc.Id ?? 0;
            }
            catch (OperationCanceledException) { throw; }
            catch
            {
                // If the insert fails, the name is looked up again, so a row added since the first
                // lookup is still returned; otherwise the result is 0.
                try
                {
                    var existing = await dbConnection.QueryAsync<Ancestry_Locations>(
                        "select * from Ancestry_Locations where locationName = ? limit 1", name);
                    if (existing.Count > 0)
                        return existing[0].Id ?? 0;
                }
                catch { }
                return 0;
            }
        }

        public async Task AddSharedBirthLocationAsync(Ancestry_SharedBirthLocations obj)
        {
            try
            {
                int count = await dbConnection.ExecuteScalarAsync<int>(
                    "select COUNT(*) from Ancestry_SharedBirthLocations where testGuid = ? and matchGuid = ? and locationId = ? limit 1",
                    obj.testGuid, obj.matchGuid, obj.locationId);
                // A row with the same test, match and location already exists, so nothing is
                // written; a failed check is ignored and the insert proceeds.
                if (count > 0) return;
            }
            catch (OperationCanceledException) { throw; }
            catch { }

            obj.loginUsername = Username;
            // New rows are tagged with the manager's Username and a sync value of "0".
            obj.sync = "0";
            // Insert failures other than cancellation are dropped silently, so the caller gets no
            // signal that the row was not saved.
            try { await dbConnection.InsertAsync(obj); }
            catch (OperationCanceledException) { throw; }
            catch { }
        }
    }
}
