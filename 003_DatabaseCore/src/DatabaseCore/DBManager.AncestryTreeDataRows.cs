/*
 * Saves Ancestry_TreeData rows keyed by TestGuid through the shared dbConnection. The upsert looks
 * up a row by TestGuid, then either updates it under the stored Id or inserts a new row. If the
 * insert fails on a UNIQUE constraint, it re-reads the row and updates it instead. On both update
 * paths, a stored TreeId is kept when the incoming TreeId is null. AncestryUpdateTreeId changes
 * only an existing row and never inserts.
 */
using System.Threading.Tasks;
using AlnoTro.Logging;
using SQLite;

namespace DatabaseCore
{


    public partial class DBManager
    {

        private async Task UpsertAncestryTreeDataRow(Ancestry_TreeData ancestryTreeData)
        {
            var db = dbConnection;
            var existing = await db.Table<Ancestry_TreeData>().Where(x => x.TestGuid == ancestryTreeData.TestGuid).FirstOrDefaultAsync();
            // The stored Id is copied into the incoming object because UpdateAsync matches rows by
            // primary key; without it the update would not reach the stored row.
            if (existing != null)
            {
                // Update existing
                ancestryTreeData.Id = existing.Id;
                // Preserve existing TreeId if new value is null
                // This prevents data corruption where TreeId is accidentally cleared
                if (existing.TreeId != null && ancestryTreeData.TreeId == null)
                {
                    ancestryTreeData.TreeId = existing.TreeId;
                }
                await db.UpdateAsync(ancestryTreeData);
            }
            else
            {
                // Insert with race condition handling
                try
                {
                    // Only a SQLiteException whose message contains "UNIQUE constraint failed" is
                    // caught; any other error goes to the caller.
                    await db.InsertAsync(ancestryTreeData);
                }
                catch (SQLiteException dbEx) when (dbEx.Message != null && dbEx.Message.Contains("UNIQUE constraint failed"))
                {
                    // Race condition: another thread inserted between our check and insert
                    // Re-fetch and update instead
                    var nowExisting = await db.Table<Ancestry_TreeData>().Where(x => x.TestGuid == ancestryTreeData.TestGuid).FirstOrDefaultAsync();
                    if (nowExisting != null)
                    {
                        ancestryTreeData.Id = nowExisting.Id;
                        // Preserve existing TreeId in race fallback too
                        if (nowExisting.TreeId != null && ancestryTreeData.TreeId == null)
                        {
                            ancestryTreeData.TreeId = nowExisting.TreeId;
                        }
                        await db.UpdateAsync(ancestryTreeData);
                    }
                    else
                    {
                        // When the re-read finds nothing, the incoming row is not saved and no
                        // exception is raised, so this warning is the only record.
                        AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.AncestryBundle,
                            $"UNIQUE violation on Ancestry_TreeData.TestGuid={ancestryTreeData.TestGuid} but row missing on race-recovery re-fetch",
                            "AncestrySaveTreeData2Async.RaceFallback");
                    }
                }
            }
        }

        // Writes the TreeId onto an existing Ancestry_TreeData row.
        // No-op when treeId is null.
        public async Task AncestryUpdateTreeId(string guid, string treeId)
        {
            if (treeId == null) return;
            Ancestry_TreeData ancestryTreeData = new Ancestry_TreeData();
            // The lookup uses the upper-cased guid, so "ab-1" is searched as "AB-1" and matches
            // only a row whose TestGuid was stored in upper case.
            string testGuid = guid.ToUpper();
            Ancestry_TreeData existing = await dbConnection.Table<Ancestry_TreeData>().Where(x => x.TestGuid == testGuid).FirstOrDefaultAsync();
            if (existing != null)
            {
                ancestryTreeData = existing;
                ancestryTreeData.TreeId = treeId;
                await dbConnection.UpdateAsync(ancestryTreeData);
            }
        }
    }
}
