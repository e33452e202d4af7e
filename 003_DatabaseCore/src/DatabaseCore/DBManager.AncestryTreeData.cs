/*
 * Upserts tree summaries from a dynamic array into Ancestry_TreeData, keyed by the upper-cased
 * test GUID. It then copies any non-zero tree id, with a pedigree URL, into Ancestry_matchGroups
 * rows that have no tree id yet. Items are handled one at a time with awaited queries.
 */
using System.Threading.Tasks;
using System;
using System.Linq;
using SQLite;
using Newtonsoft.Json;

// requires additional references to SQLite, System.Data.SQLite, and Newtonsoft's JSON.NET added to project

namespace DatabaseCore
{
    public partial class DBManager
    {

        #region IMPORT functions release 2.1+
        public async Task AncestrySaveTreeDataAsync(dynamic dataArray)
        {
            try
            {
                foreach (var item in dataArray)
                {
                    // Missing fields fall back to defaults: TreeSize and TreeId become null and
                    // each flag becomes false.
                    var curAncRecord = new Ancestry_TreeData()
                    {
                        TestGuid = ((string)item.testGuid).ToUpper(),
                        TreeSize = (item.treeSize != null) ? (int?)item.treeSize : (int?)null,
                        PublicTree = (item.publicTree != null) ? item.publicTree : false,
                        PrivateTree = (item.privateTree != null) ? item.privateTree : false,
                        UnlinkedTree = (item.unlinkedTree != null) ? item.unlinkedTree : false,
                        TreeId = (item.treeId != null) ? (string)item.treeId : null,
                        NoTrees = (item.noTrees != null) ? item.noTrees : false,
                        TreeUnavailable = (item.treeUnavailable != null) ? item.treeUnavailable : false
                    };

                    // Both sides are upper-case GUIDs, because this method stores TestGuid
                    // upper-cased.
                    var existing = await dbConnection.Table<Ancestry_TreeData>().Where(x => x.TestGuid == curAncRecord.TestGuid).FirstOrDefaultAsync();
                    if (existing != null)       //found existing record by TestGUID
                    {
                        // Copying the stored Id makes UpdateAsync overwrite that row rather than
                        // add a duplicate.
                        curAncRecord.Id = existing.Id;
                        await dbConnection.UpdateAsync(curAncRecord);
                    }
                    else                        //new record to database
                    {
                        await dbConnection.InsertAsync(curAncRecord);
                    }

                    // A TreeId of "0" counts as no tree, the same as empty.
                    if (!string.IsNullOrEmpty(curAncRecord.TreeId) && curAncRecord.TreeId != "0")
                    {
                        var treeURL = "https://www.ancestry.com/family-tree/tree/" + curAncRecord.TreeId + "/family/pedigree";
                        // Only rows whose treeId is null, empty or '0' are filled, so existing ids
                        // are kept; matchTreeId receives the URL.
                        var query = await dbConnection.ExecuteAsync("UPDATE Ancestry_matchGroups SET treeId=?, matchTreeId=? WHERE upper(matchGuid)=? AND (treeId IS NULL OR treeId='' OR treeId='0')", curAncRecord.TreeId, treeURL, curAncRecord.TestGuid);
                    }
                }
            } catch (Exception)
            {
                // Items processed before the exception stay written.
                throw;
            }
        }

        #endregion import functions      
    }
}
