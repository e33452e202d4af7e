using System;
using SQLite;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using AlnoTro.Logging;

namespace DatabaseCore
{
    public partial class DBManager
    {
        /// <summary>
        /// Upserts one relative keyed on ehid plus psid. If the lookup or the update throws, the
        /// error is logged and control falls through to InsertAsync. Because the insert happens
        /// outside the try, its failures reach the caller. OperationCanceledException is rethrown
        /// on its own so that cancellation is not logged and turned into an insert.
        /// </summary>
        public async Task AddRelativeItem(MeAnd23W_Relatives obj)
        {

            // Double quotes are stripped from copies of Name and Sex. Only the UPDATE uses these
            // copies; obj is left unchanged, so the insert path stores the values exactly as
            // given.
            string strSex = obj.Sex?.Replace("\"", string.Empty) ?? string.Empty;
            string strName = obj.Name.Replace("\"", string.Empty);
            try
            {
                string query = "select COUNT(*) from MeAnd23W_Relatives where ehid=? and psid=? limit 1";
                int exists = await dbConnection.ExecuteScalarAsync<int>(query, obj.ehid, obj.psid);
                // The SET list holds 38 columns and the WHERE clause 2, so ExecuteAsync must
                // receive exactly 40 arguments in the same order. Columns not named here, such as
                // loginUsername, sync, icw_date, chromo_date, the haplogroups and the ancestry
                // fields, keep their stored values when a relative is imported again.
                if (exists > 0)
                {
                    // Parameterize query to avoid SQL injection
                    var updateQuery = @"UPDATE MeAnd23W_Relatives SET
                        Name=?, Sex=?, BirthYear=?, Relationship=?, PredictedRelationship=?, PredictedRange=?,
                        DNAShared=?, SegmentsShared=?, Birthplace=?, Residence=?,
                        FamilySurnames=?, FamilyLocations=?, Notes=?, SharingStatus=?, IntroductionStatus=?,
                        added=?, patsid=?, matside=?, rel_user=?, rel_alg=?, img=?, eid=?,
                        first=?, last=?, url=?,
                        MaxSegmentLength=?, IsFavorite=?, CurrentLocationLat=?, CurrentLocationLong=?,
                        GrandparentLocations=?, TimeLastActive=?, HasFamilySearch=?, PrivacyContexts=?,
                        HasExchangedMessage=?, HasPendingInboundInvitation=?, HasPendingOutboundInvitation=?,
                        TreeNodeId=?, Initials=?
                        WHERE ehid=? AND psid=?";
                    await dbConnection.ExecuteAsync(updateQuery,
                        strName, strSex, obj.BirthYear, obj.Relationship, obj.PredictedRelationship, obj.PredictedRange,
                        obj.DNAShared, obj.SegmentsShared, obj.Birthplace, obj.Residence,
                        obj.FamilySurnames, obj.FamilyLocations, obj.Notes, obj.SharingStatus, obj.IntroductionStatus,
                        obj.added, obj.patsid, obj.matside, obj.rel_user, obj.rel_alg, obj.img, obj.eid,
                        obj.first, obj.last, obj.url,
                        obj.MaxSegmentLength, obj.IsFavorite, obj.CurrentLocationLat, obj.CurrentLocationLong,
                        obj.GrandparentLocations, obj.TimeLastActive, obj.HasFamilySearch, obj.PrivacyContexts,
                        obj.HasExchangedMessage, obj.HasPendingInboundInvitation, obj.HasPendingOutboundInvitation,
                        obj.TreeNodeId, obj.Initials,
                        obj.ehid, obj.psid);
                    // The return skips the insert, so loginUsername and sync are set only when a
                    // row is first created.
                    return;
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DatabaseOperation, ex.Message, "DatabaseOperation");
            }

            obj.loginUsername = Username;
            obj.sync = "0";
            await dbConnection.InsertAsync(obj);
        }

