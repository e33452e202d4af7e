using AlnoTro.Logging;
using SQLite;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace DatabaseCore
{
    /// <summary>
    /// Database manager
    /// </summary>
    public partial class DBManager
    {
        /// <summary>
        /// get chromosome matches from Triangulate
        /// </summary>
        /// <param name="guid"></param>
        /// <param name="company"></param>
        /// <returns></returns>
        public async Task<List<CMA_Chromo>> GetCMAChromo(string guid, string company, decimal minCm, decimal maxCm)
        {
            try
            {
                string selectString = string.Empty;
                object[] args = Array.Empty<object>();
                switch (company)
                {
                    case ("FTDNA"):
                        // A pair is stored once, in either kit column. The union reads both
                        // directions and reports the other kit as KitID. The cM bounds are
                        // inclusive and written with InvariantCulture, so 7.5 stays "7.5" in any
                        // locale rather than "7,5".
                        selectString = "select eKit2 as KitID, chromosome as Chromosome, p1 as Start, p2 as End, cmFloat as cM, snpsI as SNPS from FTDNA_Chromo2 where eKit1 = ?  and cmfloat >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and cmfloat <= " + maxCm.ToString(CultureInfo.InvariantCulture) + " union select eKit1 as KitID, chromosome as Chromosome, p1 as Start, p2 as End, cmFloat as cM, snpsI as SNPS from FTDNA_Chromo2 where eKit2 = ?  and cmfloat >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and cmfloat <= " + maxCm.ToString(CultureInfo.InvariantCulture);
                        args = new object[] { guid, guid };
                        break;
                    // All three spellings read the same GM_Segment table. Add a new spelling here
                    // rather than a new branch.
                    case ("Gedmatch"):
                    case ("GEDmatch"):
                    case ("Genesis"):
                        // The outer distinct removes rows that appear in both directions of the
                        // union.
                        selectString = @"select distinct KitID, chromosome, start, end,cm, snps
                            from(
                            select kitb as KitID, chromosome as Chromosome, p1 as Start, p2 as End, cm as cM, snps as SNPS
                            from GM_Segment where kita = ? and cm >= "+minCm.ToString(CultureInfo.InvariantCulture)+" and cm <= "+maxCm.ToString(CultureInfo.InvariantCulture) +@"  UNION select kita as KitID, chromosome as Chromosome, p1 as Start, p2 as End, cm as cM, snps as SNPS from GM_Segment where kitb = ? and cm >= "+minCm.ToString(CultureInfo.InvariantCulture)+" and cm <= "+maxCm.ToString(CultureInfo.InvariantCulture) +")";
                        args = new object[] { guid, guid };
                        break;
                    case ("23andMe"):
                        // X is reported as chromosome 23 so results stay numeric. This branch
                        // binds a single parameter, so args has one element.
                        selectString = @"select distinct KitID, chromosome, start, end,cm, snps
                            from(
                            select f.shareid as KitID, case when chromosome='X' then 23 else chromosome end as Chromosome, startpoint as Start, endpoint as End, GeneticDistance as cM, snps as SNPS
                            from meand23w_relatives r inner join meand23w_fianew f on f.shareid1=r.psid and f.shareid=r.ehid
                            where r.psid=? and ifnull(ehid,'') <> '' and cast(GeneticDistance as float) >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and cast(GeneticDistance as float) <= " + maxCm.ToString(CultureInfo.InvariantCulture) + ") a";
                        args = new object[] { guid };
                        break;
                    case ("MyHeritage"):
                        // cm is cast to float before comparing, so the bounds compare numerically,
                        // not as text.
                        selectString = "select guid2 as KitID, chromosome as Chromosome, start as Start, end as End, cm as cM, snps as SNPS from MH_Chromo where guid1 = ?  and cast(cm as float) >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and cast(cm as float) <= " + maxCm.ToString(CultureInfo.InvariantCulture) + " union select guid1 as KitID, chromosome as Chromosome, start as Start, end as End, cm as cM, snps as SNPS from MH_Chromo where guid2 = ?  and cast(cm as float) >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and cast(cm as float) <= " + maxCm.ToString(CultureInfo.InvariantCulture);
                        args = new object[] { guid, guid };
                        break;
                }

                // A company not listed above leaves selectString empty.
                return await dbConnection.QueryAsync<CMA_Chromo>(selectString, args);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                // Any failure other than cancellation yields an empty list, so callers can't tell
                // an error from "no segments".
                return new List<CMA_Chromo>();
            }

        }


        /// <summary>
        /// add DGIndividual record and return its Id
        /// </summary>
        /// <param name="di">record to be added</param>
        /// <returns>DGIndividual Id</returns>
        public async Task<int> Add_DGIndividual(DGIndividual di)
        {
            string selectString;
            List<DNA_Login> RetVal;
            try
            {
                //generate select statement
                selectString = "select * from DGIndividual where source=? and personId =? limit 1";
                // Lookup before insert, so an existing source/personId pair returns its Id instead
                // of adding a duplicate.
                List<DNA_Login> found = await dbConnection.QueryAsync<DNA_Login>(selectString, di.source, di.personId);
                if (found.Count > 0)
                {
                    return found[0].Id;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            { throw; }
            //do the insert
            await dbConnection.InsertAsync(di);
            //read the newly created record
            //generate select statement
            selectString = "select * from DGIndividual where source=? and personId =? limit 1";
            // The Id is read back by the same key after insert. 0 means the row could not be
            // found.
            RetVal = await dbConnection.QueryAsync<DNA_Login>(selectString, di.source, di.personId);
            if (RetVal.Count > 0)
            {
                return RetVal[0].Id;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// add DGTree record and return DGTree Id
        /// </summary>
        /// <param name="dt">record to be added</param>
        /// <returns>DGTree Id</returns>
        public async Task<int> Add_DGTree(DGTree dt)
        {
            string selectString;
            List<DNA_Login> RetVal;
            try
            {
                //generate select statement
                selectString = "select * from DGTree where source=? and treeid =? limit 1";
                // Same lookup-then-insert pattern, keyed on source and treeid.
                List<DNA_Login> found = await dbConnection.QueryAsync<DNA_Login>(selectString, dt.source, dt.treeid);
                if (found.Count > 0)
                {
                    return found[0].Id;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            { throw; }
            //do the insert
            await dbConnection.InsertAsync(dt);
            //read the newly created record
            //generate select statement
            selectString = "select * from DGTree where source=? and treeid =? limit 1";
            // Returns 0 when the inserted tree cannot be read back.
            RetVal = await dbConnection.QueryAsync<DNA_Login>(selectString, dt.source, dt.treeid);
            if (RetVal.Count > 0)
            {
                return RetVal[0].Id;
            }
            else
            {
                return 0;
            }
        }

        public async Task<List<DGIndividual>> Get_DGIndividual(string source, string treeid)
        {
            // source is bound twice, to the tree join and to the individual filter, so both rows
            // must share it.
            string selectString = "select * from DGIndividual di INNER JOIN DGTree dt on di.treeid=dt.id and dt.source = ?" +
" where di.source = ?  and dt.treeid = ?";

            return await dbConnection.QueryAsync<DGIndividual>(selectString, source, source, treeid);
        }

        public async Task<List<DGTree>> Get_DGTree(string source, string treeid)
        {
            string selectString = "select * from DGTree dt where source = ? and treeid = ?";

            return await dbConnection.QueryAsync<DGTree>(selectString, source, treeid);
        }

        // ── GEDCOM persistence ───────────────────────────────────────────────

        /// <summary>Insert a new DGTree row for a GEDCOM import. Returns the new row's Id.</summary>
        public async Task<int> InsertGedcomTree(DGTree tree)
        {
            // source is forced to "gedcom" regardless of input, since every GEDCOM query below
            // filters on it.
            tree.source     = "gedcom";
            tree.CreateDate = DateTime.UtcNow;
            tree.UpdateDate = DateTime.UtcNow;
            await dbConnection.InsertAsync(tree);
            // The same treeid can be imported more than once, so the highest Id is taken as the
            // row just inserted. Returns 0 if nothing is found.
            var rows = await dbConnection.QueryAsync<DGTree>(
                "select * from DGTree where source='gedcom' and treeid=? order by Id desc limit 1", tree.treeid);
            return rows.Count > 0 ? rows[0].Id : 0;
        }

        /// <summary>Insert all persons for a parsed GEDCOM file.</summary>
        public async Task InsertGedcomPersons(List<DGIndividual> persons)
        {
            // All inserts go through one RunInTransactionGatedAsync call. source is overwritten on
            // each caller object, so any value the caller set is lost.
            await RunInTransactionGatedAsync(db =>
            {
                foreach (var p in persons)
                {
                    p.source = "gedcom";
                    db.Insert(p);
                }
            });
        }

        /// <summary>
        /// Replace persons of <paramref name="treeId"/> with the supplied list:
        /// deletes the existing DGIndividual rows for this tree (source='gedcom'), inserts
        /// the new ones, and bumps DGTree.UpdateDate. Used when re-loading a GEDCOM file
        /// over an existing tree to refresh the persons (e.g. after a parser change
        /// populates a new field).
        /// </summary>
        public async Task ReplaceGedcomPersons(int treeId, List<DGIndividual> persons)
        {
            // The caller's objects are modified in place (Id, treeid, source, created_date).
            await RunInTransactionGatedAsync(db =>
            {
                // The delete and the inserts run in the same callback, so the tree's old persons
                // are removed before the new list is written.
                db.Execute("delete from DGIndividual where treeid=? and source='gedcom'", treeId);
                foreach (var p in persons)
                {
                    // Id is cleared so each person is inserted as a new row instead of carrying an
                    // Id from an earlier load.
                    p.Id = 0;
                    p.treeid = treeId;
                    p.source = "gedcom";
                    // A created_date supplied by the caller is kept. Only missing ones get the
                    // current UTC time as "yyyy-MM-dd HH:mm:ss".
                    if (string.IsNullOrEmpty(p.created_date))
                        p.created_date = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
                    db.Insert(p);
                }
            });

            // The UpdateDate bump runs only after the callback returns. If the callback throws,
            // the date is left unchanged.
            await dbConnection.ExecuteAsync(
                "update DGTree set UpdateDate=? where Id=?",
                DateTime.UtcNow, treeId);
        }

        public async Task SetGedcomTreeSourcePath(int treeId, string filePath)
        {
            await dbConnection.ExecuteAsync(
                "update DGTree set sourceFilePath=? where Id=?", filePath, treeId);
        }

        /// <summary>Stamp the user-chosen "home" person for a GEDCOM tree. Pass null/empty to clear back to automatic detection.</summary>
        public async Task SetGedcomTreeBasePerson(int treeId, string? basePersonId)
        {
            // An empty string is stored as null, so "cleared" has a single representation.
            await dbConnection.ExecuteAsync(
                "update DGTree set basePersonId=? where Id=?",
                string.IsNullOrEmpty(basePersonId) ? null : basePersonId,
                treeId);
        }

        /// <summary>Return the DGTree row for a given Id.</summary>
        public async Task<DGTree?> GetGedcomTree(int treeId)
        {
            var rows = await dbConnection.QueryAsync<DGTree>(
                "select * from DGTree where Id=? and source='gedcom'", treeId);
            // The source filter makes a non-GEDCOM tree Id return null.
            return rows.FirstOrDefault();
        }

        /// <summary>Return all GEDCOM trees ordered newest-first.</summary>
        public async Task<List<DGTree>> GetGedcomTrees()
        {
            return await dbConnection.QueryAsync<DGTree>(
                "select * from DGTree where source='gedcom' order by CreateDate desc");
        }

        /// <summary>Return all persons stored for a given GEDCOM tree Id.</summary>
        public async Task<List<DGIndividual>> GetGedcomPersonsForTree(int treeId)
        {
            return await dbConnection.QueryAsync<DGIndividual>(
                "select * from DGIndividual where treeid=? and source='gedcom'", treeId);
        }

        /// <summary>
        /// Pick a sensible default "person of interest" for a freshly-loaded gedcom tree:
        ///   1. If <paramref name="basePersonId"/> is set and matches a person in the tree, use it.
        ///   2. Otherwise pick the person with the latest parseable birth year — almost always the
        ///      most recently-tested, living family member, which is what the auto "first person"
        ///      approach in most viewers ends up surfacing.
        ///   3. Falls back to the first person in the file if no birth-year data is available.
        /// Also returns a display label combining name and birth year so the picker is unambiguous.
        /// </summary>
        public async Task<string> GetGedcomHomePersonName(int treeId, string? basePersonId)
        {
            // Only four columns are selected, so every other field of these DGIndividual objects
            // stays at its default. Don't write these objects back to the table.
            var persons = await dbConnection.QueryAsync<DGIndividual>(
                "select personId, given, surname, birthdate from DGIndividual where treeid=? and source='gedcom'",
                treeId);
            if (persons.Count == 0) return string.Empty;

            DGIndividual? chosen = null;
            if (!string.IsNullOrEmpty(basePersonId))
            {
                // The comparison ignores case. A basePersonId that matches nobody leaves chosen
                // null, and the automatic pick below is used instead.
                chosen = persons.FirstOrDefault(r =>
                    string.Equals(r.personId, basePersonId, StringComparison.OrdinalIgnoreCase));
            }

            if (chosen == null)
            {
                // Pick the person with the highest parseable 4-digit year. Strings like
                // "15 MAR 1945", "About 1880", "BEF 1900", "Jan 1913" all yield a comparable int.
                // Persons with no parseable year fall back to 0 and only win if no one else has data.
                int bestYear = int.MinValue;
                foreach (var p in persons)
                {
                    var y = ExtractYearFromDate(p.birthdate);
                    // Strict greater-than keeps the earliest person among equal years. When nobody
                    // has a parseable year, all score 0 and the first person in query order wins.
                    if (y > bestYear) { bestYear = y; chosen = p; }
                }
                // Only a guard, because persons is non-empty here and the loop always assigns
                // chosen.
                chosen ??= persons[0];
            }

            var given   = chosen.given?.Trim() ?? string.Empty;
            var surname = chosen.surname?.Trim() ?? string.Empty;
            // When only one name part is present, Trim drops the joining space. Given "" and
            // surname "Lee" gives "Lee". Both empty gives "(unnamed)".
            var name    = string.IsNullOrEmpty(given) && string.IsNullOrEmpty(surname)
                ? "(unnamed)"
                : (given + " " + surname).Trim();
            var year    = ExtractYearFromDate(chosen.birthdate);
            // A year of 0 means no parseable birth year, so the label omits the suffix. "Ann Lee"
            // born "ABT 1880" gives "Ann Lee (b. 1880)".
            return year > 0 ? $"{name} (b. {year})" : name;
        }

        // GEDCOM date strings can carry a qualifier ("About 1880", "BEF 1894", "ABT 1840", "AFT 1900")
        // or a date phrase ("15 MAR 1945", "Jan 1913"). Pull out the first 4-digit year.
        private static int ExtractYearFromDate(string? raw)
        {
            if (string.IsNullOrEmpty(raw)) return 0;
            // Scans runs of consecutive digits and accepts only a run of exactly four digits in
            // 1000..2999. For example, in "15 MAR 1945" the run "15" is skipped and 1945 is
            // returned. "12345" has no four-digit run and gives 0, and "0999" parses to 999, which
            // is out of range and also gives 0.
            for (int i = 0; i < raw.Length; i++)
            {
                if (!char.IsDigit(raw[i])) continue;
                int end = i;
                while (end < raw.Length && char.IsDigit(raw[end])) end++;
                if (end - i == 4 && int.TryParse(raw.Substring(i, 4), out int year) && year >= 1000 && year <= 2999)
                    return year;
                // Jumps to the end of the digit run. The loop's i++ then steps past the non-digit
                // there, so a long number is never re-read from its middle.
                i = end;
            }
            return 0;
        }

        /// <summary>Return every GEDCOM person across all stored trees (used to compute the overall wide-scope bbox).</summary>
        public async Task<List<DGIndividual>> GetAllGedcomPersons()
        {
            return await dbConnection.QueryAsync<DGIndividual>(
                "select * from DGIndividual where source='gedcom'");
        }

        /// <summary>Delete a GEDCOM tree and all its persons.</summary>
        public async Task DeleteGedcomTree(int treeId)
        {
            // Persons are deleted before their tree row. Each statement runs on its own, outside a
            // transaction.
            await dbConnection.ExecuteAsync(
                "delete from DGIndividual where treeid=? and source='gedcom'", treeId);
            await dbConnection.ExecuteAsync(
                "delete from DGTree where Id=? and source='gedcom'", treeId);
        }

        /// <summary>Return the number of persons stored for a given GEDCOM tree.</summary>
        public async Task<int> GetGedcomPersonCount(int treeId)
        {
            var rows = await dbConnection.QueryAsync<CountResult>(
                "select count(*) as Count from DGIndividual where treeid=? and source='gedcom'", treeId);
            // count(*) always returns one row; the zero fallback only covers an empty result list.
            return rows.Count > 0 ? rows[0].Count : 0;
        }

        /// <summary>
        /// add DNA_Login record and return Id
        /// </summary>
        /// <param name="dk">record to be added</param>
        /// <returns>record Id</returns>
        public async Task<int> Add_DNALogin(DNA_Login dk)
        {
            string selectString;
            List<DNA_Login> RetVal;
            //add record to DNA_Login table
            try
            {
                //generate select statement
                selectString = "select * from DNA_Login where company=? and lower(username) =? limit 1";
                // Matching ignores username case, so logins differing only in case map to one row.
                // username must not be null, or ToLower throws.
                List<DNA_Login> found = await dbConnection.QueryAsync<DNA_Login>(selectString, dk.company, dk.username.ToLower());
                if (found.Count > 0)
                {
                    return found[0].Id;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            { throw; }
            //do the insert
            await dbConnection.InsertAsync(dk);
            //read the newly created record
            //generate select statement
            selectString = "select * from DNA_Login where company=? and lower(username) =? limit 1";
            // Reads back with the same case-folded key used for the lookup.
            RetVal = await dbConnection.QueryAsync<DNA_Login>(selectString, dk.company, dk.username.ToLower());
            if (RetVal.Count > 0)
            {
                return RetVal[0].Id;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// add DNA_Tag record
        /// </summary>
        /// <param name="dk">record to be added or updated</param>
        public async Task Add_DNATag(DNA_Tag dk)
        {
            try
            {
                // A tag is identified by company, match, test and name together. A matching row is
                // updated rather than duplicated.
                DNA_Tag found_tag = await dbConnection.Table<DNA_Tag>().Where(x => x.company == dk.company && x.matchguid == dk.matchguid
                    && x.testguid == dk.testguid && x.name == dk.name).FirstOrDefaultAsync();
                if (found_tag == null)
                {
                    await dbConnection.InsertAsync(dk);
                }
                else
                {
                    // The existing Id and created_date are copied in so the update hits that row
                    // and keeps its original creation date.
                    dk.Id = found_tag.Id;
                    dk.created_date = found_tag.created_date;
                    await dbConnection.UpdateAsync(dk);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed. Only cancellation reaches the caller.
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Database, ex.Message, "DatabaseOperation");
            }
        }

        /// <summary>
        /// add DNA_Kit record and return Id
        /// </summary>
        /// <param name="dk">record to be added or updated</param>
        /// <returns>Id of record</returns>
        public async Task<int> Add_DNAKit(DNA_Kits dk)
        {
            //add record to DNA_Kits table
            string selectString;
            List<DNA_Kits> RetVal;
            try
            {
                //generate select statement
                selectString = "select * from DNA_Kits where company=? and guid =? limit 1";
                var kk = await dbConnection.QueryAsync<DNA_Kits>(selectString, dk.company, dk.guid);
                if (kk.Count > 0)
                {
                    // On update, a blank or whitespace name keeps the stored name. Null id2, id3
                    // or role keep the stored values, so a partial record never erases data.
                    var name = string.IsNullOrWhiteSpace(dk.name) ? kk[0].name : dk.name;
                    var id2 = dk.id2 ?? kk[0].id2;
                    var id3 = dk.id3 ?? kk[0].id3;
                    var role = dk.role ?? kk[0].role;
                    selectString = "update DNA_Kits set name=?, id2=?, id3=?, role=? where company=? and guid=?";
                    //update the record
                    await dbConnection.ExecuteAsync(selectString, name?.Replace("\"", ""), id2, id3, role, dk.company, dk.guid);
                    return kk[0].Id;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            { throw; }
            //insert record
            try
            {
                await dbConnection.InsertAsync(dk);
            }
            catch (SQLiteException ex) when (ex.Message != null && ex.Message.Contains("UNIQUE constraint failed"))
            {
                // Another concurrent call just inserted the same row (TOCTOU race).
                // Fall through to the SELECT below to return its Id.
            }
            //read the newly created record
            //generate select statement
            selectString = "select * from DNA_Kits where company=? and guid =? limit 1";
            // After a unique-constraint clash this returns the Id of the row inserted by the other
            // call.
            RetVal = await dbConnection.QueryAsync<DNA_Kits>(selectString, dk.company, dk.guid);
            if (RetVal.Count > 0)
            {
                return RetVal[0].Id;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// add MH_Match record and return Id
        /// </summary>
        /// <param name="mm">record to be added or updated</param>
        /// <returns>record Id</returns>
        public async Task<int> AddMH_Match(MH_Match mm)
        {
            string selectString;
            //add record to MH_Match table
            try
            {
                selectString = "select * from MH_Match where guid=? limit 1";
                List<MH_Match> found = await dbConnection.QueryAsync<MH_Match>(selectString, mm.guid);
                if (found.Count > 0)
                {
                    //if record already exists then update that record
                    mm.Id = found[0].Id;
                    // Creation date and all run-date and ICW threshold fields are carried over.
                    // Refreshing a match therefore keeps the progress state that MH_HasICW and
                    // MH_HasTree read.
                    mm.CreatedDate = found[0].CreatedDate;
                    mm.icwRunDate = found[0].icwRunDate;
                    mm.icwcMlow = found[0].icwcMlow;
                    mm.treeRunDate = found[0].treeRunDate;
                    mm.chromoRunDate = found[0].chromoRunDate;
                    mm.triagRunDate = found[0].triagRunDate;

                    await dbConnection.UpdateAsync(mm);
                    return found[0].Id;
                }
            }
            catch (OperationCanceledException) { throw; }
            catch { throw; }
            //insert record
            await dbConnection.InsertAsync(mm);
            selectString = "select * from MH_Match where guid=? limit 1";
            // 0 means the inserted match could not be read back by guid.
            List<MH_Match> RetVal = await dbConnection.QueryAsync<MH_Match>(selectString, mm.guid);
            if (RetVal.Count > 0)
            {
                return RetVal[0].Id;
            }
            else
            {
                return 0;
            }
        }

        public async Task AddMH_Chromo(MH_Chromo mc)
        {
            try
            {
                // A segment counts as already present when guid, chromosome and start all match;
                // differing end or cM values don't create a second row.
                var selectString = "select * from MH_Chromo where guid=? and chromosome = " + mc.chromosome.ToString() + " and start = " +  mc.start.ToString();
                var found = await dbConnection.QueryAsync<MH_Match>(selectString, mc.guid);
                if (found.Count > 0)
                {
                    //if record already exists then leave that record
                    return;
                }
            }
            catch (OperationCanceledException) { throw; }
            catch { throw; }

            await dbConnection.InsertAsync(mc);
        }

        public async Task<bool> MH_HasChromo(string guid)
        {
            try
            {
                string selectString = "select COUNT(*) from MH_Chromo where guid=? limit 1";
                var found = await dbConnection.ExecuteScalarAsync<int>(selectString, guid);
                return found > 0;
            }
            catch (OperationCanceledException) { throw; }
            catch { return false; }
        }

        public async Task AddMH_Triangulation(MH_Triangulate mt)
        {
            try
            {
                // Duplicate check on kit, both guids, chromosome and start; an existing row is
                // left untouched.
                var selectString = "select COUNT(*) from MH_Triangulate where kitid=? and guid1=? and guid2=?" + 
                    " and chromosome = " + mt.chromosome.ToString() + " and start = " + mt.start.ToString() + " limit 1";
                var found = await dbConnection.ExecuteScalarAsync<int>(selectString, mt.kitid, mt.guid1, mt.guid2);
                if (found > 0)
                {
                    //if record already exists then leave that record
                    return;
                }
            }
            catch (OperationCanceledException) { throw; }
            catch { throw; }
            await dbConnection.InsertAsync(mt);
        }

        public async Task AddMH_ICW(MH_ICW icw)
        {
            try
            {
                // Pairs are checked in the order given, so (a, b) and (b, a) are distinct here.
                var selectString = "select COUNT(*) from MH_ICW where id1=? and id2=? limit 1";
                var found = await dbConnection.ExecuteScalarAsync<int>(selectString, icw.id1, icw.id2);
                if (found > 0)
                {
                    //if record already exists then leave that record
                    return;
                }
            }
            catch (OperationCanceledException) { throw; }
            catch { throw;  }
            await dbConnection.InsertAsync(icw);
        }


        public async Task<bool> MH_HasICW(string guid)
        {
            try
            {
                // ICW counts as done when a run date is recorded or a positive cM threshold was
                // stored, even without a run date.
                string selectString = "select COUNT(*) from MH_Match where guid=? and (icwRunDate is not null or icwcMlow > 0.0) limit 1";
                var found = await dbConnection.ExecuteScalarAsync<int>(selectString, guid);
                return found > 0;
            }
            catch (OperationCanceledException) { throw; }
            catch { return false; }
        }

        public async Task<bool> MH_HasTriag(string guid, string mh1, string mh2)
        {
            try
            {
                string selectString = "select COUNT(*) from MH_Triangulate where kitid=? and guid1=? and guid2=? limit 1";
                var found = await dbConnection.ExecuteScalarAsync<int>(selectString, guid, mh1, mh2);
                return found > 0;
            }
            catch (OperationCanceledException) { throw; }
            catch { return false; }
        }
        public async Task MH_UpdateChromo(string guid)
        {
            string selectString = "update MH_Match set chromoRunDate=date('now') where guid=?";
            await dbConnection.ExecuteAsync(selectString, guid);
        }

        public async Task MH_UpdateICW(string guid)
        {
            string selectString = "update MH_Match set icwRunDate=date('now') where guid=?";
            await dbConnection.ExecuteAsync(selectString, guid);
        }

        public async Task MH_UpdateICW(string guid, decimal cmLow)
        {
            // cmLow is written with InvariantCulture so the SQL always uses '.' as the decimal
            // separator.
            string selectString = "update MH_Match set icwRunDate=date('now'), icwcMlow = " + cmLow.ToString(CultureInfo.InvariantCulture) + " where guid=?";
            await dbConnection.ExecuteAsync(selectString, guid);
        }

        public async Task MH_UpdateICWcM(string guid, decimal cmLow)
        {
            // Sets only the threshold; icwRunDate is left as it is.
            string selectString = "update MH_Match set icwcMlow = " + cmLow.ToString(CultureInfo.InvariantCulture) + " where guid=?";
            await dbConnection.ExecuteAsync(selectString, guid);
        }

        public async Task MH_UpdateTriangulate(string guid)
        {
            string selectString = "update MH_Match set triagRunDate=date('now') where guid=?";
            await dbConnection.ExecuteAsync(selectString, guid);
        }



        /// <summary>
        /// add MH_Tree record and return Id
        /// </summary>
        /// <param name="mt">record to be added</param>
        /// <returns>record Id</returns>
        public async Task<int> AddMH_Tree(MH_Tree mt)
        {
            string selectString;
            List<MH_Tree> RetVal;
            //add record to MH_Tree table
            try
            {
                selectString = "select * from MH_Tree where treeurl=? limit 1";
                List<MH_Tree> found = await dbConnection.QueryAsync<MH_Tree>(selectString, mt.treeurl);
                if (found.Count > 0)
                {
                    return found[0].Id;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            { throw; }
            //insert record
            await dbConnection.InsertAsync(mt);
            //read the newly created record
            //generate select statement
            selectString = "select * from MH_Tree where treeurl=? limit 1";
            RetVal = await dbConnection.QueryAsync<MH_Tree>(selectString, mt.treeurl);
            if (RetVal.Count > 0)
            {
                return RetVal[0].Id;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// return matches for a specific person
        /// </summary>
        /// <param name="guid">test id</param>
        /// <returns>matches, or null on failure</returns>
        public async Task<List<MH_Match>> MH_GetMatches(string guid)
        {

            try
            {
                string selectString = "select * from MH_Match where testid=?";
                // Unlike the neighbouring getters, this returns null on failure, so callers must
                // check for it.
                return await dbConnection.QueryAsync<MH_Match>(selectString, guid);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Get all MH matches for a test person within a shared-cM band, ordered by total cM desc.
        /// Use for CMA API responses where the caller wants the full sharecM breadth (e.g. 0-200).
        /// </summary>
        public async Task<List<MH_Match>> GetMH_Matches(string testId, decimal mincM, decimal maxcM)
        {
            try
            {
                // FormattableString.Invariant keeps the decimal bounds locale-independent. Both
                // bounds are inclusive, and any failure returns an empty list.
                var selectString = FormattableString.Invariant($"select * from MH_Match where testid=? and totalCM >= {mincM} and totalCM <= {maxcM} order by totalCM desc");
                return await dbConnection.QueryAsync<MH_Match>(selectString, testId);
            }
            catch
            {
                return new List<MH_Match>();
            }
        }

        /// <summary>
        /// Get the count of MyHeritage chromosome segments for a specific match GUID.
        /// Use for deciding release-vs-full path.
        /// </summary>
        public async Task<int> GetMH_ChromoCount(string matchGuid)
        {
            try
            {
                var selectString = "select COUNT(*) from MH_Chromo where guid=?";
                // Returns 0 on failure as well as when no segments exist.
                return await dbConnection.ExecuteScalarAsync<int>(selectString, matchGuid);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Get the count of ICW results for a specific match (id1 or id2).
        /// </summary>
        public async Task<int> GetMH_ICWCount(string matchId)
        {
            try
            {
                var selectString = "select COUNT(*) from MH_ICW where id1=? or id2=?";
                // A match may sit in either column, so both are tested.
                return await dbConnection.ExecuteScalarAsync<int>(selectString, matchId, matchId);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// get records from Ancestors table for a specific person
        /// </summary>
        /// <param name="source">MH tree url</param>
        /// <param name="treeid"></param>
        /// <returns></returns>
        public async Task<List<MH_Ancestors>> MH_Get_Individual(string source, string treeid)
        {
            string selectString = "select a.* from MH_Ancestors a inner join MH_Tree t on t.id=a.treeid where t.Treeurl = ?";

            return await dbConnection.QueryAsync<MH_Ancestors>(selectString, source);
        }

        /// <summary>
        /// get treeid for match tree
        /// </summary>
        /// <param name="guid">match guid</param>
        /// <returns>tree id, or an empty string</returns>
        public async Task<string> MH_Get_Tree(string guid)
        {
            string selectString = "select treeid from MH_Match m inner join MH_Tree t on m.tree_url=t.treeurl where guid=?";

            // A null scalar, meaning no tree was found, comes back as an empty string.
            return await dbConnection.ExecuteScalarAsync<string>(selectString, guid) ?? string.Empty;
        }

        /// <summary>
        /// add MH_Ancestors record
        /// </summary>
        /// <param name="mh">record to be added</param>
        public async Task AddMH_Ancestors(MH_Ancestors mh)
        {
            string selectString;
            //add record to MH_Ancestors table
            try
            {
                selectString = "select COUNT(*) from MH_Ancestors where TreeId=? and personId =? limit 1";
                // TreeId is bound as a string. An existing TreeId/personId pair is left as it is.
                int RetVal = await dbConnection.ExecuteScalarAsync<int>(selectString, mh.TreeId.ToString(), mh.personId);
                if (RetVal > 0)
                {
                    //if record already exists then leave that record
                    //(updating the record is not supported)
                    return;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            { throw; }
            //insert record
            await dbConnection.InsertAsync(mh);
        }

        /// <summary>
        /// Check to see if match tree is already loaded recently
        /// </summary>
        /// <param name="guid">match guid</param>
        /// <returns>true if the tree was loaded within the last 90 days</returns>
        public async Task<bool> MH_HasTree(string guid)
        {
            try
            {
                // A null treeRunDate becomes a fixed past date, so it always falls before the
                // 90-day cutoff and reports false. date('now') in SQLite is UTC.
                string selectString = "select COUNT(*) from MH_Match where guid=? and ifnull(treeRunDate,'2018-01-01') > date('now', '-90 days') limit 1";
                var found = await dbConnection.ExecuteScalarAsync<int>(selectString, guid);
                return found > 0;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch { return false; }
        }

        public async Task MH_UpdateTree(string guid)
        {
            // Stamped with SQLite's date('now'), which is UTC, to match the comparison in
            // MH_HasTree.
            string selectString = "update MH_Match set treeRunDate=date('now') where guid=?";
            await dbConnection.ExecuteAsync(selectString, guid);
        }





        /// <summary>
        /// clear chromosome from MH_Chromo table and reset chromoRunDate
        /// </summary>
        /// <param name="guid">test guid</param>
        public async Task MHClearChromosome(string guid)
        {
            //clear chromosome data
            string selectString = "delete from MH_Chromo where guid in (select guid from MH_MATCH where testid = ?)";
            // Removes segments of every match of this test, then clears their run date. If the
            // delete throws, the run date is left set.
            await dbConnection.ExecuteAsync(selectString, guid);

            //clear chromoRunDate
            selectString = "update MH_MATCH set chromoRunDate=null where testid = ?";
            await dbConnection.ExecuteAsync(selectString, guid);
        }

        /// <summary>
        /// reset icwRunDate
        /// </summary>
        /// <param name="guid">test guid</param>
        public async Task MHClearICW(string guid)
        {
            //clear icwRunDate
            string selectString = "update MH_MATCH set icwRunDate=null where testid = ?";
            await dbConnection.ExecuteAsync(selectString, guid);
        }

        /// <summary>
        /// reset triagRunDate
        /// </summary>
        /// <param name="guid">test guid</param>
        public async Task MHClearTriag(string guid)
        {
            //clear trigRunDate
            string selectString = "update MH_MATCH set triagRunDate=null where testid = ?";
            await dbConnection.ExecuteAsync(selectString, guid);
        }

        /// <summary>
        /// clear tree list from MH_Ancestors and reset the treeRunDate
        /// </summary>
        /// <param name="guid">test guid</param>
        public async Task MHClearTrees(string guid)
        {
            //clear tree data
            string selectString = "delete from MH_Ancestors where matchid in (select guid from MH_MATCH where testid = ?)";
            // Same order as the chromosome clear: data first, then the run date.
            await dbConnection.ExecuteAsync(selectString, guid);

            //clear treeRunDate
            selectString = "update MH_MATCH set treeRunDate=null where testid = ?";
            await dbConnection.ExecuteAsync(selectString, guid);
        }







        /// <summary>
        /// return all match data for one guid
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        public async Task<List<MH_Match>> GetMHMatchDataForGuid(string guid)
        {
            // Only rows not yet stamped by MHMatchGF_Sync are returned, largest shared cM first.
            string selectString = "select * from MH_Match where testid = ? and GF_Sync is null order by totalCM desc";

            return await dbConnection.QueryAsync<MH_Match>(selectString, guid);
        }

        /// <summary>
        /// return all match data for one guid in KSMatch format
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        public async Task<List<KSMatch>> GetMHMatchDataForGuid_KS(string guid)
        {
            // printf formats cM to one decimal, e.g. 45.678 becomes "45.7". The left join leaves
            // NumberofSegments null when a match has no segments.
            string selectString = @"select m.matchid as MatchId, m.id as Id, tree_size as TreeCount, printf('%.1f', TotalCM) as SharedCM, printf('%.1f', largestCM) as LargestCM, estimated_relationship as CompanyRelationship, tree_url as FamilyTree,
                            notes as Notes, 'https://www.cmcalc.example/sharedcm.html?' || printf('%.1f', totalCM) as CalculatedRelationship, null as MatchBirthYear,
                            Name as Name, ' ' as Contact, ChromosomeCount as NumberofSegments
                            from MH_Match m
                            left
                            join (select mc.testid, mc.matchid, count(*) as ChromosomeCount from MH_Match mc inner join MH_Chromo cc on mc.testid = cc.guid1 and mc.matchid = cc.guid2
                            group by mc.testid, mc.matchid) c on m.testid = c.testid and m.matchid = c.matchid
                            where m.testid = ?
                            order by totalCM desc;";

            return await dbConnection.QueryAsync<KSMatch>(selectString, guid);
        }

        /// <summary>
        /// update date performed for Genesis Facial matches
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task MHMatchGF_Sync(int id)
        {
            // GF_Sync is written as the local date in yyyy-MM-dd form; any non-null value excludes
            // the row from GetMHMatchDataForGuid.
            string selectString = "update MH_Match set GF_Sync = '" + DateTime.Now.ToString("yyyy-MM-dd") + "' where Id = " + id.ToString();
            await dbConnection.ExecuteAsync(selectString);
        }

        /// <summary>
        /// return all ICW data for one guid
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        public async Task<List<MH_ICW>> GetMHICWDataForGuid(string guid)
        {
            // Both ends of an ICW pair must be matches of the same test, and rows already stamped
            // by MHICWGF_Sync are skipped.
            string selectString = @"select i.*
                                from MH_ICW i
                                join MH_Match m1 on m1.matchid = i.id1
                                join MH_Match m2 on m2.matchid = i.id2
                                where m1.testid = ? and m2.testid = ? and i.GF_Sync is null ";

            return await dbConnection.QueryAsync<MH_ICW>(selectString, guid, guid);
        }

        /// <summary>
        /// update date performed for Genesis Facial ICW
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task MHICWGF_Sync(int id)
        {
            // Local date; once set, the row drops out of GetMHICWDataForGuid.
            string selectString = "update MH_ICW set GF_Sync = '" + DateTime.Now.ToString("yyyy-MM-dd") + "' where Id = " + id.ToString();
            await dbConnection.ExecuteAsync(selectString);
        }

        /// <summary>
        /// return all MH chromosome data for one guid
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        public async Task<List<MH_Chromo>> GetMHChromoDataForGuid(string guid)
        {
            // A segment may be stored with the test in either guid column, so both orders are
            // joined.
            string selectString = @"select c.*
                                from MH_Match m
                                join MH_Chromo c on ((c.guid1 = m.testid and c.guid2 = m.matchid) or (c.guid2 = m.testid and c.guid1 = m.matchid))
                                where testid = ? and c.GF_Sync is null ";

            return await dbConnection.QueryAsync<MH_Chromo>(selectString, guid);
        }

        /// <summary>
        /// update date performed for Genesis Facial chromosome
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task MHChromoGF_Sync(int id)
        {
            // Local date; once set, the row drops out of GetMHChromoDataForGuid.
            string selectString = "update MH_Chromo set GF_Sync = '" + DateTime.Now.ToString("yyyy-MM-dd") + "' where Id = " + id.ToString();
            await dbConnection.ExecuteAsync(selectString);
        }

        /// <summary>
        /// add Ancestry ethncity/region  record
        /// </summary>
        /// <param name="data">record to be added or updated</param>
        public async Task AddAncestryEthnicityRegion(Ancestry_Ethnicity data)
        {
            //add record to Ancestry_Ethnicity table
            try
            {
                //insert or replace the record
                await dbConnection.InsertOrReplaceAsync(data);
            }
            catch (Exception ex)
            { throw ex; }
        }






        /// <summary>
        /// return all match group data
        /// </summary>
        /// <returns></returns>
        public async Task<List<Ancestry_matchGroups>> GetGroupData()
        {
            string selectString = "select * from Ancestry_matchGroups";

            return await dbConnection.QueryAsync<Ancestry_matchGroups>(selectString);
        }

        /// <summary>
        /// return all match data for one guid
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        public async Task<List<Ancestry_matchGroups>> GetAncestryMatchDataForGuid(string guid)
        {
            // A row is returned again when it was synced on a day earlier than its created_date.
            // Only the date parts are compared, so a sync on the same day counts as current.
            string selectString = "select * from Ancestry_matchGroups where testGuid = ? and (GF_Sync is null or date(GF_Sync) < date(created_date)) order by sharedCentimorgans desc";

            return await dbConnection.QueryAsync<Ancestry_matchGroups>(selectString, guid);
        }
    }
}
