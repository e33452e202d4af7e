/*
 * Builds the DNA_KitSummary table from per-kit counts, answers drill-down queries over match trees
 * for four companies (Ancestry, FTDNA, MyHeritage, Gedmatch), exports query results to CSV, and
 * loads whole tables as typed lists. KSLoadSurnames, KSLoadNames, KSLoadAncestors and KSLoadTrees
 * each switch on the company string and build SQL from small static helpers for name filtering,
 * name normalisation and null-safe date equality. Because of that shared normalisation, a KSName
 * returned by the name or ancestor queries can be passed to KSLoadTrees and matched again. All
 * queries run on the shared dbConnection field, which ExportToCSVfile closes when it finishes.
 * Apart from cancellation, which is rethrown, the summary and drill-down methods log errors and
 * return nothing or an empty list instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SQLite;
using System.IO;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;
using DatabaseCore;
using System.Text;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using AlnoTro.Logging;

namespace DatabaseCore
{
    public partial class DBManager
    {
        /// <summary>
        /// Replaces the whole summary table. Kits are loaded first, then the delete and every
        /// insert run inside the one callback passed to RunInTransactionGatedAsync. Failures other
        /// than cancellation are only logged, so the returned task completes normally and a caller
        /// cannot tell from it whether the rebuild succeeded.
        /// </summary>
        public async Task RebuildAllKitSummaries()
        {
            try
            {
                // Kits are loaded before the callback starts, so the counts written are whatever
                // KSLoadKits returns at that moment; the callback itself only deletes and inserts.
                var kits = await KSLoadKits();

                await RunInTransactionGatedAsync(db =>
                {
                    // Clear all existing summaries
                    db.Execute("DELETE FROM DNA_KitSummary");

                    // Rebuild for each kit
                    var lastUpdated = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    // Every row gets the same lastUpdated text, taken once in local time as
                    // yyyy-MM-dd HH:mm:ss, so all rows of one rebuild carry an identical
                    // LastUpdated value.
                    foreach (KSKit kit in kits)
                    {
                        // Sanitize names for SQL (double up single quotes)
                        var companySanitized = (kit.Company ?? "").Replace("'", "''");
                        // A kit name such as O'Neil becomes O''Neil, which SQLite reads back as
                        // O'Neil inside the single-quoted literal. A null field is written as an
                        // empty string, not as SQL NULL.
                        var kitIdSanitized = (kit.KitIdentifier ?? "").Replace("'", "''");
                        var kitNameSanitized = (kit.KitName ?? "").Replace("'", "''");

                        // With INSERT OR REPLACE, if two kits collide on a unique key of
                        // DNA_KitSummary, the later kit in the list overwrites the earlier row
                        // instead of failing the rebuild. The counts are interpolated as bare
                        // numbers, without quotes.
                        var sql = $@"INSERT OR REPLACE INTO DNA_KitSummary
                            (Company, KitIdentifier, KitName, MatchCount, ICWCount, ChromosomeCount, SurnameCount, AncestorCount, TreeCount, LastUpdated)
                            VALUES ('{companySanitized}', '{kitIdSanitized}', '{kitNameSanitized}', {kit.MatchCount}, {kit.ICWCount}, {kit.ChromosomeCount}, {kit.SurnameCount}, {kit.AncestorCount}, {kit.TreeCount}, '{lastUpdated}')";

                        db.Execute(sql);
                    }
                });
            }
            catch (OperationCanceledException)
            {
                // Let cancellation propagate - it's a legitimate control-flow signal
                throw;
            }
            catch (Exception ex)
            {
                // The exception is logged under the Database area and swallowed, so the method
                // still completes normally.
                AlnoTro.Logging.AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Database, "Error rebuilding kit summaries");
            }
        }

        /// <summary>
        /// WHERE-clause fragment that excludes placeholder / non-identifying
        /// given names: empty, a literal '?', or PRIVATE / LIVING / UNKNOWN,
        /// optionally wrapped in '&lt;...&gt;' tags.
        /// </summary>
        private static string PersonNameFilter(string givenCol) =>
            $" and trim(coalesce({givenCol},'')) <> '' and trim({givenCol}) <> '?' and " +
            $"replace(replace(replace(replace(upper(trim({givenCol})),'&LT;',''),'&GT;',''),'<',''),'>','') " +
            $"not in ('PRIVATE','LIVING','UNKNOWN')";

        /// <summary>
        /// Upper-cases a given-name expression and strips periods, so 'j.r.' and 'JR' both become
        /// JR. It serves as a GROUP BY key and, in KSLoadTrees, is applied to both sides of the
        /// comparison, so names found by the grouping queries match again.
        /// </summary>
        private static string NormGiven(string col) => $"replace(upper({col}),'.','')";
        /// <summary>
        /// Upper-cases a surname expression and removes apostrophes; the '''' in the SQL is a
        /// one-quote literal. As a result, O'Brien and OBRIEN fall into the same group.
        /// </summary>
        private static string NormSurname(string col) => $"replace(upper({col}),'''','')";

        /// <summary>
        /// Null-safe equality between a date column and an optional value:
        /// IS NULL for an absent value, otherwise a plain string comparison.
        /// </summary>
        private static string DateEq(string col, string val, bool isNull) =>
            isNull ? $"{col} IS NULL" : $"{col} = '{EscapeSqlString(val)}'";

        /// <summary>
        /// Lists the surnames found in the trees of one kit's matches, one row per surname compared
        /// case-insensitively. NameCount counts the distinct upper-cased given names and TreeCount
        /// the distinct trees under that surname, and rows are ordered by NameCount and then
        /// TreeCount, both descending. The Surname value shown is taken from one of the group's
        /// rows, so its capitalisation is that row's.
        /// </summary>
        public async Task<List<KSSurname>> KSLoadSurnames(string Company, string KitIdentifier)
        {
            try
            {
                string sql;
                // Company must equal one of the case labels exactly. Any other value, including
                // null, falls through to the empty list returned at the end.
                switch (Company)
                {
                    case "Ancestry":
                        // The test ifnull(Surname,' ') > ' ' drops NULL and empty surnames: NULL
                        // becomes ' ', which is not greater than ' ', and '' sorts below ' '.
                        // PersonNameFilter is appended straight after the kit condition because
                        // its text begins with ' and '.
                        sql = $"select t.Surname, count(distinct upper(t.Given)) as NameCount, count(distinct m.matchTreeId) as TreeCount " +
                              $" from Ancestry_matchGroups m " +
                              $" join Ancestry_matchTrees t on t.matchid = m.matchGuid " +
                              $" where ifnull(t.Surname, ' ') > ' ' and m.testguid = '{EscapeSqlString(KitIdentifier)}'" +
                              $"{PersonNameFilter("t.Given")}" +
                              $" group by upper(t.Surname) " +
                              $"ORDER BY NameCount DESC, TreeCount DESC";

                        return await dbConnection.QueryAsync<KSSurname>(sql);
                    case "FTDNA":
                        // FTDNA trees are reached through DGTree rows whose matchID is the match
                        // kit eKit2, with the people taken from DGIndividual; ekit1 is the kit
                        // being summarised.
                        sql = $"select di.surname as Surname, count(distinct upper(di.given)) as NameCount, count(distinct dt.id) as TreeCount " +
                              $"from FTDNA_Matches2 fm " +
                              $"inner join DGTree dt on dt.matchID = fm.eKit2 " +
                              $"inner join DGIndividual di on di.treeid = dt.id " +
                              $"where ifnull(di.surname, ' ') > ' ' and fm.ekit1 = '{EscapeSqlString(KitIdentifier)}'" +
                              $"{PersonNameFilter("di.given")}" +
                              $" group by upper(di.surname) " +
                              $"ORDER BY NameCount DESC, TreeCount DESC";

                        return await dbConnection.QueryAsync<KSSurname>(sql);
                    case "MyHeritage":
                        // MyHeritage links a match to its tree by URL (tree_url = treeurl), then
                        // to the tree's ancestors by tree id. testid selects the kit.
                        sql = $"select a.surname as Surname, count(distinct upper(a.given)) as NameCount, count(distinct t.id) as TreeCount " +
                              $" from MH_Match m" +
                              $" INNER JOIN MH_Tree t on m.tree_url = t.treeurl" +
                              $" INNER JOIN MH_Ancestors a on t.id = a.treeid" +
                              $" where ifnull(a.surname, ' ') > ' ' and m.testid = '{EscapeSqlString(KitIdentifier)}'" +
                              $"{PersonNameFilter("a.given")}" +
                              $" group by upper(a.surname) " +
                              $"ORDER BY NameCount DESC, TreeCount DESC";

                        return await dbConnection.QueryAsync<KSSurname>(sql);
                    // Because these are inner joins, a Gedmatch match contributes nothing unless
                    // its GM_Kit row has a WTNameID with a WikiTree tree in DGTree.
                    case "Gedmatch":
                        // GM surnames now come from the WikiTree tree the matcher
                        // reads (DGTree matchID = GM_Kit.WTNameID, Source 'WikiTree').
                        sql = $"select di.surname as Surname, count(distinct upper(di.given)) as NameCount, count(distinct dt.Id) as TreeCount " +
                              $"from GM_Match m " +
                              $"inner join GM_Kit k on k.kit_num = m.kitb " +
                              $"inner join DGTree dt on dt.matchID = k.WTNameID and dt.source = 'WikiTree' " +
                              $"inner join DGIndividual di on di.treeid = dt.Id and di.source = 'WikiTree' " +
                              $"where ifnull(di.surname, ' ') > ' ' and m.kita = '{EscapeSqlString(KitIdentifier)}'" +
                              $"{PersonNameFilter("di.given")}" +
                              $" group by upper(di.surname) " +
                              $"ORDER BY NameCount DESC, TreeCount DESC";

                        return await dbConnection.QueryAsync<KSSurname>(sql);
                    default:
                        break;
                }
            }
            catch (OperationCanceledException)
            {
                // Let cancellation propagate - it's a legitimate control-flow signal
                throw;
            }
            catch (Exception ex)
            {
                // The error is logged with the exception message, and control falls through to the
                // empty list, so callers see no rows rather than an exception.
                AlnoTro.Logging.AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Database, ex.Message, "DatabaseOperation");
            }
            // Reached for an unknown company or after a logged error. The result is an empty list,
            // never null.
            return new List<KSSurname>();
        }

        /// <summary>
        /// Lists the distinct people with one surname in a kit's match trees. The surname test
        /// compares the upper-cased column with the upper-cased argument, whose single quotes are
        /// doubled inline; a null Surname throws inside the try, is logged, and yields an empty
        /// list. Rows are grouped by normalised given name and surname plus the exact birth and
        /// death date strings, so J.R. and JR merge while different date spellings stay apart.
        /// Places are not part of the key, so each row's places come from one member of its group.
        /// </summary>
        public async Task<List<KSName>> KSLoadNames(string Company, string KitIdentifier, string Surname)
        {
            try
            {
                string sql;
                switch (Company)
                {
                    case "Ancestry":
                        // TreeCount counts the distinct match trees that hold this person, and
                        // TreeLink is the smallest tree id among them, giving one tree to open.
                        sql = $"select t.BirthPlace, t.DeathPlace, t.BirthDate, t.DeathDate, t.birthdt1 as BirthDT, t.DeathDate as DeathDT, t.Given as Name, " +
                              $"t.Surname, count(distinct m.matchTreeId) as TreeCount, min(m.matchTreeId) as TreeLink " +
                              $" from Ancestry_matchGroups m join Ancestry_matchTrees t on t.matchid = m.matchGuid where m.testguid = '{EscapeSqlString(KitIdentifier)}' and upper(t.Surname) = '{Surname.ToUpper().Replace("'", "''")}' " +
                              $"{PersonNameFilter("t.Given")}" +
                              $" group by {NormGiven("t.Given")}, {NormSurname("t.Surname")}, t.BirthDate, t.DeathDate";
                        return await dbConnection.QueryAsync<KSName>(sql);
                    case "FTDNA":
                        // TreeCount counts distinct DGTree ids, while TreeLink is the smallest
                        // dt.treeid, a different column of the same tree rows.
                        sql = $"select di.birthplace as BirthPlace, di.deathplace as DeathPlace, di.birthdate as BirthDate, di.deathdate as DeathDate, di.given as Name, " +
                              $"di.surname as Surname, count(distinct dt.id) as TreeCount, min(dt.treeid) as TreeLink  " +
                              $"from FTDNA_Matches2 fm " +
                              $"inner join DGTree dt on dt.matchID = fm.eKit2 " +
                              $"inner join DGIndividual di on di.treeid = dt.id where fm.ekit1 = '{EscapeSqlString(KitIdentifier)}' and upper(di.surname) = '{Surname.ToUpper().Replace("'", "''")}'" +
                              $"{PersonNameFilter("di.given")}" +
                              $" group by {NormGiven("di.given")}, {NormSurname("di.surname")}, di.birthdate, di.deathdate";

                        return await dbConnection.QueryAsync<KSName>(sql);
                    case "MyHeritage":
                        // Here TreeCount counts distinct a.TreeId values, and TreeLink is the
                        // lexicographically smallest tree URL, since MyHeritage trees are
                        // addressed by URL.
                        sql = $"select a.birthplace as BirthPlace, a.deathplace as DeathPlace, a.birthdate as BirthDate, a.deathdate as DeathDate, a.given as Name, " +
                              $"a.surname as Surname, count(distinct a.TreeId) as TreeCount, min(t.treeurl) as TreeLink  " +
                              $" from MH_Match m" +
                              $" INNER JOIN MH_Tree t on m.tree_url = t.treeurl" +
                              $" INNER JOIN MH_Ancestors a on t.id = a.treeid where m.testid = '{EscapeSqlString(KitIdentifier)}' and upper(a.surname) = '{Surname.ToUpper().Replace("'", "''")}' " +
                              $"{PersonNameFilter("a.given")}" +
                              $" group by {NormGiven("a.given")}, {NormSurname("a.surname")}, a.birthdate, a.deathdate";

                        return await dbConnection.QueryAsync<KSName>(sql);
                    case "Gedmatch":
                        // GM ancestors now come from the WikiTree tree (DGTree
                        // matchID = GM_Kit.WTNameID, Source 'WikiTree').
                        sql = $"select di.birthplace as BirthPlace, di.deathplace as DeathPlace, di.birthdate as BirthDate, di.deathdate as DeathDate, di.given as Name, " +
                              $"di.surname as Surname, count(distinct dt.Id) as TreeCount, min(dt.treeid) as TreeLink " +
                              $"from GM_Match m " +
                              $"inner join GM_Kit k on k.kit_num = m.kitb " +
                              $"inner join DGTree dt on dt.matchID = k.WTNameID and dt.source = 'WikiTree' " +
                              $"inner join DGIndividual di on di.treeid = dt.Id and di.source = 'WikiTree' where m.kita = '{EscapeSqlString(KitIdentifier)}' and upper(di.surname) = '{Surname.ToUpper().Replace("'", "''")}'" +
                              $"{PersonNameFilter("di.given")}" +
                              $" group by {NormGiven("di.given")}, {NormSurname("di.surname")}, di.birthdate, di.deathdate";

                        return await dbConnection.QueryAsync<KSName>(sql);
                    default:
                        break;
                }
            }
            catch (OperationCanceledException)
            {
                // Let cancellation propagate - it's a legitimate control-flow signal
                throw;
            }
            catch (Exception ex)
            {
                AlnoTro.Logging.AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Database, ex.Message, "DatabaseOperation");
            }
            return new List<KSName>();
        }

        /// <summary>
        /// Lists every distinct person across all surnames in one kit's match trees, with the same
        /// columns as KSLoadNames. The grouping key adds birth and death place to the normalised
        /// names and dates, so a person recorded with two spellings of a place yields two rows,
        /// each with its own TreeCount. KSLoadTrees ignores places, so either of those rows finds
        /// the trees of both.
        /// </summary>
        public async Task<List<KSName>> KSLoadAncestors(string Company, string KitIdentifier)
        {
            try
            {
                string sql;
                switch (Company)
                {
                    case "Ancestry":
                        // an ancestor is identified by first + surname + birth and death date + place.
                        sql = $"select t.BirthPlace, t.DeathPlace, t.BirthDate, t.DeathDate, t.Given as Name, " +
                              $"t.Surname, count(distinct m.matchTreeId) as TreeCount, min(m.matchTreeId) as TreeLink " +
                              $" from Ancestry_matchGroups m join Ancestry_matchTrees t on t.matchid = m.matchGuid where m.testguid = '{EscapeSqlString(KitIdentifier)}'" +
                              $"{PersonNameFilter("t.Given")}" +
                              $" group by {NormGiven("t.Given")}, {NormSurname("t.Surname")}, t.BirthDate, t.DeathDate, t.BirthPlace, t.DeathPlace";
                        return await dbConnection.QueryAsync<KSName>(sql);
                    case "FTDNA":
                        // NULL or blank surnames are dropped by the ifnull test before grouping,
                        // the same rule KSLoadSurnames uses.
                        sql = $"select di.birthplace as BirthPlace, di.deathplace as DeathPlace, di.birthdate as BirthDate, di.deathdate as DeathDate, di.given as Name, " +
                              $"di.surname as Surname, count(distinct dt.id) as TreeCount, min(dt.treeid) as TreeLink  " +
                              $"from FTDNA_Matches2 fm " +
                              $"inner join DGTree dt on dt.matchID = fm.eKit2 " +
                              $"inner join DGIndividual di on di.treeid = dt.id where ifnull(di.surname, ' ') > ' ' and fm.ekit1 = '{EscapeSqlString(KitIdentifier)}'" +
                              $"{PersonNameFilter("di.given")}" +
                              $" group by {NormGiven("di.given")}, {NormSurname("di.surname")}, di.birthdate, di.deathdate, di.birthplace, di.deathplace";

                        return await dbConnection.QueryAsync<KSName>(sql);
                    case "MyHeritage":
                        sql = $"select a.birthplace as BirthPlace, a.deathplace as DeathPlace, a.birthdate as BirthDate, a.deathdate as DeathDate, a.given as Name, " +
                              $"a.surname as Surname, count(distinct a.TreeId) as TreeCount, min(t.treeurl) as TreeLink  " +
                              $" from MH_Match m" +
                              $" INNER JOIN MH_Tree t on m.tree_url = t.treeurl" +
                              $" INNER JOIN MH_Ancestors a on t.id = a.treeid where ifnull(a.surname, ' ') > ' ' and m.testid = '{EscapeSqlString(KitIdentifier)}'" +
                              $"{PersonNameFilter("a.given")}" +
                              $" group by {NormGiven("a.given")}, {NormSurname("a.surname")}, a.birthdate, a.deathdate, a.birthplace, a.deathplace";

                        return await dbConnection.QueryAsync<KSName>(sql);
                    case "Gedmatch":
                        // GM ancestors now come from the WikiTree tree (DGTree
                        // matchID = GM_Kit.WTNameID, Source 'WikiTree').
                        sql = $"select di.birthplace as BirthPlace, di.deathplace as DeathPlace, di.birthdate as BirthDate, di.deathdate as DeathDate, di.given as Name, " +
                              $"di.surname as Surname, count(distinct dt.Id) as TreeCount, min(dt.treeid) as TreeLink " +
                              $"from GM_Match m " +
                              $"inner join GM_Kit k on k.kit_num = m.kitb " +
                              $"inner join DGTree dt on dt.matchID = k.WTNameID and dt.source = 'WikiTree' " +
                              $"inner join DGIndividual di on di.treeid = dt.Id and di.source = 'WikiTree' where ifnull(di.surname, ' ') > ' ' and m.kita = '{EscapeSqlString(KitIdentifier)}'" +
                              $"{PersonNameFilter("di.given")}" +
                              $" group by {NormGiven("di.given")}, {NormSurname("di.surname")}, di.birthdate, di.deathdate, di.birthplace, di.deathplace";

                        return await dbConnection.QueryAsync<KSName>(sql);
                    default:
                        break;
                }
            }
            catch (OperationCanceledException)
            {
                // Let cancellation propagate - it's a legitimate control-flow signal
                throw;
            }
            catch (Exception ex)
            {
                AlnoTro.Logging.AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Database, ex.Message, "DatabaseOperation");
            }
            return new List<KSName>();
        }

        /// <summary>
        /// Finds the match trees that contain the person described by ksName, one row per tree,
        /// ordered by NodeCount largest first. Given name and surname are compared after the same
        /// NormGiven/NormSurname folding, applied to both column and literal. Birth and death dates
        /// must equal the ksName strings exactly, or be NULL when the ksName date is null. cM is
        /// the shared centimorgan value formatted to one decimal by printf; for example, 42.567
        /// becomes 42.6.
        /// </summary>
        public async Task<List<KSTree>> KSLoadTrees(string Company, string KitIdentifier, KSName ksName)
        {
            try
            {
                string birthDate = string.Empty;
                string deathDate = string.Empty;
                string name = string.Empty;
                string surname = string.Empty;
                // Null fields become empty strings so they can be escaped and embedded. The dates
                // keep their null state separately below, because comparing with '' and testing IS
                // NULL select different rows.
                if (ksName != null)
                {
                    if (ksName.BirthDate != null)
                        birthDate = ksName.BirthDate;
                    if (ksName.DeathDate != null)
                        deathDate = ksName.DeathDate;
                    if (ksName.Name != null)
                        name = ksName.Name;
                    if (ksName.Surname != null)
                        surname = ksName.Surname;
                }
                // A null ksName sets both flags, so the query looks for individuals with an empty
                // given name and surname and no birth or death date.
                bool birthIsNull = (ksName?.BirthDate == null);
                bool deathIsNull = (ksName?.DeathDate == null);

                string sql;
                switch (Company)
                {
                    case "Ancestry":
                        // MatchName prefers the name from the left-joined Ancestry_MatchProfile
                        // and falls back to matchTestDisplayName when no profile row exists.
                        // MatchLink is a compare-page URL built from the test and match GUIDs.
                        // Grouping by matchTreeId with both GUIDs gives one row per match tree.
                        sql = $"select printf('%.1f', sharedCentimorgans) as cM, 'Ancestor: ' || ifnull(t.Given,' ') || ' ' || ifnull(t.Surname,' ') as TreeName, " +
                              $"'Match: ' || ifnull(coalesce(mp.matchName, m.matchTestDisplayName), ' ') as MatchName, count(distinct t.Id) as NodeCount, 'https://www.ancestry.com/discoveryui-matches/compare/' || m.testGuid || '/with/' || m.matchGuid as MatchLink, " +
                              $"m.matchTreeId as TreeLink from Ancestry_matchGroups m join Ancestry_matchTrees t on t.matchid = m.matchGuid " +
                              $"left join Ancestry_MatchProfile mp on mp.matchGuid = m.matchGuid where m.testguid = '{EscapeSqlString(KitIdentifier)}' and {NormSurname("t.Surname")} = {NormSurname($"'{EscapeSqlString(surname)}'")} and {NormGiven("t.Given")} = {NormGiven($"'{EscapeSqlString(name)}'")} " +
                              $"and {DateEq("t.Birthdate", birthDate, birthIsNull)} and {DateEq("t.Deathdate", deathDate, deathIsNull)} group by m.matchTreeId, m.testGuid, m.matchGuid order by count(distinct t.Id) desc";

                        return await dbConnection.QueryAsync<KSTree>(sql);
                    case "FTDNA":
                        // FTDNA rows have no match page, so MatchLink is an empty string. Each row
                        // is one tree of one match, grouped by eKit2 and dt.id.
                        sql = $"select printf('%.1f', fm.totalCM) as cM, 'Ancestor: ' || ifnull(di.given,' ') || ' ' || ifnull(di.surname,' ') as TreeName, " +
                              $"'Match: ' || ifnull(fm.Name, ' ') as MatchName, count(distinct di.Id) as NodeCount, dt.treeurl as TreeLink, '' as MatchLink " +
                              $"from FTDNA_Matches2 fm join DGTree dt on dt.matchID = fm.eKit2 join DGIndividual di on di.treeid = dt.id where fm.eKit1 = '{EscapeSqlString(KitIdentifier)}' " +
                              $"and {NormSurname("di.surname")} = {NormSurname($"'{EscapeSqlString(surname)}'")} and {NormGiven("di.given")} = {NormGiven($"'{EscapeSqlString(name)}'")} and {DateEq("di.birthdate", birthDate, birthIsNull)} " +
                              $"and {DateEq("di.deathdate", deathDate, deathIsNull)} group by fm.eKit2, dt.id order by count(distinct di.Id) desc";

                        return await dbConnection.QueryAsync<KSTree>(sql);
                    // Rows are grouped by match guid and tree URL, so a match whose tree holds the
                    // person several times appears once, with a higher NodeCount.
                    case "MyHeritage":
                        // Use the row's own m.match_detail_url as the match link.
                        sql = $"select printf('%.1f', m.totalCM) as cM, 'Ancestor: ' || ifnull(a.given,' ') || ' ' || ifnull(a.surname,' ') as TreeName, " +
                              $"'Match: ' || ifnull(m.name, ' ') as MatchName, count(distinct a.Id) as NodeCount, ifnull(m.match_detail_url, '') as MatchLink, t.treeurl as TreeLink from MH_Match m " +
                              $"inner join MH_Tree t on m.tree_url = t.treeurl inner join MH_Ancestors a on a.treeid = t.Id where m.testid = '{EscapeSqlString(KitIdentifier)}' " +
                              $"and {NormSurname("a.surname")} = {NormSurname($"'{EscapeSqlString(surname)}'")} and {NormGiven("a.given")} = {NormGiven($"'{EscapeSqlString(name)}'")} and {DateEq("a.birthdate", birthDate, birthIsNull)} " +
                              $"and {DateEq("a.deathdate", deathDate, deathIsNull)} group by m.guid, t.treeurl order by count(distinct a.Id) desc";

                        return await dbConnection.QueryAsync<KSTree>(sql);
                    case "Gedmatch":
                        // MatchName falls back to the match kit number when GM_Kit.name is empty
                        // or NULL, since nullif turns '' into NULL. MatchLink opens the WikiTree
                        // page for dt.matchID, which the join makes equal to the kit's WTNameID.
                        sql = $"select printf('%.1f', m.shared) as cM, 'Ancestor: ' || ifnull(di.given,' ') || ' ' || ifnull(di.surname,' ') as TreeName, " +
                              $"'Match: ' || ifnull(nullif(k.name,''), m.kitb) as MatchName, count(distinct di.Id) as NodeCount, " +
                              $"('https://www.wikitree.com/wiki/' || dt.matchID) as MatchLink, dt.treeurl as TreeLink " +
                              $"from GM_Match m inner join GM_Kit k on k.kit_num = m.kitb inner join DGTree dt on dt.matchID = k.WTNameID and dt.source = 'WikiTree' inner join DGIndividual di on di.treeid = dt.Id and di.source = 'WikiTree' " +
                              $"where m.kita = '{EscapeSqlString(KitIdentifier)}' and {NormSurname("di.surname")} = {NormSurname($"'{EscapeSqlString(surname)}'")} and {NormGiven("di.given")} = {NormGiven($"'{EscapeSqlString(name)}'")} " +
                              $"and {DateEq("di.birthdate", birthDate, birthIsNull)} and {DateEq("di.deathdate", deathDate, deathIsNull)} " +
                              $"group by m.kitb, dt.Id order by count(distinct di.Id) desc";

                        return await dbConnection.QueryAsync<KSTree>(sql);
                    default:
                        break;
                }
            }
            catch (OperationCanceledException)
            {
                // Let cancellation propagate - it's a legitimate control-flow signal
                throw;
            }
            catch (Exception ex)
            {
                AlnoTro.Logging.AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Database, ex.Message, "DatabaseOperation");
            }
            return new List<KSTree>();
        }

        public async Task GetAncestrySyncingData()
        {
        }

        public void ClearMeAnd23Data()
        {
        }

        public void ClearFTDNAData()
        {
        }

        public async Task GetFTDNASyncingData()
        {
        }

        /// <summary>
        /// Exports data to a CSV file based on the provided SQL query.
        /// </summary>
        /// <typeparam name="T">The type of objects to export.</typeparam>
        /// <param name="fileOut">The output file path.</param>
        /// <param name="sqlQuery">The SQL query to execute.</param>
        /// <param name="token">The cancellation token to observe.</param>
        public async Task ExportToCSVfile<T>(string fileOut, string sqlQuery, CancellationToken token) where T : new()
        {
            // Reflection over T supplies the column names for the header row written below.
            TypeInfo ti = typeof(T).GetTypeInfo();
            try
            {
                // Awaited before the output file is created, so a failure here leaves any existing
                // file at fileOut untouched.
                await ResetDB();

                // FileMode.Create overwrites any existing file. The stream has no using of its
                // own, but disposing the StreamWriter closes it.
                FileStream stream = new FileStream(fileOut, FileMode.Create);
                using (StreamWriter sw = new StreamWriter(stream, Encoding.UTF8))
                {
                    var columns = ti.DeclaredProperties;
                    // first becomes true once any column has been written, so a comma precedes
                    // every column except the first: properties A, B and C give A,B,C.
                    bool first = false;
                    foreach (var col in columns)
                    {
                        if (first)
                        {
                            sw.Write(",");
                        }

                        // Only the header is renamed here: a property called pprivate gets the
                        // column name private, while its values are written as usual.
                        if (col.Name == "pprivate")
                        {
                            sw.Write("private");
                        }
                        else
                        {
                            sw.Write(col.Name);
                        }
                        first = true;
                    }
                    sw.WriteLine();

                    // Execute query and retrieve results
                    dynamic queryResult = await dbConnection.DeferredQueryAsync<T>(sqlQuery);

                    // Iterate over query results and write to CSV
                    foreach (T row in queryResult)
                    {
                        // Cancellation is checked once per row, so a cancelled export stops
                        // between rows and leaves a partly written file, which the using block
                        // still closes. The OperationCanceledException is then rethrown below.
                        token.ThrowIfCancellationRequested();
                        // Yielding once per row hands control back to the caller's context between
                        // rows, at the cost of one continuation per row.
                        await Task.Yield();
                        // Reset for each row so the first field of every line has no leading
                        // comma.
                        first = false;
                        foreach (PropertyInfo pi in row.GetType().GetRuntimeProperties())
                        {
                            var value = pi.GetValue(row, null);
                            if (first)
                            {
                                sw.Write(",");
                            }
                            if (value != null)
                            {
                                string val = value.ToString();
                                // Quotes are stripped and CR/LF turned into spaces so a value
                                // never breaks its row. Only values containing a comma are wrapped
                                // in quotes; for example, Smith, "Jr" is written as "Smith, Jr".
                                if (val.Contains(','))
                                {
                                    sw.Write("\"" + val.Replace("\"", "").Replace("\r", " ").Replace("\n", " ") + "\"");
                                }
                                else
                                {
                                    sw.Write(val.Replace("\"", "").Replace("\r", " ").Replace("\n", " "));
                                }
                            }
                            else
                            {
                                // A null property writes nothing, leaving an empty field between
                                // its commas.
                                sw.Write(string.Empty);
                            }
                            first = true;
                        }
                        sw.WriteLine();
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Let cancellation propagate - it's a legitimate control-flow signal
                throw;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // The connection is closed on success, cancellation and failure alike. Any error
                // from closing is swallowed so it cannot replace an exception that is already
                // propagating.
                try { await dbConnection.CloseAsync(); } catch { /* finally-block cleanup; suppress */ }
            }
        }

        /// <summary>
        /// Updates progress tracking with progress percentage and status.
        /// </summary>
        /// <param name="token">The cancellation token to observe.</param>
        private async Task UpdateProgress(CancellationToken token, IProgress<int> progressReport, int cnt, int total, string Status)
        {
            // Throws before anything is reported if cancellation has been requested.
            token.ThrowIfCancellationRequested();
            // Progress is reported in tenths of a percent, 0 to 1000 as cnt runs from 0 to total:
            // cnt 25 of total 200 gives 1000 × 0.125 = 125. The arithmetic is done in double, so
            // 1000 × cnt cannot overflow int before the cast.
            int progress = (int)(1000d * (double)cnt / (double)total);
            progressReport.Report(progress);
            // Yields after each report, giving the caller's context a turn between steps.
            await Task.Yield();
        }

        /// <summary>
        /// This and the SP loaders that follow, except SP23Relative, return a whole table, or the
        /// rows of one company for DNA_Kits, mapped onto the matching entity type with no ordering
        /// and fully loaded into a list.
        /// </summary>
        public async Task<List<Ancestry_Kit>> SPAncKit()
        {
            var sql = "select * from Ancestry_Kit";
            return await dbConnection.QueryAsync<Ancestry_Kit>(sql);
        }

        public async Task<List<Ancestry_Profiles>> SPAncProfiles()
        {
            var sql = "select * from Ancestry_Profiles";
            return await dbConnection.QueryAsync<Ancestry_Profiles>(sql);
        }

        public async Task<List<Ancestry_ICW>> SPAncICW()
        {
            var sql = "select * from Ancestry_ICW";
            return await dbConnection.QueryAsync<Ancestry_ICW>(sql);
        }

        public async Task<List<Ancestry_matchDetail>> SPAncDetail()
        {
            var sql = "select * from Ancestry_matchDetail";
            return await dbConnection.QueryAsync<Ancestry_matchDetail>(sql);
        }

        public async Task<List<Ancestry_matchGroups>> SPAncGroups()
        {
            var sql = "select * from Ancestry_matchGroups";
            return await dbConnection.QueryAsync<Ancestry_matchGroups>(sql);
        }

        public async Task<List<Ancestry_matchTrees>> SPAncTrees()
        {
            var sql = "select * from Ancestry_matchTrees";
            return await dbConnection.QueryAsync<Ancestry_matchTrees>(sql);
        }

        /// <summary>
        /// DNA_Kits holds kits for several companies; this reader keeps only the rows whose company
        /// equals 'FTDNA'.
        /// </summary>
        public async Task<List<DNA_Kits>> SPFTDNADNAKit()
        {
            var sql = "select * from DNA_Kits where company = 'FTDNA'";
            return await dbConnection.QueryAsync<DNA_Kits>(sql);
        }

        public async Task<List<FTDNA_Kit>> SPFTDNAKit()
        {
            var sql = "select * from FTDNA_Kit";
            return await dbConnection.QueryAsync<FTDNA_Kit>(sql);
        }

        public async Task<List<FTDNA_Chromo>> SPFTDNAChromo()
        {
            var sql = "select * from FTDNA_Chromo";
            return await dbConnection.QueryAsync<FTDNA_Chromo>(sql);
        }

        /// <summary>
        /// Reads FTDNA_Matches, a different table from the FTDNA_Matches2 that the drill-down
        /// queries join.
        /// </summary>
        public async Task<List<FTDNA_Matches>> SPFTDNAMatch()
        {
            var sql = "select * from FTDNA_Matches";
            return await dbConnection.QueryAsync<FTDNA_Matches>(sql);
        }

        public async Task<List<FTDNA_Tree>> SPFTDNATree()
        {
            var sql = "select * from FTDNA_Tree";
            return await dbConnection.QueryAsync<FTDNA_Tree>(sql);
        }

        public async Task<List<FTDNA_ICW>> SPFTDNAICW()
        {
            var sql = "select * from FTDNA_ICW";
            return await dbConnection.QueryAsync<FTDNA_ICW>(sql);
        }

        public async Task<List<MeAnd23W_Kit>> SP23Kit()
        {
            var sql = "select * from MeAnd23W_Kit";
            return await dbConnection.QueryAsync<MeAnd23W_Kit>(sql);
        }

        /// <summary>
        /// Uses the company label '23andMe', which must equal the stored company text for a row to
        /// be returned.
        /// </summary>
        public async Task<List<DNA_Kits>> SP23DNAKit()
        {
            var sql = "select * from DNA_Kits where company = '23andMe'";
            return await dbConnection.QueryAsync<DNA_Kits>(sql);
        }

        public async Task<List<MeAnd23W_Matches>> SP23Match()
        {
            var sql = "select * from MeAnd23W_Matches";
            return await dbConnection.QueryAsync<MeAnd23W_Matches>(sql);
        }

        public async Task<List<MeAnd23W_Profiles>> SP23Profile()
        {
            var sql = "select * from MeAnd23W_Profiles";
            return await dbConnection.QueryAsync<MeAnd23W_Profiles>(sql);
        }

        /// <summary>
        /// Unlike the other loaders, this one binds the profile id as a ? parameter instead of
        /// embedding it in the SQL. DNAShared is cast to REAL for ordering so values sort
        /// numerically, for example 10 above 9.5, where text ordering would put '9.5' first.
        /// </summary>
        public async Task<List<MeAnd23W_Relatives>> SP23Relative(string psid)
        {
            if (string.IsNullOrEmpty(psid))
            {
                throw new ArgumentException("SP23Relative requires a profile id; an empty one would return every profile's matches.", nameof(psid));
            }
            return await dbConnection.QueryAsync<MeAnd23W_Relatives>(
                "select * from MeAnd23W_Relatives where psid = ? order by CAST(DNAShared AS REAL) desc", psid);
        }

        public async Task<List<MeAnd23W_Shares>> SP23Share()
        {
            var sql = "select * from MeAnd23W_Shares";
            return await dbConnection.QueryAsync<MeAnd23W_Shares>(sql);
        }

        public async Task<List<MeAnd23W_Haplo>> SP23Haplo()
        {
            var sql = "select * from MeAnd23W_Haplo";
            return await dbConnection.QueryAsync<MeAnd23W_Haplo>(sql);
        }

        public async Task<List<MeAnd23W_FIANew>> SP23FIA()
        {
            var sql = "select * from MeAnd23W_FIANew";
            return await dbConnection.QueryAsync<MeAnd23W_FIANew>(sql);
        }

        public async Task<List<GM_Kit>> SPGMKit()
        {
            var sql = "select * from GM_Kit";
            return await dbConnection.QueryAsync<GM_Kit>(sql);
        }

        /// <summary>
        /// Gedmatch kits are selected from DNA_Kits by the company label 'Gedmatch', the same label
        /// KSLoadSurnames and the other drill-down methods switch on.
        /// </summary>
        public async Task<List<DNA_Kits>> SPGMDNAKit()
        {
            var sql = "select * from DNA_Kits where company = 'Gedmatch'";
            return await dbConnection.QueryAsync<DNA_Kits>(sql);
        }

        public async Task<List<GM_Match>> SPGMMatch()
        {
            var sql = "select * from GM_Match";
            return await dbConnection.QueryAsync<GM_Match>(sql);
        }

        public async Task<List<GM_ICW>> SPGMICW()
        {
            var sql = "select * from GM_ICW";
            return await dbConnection.QueryAsync<GM_ICW>(sql);
        }

        /// <summary>
        /// Returns every GM_Segment row unfiltered. The list is fully materialised, so the whole
        /// segment table is held in memory at once.
        /// </summary>
        public async Task<List<GM_Segment>> SPGMChromo()
        {
            var sql = "select * from GM_Segment";
            return await dbConnection.QueryAsync<GM_Segment>(sql);
        }
    }
}