        /// <summary>
        /// Bulk form of AddRelativeItem. Here Name is null-safe and there is no catch, so an
        /// exception from the loop reaches the caller. If the list holds the same ehid/psid twice,
        /// the first occurrence inserts and the second, seeing that row through the same handle,
        /// updates it.
        /// </summary>
        public async Task AddRelativeItemsBulk(List<MeAnd23W_Relatives> items)
        {
            // Username is read once before the callback, so every row inserted in this batch gets
            // the same login name.
            string username = Username;
            await RunInTransactionGatedAsync(db =>
            {
                foreach (var obj in items)
                {
                    string strSex = obj.Sex?.Replace("\"", string.Empty) ?? string.Empty;
                    string strName = obj.Name?.Replace("\"", string.Empty) ?? string.Empty;
                    int exists = db.ExecuteScalar<int>("select COUNT(*) from MeAnd23W_Relatives where ehid=? and psid=? limit 1", obj.ehid, obj.psid);
                    if (exists > 0)
                    {
                        db.Execute(@"UPDATE MeAnd23W_Relatives SET
                            Name=?, Sex=?, BirthYear=?, Relationship=?, PredictedRelationship=?, PredictedRange=?,
                            DNAShared=?, SegmentsShared=?, Birthplace=?, Residence=?,
                            FamilySurnames=?, FamilyLocations=?, Notes=?, SharingStatus=?, IntroductionStatus=?,
                            added=?, patsid=?, matside=?, rel_user=?, rel_alg=?, img=?, eid=?,
                            first=?, last=?, url=?,
                            MaxSegmentLength=?, IsFavorite=?, CurrentLocationLat=?, CurrentLocationLong=?,
                            GrandparentLocations=?, TimeLastActive=?, HasFamilySearch=?, PrivacyContexts=?,
                            HasExchangedMessage=?, HasPendingInboundInvitation=?, HasPendingOutboundInvitation=?,
                            TreeNodeId=?, Initials=?
                            WHERE ehid=? AND psid=?",
                            strName, strSex, obj.BirthYear, obj.Relationship, obj.PredictedRelationship, obj.PredictedRange,
                            obj.DNAShared, obj.SegmentsShared, obj.Birthplace, obj.Residence,
                            obj.FamilySurnames, obj.FamilyLocations, obj.Notes, obj.SharingStatus, obj.IntroductionStatus,
                            obj.added, obj.patsid, obj.matside, obj.rel_user, obj.rel_alg, obj.img, obj.eid,
                            obj.first, obj.last, obj.url,
                            obj.MaxSegmentLength, obj.IsFavorite, obj.CurrentLocationLat, obj.CurrentLocationLong,
                            obj.GrandparentLocations, obj.TimeLastActive, obj.HasFamilySearch, obj.PrivacyContexts,
                            obj.HasExchangedMessage, obj.HasPendingInboundInvitation, obj.HasPendingOutboundInvitation,
                            obj.TreeNodeId, obj.Initials,
                            obj.ehid, obj.psid);
                    }
                    else
                    {
                        obj.loginUsername = username;
                        obj.sync = "0";
                        db.Insert(obj);
                    }
                }
            });
        }

        /// <summary>
        /// Writes every mapped column of obj to the row with the same primary key, including
        /// loginUsername and sync exactly as they are on obj. Errors other than cancellation are
        /// logged and swallowed, so the caller cannot tell whether the update happened.
        /// </summary>
        public async Task M23UpdateRelative(MeAnd23W_Relatives obj)
        {
            try
            {
                await dbConnection.UpdateAsync(obj);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DatabaseOperation, ex.Message, "DatabaseOperation");
            }
        }

        /// <summary>
        /// Upserts an ICW pair keyed on id1 and id2. An existing row only has its gaps filled:
        /// totalCM is written only when NULL, and percent_shared only when NULL or 0. For example,
        /// a stored row with totalCM 50 and percent_shared 0, given 60 and 0.8, ends up with 50 and
        /// 0.8.
        /// </summary>
        public async Task AddM23ICW(MeAnd23W_ICW obj)
        {
            try
            {
                string query = "select COUNT(*) from MeAnd23W_ICW where id1=? and id2=? limit 1";

                int exists = await dbConnection.ExecuteScalarAsync<int>(query, obj.id1, obj.id2);
                if (exists > 0)
                {
                    string updateQuery = "UPDATE MeAnd23W_ICW SET totalCM = CASE WHEN totalCM IS NULL THEN ? ELSE totalCM END, " +
                                        "percent_shared = CASE WHEN percent_shared IS NULL OR percent_shared = 0 THEN ? ELSE percent_shared END " +
                                        "WHERE id1 = ? AND id2 = ?";

                    await dbConnection.ExecuteAsync(updateQuery, obj.totalCM, obj.percent_shared, obj.id1, obj.id2);
                    return;
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DatabaseOperation, ex.Message, "DatabaseOperation");
            }
            // This runs when no row exists, and also after a logged lookup or update failure.
            await dbConnection.InsertAsync(obj);
        }

