/*
 * Parses a JSON object keyed by match GUID into tree-summary rows, upserts each row, then copies
 * its tree size and privacy into the matching Ancestry_matchGroups row. All writes run inside one
 * write gate: the method awaits the semaphore, sets a flag, and clears the flag and releases the
 * semaphore in finally. A failing entry is logged and the loop moves on. Any other failure, such
 * as unparsable JSON, is logged and the method returns normally.
 */
namespace DatabaseCore
{
    using System;
    using System.Collections.Generic;
    using System.Security;
    using System.Threading.Tasks;
    using AlnoTro.Logging;
    using Newtonsoft.Json;
    using SQLite;

    public partial class DBManager
    {
        public async Task AncestrySaveTreeData2Async(string jsonResponse)
        {
            AssertNotInWriteGate(nameof(AncestrySaveTreeData2Async));
            await _dbWriteGate.WaitAsync();
            _inWriteGate.Value = true;
            try
            {
                // Input of "null" yields a null dictionary, so the foreach throws and the outer
                // catch logs it.
                var dict = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(jsonResponse);
                foreach (var match in dict)
                {
                    try
                    {
                        // Each value is a dynamic JSON object; a missing flag reads as null and
                        // becomes false, and TreeId is always null.
                        var s = new Ancestry_TreeData
                        {
                            TestGuid = match.Key.ToUpper(),
                            TreeSize = match.Value.treeSize != null ? (int?)match.Value.treeSize : null,
                            PublicTree = match.Value.isPublicTree != null ? match.Value.isPublicTree : false,
                            PrivateTree = match.Value.isPrivateTree != null ? match.Value.isPrivateTree : false,
                            UnlinkedTree = match.Value.isUnlinkedTree != null ? match.Value.isUnlinkedTree : false,
                            TreeId = null,  // took out as Ancestry no longer returns
                            NoTrees = match.Value.hasNoTrees != null ? match.Value.hasNoTrees : false,
                            TreeUnavailable = match.Value.isTreeUnavailable != null ? match.Value.isTreeUnavailable : false
                        };

                        await UpsertAncestryTreeDataRow(s);

                        var treeSize = s.TreeSize ?? 0;
                        // NoTrees gives a null flag so matchTreeIsPrivate stays as it is;
                        // otherwise the flag is "True" or "False".
                        var privateFlag = s.NoTrees ? (string)null : s.PrivateTree ? "True" : "False";
                        // Each value is bound twice because the placeholders are positional. With
                        // treeSize 250 and a private tree, the count becomes 250 and the flag
                        // "True". A size of 0 or a missing size leaves the stored count unchanged.
                        await dbConnection.ExecuteAsync(
                            "UPDATE Ancestry_matchGroups " +
                            "SET matchTreeNodeCount = CASE WHEN ? > 0 THEN ? ELSE matchTreeNodeCount END, " +
                            "    matchTreeIsPrivate = CASE WHEN ? IS NULL THEN matchTreeIsPrivate ELSE ? END " +
                            "WHERE matchGuid = ?",
                            treeSize,
                            treeSize,
                            privateFlag,
                            privateFlag,
                            s.TestGuid);
                    }
                    catch (Exception ex)
                    {
                        // Only this entry is skipped; the rest of the dictionary is still saved.
                        AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.AncestryDNAScraping, "Error saving Ancestry TreeData record", nameof(AncestrySaveTreeData2Async));
                    }

                }
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.AncestryDNAScraping, "Error in AncestrySaveTreeData2Async", nameof(AncestrySaveTreeData2Async));
            }
            finally
            {
                _inWriteGate.Value = false;
                _dbWriteGate.Release();
            }
        }
    }
}
