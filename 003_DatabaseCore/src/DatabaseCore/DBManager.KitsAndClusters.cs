/*
 * Reads and writes DNA kit records, and for a chosen kit builds the match lists, tree-person lists
 * and in-common-with (ICW) pair lists drawn from each testing company's tables. The per-company
 * query methods pick their SQL in a switch on the company string and bind the kit identifier as a
 * parameter. They alias columns onto one result type, so callers see the same shape whatever the
 * source table. Centimorgan bounds are formatted with the invariant culture and written into the
 * SQL text. Most reads swallow every error except cancellation and return an empty list, an empty
 * dictionary or null, so callers cannot tell a failure from an absence of data. Filtering kits by
 * match and ICW data relies on DNA_KitSummary rows computed beforehand, and falls back to the full
 * kit list when there are none.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using SQLite;

namespace DatabaseCore
{
    public partial class DBManager
    {
        /// <summary>
        /// Counts each surname in the downloaded match trees: Files is the number of distinct
        /// matches carrying it, People the number of person rows. The having clause drops surnames
        /// that occur in only one row. Results are ordered by Files descending, then surname
        /// descending, then People ascending. An empty guid disables the kit filter. Otherwise only
        /// matches of that test with shared cM in [minCm, maxCm) count, so with the defaults a
        /// match of exactly 9000 cM is left out.
        /// </summary>
        public async Task<List<GWDSurname>> LoadSurname(string guid="", decimal minCm = 0, decimal maxCm = 9000)
        {
            try
            {
                // The placeholders are numbered so one guid argument can be used twice. The test
                // ?1 = '' switches the subquery off when no kit is given. upper(?1) means a stored
                // testguid only matches if it is held in upper case.
                string sql = @"select surname as LastName, count(distinct matchid) as Files, count(*) as People from Ancestry_matchTrees
                        where surname is not null
                        and (?1 = '' or matchid in (select matchGuid from Ancestry_matchGroups where testguid = upper(?1) and sharedCentimorgans >= ?2 and sharedCentimorgans < ?3))
                        group by surname
                        having count(*) > 1
                        order by 2 desc, 1 desc, 3";
                // Null becomes the empty string so the ?1 = '' test still disables the filter
                // instead of comparing against NULL.
                return await dbConnection.QueryAsync<GWDSurname>(sql, guid ?? "", minCm, maxCm);
            }
            catch (OperationCanceledException) { throw; }
            catch
            {
                // Any failure other than cancellation ends here, so an empty list can mean either
                // no data or a query error.
                return new List<GWDSurname>();
            }
        }

        /// <summary>
        /// Returns the distinct person rows carrying exactly the given surname. Nulls become empty
        /// strings, so rows that differ only by null versus empty collapse into one. Sex is not
        /// read from the table, and every row gets 'U'.
        /// </summary>
        public async Task<List<GWDPerson>> LoadSurnamePeople(string surname)
        {
            try
            {
                // Get all people with a surname across trees
                string sql = @"select distinct ifnull(surname,'') as LastName, ifnull(given,'') as FirstName, 
                        ifnull(birthdate,'') as BirthDate, ifnull(deathdate,'') as DeathDate, 
                        ifnull(birthplace,'') as BirthLocation , ifnull(deathplace,'') as DeathLocation , 'U' as Sex from Ancestry_matchTrees";
                // The surname is bound as a parameter. A null surname makes the condition surname
                // = NULL, which matches no row, so the result is empty.
                sql += " where surname = ?";

                return await dbConnection.QueryAsync<GWDPerson>(sql, surname);
            }
            catch (OperationCanceledException) { throw; }
            catch
            {
                return new List<GWDPerson>();
            }
        }

        /// <summary>
        /// Returns every kit row sorted by company, then name. Company is aliased to the lower-case
        /// company property so the column maps onto the object.
        /// </summary>
        public async Task<List<DNA_Kits>> GetKits()
        {
            try
            {
                string sql = @"select Id, Company as company, guid, name, id2, id3, created_date from DNA_Kits order by Company, name";
                return await dbConnection.QueryAsync<DNA_Kits>(sql);
            }
            catch (OperationCanceledException) { throw; }
            catch
            {
                return new List<DNA_Kits>();
            }
        }

        /// <summary>
        /// This has no try/catch, so insert failures such as constraint violations reach the
        /// caller, unlike the read methods around it.
        /// </summary>
        public async Task InsertKit(DNA_Kits kit)
        {
            await dbConnection.InsertAsync(kit);
        }

        /// <summary>
        /// Returns the kits that the precomputed DNA_KitSummary rows show to have both matches and
        /// ICW pairs. When no summary row qualifies, or anything but cancellation throws, it
        /// returns the full kit list instead. An empty result therefore comes only when GetKits
        /// itself finds no kits or fails.
        /// </summary>
        public async Task<List<DNA_Kits>> GetKitsWithMatchAndICW()
        {
            try
            {
                // 1. Get information from the persistent DNA_KitSummary table
                var summaries = await dbConnection.QueryAsync<DNA_KitSummary>("SELECT * FROM DNA_KitSummary WHERE MatchCount > 0 AND ICWCount > 0");
                
                if (summaries == null || !summaries.Any())
                {
                    // Fall back to all kits if no summaries are computed yet (e.g. during first run after update)
                    var allKits = await GetKits();
                    return allKits;
                }

                // 2. Create a set of valid kit identifiers for fast lookup (single iteration)
                var validKitIds = new HashSet<string>(summaries.Select(s => s.KitIdentifier?.ToUpper() ?? ""), 
                                                    StringComparer.OrdinalIgnoreCase);

                // 3. Filter kits in memory by checking primary GUID, FTDNA sub-kits (id3), or normalized DNAKit codes
                var kitsFromDb = await GetKits();
                // A kit qualifies through any of three keys. Example: guid 'dnakit-abc'
                // upper-cases to 'DNAKIT-ABC'. If no summary holds that value but one holds
                // 'D-ABC', the third test matches after the prefix replacement.
                return kitsFromDb.Where(k => 
                {
                    string gUp = k.guid?.ToUpper() ?? "";
                    if (validKitIds.Contains(gUp)) return true;
                    
                    // Handle FTDNA "sub-kits" by checking id3
                    if (k.company == "FTDNA" && k.id3 != null && validKitIds.Contains(k.id3.ToUpper())) return true;
                    
                    // Handle DNAKit vs D- normalization
                    string normalized = gUp.Replace("DNAKIT-", "D-");
                    // The inequality check skips repeating the same lookup when the guid carries
                    // no DNAKIT- prefix.
                    if (normalized != gUp && validKitIds.Contains(normalized)) return true;
                    
                    return false;
                }).ToList();
            }
            catch (OperationCanceledException) { throw; }
            catch 
            {
                // On failure the unfiltered kit list comes back, the same result as the no-summary
                // case.
                var kitsOnError = await GetKits();
                return kitsOnError;
            }
        }

        /// <summary>
        /// Builds a case-insensitive lookup of every summary row by KitIdentifier. Rows with a null
        /// or empty identifier are skipped. When identifiers repeat or differ only in case, the
        /// first row read wins. This catch has no cancellation clause, so any exception,
        /// cancellation included, gives an empty dictionary.
        /// </summary>
        public async Task<Dictionary<string, DNA_KitSummary>> GetAllKitSummaries()
        {
            try
            {
                var summaries = await dbConnection.QueryAsync<DNA_KitSummary>("SELECT * FROM DNA_KitSummary");
                var dict = new Dictionary<string, DNA_KitSummary>(StringComparer.OrdinalIgnoreCase);
                if (summaries != null)
                {
                    foreach (var s in summaries)
                    {
                        if (!string.IsNullOrEmpty(s.KitIdentifier) && !dict.ContainsKey(s.KitIdentifier))
                        {
                            dict[s.KitIdentifier] = s;
                        }
                    }
                }
                return dict;
            }
            catch 
            { 
                return new Dictionary<string, DNA_KitSummary>(StringComparer.OrdinalIgnoreCase); 
            }
        }

        /// <summary>
        /// Builds the same first-wins, case-insensitive lookup as GetAllKitSummaries, but only over
        /// summaries reporting at least one match and one ICW pair, the filter
        /// GetKitsWithMatchAndICW uses.
        /// </summary>
        public async Task<Dictionary<string, DNA_KitSummary>> GetKitSummaryDict()
        {
            try
            {
                var summaries = await dbConnection.QueryAsync<DNA_KitSummary>("SELECT * FROM DNA_KitSummary WHERE MatchCount > 0 AND ICWCount > 0");
                var dict = new Dictionary<string, DNA_KitSummary>(StringComparer.OrdinalIgnoreCase);
                if (summaries != null)
                {
                    foreach (var s in summaries)
                    {
                        if (!string.IsNullOrEmpty(s.KitIdentifier) && !dict.ContainsKey(s.KitIdentifier))
                        {
                            dict[s.KitIdentifier] = s;
                        }
                    }
                }
                return dict;
            }
            catch 
            { 
                return new Dictionary<string, DNA_KitSummary>(StringComparer.OrdinalIgnoreCase); 
            }
        }

        /// <summary>
        /// Finds the first kit whose company equals company and whose id2 equals username. Returns
        /// null when no row matches or the query fails, so callers must check for null.
        /// </summary>
        public async Task<DNA_Kits> GetKitByUsername(string company, string username)
        {
            try
            {
                string sql = "SELECT * FROM DNA_Kits WHERE company=? AND id2=? LIMIT 1";
                var kits = await dbConnection.QueryAsync<DNA_Kits>(sql, company, username);
                return (kits != null && kits.Count > 0) ? kits[0] : null;
            }
            catch (OperationCanceledException) { throw; }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Uses the same lookup keyed on the guid column. Both values are compared with plain SQL
        /// equality, with no upper() applied as in the match queries.
        /// </summary>
        public async Task<DNA_Kits> GetKitByGuid(string company, string guid)
        {
            try
            {
                string sql = "SELECT * FROM DNA_Kits WHERE company=? AND guid=? LIMIT 1";
                var kits = await dbConnection.QueryAsync<DNA_Kits>(sql, company, guid);
                return (kits != null && kits.Count > 0) ? kits[0] : null;
            }
            catch (OperationCanceledException) { throw; }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the user-supplied birth year for a kit, or null if none has been saved.
        /// </summary>
        public async Task<int?> GetKitBirthYear(string company, string guid)
        {
            try
            {
                // birthYear is held as text on the kit row. A missing kit, a null value or
                // non-numeric text all give null. Example: '123' gives 123, 'x1' gives null.
                var kit = await GetKitByGuid(company, guid);
                return (kit != null && int.TryParse(kit.birthYear, out int y)) ? y : (int?)null;
            }
            catch (OperationCanceledException) { throw; }
            catch { return null; }
        }

        /// <summary>
        /// Persists the user's birth year for the DNA kit. Pass null to clear.
        /// </summary>
        public async Task SetKitBirthYear(string company, string guid, int? year)
        {
            try
            {
                // The year is written as its digit text, or as SQL NULL when year is null, which
                // is the form GetKitBirthYear parses back. If no kit has this company and guid, no
                // row changes and nothing signals it.
                await dbConnection.ExecuteAsync(
                    "UPDATE DNA_Kits SET birthYear=? WHERE company=? AND guid=?",
                    year?.ToString(), company, guid);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Failures other than cancellation are logged as a warning and not rethrown, so
                // the caller cannot tell whether the save happened.
                AlnoTro.Logging.AppInsightsLogger.LogWarning(
                    AlnoTro.Logging.AppInsightsLogger.ServiceArea.Database,
                    $"Failed to save kit birth year for {company}/{guid}: {ex.Message}",
                    "SetKitBirthYear");
            }
        }

        /// <summary>
        /// Get CL Match data given a kit
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        public async Task<List<CL_Match>> GetCLMatch(string guid, string company, decimal minCm, decimal maxCm, string surname)
        {
            try
            {
                string sql = string.Empty;
                // The range filter is added only when the bounds are narrower than 0 to 9999.
                // Example: minCm 0 and maxCm 9999 add no condition, while maxCm 9000 adds one that
                // drops a 9500 cM match.
                bool sliderActive = minCm > 0 || maxCm < 9999;
                // Arguments must follow the order of their ? placeholders in the final SQL.
                // Surname values come first, and the kit guid is appended after the switch.
                var args = new List<object>();

                switch (company)
                {
                    case "Ancestry":
                        // A non-empty surname is a list of quoted, comma-separated values.
                        // ParseSqlStringList turns it into one bound value per placeholder.
                        // Malformed text throws FormatException, which the catch turns into an
                        // empty list.
                        if (surname.Length > 0)
                        {
                            var surnames = ParseSqlStringList(surname);
                            args.AddRange(surnames);
                            // One placeholder is written per parsed value, so two names give
                            // '?,?'. Each value is compared with lower(mt.surname), so only values
                            // supplied in lower case can match.
                            string surnamePlaceholders = string.Join(",", surnames.Select(_ => "?"));
                            // The inner join to the match trees keeps only matches whose tree
                            // holds one of the surnames. distinct collapses the repeated rows that
                            // join yields when a tree holds several such people. TreeURL prefers
                            // the stored matchTreeId and otherwise is built from the tree data
                            // row.
                            sql = @"select distinct mg.matchGuid as MatchID, mg.note as Notes, coalesce(mp.matchName, mg.matchTestDisplayName) as Name
                                      , mg.sharedCentimorgans as SharedCM
                                      , coalesce(mg.matchTreeId,'https://www.ancestry.com/family-tree/tree/' || t.TreeId) as TreeURL
                                      , 'https://www.ancestry.com/discoveryui-matches/compare/' || mg.testguid || '/with/' || mg.matchguid as MatchURL
                                      , mg.matchTreeIsPrivate as TreePrivate, mg.sharedSegment as SharedSegments, mg.longestSegmentCentimorgans as LongestBlock
                                      , mg.matchTreeNodeCount as TreeSize, mg.starred as Starred, mg.hasHint as HasHint
                                      , mg.paternal as Paternal, mg.maternal as Maternal
                                      from ancestry_matchgroups mg left join Ancestry_MatchProfile mp on mp.matchGuid = mg.matchguid left join Ancestry_TreeData t on mg.matchguid = t.TestGuid inner join Ancestry_matchTrees mt on mg.matchguid = mt.matchid and lower(mt.surname) in (" + surnamePlaceholders + ")" +
                                " where mg.testguid=upper(?)";
                        }
                        else
                        {
                            // With no surname there is no tree join, so each match group row
                            // yields one row and distinct is not needed.
                            sql = @"select mg.matchGuid as MatchID, mg.note as Notes, coalesce(mp.matchName, mg.matchTestDisplayName) as Name
                                      , mg.sharedCentimorgans as SharedCM
                                      , coalesce(mg.matchTreeId,'https://www.ancestry.com/family-tree/tree/' || t.TreeId) as TreeURL
                                      , 'https://www.ancestry.com/discoveryui-matches/compare/' || mg.testguid || '/with/' || mg.matchguid as MatchURL
                                      , mg.matchTreeIsPrivate as TreePrivate, mg.sharedSegment as SharedSegments, mg.longestSegmentCentimorgans as LongestBlock
                                      , mg.matchTreeNodeCount as TreeSize, mg.starred as Starred, mg.hasHint as HasHint
                                      , mg.paternal as Paternal, mg.maternal as Maternal
                                      from ancestry_matchgroups mg left join Ancestry_MatchProfile mp on mp.matchGuid = mg.matchguid left join Ancestry_TreeData t on mg.matchguid = t.TestGuid
                                      where mg.testguid=upper(?)";
                        }
                        // Both bounds are inclusive here, unlike the half-open ranges in
                        // LoadSurname and GetCLAncestor. The invariant culture keeps a comma
                        // decimal separator out of the SQL, so 12,5 in a local format is written
                        // as 12.5.
                        if (sliderActive) sql += " and sharedCentimorgans >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and sharedCentimorgans <= " + maxCm.ToString(CultureInfo.InvariantCulture);
                        break;

                    case "FTDNA":
                        // Other companies lack several Ancestry columns, so literal 0 or null
                        // fills them to keep the one CL_Match shape. FTDNA uses totalCMf both for
                        // the value and for the range test.
                        sql = "select eKit2 as MatchID, name as Name, totalCMf as SharedCM" +
                              ", familyTreeUrl as TreeURL, null as MatchURL, 0 as SharedSegments, 0 as LongestBlock, 0 as TreeSize, null as Starred, null as HasHint" +
                              ", 0 as Paternal, 0 as Maternal" +
                              " from FTDNA_Matches2 where ekit1 = ?";
                        if (sliderActive) sql += " and totalCMf >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and totalCMf <= " + maxCm.ToString(CultureInfo.InvariantCulture);
                        break;

                    case "23andMe":
                        // Shared DNA is stored as percentage text. SQLite's cast reads its leading
                        // number, and a null becomes the text '0 % ', which casts to 0. The number
                        // is then multiplied by 7440, so '1.5 %' yields 11160. The side flags map
                        // the text 'True' to 1 and anything else to 0.
                        sql = "select ehid as MatchID, name as Name, cast(ifnull(dnashared, \"0 % \") as float) * 7440 as SharedCM" +
                              ", null as TreeURL, 'https://www.23andme.com' || url as MatchURL" +
                              ", 0 as SharedSegments, 0 as LongestBlock, 0 as TreeSize, null as Starred, null as HasHint" +
                              ", CASE WHEN patsid='True' THEN 1 ELSE 0 END as Paternal, CASE WHEN matside='True' THEN 1 ELSE 0 END as Maternal" +
                              " from MeAnd23W_Relatives where psid = ?";
                        // The range test recomputes the same scaled value, so the filter applies
                        // to exactly the figure returned as SharedCM.
                        if (sliderActive) sql += " and cast(ifnull(dnashared, \"0 % \") as float) * 7440 >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and cast(ifnull(dnashared, \"0 % \") as float) * 7440 <= " + maxCm.ToString(CultureInfo.InvariantCulture);
                        break;

                    // All three spellings read the same GM tables. The inner join to GM_Kit keeps
                    // only matches that have a kit row, and the tree URL is built from that row's
                    // wtnameid.
                    case "Gedmatch":
                    case "GEDmatch":
                    case "Genesis":
                        sql = "select kitb as MatchID, name as Name, shared as SharedCM" +
                              ", 'https://www.wikitree.com/treeewidget/' || wtnameid || '/89' as TreeURL, null as MatchURL" +
                              ", 0 as SharedSegments, 0 as LongestBlock, 0 as TreeSize, null as Starred, null as HasHint" +
                              ", 0 as Paternal, 0 as Maternal" +
                              " from GM_Match m inner join GM_Kit k on k.kit_num=m.kitb where kita = ?";
                        if (sliderActive) sql += " and shared >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and shared <= " + maxCm.ToString(CultureInfo.InvariantCulture);
                        break;

                    case "MyHeritage":
                        // This source supplies segment count, largest segment and tree size, so
                        // those columns are mapped rather than zero-filled.
                        sql = "select matchid as MatchID, name as Name, totalCM as SharedCM" +
                              ", tree_url as TreeURL, person_url as MatchURL" +
                              ", num_segments as SharedSegments, largestCM as LongestBlock, tree_size as TreeSize, null as Starred, null as HasHint" +
                              ", 0 as Paternal, 0 as Maternal" +
                              " from MH_Match where testid = ?";
                        if (sliderActive) sql += " and totalCM >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and totalCM <= " + maxCm.ToString(CultureInfo.InvariantCulture);
                        break;
                }

                // The guid is added last because every branch's kit placeholder follows any
                // surname placeholders.
                args.Add(guid);
                return await dbConnection.QueryAsync<CL_Match>(sql, args.ToArray());
            }
            catch (OperationCanceledException) { throw; }
            catch
            {
                return new List<CL_Match>();
            }
        }

        /// <summary>
        /// Splits text such as 'ab', "c d" into the values ab and c d. Whitespace and commas
        /// between values are skipped, and each value must open and close with the same quote
        /// character. An unquoted token or a missing closing quote throws FormatException. An empty
        /// or all-blank string returns an empty list.
        /// </summary>
        private static List<string> ParseSqlStringList(string list)
        {
            var values = new List<string>();
            int i = 0;
            while (i < list.Length)
            {
                char c = list[i];
                if (char.IsWhiteSpace(c) || c == ',') { i++; continue; }
                // Only a quote may start a value, so a bare word is rejected at its first
                // character.
                if (c != '\'' && c != '"') throw new FormatException("Invalid surname list.");
                var sb = new System.Text.StringBuilder();
                i++;
                while (true)
                {
                    if (i >= list.Length) throw new FormatException("Invalid surname list.");
                    if (list[i] == c)
                    {
                        // Two quotes in a row stand for one literal quote, so 'o''x' yields o'x. A
                        // single closing quote ends the value.
                        if (i + 1 < list.Length && list[i + 1] == c) { sb.Append(c); i += 2; continue; }
                        i++;
                        break;
                    }
                    sb.Append(list[i]);
                    i++;
                }
                values.Add(sb.ToString());
            }
            return values;
        }

        /// <summary>
        /// Returns one row per person in the trees of the kit's matches whose shared cM falls in
        /// [minCm, maxCm), with the upper bound excluded. Each branch binds only the kit
        /// identifier, and the bounds are written into the SQL text.
        /// </summary>
        [Obsolete("Legacy name-matching ancestor query. The Garravik Interactive Cluster now uses TreeOverlayBuilder + TreeComparisonEngine (pairwise PersonId/name+date intersection). Still called by the legacy CMA and CLM3D pages — remove once those are migrated or retired.")]
        /// <summary>
        /// Get CL Ancestor data given a kit
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        public async Task<List<CL_Ancestor>> GetCLAncestor(string guid, string company, decimal minCm, decimal maxCm, string surname)
        {
            try
            {
                string sql=string.Empty;

                switch (company)
                {
                    case "Ancestry":
                        // A person with no surname takes the match's profile or display name on
                        // rows where relid is 1, and 'Unknown' on the others. A missing given name
                        // becomes a single space.
                        sql = @"select t.matchid as MatchID
                                    , case when t.surname is null and relid=1 then coalesce(mp.matchName, m.matchTestDisplayName) when t.surname is null then 'Unknown' else t.surname end as Surname
                                    , ifnull(t.given, ' ') as Given, birthdate as BirthDate, deathdate as DeathDate
                                    , birthplace as BirthPlace, deathplace as DeathPlace, fatherId as FatherId, motherId as MotherId, personId as PersonId
                                    , relid as RelId 
                                    from Ancestry_matchTrees t join ancestry_matchgroups m on m.matchGuid = t.matchid left join Ancestry_MatchProfile mp on mp.matchGuid = m.matchGuid where
                                    m.testguid=upper(?) and sharedCentimorgans >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and sharedCentimorgans < " + maxCm.ToString(CultureInfo.InvariantCulture); ;
                        break;

                    case "FTDNA":
                        // FTDNA trees are reached through dgtree.matchid equal to the match's
                        // ekit2. The test ifnull(surname,' ') > ' ' drops null, empty and
                        // single-space surnames.
                        sql = "select t.matchid as MatchID, surname as Surname, ifnull(given, ' ') as Given, BirthDate, DeathDate" +
                              ", BirthPlace, DeathPlace, fatherId as FatherId, motherId as MotherId, personId as PersonId"+
                              " from DGIndividual i inner join dgtree t on i.treeid=t.id inner join FTDNA_Matches2 m on m.ekit2 = t.matchid"+
                              " where ifnull(surname, ' ') > ' ' and m.ekit1=?" +
                              " and totalCMf >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and totalCMf < " + maxCm.ToString(CultureInfo.InvariantCulture);
                        break;

                    case "Gedmatch":
                    case "GEDmatch":
                    case "Genesis":
                        // GEDmatch matches reach a tree only through dgtree rows with source
                        // 'WikiTree' whose treeid equals the kit's WTNameID. Null surnames become
                        // empty text here instead of being dropped.
                        sql = @"select distinct m.kitb as MatchID, ifnull(surname, '') as Surname, ifnull(given, ' ') as Given, BirthDate, DeathDate
                                    , BirthPlace, DeathPlace, fatherId as FatherId, motherId as MotherId, personId as PersonId
                                    from gm_match m
                                    inner join gm_kit k on k.kit_num=m.kitb
                                    inner join dgtree t on t.source='WikiTree' and t.treeid=k.WTNameID
                                    inner join DGIndividual i on t.id = i.treeid
                                    where m.kita=? and shared >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and shared < " + maxCm.ToString(CultureInfo.InvariantCulture);
                        break;

                    case "MyHeritage":
                        // Trees are linked by URL text, so the match's tree_url must equal
                        // MH_Tree.treeurl exactly for its ancestors to appear.
                        sql = "select m.matchid as MatchID, a.surname as Surname, ifnull(a.given, ' ') as Given, birthdate as BirthDate, deathdate as DeathDate"+
                              ", birthplace as BirthPlace, deathplace as DeathPlace, fatherId as FatherId, motherId as MotherId, personId as PersonId " +
                              " from MH_Match m join MH_Tree t on t.treeurl = m.tree_url join MH_Ancestors a on a.treeid=t.id where m.testid = ?" +
                              " and m.totalCM >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and m.totalCM < " + maxCm.ToString(CultureInfo.InvariantCulture);
                        break;
                }

                return await dbConnection.QueryAsync<CL_Ancestor>(sql, guid);
            }
            catch (OperationCanceledException) { throw; }
            catch
            {
                return new List<CL_Ancestor>();
            }
        }

        /// <summary>
        /// Get CL ICW data given a kit
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        public async Task<List<CL_ICW>> GetCLICW(string guid, decimal minCm, decimal maxCm, string company = "Ancestry", int? rowLimit = null)
        {
            try
            {
                string sql = string.Empty;

                switch (company)
                {
                    case "Ancestry":
                        // The derived table makes Ancestry ICW links two-way. It keeps each stored
                        // (matchid, icwid) row and adds the reverse only when the reverse is not
                        // stored, and UNION removes duplicate rows. Example: stored (A,B) alone
                        // yields (A,B) and (B,A). Both ends must be matches of the same test
                        // within the inclusive range.
                        sql = @"select distinct matchid as MatchID, icwid as ICWID, icw.sharedCentimorgans as ICWSharedCM
                                            from ancestry_matchgroups mgm
                                            INNER
                                            join (select a1.matchid, a1.icwid, a1.sharedCentimorgans
                                      from Ancestry_ICW a1
                                            union
                                            select a2.icwid, a2.matchid, a2.sharedCentimorgans
                                            from Ancestry_ICW a2
                                            left join Ancestry_ICW a3 on a2.matchid = a3.icwid and a2.icwid = a3.matchid
                                            where a3.matchid is null) icw on mgm.matchguid = icw.matchid
                                            INNER join ancestry_matchgroups mgi on mgi.matchguid = icw.icwid and mgi.testguid = mgm.testguid and mgi.sharedCentimorgans >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and mgi.sharedCentimorgans <= " + maxCm.ToString(CultureInfo.InvariantCulture);
                        // The where clause has to follow the join text built above. The guid is
                        // the only bound parameter and is compared as given, without upper().
                        sql += " where mgm.testguid = ? and mgm.sharedCentimorgans >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and mgm.sharedCentimorgans <= " + maxCm.ToString(CultureInfo.InvariantCulture);
                        break;

                    case "FTDNA":
                        // FTDNA ICW rows are tied to the kit by ekitkit. Both matches must lie in
                        // the range, and a missing shared value becomes 0.
                        sql = @"select distinct m1.ekit2 as MatchID, m2.eKit2 as ICWID, coalesce(i.sharedCentimorgans, 0) as ICWSharedCM from FTDNA_ICW2 i
                                               join FTDNA_Matches2 m1 on m1.ekit2 = i.eKitMatch1
                                               join FTDNA_Matches2 m2 on m2.ekit2 = i.eKitMatch2
                                               where i.ekitkit = ?" +
                                               " and m1.totalcMf >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and m1.totalcMf <= " + maxCm.ToString(CultureInfo.InvariantCulture) + " and m2.totalcMf >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and m2.totalcMf <= " + maxCm.ToString(CultureInfo.InvariantCulture);
                        break;

                    case "Gedmatch":
                    case "GEDmatch":
                    case "Genesis":
                        // ?1 is used twice, so the single guid argument binds both the inner
                        // filter on the kit's own matches (ma) and the outer check that the other
                        // kit is also one of its matches in range (mb).
                        sql = @"select distinct i.kita as MatchID, i.kitb as ICWID, i.totalCM as ICWSharedCM
                                            from (select distinct i.kita, i.kitb, i.totalCM from GM_Match ma INNER JOIN GM_ICW i on ma.kitb=i.kita
                                                and ma.shared >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and ma.shared <= " + maxCm.ToString(CultureInfo.InvariantCulture) +
                                                " where ma.kita = ?1) i inner join GM_Match mb on mb.kitb=i.kitb and mb.kita=?1 and mb.shared >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and mb.shared <=" + maxCm.ToString(CultureInfo.InvariantCulture);
                        break;

                    case "23andMe":
                        // No centimorgan range is applied to 23andMe pairs. Shared cM falls back
                        // to percent_shared times 7440 when totalCM is null. Pairs are kept only
                        // when both relatives belong to the same psid and differ from each other.
                        sql = @"select distinct i.id1 as MatchID, i.id2 as ICWID, ifnull(i.totalCM, i.percent_shared * 7440) as ICWSharedCM
                                        from MeAnd23W_Relatives m1
                                        inner join MeAnd23W_Relatives m2 on m1.psid=m2.psid and m1.ehid <> m2.ehid
                                        inner join MeAnd23W_ICW i on i.id1=m1.ehid and i.id2=m2.ehid
                                        where m1.psid=?";
                        break;

                    case "MyHeritage":
                        // totalcM is cast to decimal so that text values compare as numbers. The
                        // repeated ?1 requires both ends of each pair to be matches of the same
                        // test.
                        sql = @"select distinct id1 as MatchID,
                                               id2 as ICWID,
                                               i.totalCM as ICWSharedCM
                                               from MH_ICW i
                                               join MH_Match m1 on m1.matchid = i.id1
                                               join MH_Match m2 on m2.matchid = i.id2
                                               where m1.testid = ?1 and cast(m1.totalcM as decimal) >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and cast(m1.totalcM as decimal) <= " + maxCm.ToString(CultureInfo.InvariantCulture) + "   and m2.testid = ?1 and cast(m2.totalcM as decimal) >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and cast(m2.totalcM as decimal) <= " + maxCm.ToString(CultureInfo.InvariantCulture);
                        break;
                }

                if (rowLimit.HasValue)
                {
                    // The limit applies in SQL before the reverse pairs below are added. With a
                    // limit of 1, a MyHeritage row (A,B) whose reverse is absent still returns two
                    // rows.
                    sql += " LIMIT " + rowLimit.Value.ToString();
                }

                var ICWlist = await dbConnection.QueryAsync<CL_ICW>(sql, guid);

                // We need to find reverse links where the Match ID != ICW as some Companies only store relationships one way only
                List<CL_ICW> ICWunionList = new List<CL_ICW>();

                if (company == "MyHeritage")
                {
                    // The set holds the pairs as read, so each reversed lookup is a hash check.
                    // Example: rows (A,B), (C,D) and (D,C) add only (B,A).
                    var uniquePairs = new HashSet<(string from, string to)>(ICWlist.Select(x => (x.MatchID, x.ICWID)));

                    foreach (CL_ICW item in ICWlist)
                    {
                        var key = (item.ICWID, item.MatchID); // pair in opposite order

                        if (!uniquePairs.Contains(key))
                        {
                            ICWunionList.Add(new CL_ICW
                            {
                                MatchID = item.ICWID,
                                ICWID = item.MatchID,
                                ICWSharedCM = item.ICWSharedCM
                            });
                        }
                    }
                }

                // Union appends the added reverse rows and drops elements that are equal under
                // CL_ICW's equality.
                var ICWunionListFinal = ICWlist.Union(ICWunionList).ToList();

                return ICWunionListFinal;
            }
            catch (OperationCanceledException) { throw; }
            catch
            {
                return new List<CL_ICW>();
            }
        }

        public async Task<bool> HasAnyCLICW(string guid, string company = "Ancestry")
        {
            // Probes for existence with a range of 0 to 1000000 and a limit of 1. Any pair that
            // passes the company's joins makes the result true, and errors inside GetCLICW come
            // back as false.
            var results = await GetCLICW(guid, 0, 1000000, company, 1);
            return results.Count > 0;
        }

        public async Task<List<DNA_Kits>> GetCMAKits()
        {
            try
            {
                // Company is compared upper-cased, so its stored case does not matter. Kits with a
                // null or empty guid are excluded, and created_date is a fixed literal, not the
                // stored value.
                string sql = @"select Id, Company, guid, name, id2, id3, '1/1/2018' as created_date from DNA_Kits where upper(Company) in ('GENESIS','GEDMATCH','FTDNA','23ANDME', 'MYHERITAGE') and ifnull(guid,'') <> '' order by Company, name";
                return await dbConnection.QueryAsync<DNA_Kits>(sql);
            }
            catch (OperationCanceledException) { throw; }
            catch
            {
                return new List<DNA_Kits>();
            }
        }

        /// <summary>
        /// Get CMA Match data given a kit. Only a subset of values are collected specific to CMA
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        public async Task<List<CMA_Match>> GetCMAMatch(string guid, string company)
        {
            try
            {
                string sql = string.Empty;

                switch (company)
                {
                    case "FTDNA":
                        // Unlike GetCLMatch, no centimorgan range is applied, and FTDNA reads
                        // totalCM rather than totalCMf.
                        sql = "select eKit2 as MatchID, name as Name, totalCM as SharedCM" +
                              ", familyTreeUrl as TreeURL, null as MatchURL from FTDNA_Matches2 where eKit1 = ?";
                        break;

                    case "Gedmatch":
                    case "GEDmatch":
                    case "Genesis":
                        sql = "select kitb as MatchID, name as Name, shared as SharedCM" +
                              ", 'https://www.wikitree.com/treeewidget/' || wtnameid || '/89' as TreeURL, null as MatchURL" +
                              " from GM_Match m inner join GM_Kit k on k.kit_num = m.kitb where kita = ?";
                        break;

                    case "23andMe":
                        // Uses the same percentage-to-cM scaling as the 23andMe branch of
                        // GetCLMatch, without a URL.
                        sql = "select ehid as MatchID, name as Name, cast(ifnull(dnashared, \"0 % \") as float) * 7440 as SharedCM" +
                              ", null as TreeURL, null as MatchURL from MeAnd23W_Relatives where psid = ?";
                        break;

                    case "MyHeritage":
                        sql = "select matchid as MatchID, name as Name, totalCM as SharedCM" +
                              ", tree_url as TreeURL, person_url as MatchURL from MH_Match where testid = ?";
                        break;
                }

                return await dbConnection.QueryAsync<CMA_Match>(sql, guid);
            }
            catch (OperationCanceledException) { throw; }
            catch
            {
                return new List<CMA_Match>();
            }
        }

        /// <summary>
        /// Get CMA ICW data given a kit
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        public async Task<List<CMA_ICW>> GetCMAICW(string guid, decimal minCm, decimal maxCm, string company = "Ancestry", int? rowLimit = null)
        {
            try
            {
                string sql = string.Empty;

                switch (company)
                {
                    case "FTDNA":
                        // Follows the FTDNA pairing of GetCLICW, but without the shared cM value,
                        // and with totalcM cast to decimal before the range test.
                        sql = @"select distinct i.eKitMatch1 as MatchID,
                                               i.eKitMatch2 as ICWID
                                               from FTDNA_ICW2 i
                                               join FTDNA_Matches2 m1 on m1.eKit2 = i.eKitMatch1
                                               join FTDNA_Matches2 m2 on m2.eKit2 = i.eKitMatch2
                                               where i.eKitKit = ? and cast(m1.totalcM as decimal) >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and cast(m1.totalcM as decimal) <= " + maxCm.ToString(CultureInfo.InvariantCulture) + " and cast(m2.totalcM as decimal) >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and cast(m2.totalcM as decimal) <= " + maxCm.ToString(CultureInfo.InvariantCulture);
                        break;

                    case "Gedmatch":
                    case "GEDmatch":
                    case "Genesis":
                        sql = @"select distinct i.kita as MatchID, i.kitb as ICWID
                                            from (select distinct i.kita, i.kitb from GM_Match ma INNER JOIN GM_ICW i on ma.kitb=i.kita
                                                and ma.shared >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and ma.shared <= " + maxCm.ToString(CultureInfo.InvariantCulture) +
                                                " where ma.kita = ?1) i inner join GM_Match mb on mb.kitb=i.kitb and mb.kita=?1 and mb.shared >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and mb.shared <=" + maxCm.ToString(CultureInfo.InvariantCulture);
                        break;

                    case "23andMe":
                        // As in GetCLICW, 23andMe pairs take no centimorgan range.
                        sql = @"select distinct i.id1 as MatchID, i.id2 as ICWID
                                        from MeAnd23W_Relatives m1
                                        inner
                                        join MeAnd23W_Relatives m2 on m1.psid = m2.psid and m1.ehid<> m2.ehid
                                        inner join MeAnd23W_ICW i on i.id1 = m1.ehid and i.id2 = m2.ehid
                                        where m1.psid = ?";
                        break;

                    case "MyHeritage":
                        sql = @"select distinct id1 as MatchID,
                                               id2 as ICWID
                                               from MH_ICW i
                                               join MH_Match m1 on m1.matchid = i.id1
                                               join MH_Match m2 on m2.matchid = i.id2
                                               where m1.testid = ?1 and cast(m1.totalcM as decimal) >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and cast(m1.totalcM as decimal) <= " + maxCm.ToString(CultureInfo.InvariantCulture) + "   and m2.testid = ?1 and cast(m2.totalcM as decimal) >= " + minCm.ToString(CultureInfo.InvariantCulture) + " and cast(m2.totalcM as decimal) <= " + maxCm.ToString(CultureInfo.InvariantCulture);
                        break;
                }

                if (rowLimit.HasValue)
                {
                    sql += " LIMIT " + rowLimit.Value.ToString();
                }

                var ICWlist = await dbConnection.QueryAsync<CMA_ICW>(sql, guid);

                // We need to find reverse links where the Match ID != ICW as some Companies only store relationships one way
                List<CMA_ICW> ICWunionList = new List<CMA_ICW>();

                if (company == "MyHeritage")
                {
                    foreach (CMA_ICW item in ICWlist)
                    {
                        // Each row scans the whole list for its reverse, so the work grows with
                        // the square of the row count. Rows whose reverse is absent get it added.
                        if (ICWlist.Where(x => x.ICWID == item.MatchID && x.MatchID == item.ICWID).Count() == 0)
                        {
                            ICWunionList.Add(new CMA_ICW { MatchID = item.ICWID ,ICWID = item.MatchID });
                        }
                    }
                }

                var ICWunionListFinal = ICWlist.Union(ICWunionList).ToList();

                return ICWunionListFinal;
            }
            catch (OperationCanceledException) { throw; }
            catch
            {
                return new List<CMA_ICW>();
            }
        }

        public async Task<bool> HasAnyCMAICW(string guid, string company = "Ancestry")
        {
            // Gives the same existence probe as HasAnyCLICW over the CMA pair queries, so the
            // MyHeritage reverse rows do not change the answer.
            var results = await GetCMAICW(guid, 0, 1000000, company, 1);
            return results.Count > 0;
        }
    }
}