        /// <summary>
        /// Batch version of AddM23ICW with the same fill-only-if-empty update rule. Rows with no
        /// match are inserted as they are, without a loginUsername or sync stamp. There is no
        /// catch, so failures reach the caller.
        /// </summary>
        public async Task SaveClusteringICW(List<MeAnd23W_ICW> items)
        {
            await RunInTransactionGatedAsync(db =>
            {
                foreach (var obj in items)
                {
                    string query = "select COUNT(*) from MeAnd23W_ICW where id1=? and id2=? limit 1";
                    int exists = db.ExecuteScalar<int>(query, obj.id1, obj.id2);
                    if (exists > 0)
                    {
                        string updateQuery = "UPDATE MeAnd23W_ICW SET totalCM = CASE WHEN totalCM IS NULL THEN ? ELSE totalCM END, " +
                                            "percent_shared = CASE WHEN percent_shared IS NULL OR percent_shared = 0 THEN ? ELSE percent_shared END " +
                                            "WHERE id1 = ? AND id2 = ?";
                        db.Execute(updateQuery, obj.totalCM, obj.percent_shared, obj.id1, obj.id2);
                    }
                    else
                    {
                        db.Insert(obj);
                    }
                }
            });
        }

        /// <summary>
        /// Inserts a triangulation row only when no row with the same psid, id1 and id2 exists.
        /// Existing rows are never updated.
        /// </summary>
        public async Task AddM23Triag(MeAnd23W_Triag obj)
        {
            try
            {
                var query = "select COUNT(*) from MeAnd23W_Triag where psid=? and id1=? and id2=? limit 1";
                int exists = await dbConnection.ExecuteScalarAsync<int>(query, obj.psid, obj.id1, obj.id2);
                if (exists > 0)
                {
                    return;
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DatabaseOperation, ex.Message, "DatabaseOperation");
            }
            await dbConnection.InsertAsync(obj);
        }

        /// <summary>
        /// Returns every row in the table without filtering by psid or login user.
        /// </summary>
        public async Task<List<MeAnd23W_Matches>> GetMatchData()
        {
            var query = "select * from MeAnd23W_Matches";
            return await dbConnection.QueryAsync<MeAnd23W_Matches>(query);
        }

        /// <summary>
        /// Deduplicates matches by name alone. Double quotes are removed on both sides, so a stored
        /// name with quotes around one word still matches the same name given without them. Found
        /// names return early, and new ones are stamped and inserted.
        /// </summary>
        public async Task AddMatchItem(MeAnd23W_Matches obj)
        {
            string strName = obj.Name.Replace("\"", string.Empty);

            try
            {
                string query = "select COUNT(*) from MeAnd23W_Matches where replace(Name, '\"', '')=? limit 1";

                int exists = await dbConnection.ExecuteScalarAsync<int>(query, strName);
                if (exists > 0)
                {
                    return;
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DatabaseOperation, ex.Message, "DatabaseOperation");
            }

            obj.loginUsername = Username;
            obj.sync = "0";
            await dbConnection.InsertAsync(obj);
        }

