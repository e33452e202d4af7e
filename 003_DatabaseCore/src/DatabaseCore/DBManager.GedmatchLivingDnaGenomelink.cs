/*
 * Writes rows to the GM, LivingDNA and Genomelink tables. Most single-row adds run a COUNT lookup
 * on the natural key and insert only when it returns zero; a failed lookup is logged and the
 * insert proceeds. The bulk GM methods wrap their statements in one explicit transaction that is
 * rolled back, logged and rethrown on any error. The common-ancestor, common-location and
 * triangulated-segment variants first delete the kit owner's existing rows inside that same
 * transaction. GM_ICW pairs are stored in both directions, and the LivingDNA and Genomelink match
 * and ICW methods update an existing row by its Id instead of inserting a new one.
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
        public async Task AddGM_Match(GM_Match obj)
        {
            try
            {
                string strSql = "select COUNT(*) from GM_Match where kita=? and kitb=? limit 1";

                int intRows = await dbConnection.ExecuteScalarAsync<int>(strSql, obj.kita, obj.kitb);
                // The pair is already stored, so the existing row is kept and not refreshed.
                if (intRows > 0)
                {
                    // kita, kitb exist don't update
                    return;
                }
            }
            catch (OperationCanceledException oex)
            {
                throw;
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DatabaseOperation, ex.Message);
            }
            await dbConnection.InsertAsync(obj);
        }

        public async Task AddGM_Kit(GM_Kit obj)
        {
            try
            {
                // kit_num alone identifies a kit.
                string strSql = "select COUNT(*) from GM_Kit where kit_num=? limit 1";

                int intRows = await dbConnection.ExecuteScalarAsync<int>(strSql, obj.kit_num);
                if (intRows > 0)
                {
                    // kit exists don't update
                    return;
                }
            }
            catch (OperationCanceledException oex)
            {
                throw;
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DatabaseOperation, ex.Message);
            }
            // OR IGNORE also covers the case where the lookup failed and was only logged, so a
            // conflicting row is skipped instead of raising an error.
            await dbConnection.InsertAsync(obj, "OR IGNORE");
        }

        public async Task AddGM_Segment(GM_Segment obj)
        {
            try
            {
                string strSql = "select COUNT(*) from GM_Segment where kita=? and kitb=? and chromosome = ? and p1=? limit 1";

                // Segments are keyed by kit pair, chromosome and start position p1, so a segment
                // with the same start but a different end counts as a duplicate.
                int intRows = await dbConnection.ExecuteScalarAsync<int>(strSql, obj.kita, obj.kitb, obj.chromosome, obj.p1);
                if (intRows > 0)
                {
                    return;
                }
            }
            catch (OperationCanceledException oex)
            {
                throw;
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DatabaseOperation, ex.Message);
            }
            await dbConnection.InsertAsync(obj);
        }

        public async Task AddGM_SegmentsBulk(List<GM_Segment> segments)
        {
            if (segments == null || segments.Count == 0)
                return;

            try
            {
                // Explicit BEGIN and COMMIT keep all inserts in one transaction, so either every
                // segment is written or, after ROLLBACK, none are.
                await dbConnection.ExecuteAsync("BEGIN TRANSACTION");
                foreach (var segment in segments)
                {
                    // OR IGNORE skips rows that conflict with stored ones without aborting the
                    // batch.
                    await dbConnection.ExecuteAsync(
                        "INSERT OR IGNORE INTO GM_Segment (kita, kitb, chromosome, cm, p1, p2, snps, created_date) VALUES (?, ?, ?, ?, ?, ?, ?, ?)",
                        segment.kita, segment.kitb, segment.chromosome, segment.cm, segment.p1, segment.p2, segment.snps, segment.created_date);
                }
                await dbConnection.ExecuteAsync("COMMIT");
            }
            catch (Exception ex)
            {
                try
                {
                    // A failed ROLLBACK is ignored, so the original exception is the one logged
                    // and rethrown.
                    await dbConnection.ExecuteAsync("ROLLBACK");
                }
                catch { }

                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DatabaseOperation, 
                    $"Error in bulk segment insert ({segments.Count} segments)", "AddGM_SegmentsBulk");
                // Every exception, cancellation included, reaches the caller after the rollback.
                throw;
            }
        }

        public async Task AddGM_KitsBulk(List<GM_Kit> kits)
        {
            if (kits == null || kits.Count == 0)
                return;

            try
            {
                // Same all-or-nothing transaction pattern as AddGM_SegmentsBulk, applied to kits.
                await dbConnection.ExecuteAsync("BEGIN TRANSACTION");
                foreach (var kit in kits)
                {
                    await dbConnection.ExecuteAsync(
                        "INSERT OR IGNORE INTO GM_Kit (kit_num, name, email, sex, mtHaplo, YHaplo, Source, WTId, WTNameID, k2) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
                        kit.kit_num, kit.name, kit.email, kit.sex, kit.mtHaplo, kit.YHaplo, kit.Source, kit.WTId, kit.WTNameID, kit.k2);
                }
                await dbConnection.ExecuteAsync("COMMIT");
            }
            catch (Exception ex)
            {
                try
                {
                    await dbConnection.ExecuteAsync("ROLLBACK");
                }
                catch { }

                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DatabaseOperation, 
                    $"Error in bulk kit insert ({kits.Count} kits)", "AddGM_KitsBulk");
                throw;
            }
        }

        /// <summary>
        /// Bulk insert common ancestors for a specific kit owner, deleting existing rows first
        /// to prevent accumulation from repeat scrapes. Uses transaction for performance.
        /// </summary>
        public async Task AddGM_CommonAncestorsBulk(string kita, List<GM_CommonAncestor> ancestors)
        {
            // An empty list returns before the DELETE, so passing no ancestors leaves the owner's
            // existing rows in place.
            if (ancestors == null || ancestors.Count == 0)
                return;

            try
            {
                await dbConnection.ExecuteAsync("BEGIN TRANSACTION");
                // Deleting inside the transaction makes the replacement atomic: if any insert
                // fails, ROLLBACK restores the old rows.
                await dbConnection.ExecuteAsync("DELETE FROM GM_CommonAncestor WHERE kita = ?", kita);
                foreach (var ancestor in ancestors)
                {
                    // This is a plain INSERT, unlike the segment and kit bulk methods, so a
                    // constraint conflict aborts and rolls back the whole replacement.
                    await dbConnection.ExecuteAsync(
                        "INSERT INTO GM_CommonAncestor (kita, kitb, match_name, match_cM, ancestor_name, first_name, last_name, birth_year, death_year, birth_location, death_location, descendant, tree_id, tree_name) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
                        ancestor.kita, ancestor.kitb, ancestor.match_name, ancestor.match_cM, ancestor.ancestor_name, 
                        ancestor.first_name, ancestor.last_name, ancestor.birth_year, ancestor.death_year, 
                        ancestor.birth_location, ancestor.death_location, ancestor.descendant, ancestor.tree_id, ancestor.tree_name);
                }
                await dbConnection.ExecuteAsync("COMMIT");
            }
            catch (Exception ex)
            {
                try
                {
                    await dbConnection.ExecuteAsync("ROLLBACK");
                }
                catch { }

                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DatabaseOperation, 
                    $"Error in bulk common ancestor insert ({ancestors.Count} records)", "AddGM_CommonAncestorsBulk");
                throw;
            }
        }

        /// <summary>
        /// Bulk insert common locations for a specific kit owner, deleting existing rows first
        /// to prevent accumulation from repeat scrapes. Uses transaction for performance.
        /// </summary>
        public async Task AddGM_CommonLocationsBulk(string kita, List<GM_CommonLocation> locations)
        {
            if (locations == null || locations.Count == 0)
                return;

            try
            {
                await dbConnection.ExecuteAsync("BEGIN TRANSACTION");
                // Same delete-then-insert replacement for kita as AddGM_CommonAncestorsBulk; an
                // empty list keeps the old rows.
                await dbConnection.ExecuteAsync("DELETE FROM GM_CommonLocation WHERE kita = ?", kita);
                foreach (var location in locations)
                {
                    await dbConnection.ExecuteAsync(
                        "INSERT INTO GM_CommonLocation (kita, match_name, match_cM, location, person_count, tree_persons) VALUES (?, ?, ?, ?, ?, ?)",
                        location.kita, location.match_name, location.match_cM, location.location, 
                        location.person_count, location.tree_persons);
                }
                await dbConnection.ExecuteAsync("COMMIT");
            }
            catch (Exception ex)
            {
                try
                {
                    await dbConnection.ExecuteAsync("ROLLBACK");
                }
                catch { }

                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DatabaseOperation, 
                    string.Format("Error in bulk common location insert ({0} records)", locations.Count), "AddGM_CommonLocationsBulk");
                throw;
            }
        }

        /// <summary>
        /// Bulk insert triangulated segments for a specific kit owner, deleting existing rows first
        /// to prevent accumulation from repeat scrapes. Uses transaction for performance.
        /// </summary>
        public async Task AddGM_TriangulatedSegmentsBulk(string kita, List<GM_TriangulatedSegment> segments)
        {
            if (segments == null || segments.Count == 0)
                return;

            try
            {
                await dbConnection.ExecuteAsync("BEGIN TRANSACTION");
                // Replaces kita's triangulated segments atomically; rows of other kit owners are
                // untouched.
                await dbConnection.ExecuteAsync("DELETE FROM GM_TriangulatedSegment WHERE kita = ?", kita);
                foreach (var segment in segments)
                {
                    await dbConnection.ExecuteAsync(
                        "INSERT INTO GM_TriangulatedSegment (kita, kitb, match_name, email, cluster, chromosome, p1, p2, cm, snps, total_cM) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
                        segment.kita, segment.kitb, segment.match_name, segment.email, segment.cluster,
                        segment.chromosome, segment.p1, segment.p2, segment.cm, segment.snps, segment.total_cM);
                }
                await dbConnection.ExecuteAsync("COMMIT");
            }
            catch (Exception ex)
            {
                try
                {
                    await dbConnection.ExecuteAsync("ROLLBACK");
                }
                catch { }

                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DatabaseOperation, 
                    string.Format("Error in bulk triangulated segment insert ({0} records)", segments.Count), "AddGM_TriangulatedSegmentsBulk");
                throw;
            }
        }

        public async Task<bool> GM_HasSegment(GM_Match obj)
        {
            try
            {
                // Counts every segment of the pair, and any count above zero means true; errors
                // propagate.
                var strSql = "select COUNT(*) from GM_Segment where kita=? and kitb=?";
                int intRows = await dbConnection.ExecuteScalarAsync<int>(strSql, obj.kita, obj.kitb);
                if (intRows > 0)
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        public async Task AddGM_ICW(GM_ICW obj)
        {
            // insert original direction
            var strSql = "insert or ignore into GM_ICW (kita, kitb, totalCM) VALUES(?, ?, ?)";
            // Example: kita A, kitb B and totalCM 50 write (A,B,50) and (B,A,50); OR IGNORE skips
            // either direction if it is already stored.
            await dbConnection.ExecuteAsync(strSql, obj.kita, obj.kitb, obj.totalCM);

            // insert reverse direction
            strSql = "insert or ignore into GM_ICW (kita, kitb, totalCM) VALUES(?, ?, ?)";
            await dbConnection.ExecuteAsync(strSql, obj.kitb, obj.kita, obj.totalCM);
        }


        public async Task AddGM_ICW(List<GM_ICW> obj)
        {
            // Iterates a copy, so removing from obj inside the loop is allowed. The caller's list
            // is left holding only the pairs that were not found.
            foreach (var gm_icw in obj.ToList())
            {
                try
                {
                    string strSql = "select COUNT(*) from GM_ICW where kita = ? and kitb=? limit 1";

                    int intRows = await dbConnection.ExecuteScalarAsync<int>(strSql, gm_icw.kita, gm_icw.kitb);
                    if (intRows > 0)
                    {
                        // Only the given direction is checked and inserted; unlike the single-item
                        // overload, no reverse row is written.
                        obj.Remove(gm_icw);
                    }
                }
                catch (OperationCanceledException oex)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DatabaseOperation, ex.Message);
                }
            }

            // Items whose lookup failed stay in the list, and OR IGNORE drops them if they
            // conflict.
            await dbConnection.InsertAllAsync(obj, "OR IGNORE");
        }

        /// <summary>
        /// Inserts GM_ICW pairs in both directions, in batches inside gated transactions.
        /// </summary>
        public async Task AddGM_ICWBulk(List<GM_ICW> items)
        {
            if (items == null || items.Count == 0)
                return;

            // Example: 12,000 items run as three batches at offsets 0, 5000 and 10000, holding
            // 5000, 5000 and 2000 items. Each item writes two rows.
            const int batchSize = 5000;
            for (int offset = 0; offset < items.Count; offset += batchSize)
            {
                var batch = items.Skip(offset).Take(batchSize).ToList();
                try
                {
                    // Each batch runs in its own transaction through RunInTransactionGatedAsync,
                    // so a failure affects only that batch.
                    await RunInTransactionGatedAsync(db =>
                    {
                        foreach (var item in batch)
                        {
                            // Insert both directions explicitly using Execute
                            db.Execute("INSERT OR IGNORE INTO GM_ICW (kita, kitb, totalCM) VALUES (?, ?, ?)",
                                item.kita ?? "", item.kitb ?? "", item.totalCM);
                            db.Execute("INSERT OR IGNORE INTO GM_ICW (kita, kitb, totalCM) VALUES (?, ?, ?)",
                                item.kitb ?? "", item.kita ?? "", item.totalCM);
                        }
                    });
                }
                catch (Exception ex)
                {
                    // Earlier batches stay committed and later ones still run; the caller is not
                    // told that a batch was lost.
                    AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DatabaseOperation, 
                        string.Format("Error in bulk ICW insert (batch at offset {0}, {1} items): {2}", offset, batch.Count, ex.Message), "AddGM_ICWBulk");
                    // Continue processing remaining batches even if one fails
                }
            }
        }

        public async Task<bool> GM_HasICW(GM_Match obj)
        {
            try
            {
                // A null icwdate or 0 means ICW is not done. A date string written by GM_UpdateICW
                // is neither, so the pair then counts as done.
                string strSql = "select COUNT(*) from GM_Match where kita=? and kitb=? and (icwdate is not null and icwdate <> 0) limit 1";
                int intRows = await dbConnection.ExecuteScalarAsync<int>(strSql, obj.kita, obj.kitb);
                if (intRows > 0)
                {
                    return true;
                }
                return false;
            }
            catch(OperationCanceledException oex)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Errors are rethrown unchanged.
                throw;
            }
        }

        public async Task GM_UpdateICW(GM_Match obj)
        {
            // Stamps today's date, after which GM_HasICW returns true for the pair.
            string strSql = "update GM_Match set icwdate=date('now') where kita=? and kitb=?";
            await dbConnection.ExecuteAsync(strSql, obj.kita, obj.kitb);
        }

        public async Task AddOrUpdateLivingDNA_Match(LivingDNA_Matches item)
        {
            // There is no try/catch here, so database errors go to the caller.
            var count = await dbConnection.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM LivingDNA_Matches WHERE barcode=? AND matchBarcode=?",
                item.barcode, item.matchBarcode);
            if (count > 0)
            {
                var existing = await dbConnection.QueryAsync<LivingDNA_Matches>(
                    "SELECT * FROM LivingDNA_Matches WHERE barcode=? AND matchBarcode=? LIMIT 1",
                    item.barcode, item.matchBarcode);
                // Copying the stored Id makes UpdateAsync overwrite that row by primary key with
                // every field of item.
                item.Id = existing[0].Id;
                await dbConnection.UpdateAsync(item);
            }
            else
            {
                await dbConnection.InsertAsync(item);
            }
        }

        public async Task AddLivingDNA_Segment(LivingDNA_Segments item)
        {
            var count = await dbConnection.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM LivingDNA_Segments WHERE barcode=? AND rel_id=? AND chromosome=? AND bpStart=?",
                item.barcode, item.rel_id, item.chromosome, item.bpStart);
            // Insert-only: an existing segment with the same barcode, rel_id, chromosome and
            // bpStart is not updated.
            if (count == 0)
                await dbConnection.InsertAsync(item);
        }

        public async Task AddLivingDNA_Dashboard(LivingDNA_Dashboard item)
        {
            // ifnull on both sides treats a null and an empty regionTitle as equal. So a null
            // title is not inserted again when a null or '' row already exists for the barcode.
            var count = await dbConnection.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM LivingDNA_Dashboard WHERE barcode=? AND ifnull(regionTitle,'')=ifnull(?,'')",
                item.barcode, item.regionTitle);
            if (count == 0)
                await dbConnection.InsertAsync(item);
        }

        public async Task AddOrUpdateGenomelink_Match(Genomelink_Matches item)
        {
            var count = await dbConnection.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM Genomelink_Matches WHERE ownerUserId=? AND userId=?",
                item.ownerUserId, item.userId);
            if (count > 0)
            {
                var existing = await dbConnection.QueryAsync<Genomelink_Matches>(
                    "SELECT * FROM Genomelink_Matches WHERE ownerUserId=? AND userId=? LIMIT 1",
                    item.ownerUserId, item.userId);
                // Same Id-copy update as AddOrUpdateLivingDNA_Match, keyed on the owner and the
                // matched user.
                item.Id = existing[0].Id;
                await dbConnection.UpdateAsync(item);
            }
            else
            {
                await dbConnection.InsertAsync(item);
            }
        }

        public async Task AddOrUpdateGenomelink_ICW(Genomelink_ICW item)
        {
            // An ICW row is identified by the owner, the match and the ICW user together.
            var count = await dbConnection.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM Genomelink_ICW WHERE ownerUserId=? AND matchUserId=? AND icwUserId=?",
                item.ownerUserId, item.matchUserId, item.icwUserId);
            if (count > 0)
            {
                var existing = await dbConnection.QueryAsync<Genomelink_ICW>(
                    "SELECT * FROM Genomelink_ICW WHERE ownerUserId=? AND matchUserId=? AND icwUserId=? LIMIT 1",
                    item.ownerUserId, item.matchUserId, item.icwUserId);
                item.Id = existing[0].Id;
                await dbConnection.UpdateAsync(item);
            }
            else
            {
                await dbConnection.InsertAsync(item);
            }
        }

        public async Task ResetFTDNA(string kit)
        {
            try
            {
                // Clears icw_date on every FTDNA_Matches2 row whose eKit1 is this kit. This is the
                // value that AddFTDNA_matchitem2 otherwise carries over on re-import.
                string strSql = $"update FTDNA_MATCHES2 set icw_date=null where eKit1=?";

                var list = await dbConnection.QueryAsync<FTDNA_Kit>(strSql, kit);
                if (list.Count > 0)
                {
                    return;
                }
            }
            catch (OperationCanceledException oex)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Failures other than cancellation are logged and then rethrown, so the caller
                // sees them.
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DatabaseOperation, ex.Message);
                throw;
            }
        }
    }
}