        /// <summary>
        /// The quick mode lists pairs of relatives of the same psid, with sharing status other than
        /// NONE, whose FIANew segments on the same chromosome overlap and for which no FIANew row
        /// yet links the pair; f2's share id is returned in guid. The other mode lists the psid's
        /// shares other than shareId that have no FIANew row with ShareId1 equal to the share's
        /// guid and ShareId equal to shareId.
        /// </summary>
        public async Task<List<MeAnd23W_Shares>> Todo_FIA(string psid, string shareId, bool quick)
        {
            string query;
            object[] args;
            if (quick)
            {
                // The start and end points are cast to integer so that the overlap test compares
                // numbers even when the columns hold text. Two segments count as overlapping when
                // f2's start or f2's end falls inside f's range, inclusive at both ends.
                query = @"select distinct r.psid, f.shareid as psid,f2.shareid as guid
                            from meand23w_relatives r
                            INNER join meand23w_fianew f on r.ehid = f.shareid and f.shareid1 = r.psid
                            INNER JOIN  meand23w_relatives r2 on r2.psid = r.psid and r.ehid<> r2.ehid and r2.sharingstatus <> 'NONE'
                            INNER join meand23w_fianew f2 on r2.ehid = f2.shareid and f2.shareid1 = r2.psid
                                and f.chromosome = f2.chromosome
                                and f.shareid<> f2.shareid
                                and ( (cast(f2.startpoint as integer) >=cast(f.startpoint as integer)
                                        and cast(f2.startpoint as integer) <= cast(f.endpoint as integer))
                                or    (cast(f2.endpoint as integer) >= cast(f.startpoint as integer)
                                        and cast(f2.endpoint as integer) <= cast(f.endpoint as integer)))
                            LEFT JOIN meand23W_fianew d on f.shareid = d.shareid1 and f2.shareid=d.shareid
                            where r.psid = ? and d.id is null and r.sharingstatus <> 'NONE'";
                args = new object[] { psid };
            }
            else
            {
                // The first placeholder echoes psid into each result row. The left join to
                // Relatives is used only to supply DNAShared for the descending sort.
                query = "select s.id, ? as psid, s.guid, s.name, s.source, s.created_date from MeAnd23W_Shares s left join MeAnd23W_FIANew f" +
                    " on s.guid = f.ShareId1 and f.shareId=?" +
                    " left join MeAnd23W_Relatives m on m.ehid = s.guid and s.psid=m.psid" +
                    " where s.psid=? and s.guid <> ? and f.shareId1 is null order by DNAShared desc";
                // The argument order follows the placeholders: psid for the select, shareId for
                // the join, psid for the where clause, then shareId for the guid exclusion.
                args = new object[] { psid, shareId, psid, shareId };
            }

            return (await dbConnection.QueryAsync<MeAnd23W_Shares>(query, args)).ToList();
        }


        /// <summary>
        /// Overload that reports whether FIANew already holds a row with ShareID1 = human1 and
        /// ShareID = human2. The order of the arguments matters, since swapping them checks the
        /// reverse pair.
        /// </summary>
        public async Task<bool> Todo_FIA(string human1, string human2)
        {
            string query = "select COUNT(*) from MeAnd23W_FIANew f where f.shareID1=? and f.ShareID = ?";
            var list = await dbConnection.ExecuteScalarAsync<int>(query, human1, human2);

            return list > 0;
        }

        /// <summary>
        /// Returns true only when the relative row exists and icw_date is NULL. A missing row also
        /// gives false, the same as a finished one. Update_MEICW sets the date that turns this to
        /// false.
        /// </summary>
        public async Task<bool> Todo_MEICW(string psid, string ehid)
        {
            string query = "select COUNT(*) from meand23w_relatives r where r.psid=? and r.ehid = ? and icw_date is null";
            var count = await dbConnection.ExecuteScalarAsync<int>(query, psid, ehid);

            return count > 0;
        }

        public async Task<bool> Todo_MEChromo(string psid, string ehid)
        {
            // Unlike the ICW check, an empty-string chromo_date also counts as pending.
            string query = "select COUNT(*) from meand23w_relatives r where r.psid=? and r.ehid = ? and (chromo_date is null OR chromo_date = '')";
            var count = await dbConnection.ExecuteScalarAsync<int>(query, psid, ehid);

            return count > 0;
        }

        public async Task Update_MEChromo(string psid, string ehid)
        {
            string query = "update meand23w_relatives set chromo_date=date('now') where psid=? and ehid = ?";
            await dbConnection.ExecuteAsync(query, psid, ehid);
        }

        public async Task<bool> Todo_MEHaplogroup(string psid, string ehid)
        {
            // Pending if either haplogroup is NULL or empty, so a relative with only one of the
            // two filled in is still reported as pending.
            string query = "select COUNT(*) from meand23w_relatives r where r.psid=? and r.ehid = ? and ((MaternalHaplogroup is null OR MaternalHaplogroup = '') OR (PaternalHaplogroup is null OR PaternalHaplogroup = ''))";
            var count = await dbConnection.ExecuteScalarAsync<int>(query, psid, ehid);

            return count > 0;
        }

        public async Task Update_MEICW(string psid, string ehid)
        {
            string query = "update meand23w_relatives set icw_date=date('now') where psid=? and ehid = ?";
            await dbConnection.ExecuteAsync(query, psid, ehid);
        }
        /// <summary>
        /// Builds the SET clause only from non-empty values, so a null or empty argument leaves
        /// that column unchanged. For example, maternal "A" with paternal null runs "set
        /// MaternalHaplogroup=? where psid=? and ehid = ?" with the arguments A, psid, ehid. If
        /// both are empty, no statement runs.
        /// </summary>
        public async Task UpdateHaplogroups(string psid, string ehid, string maternalHaplo, string paternalHaplo)
        {
            string query = "update meand23w_relatives set ";
            var updates = new List<string>();
            var args = new List<object>();

            if (!string.IsNullOrEmpty(maternalHaplo))
            {
                updates.Add("MaternalHaplogroup=?");
                args.Add(maternalHaplo);
            }
            if (!string.IsNullOrEmpty(paternalHaplo))
            {
                updates.Add("PaternalHaplogroup=?");
                args.Add(paternalHaplo);
            }

            if (updates.Count > 0)
            {
                query += string.Join(", ", updates);
                query += " where psid=? and ehid = ?";
                // psid and ehid are appended last to match the WHERE placeholders that follow the
                // SET list.
                args.Add(psid);
                args.Add(ehid);
                await dbConnection.ExecuteAsync(query, args.ToArray());
            }
        }

        public async Task UpdateRelativeProfileDetails(string psid, string ehid, string birthYear, string timeLastActive, string aboutMe, string genotypeStatus)
        {
            // Each value is bound twice, once for the "<> ''" test and once as the new value.
            // Nulls become "" through ?? so that null and empty both keep the stored column. For
            // example, birthYear "1950" with the other values null changes only BirthYear.
            var query = "update meand23w_relatives set BirthYear = CASE WHEN ? <> '' THEN ? ELSE BirthYear END, TimeLastActive = CASE WHEN ? <> '' THEN ? ELSE TimeLastActive END, AboutMe = CASE WHEN ? <> '' THEN ? ELSE AboutMe END, GenotypeStatus = CASE WHEN ? <> '' THEN ? ELSE GenotypeStatus END where psid = ? and ehid = ?";
            await dbConnection.ExecuteAsync(query, birthYear ?? "", birthYear ?? "", timeLastActive ?? "", timeLastActive ?? "", aboutMe ?? "", aboutMe ?? "", genotypeStatus ?? "", genotypeStatus ?? "", psid, ehid);
        }

        public async Task UpdateFamilyTreeUrl(string psid, string ehid, string familyTreeUrl)
        {
            // A null or empty URL is ignored, so this method cannot clear a stored FamilyTreeUrl.
            if (!string.IsNullOrEmpty(familyTreeUrl))
            {
                string query = "update meand23w_relatives set FamilyTreeUrl=? where psid=? and ehid = ?";
                await dbConnection.ExecuteAsync(query, familyTreeUrl, psid, ehid);
            }
        }

        /// <summary>
        /// Updates only the non-empty values among Ancestry and AncestryComposition, and does
        /// nothing when psid or ehid is missing. Every exception, cancellation included, is logged
        /// here rather than rethrown.
        /// </summary>
        public async Task UpdateAncestryComposition(string psid, string ehid, string ancestry, string ancestryComposition)
        {
            try
            {
                if (string.IsNullOrEmpty(psid) || string.IsNullOrEmpty(ehid))
                    return;

                var updates = new List<string>();
                var args = new List<object>();
                if (!string.IsNullOrEmpty(ancestry))
                {
                    updates.Add("Ancestry=?");
                    args.Add(ancestry);
                }
                if (!string.IsNullOrEmpty(ancestryComposition))
                {
                    updates.Add("AncestryComposition=?");
                    args.Add(ancestryComposition);
                }

                if (updates.Count > 0)
                {
                    string query = $"update meand23w_relatives set {string.Join(", ", updates)} where psid=? and ehid=?";
                    args.Add(psid);
                    args.Add(ehid);
                    await dbConnection.ExecuteAsync(query, args.ToArray());
                }
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.General, "Error updating ancestry composition", "UpdateAncestryComposition");
            }
        }

        /// <summary>
        /// Replaces all ancestry summary and segment rows for a psid: the existing rows are deleted
        /// and the given lists inserted inside one gated transaction callback. The items are
        /// inserted unchanged, so their own psid must equal the argument; otherwise the next call's
        /// delete will not clear them. Empty lists leave the psid with no rows at all.
        /// </summary>
        public async Task SaveAncestryCompData(string psid, List<MeAnd23W_AncestryCompSummary> summaries, List<MeAnd23W_AncestryCompSegments> segments)
        {
            try
            {
                if (string.IsNullOrEmpty(psid))
                    return;

                await RunInTransactionGatedAsync(db =>
                {
                    db.Execute("DELETE FROM MeAnd23W_AncestryCompSummary WHERE psid=?", psid);
                    db.Execute("DELETE FROM MeAnd23W_AncestryCompSegments WHERE psid=?", psid);
                    foreach (var item in summaries)
                        db.Insert(item);
                    foreach (var item in segments)
                        db.Insert(item);
                });
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.General, "Error saving ancestry comp segments data", "SaveAncestryCompData");
            }
        }

        public async Task<bool> Todo_MEAncestryComposition(string psid, string ehid)
        {
            // Pending when AncestryComposition is NULL or empty. UpdateAncestryComposition with a
            // non-empty composition is what makes this return false.
            string query = "select COUNT(*) from meand23w_relatives r where r.psid=? and r.ehid = ? and (AncestryComposition is null OR AncestryComposition = '')";
            var count = await dbConnection.ExecuteScalarAsync<int>(query, psid, ehid);

            return count > 0;
        }

        /// <summary>
        /// Writes the user-editable fields (Notes, IsFavorite, and relationship override)
        /// from a result-browser row back to the Relatives table.
        /// </summary>
        public async Task UpdateMatchAnnotation(string psid, string ehid, string note, bool isFavorite, string overriddenRelationship)
        {
            try
            {
                if (string.IsNullOrEmpty(psid) || string.IsNullOrEmpty(ehid))
                    return;

                var updates = new List<string>();
                var args = new List<object>();
                // Notes is always written, so a null note clears any existing note to an empty
                // string.
                updates.Add("Notes=?");
                args.Add(note ?? string.Empty);
                updates.Add("IsFavorite=?");
                // IsFavorite is stored as the text "True" or "False", not as a number.
                args.Add(isFavorite ? "True" : "False");
                // An empty override leaves Relationship as it is; this method never clears it.
                if (!string.IsNullOrEmpty(overriddenRelationship))
                {
                    updates.Add("Relationship=?");
                    args.Add(overriddenRelationship);
                }

                args.Add(psid);
                args.Add(ehid);
                var query = $"update meand23w_relatives set {string.Join(", ", updates)} where psid=? and ehid=?";
                await dbConnection.ExecuteAsync(query, args.ToArray());
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.General, "Error updating match annotation", "UpdateMatchAnnotation");
            }
        }
        /// <summary>
        /// Upserts a family-tree node keyed on node_id plus psid. Unlike the other add methods, the
        /// insert sits inside the try, so insert failures are also logged, and they are logged at
        /// info level rather than as errors. Cancellation is still rethrown.
        /// </summary>
        public async Task AddFamilyTreeNode(MeAnd23W_FamilyTree obj)
        {
            try
            {
                string query = "select COUNT(*) from MeAnd23W_FamilyTree where node_id=? and psid=? limit 1";
                int exists = await dbConnection.ExecuteScalarAsync<int>(query, obj.node_id, obj.psid);
                // Because of COALESCE, a null in obj never overwrites a stored value, so no field
                // can be cleared back to NULL through this method.
                if (exists > 0)
                {
                    // Update using COALESCE to preserve existing values when new value is null
                    string updateQuery = @"update MeAnd23W_FamilyTree set
                        annotation_id=COALESCE(?, annotation_id),
                        parent_ids=COALESCE(?, parent_ids),
                        partner_ids=COALESCE(?, partner_ids),
                        sex=COALESCE(?, sex),
                        first_name=COALESCE(?, first_name),
                        last_name=COALESCE(?, last_name),
                        married_name=COALESCE(?, married_name),
                        relationship_id=COALESCE(?, relationship_id),
                        up=COALESCE(?, up),
                        down=COALESCE(?, down),
                        num_shared=COALESCE(?, num_shared),
                        verified=COALESCE(?, verified),
                        edited=COALESCE(?, edited),
                        added_by_user=COALESCE(?, added_by_user),
                        deceased=COALESCE(?, deceased),
                        is_identical_twin=COALESCE(?, is_identical_twin),
                        is_adopted=COALESCE(?, is_adopted),
                        profile_id=COALESCE(?, profile_id)
                        where node_id=? and psid=?";
                    // The 18 SET values come first, then node_id and psid for the WHERE clause;
                    // this order must follow the statement.
                    await dbConnection.ExecuteAsync(updateQuery,
                        obj.annotation_id, obj.parent_ids, obj.partner_ids, obj.sex,
                        obj.first_name, obj.last_name, obj.married_name, obj.relationship_id,
                        obj.up, obj.down, obj.num_shared, obj.verified, obj.edited,
                        obj.added_by_user, obj.deceased, obj.is_identical_twin, obj.is_adopted,
                        obj.profile_id, obj.node_id, obj.psid);
                    return;
                }
                await dbConnection.InsertAsync(obj);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.DatabaseOperation, "AddFamilyTreeNode: " + ex.Message, "AddFamilyTreeNode");
            }
        }

        /// <summary>
        /// Inserts a profile only when its guid is not already stored; existing profiles are never
        /// updated. A failed lookup is logged and falls through to the insert.
        /// </summary>
        public async Task AddProfileItem(MeAnd23W_Profiles obj)
        {
            try
            {
                var query = "select COUNT(*) from MeAnd23W_Profiles where guid=? limit 1";
                int exists = await dbConnection.ExecuteScalarAsync<int>(query, obj.guid);
                if (exists > 0)
                {
                    return;
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DatabaseOperation, ex.Message, "DatabaseOperation");
            }
            obj.loginUsername = Username;
            obj.sync = "0";
            await dbConnection.InsertAsync(obj);
        }

        /// <summary>
        /// Same insert-if-absent pattern, keyed on guid plus psid, so the same guid can be stored
        /// once per psid.
        /// </summary>
        public async Task AddShareItem(MeAnd23W_Shares obj)
        {
            try
            {
                var query = "select COUNT(*) from MeAnd23W_Shares where guid=? and psid=? limit 1";
                int exists = await dbConnection.ExecuteScalarAsync<int>(query, obj.guid, obj.psid);
                if (exists > 0)
                {
                    return;
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DatabaseOperation, ex.Message, "DatabaseOperation");
            }
            obj.loginUsername = Username;
            obj.sync = "0";
            await dbConnection.InsertAsync(obj);
        }

        /// <summary>
        /// Same insert-if-absent pattern keyed on Id. The Id is bound as its string form, so the
        /// match depends on SQLite comparing that text with the stored value.
        /// </summary>
        public async Task AddHaploItem(MeAnd23W_Haplo obj)
        {
            try
            {
                var query = "select COUNT(*) from MeAnd23W_Haplo where Id=? limit 1";
                int exists = await dbConnection.ExecuteScalarAsync<int>(query, obj.Id.ToString());
                if (exists > 0)
                {
                    return;
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DatabaseOperation, ex.Message, "DatabaseOperation");
            }
            obj.loginUsername = Username;
            obj.sync = "0";
            await dbConnection.InsertAsync(obj);
        }

        /// <summary>
        /// Inserts a segment unless a row with the same ShareID, ShareID1, chromosome and
        /// StartPoint exists. A segment that differs only in its end point counts as a duplicate
        /// and is skipped.
        /// </summary>
        public async Task AddFIAItem(MeAnd23W_FIANew obj)
        {
            try
            {
                var query = "select COUNT(*) from MeAnd23W_FIANew where ShareID=? and ShareID1=? and chromosome=? and StartPoint=? limit 1";
                int exists = await dbConnection.ExecuteScalarAsync<int>(query, obj.ShareID, obj.ShareID1, obj.Chromosome, obj.StartPoint);
                if (exists > 0)
                {
                    return;
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DatabaseOperation, ex.Message, "DatabaseOperation");
            }
            obj.loginUsername = Username;
            obj.sync = "0";
            await dbConnection.InsertAsync(obj);
        }

        /// <summary>
        /// Any failure other than cancellation returns an empty list, so callers cannot tell an
        /// empty table from a failed read. The other Load methods below behave the same way.
        /// </summary>
        public async Task<List<DNA_Schedule>> LoadSchedules()
        {
            try
            {
                var query = "select * from DNA_Schedule";
                return await dbConnection.QueryAsync<DNA_Schedule>(query);
            }
            catch (OperationCanceledException) { throw; }
            catch
            {
                return new List<DNA_Schedule>();
            }
        }

        public async Task InsertGatherHistory(Gather_History obj)
        {
            await dbConnection.InsertAsync(obj);
        }

        public async Task UpdateGatherHistory(Gather_History obj)
        {
            // InsertOrReplaceAsync replaces the row with the same primary key, or inserts a new
            // one if there is none.
            await dbConnection.InsertOrReplaceAsync(obj);
        }

        public async Task<List<Gather_History>> LoadGatherHistory()
        {
            try
            {
                var query = "select * from Gather_History order by requestDate desc";
                return await dbConnection.QueryAsync<Gather_History>(query);
            }
            catch (OperationCanceledException) { throw; }
            catch
            {
                return new List<Gather_History>();
            }
        }

        public async Task<List<Gather_History_Summary>> LoadGatherHistorySummary()
        {
            try
            {
                // Groups history by kit and keeps the best metrics across runs. In the MinCM
                // calculation, zeros are turned into 9999 so they never win: values 0, 12 and 7
                // give 7, and all-zero values give 9999.
                var query = @"select company, kitIdentifier, kitDescription, userID, max(requestDate) as LastRequestDate,
                                max(metricMaxCM) as MaxCM, min(case when metricMinCM = 0 then 9999 else metricMinCM end) as MinCM,
                                max(metricMatchCount) as MatchCount, max(metricICWCount) as ICWCount, max(metricChromoCount) as ChromoCount,
                                max(metricTreeCount) as TreeCount
                                from Gather_History group by company, kitIdentifier, kitDescription, userID";
                return await dbConnection.QueryAsync<Gather_History_Summary>(query);
            }
            catch (OperationCanceledException) { throw; }
            catch
            {
                return new List<Gather_History_Summary>();
            }
        }

        /// <summary>
        /// Fills the metric fields of obj from the gathered tables, then writes obj back by primary
        /// key. Only the first case runs queries. The other listed companies, and any unlisted
        /// value, reach UpdateAsync with the metrics left as they were.
        /// </summary>
        public async Task FinalizeGatherHistory(Gather_History obj)
        {
            string query = string.Empty;
            switch (obj.company)
            {
                case "Ancestry":
                    query = @"select min(sharedcentimorgans) as metricMinCM, max(sharedcentimorgans) as metricMaxCM, count(*) as metricMatchCount from Ancestry_matchGroups where testguid = ?";
                    // Each aggregate is aliased to a Gather_History property name so that
                    // QueryAsync maps it into a result object, and only the first row is read.
                    var results = await dbConnection.QueryAsync<Gather_History>(query, obj.kitIdentifier);
                    obj.metricMinCM = results[0].metricMinCM;
                    obj.metricMaxCM = results[0].metricMaxCM;
                    obj.metricMatchCount = results[0].metricMatchCount;

                    // The tree and ICW counts join back to matchGroups so that only rows for this
                    // kit's testguid are counted.
                    query = @"select count(*) as metricTreeCount from Ancestry_matchGroups g join Ancestry_matchTrees t on t.matchid = g.matchguid where testguid = ?";
                    results = await dbConnection.QueryAsync<Gather_History>(query, obj.kitIdentifier);
                    obj.metricTreeCount = results[0].metricTreeCount;

                    query = @"select count(*) as metricICWCount from Ancestry_ICW i join Ancestry_matchGroups g on i.matchid = g.matchguid where g.testguid = ?";
                    results = await dbConnection.QueryAsync<Gather_History>(query, obj.kitIdentifier);
                    obj.metricICWCount = results[0].metricICWCount;
                    break;
                case "23andMe":
                    break;
                case "FTDNA":
                    break;
                case "MyHeritage":
                    break;
                case "GEDmatch":
                    break;
            }
            await dbConnection.UpdateAsync(obj);
        }

        public async Task UpdateSchedule(DNA_Schedule obj)
        {
            // Creates the schedule if its primary key is new, or overwrites the stored row if it
            // already exists.
            await dbConnection.InsertOrReplaceAsync(obj);
        }

        public async Task<List<KSKit>> KSLoadKitList()
        {
            try
            {
                // The column aliases match KSKit property names, which is how the query results
                // are mapped onto the objects.
                var query = @"select k.company as Company, k.name as KitName, k.guid as kitIdentifier
                            from DNA_Kits k";
                return await dbConnection.QueryAsync<KSKit>(query);
            }
            catch (OperationCanceledException) { throw; }
            catch
            {
                return new List<KSKit>();
            }
        }
    }
}
