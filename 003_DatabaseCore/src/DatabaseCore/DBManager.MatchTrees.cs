using System;
using System.Collections.Generic;
using SQLite;
using System.Linq;
using System.Threading.Tasks;
using AlnoTro.Logging;

namespace DatabaseCore
{
    public partial class DBManager
    {
        /// <summary>
        /// Only the Ancestry branch upper-cases kitGuid. FTDNA and MyHeritage compare it as passed.
        /// A null or unknown company returns an empty list. Exceptions are not caught here, unlike
        /// the query methods below.
        /// </summary>
        public async Task<List<String>> GetMatchGuidsWithTreeDataForKit(string kitGuid, string company)
        {
            var guids = new List<string>();

            if (string.Equals(company, "Ancestry", StringComparison.OrdinalIgnoreCase))
            {
                var rows = await dbConnection.QueryAsync<Ancestry_matchTrees>(
                    "SELECT DISTINCT t.matchid FROM Ancestry_matchTrees t " +
                    "INNER JOIN Ancestry_matchGroups g ON t.matchid = g.matchGuid " +
                    "WHERE g.testguid = ?", kitGuid.ToUpper());
                // NULL or empty match ids are dropped from the result.
                guids.AddRange(rows.Select(x => x.matchid ?? "").Where(x => !string.IsNullOrEmpty(x)));
            }
            else if (string.Equals(company, "FTDNA", StringComparison.OrdinalIgnoreCase))
            {
                var rows = await dbConnection.QueryAsync<DGTree>(
                    "SELECT DISTINCT dt.matchID FROM DGTree dt " +
                    "INNER JOIN FTDNA_Matches2 fm ON dt.matchID = fm.eKit2 " +
                    "WHERE dt.source = 'FTDNA' AND fm.eKit1 = ?", kitGuid);
                guids.AddRange(rows.Select(x => x.matchID ?? "").Where(x => !string.IsNullOrEmpty(x)));
            }
            else if (string.Equals(company, "MyHeritage", StringComparison.OrdinalIgnoreCase))
            {
                var rows = await dbConnection.QueryAsync<MH_Ancestors>(
                    "SELECT DISTINCT a.matchid FROM MH_Ancestors a " +
                    "INNER JOIN MH_Match m ON a.matchid = m.guid " +
                    "INNER JOIN DNA_Kits dk ON m.kitId = dk.Id " +
                    "WHERE dk.guid = ?", kitGuid);
                guids.AddRange(rows.Select(x => x.matchid ?? "").Where(x => !string.IsNullOrEmpty(x)));
            }

            return guids;
        }

        /// <summary>
        /// Returns matches that contain an ancestor matching all non-empty fields in the person's KSName.
        /// SharedCentimorgans is sourced from Ancestry_matchGroups.
        /// </summary>
        public async Task<List<CommonAncestorMatchInfo>> GetAncestryMatchesContainingPerson(string testGuid, KSName person)
        {
            try
            {
                // Each KSName field is matched with the pattern 'value' IN ('', column). An empty
                // field matches every row, and a non-empty field must equal the column exactly,
                // case included. A NULL column counts as '', so it never matches a non-empty
                // field. For example, Name '' with Surname 'Smith' returns matches with any tree
                // row whose surname is exactly 'Smith'. If every field is empty, every match that
                // has at least one tree row is returned.
                string q =
                    @"SELECT DISTINCT
                    mg.matchGuid AS MatchGuid,
                    coalesce(mp.matchName, mg.matchTestDisplayName) AS DisplayName,
                    mg.sharedCentimorgans AS SharedCm,
                    mg.longestSegmentCentimorgans AS LongestSegmentCm,
                    mg.sharedSegment AS SharedSegments,
                    mg.groupName AS PredictedRelationship
                FROM Ancestry_matchGroups mg
                INNER JOIN Ancestry_matchTrees t ON t.matchid = mg.matchGuid
                LEFT JOIN Ancestry_MatchProfile mp ON mp.matchGuid = mg.matchGuid
                WHERE mg.testGuid = ?
                  AND '" + EscapeSqlString(person.Name) + @"' IN ('', IFNULL(t.given, ''))
                  AND '" + EscapeSqlString(person.Surname) + @"' IN ('', IFNULL(t.surname, ''))
                  AND '" + EscapeSqlString(person.BirthDate) + @"' IN ('', IFNULL(t.birthdate, ''))
                  AND '" + EscapeSqlString(person.DeathDate) + @"' IN ('', IFNULL(t.deathdate, ''))
                  AND '" + EscapeSqlString(person.BirthPlace) + @"' IN ('', IFNULL(t.birthplace, ''))
                  AND '" + EscapeSqlString(person.DeathPlace) + @"' IN ('', IFNULL(t.deathplace, ''))
                ORDER BY mg.sharedCentimorgans DESC";

                // testGuid is compared exactly as passed, with no case change.
                return await dbConnection.QueryAsync<CommonAncestorMatchInfo>(q, testGuid);
            }
            catch (OperationCanceledException)
            {
                throw; // propagate cancellation
            }
            catch
            {
                // Any failure other than cancellation gives an empty list, so callers see the same
                // result for an error as for no matches.
                return new List<CommonAncestorMatchInfo>();
            }
        }

        /// <summary>Returns FTDNA matches whose WikiTree data contains someone matching the KSName.</summary>
        public async Task<List<CommonAncestorMatchInfo>> GetFtdnaMatchesContainingPerson(string testGuid, KSName person)
        {
            try
            {
                string q =
                    @"SELECT DISTINCT
                    m.eKit2 AS MatchGuid,
                    coalesce(m.name, m.eKit2) AS DisplayName,
                    m.totalCM AS SharedCm,
                    m.longestCentimorgans AS LongestSegmentCm,
                    0 AS SharedSegments,
                    coalesce(m.strSuggestedRelationship, m.strRelationshipName) AS PredictedRelationship
                FROM FTDNA_Matches2 m
                INNER JOIN DGTree dt ON dt.source='FTDNA' AND dt.matchID = m.eKit2
                INNER JOIN DGIndividual di ON di.treeid = dt.Id AND di.source='FTDNA'
                WHERE m.eKit1 = ?
                  AND '" + EscapeSqlString(person.Name) + @"' IN ('', IFNULL(di.given, ''))
                  AND '" + EscapeSqlString(person.Surname) + @"' IN ('', IFNULL(di.surname, ''))
                  AND '" + EscapeSqlString(person.BirthDate) + @"' IN ('', IFNULL(di.birthdate, ''))
                  AND '" + EscapeSqlString(person.DeathDate) + @"' IN ('', IFNULL(di.deathdate, ''))
                  AND '" + EscapeSqlString(person.BirthPlace) + @"' IN ('', IFNULL(di.birthplace, ''))
                  AND '" + EscapeSqlString(person.DeathPlace) + @"' IN ('', IFNULL(di.deathplace, ''))
                ORDER BY m.totalCM DESC";
                return await dbConnection.QueryAsync<CommonAncestorMatchInfo>(q, testGuid);
            }
            catch (OperationCanceledException) { throw; }
            catch { return new List<CommonAncestorMatchInfo>(); }
        }

        /// <summary>Returns MyHeritage matches whose ancestor data contains someone matching the KSName.</summary>
        public async Task<List<CommonAncestorMatchInfo>> GetMHMatchesContainingPerson(string testGuid, KSName person)
        {
            try
            {
                // Only four fields are filtered, so KSName.BirthPlace and DeathPlace have no
                // effect. Rows are joined on m.guid and filtered on m.testid, while MatchGuid is
                // taken from m.matchid.
                string q =
                    @"SELECT DISTINCT
                    m.matchid AS MatchGuid,
                    m.name AS DisplayName,
                    m.totalCM AS SharedCm,
                    m.largestCM AS LongestSegmentCm,
                    m.num_segments AS SharedSegments,
                    m.estimated_relationship AS PredictedRelationship
                FROM MH_Match m
                INNER JOIN MH_Ancestors a ON a.matchid = m.guid
                WHERE m.testid = ?
                  AND '" + EscapeSqlString(person.Name) + @"' IN ('', IFNULL(a.given, ''))
                  AND '" + EscapeSqlString(person.Surname) + @"' IN ('', IFNULL(a.surname, ''))
                  AND '" + EscapeSqlString(person.BirthDate) + @"' IN ('', IFNULL(a.birthdate, ''))
                  AND '" + EscapeSqlString(person.DeathDate) + @"' IN ('', IFNULL(a.deathdate, ''))
                ORDER BY m.totalCM DESC";
                return await dbConnection.QueryAsync<CommonAncestorMatchInfo>(q, testGuid);
            }
            catch (OperationCanceledException) { throw; }
            catch { return new List<CommonAncestorMatchInfo>(); }
        }

        /// <summary>Returns WikiTree-linked GedMatch matches whose WikiTree data contains someone matching the KSName.</summary>
        public async Task<List<CommonAncestorMatchInfo>> GetGedmatchMatchesContainingPerson(string testGuid, KSName person)
        {
            try
            {
                // GROUP BY kitb returns one row per match kit even when several WikiTree people
                // qualify. Each MAX is taken per column on its own, so the values can come from
                // different joined rows.
                string q =
                    @"SELECT
                    gm.kitb AS MatchGuid,
                    MAX(gk.name) AS DisplayName,
                    MAX(gm.shared) AS SharedCm,
                    MAX(gm.largest) AS LongestSegmentCm,
                    0 AS SharedSegments,
                    MAX(gm.gen) AS PredictedRelationship
                FROM GM_Match gm
                INNER JOIN GM_Kit gk ON gk.kit_num = gm.kitb AND gk.WTNameID IS NOT NULL AND gk.WTNameID <> ''
                INNER JOIN DGTree dt ON dt.source='WikiTree' AND dt.treeid = gk.WTNameID
                INNER JOIN DGIndividual di ON di.treeid = dt.Id AND di.source='WikiTree'
                WHERE gm.kita = ?
                  AND '" + EscapeSqlString(person.Name) + @"' IN ('', IFNULL(di.given, ''))
                  AND '" + EscapeSqlString(person.Surname) + @"' IN ('', IFNULL(di.surname, ''))
                  AND '" + EscapeSqlString(person.BirthDate) + @"' IN ('', IFNULL(di.birthdate, ''))
                  AND '" + EscapeSqlString(person.DeathDate) + @"' IN ('', IFNULL(di.deathdate, ''))
                GROUP BY gm.kitb
                ORDER BY MAX(gm.shared) DESC";
                return await dbConnection.QueryAsync<CommonAncestorMatchInfo>(q, testGuid);
            }
            catch (OperationCanceledException) { throw; }
            catch { return new List<CommonAncestorMatchInfo>(); }
        }

        /// <summary>
        /// Returns all Ancestry matches that have usable tree data (Tree Nodes &gt; 0 and not private).
        /// Used for the "analyse all matches" feature.
        /// </summary>
        public async Task<List<CommonAncestorMatchInfo>> GetAncestryMatchesWithUsableTrees(string testGuid)
        {
            try
            {
                const string q = @"SELECT
                    mg.matchGuid AS MatchGuid,
                    coalesce(mp.matchName, mg.matchTestDisplayName) AS DisplayName,
                    mg.sharedCentimorgans AS SharedCm,
                    mg.longestSegmentCentimorgans AS LongestSegmentCm,
                    mg.sharedSegment AS SharedSegments,
                    mg.groupName AS PredictedRelationship,
                    coalesce((SELECT COUNT(*) FROM Ancestry_matchTrees mt
                              WHERE mt.matchid = mg.matchGuid), 0) AS TreeNodeCount,
                    (SELECT TRIM(COALESCE(mt.given,'') || ' ' || COALESCE(mt.surname,''))
                     FROM Ancestry_matchTrees mt
                     WHERE mt.matchid = mg.matchGuid AND mt.relid = '2' LIMIT 1) AS MatchFatherDisplayName,
                    (SELECT mt.birthdate FROM Ancestry_matchTrees mt
                     WHERE mt.matchid = mg.matchGuid AND mt.relid = '2' LIMIT 1) AS MatchFatherBirthYear,
                    (SELECT TRIM(COALESCE(mt.given,'') || ' ' || COALESCE(mt.surname,''))
                     FROM Ancestry_matchTrees mt
                     WHERE mt.matchid = mg.matchGuid AND mt.relid = '3' LIMIT 1) AS MatchMotherDisplayName,
                    (SELECT mt.birthdate FROM Ancestry_matchTrees mt
                     WHERE mt.matchid = mg.matchGuid AND mt.relid = '3' LIMIT 1) AS MatchMotherBirthYear,
                    (SELECT GROUP_CONCAT(TRIM(COALESCE(mt.given,'') || ' ' || COALESCE(mt.surname,'')), '|')
                     FROM Ancestry_matchTrees mt
                     WHERE mt.matchid = mg.matchGuid) AS AllAncestorNames,
                    mg.paternal,
                    mg.maternal,
                    mg.parentCluster
                FROM Ancestry_matchGroups mg
                LEFT JOIN Ancestry_MatchProfile mp ON mp.matchGuid = mg.matchGuid
                WHERE mg.testGuid = ?
                  AND IFNULL(mg.matchTreeIsPrivate, '') <> 'True'
                  -- Direct equality (no upper()) so SQLite can use IDX_Ancestry_matchTrees
                  -- on (matchid). Wrapping either side in a function turns the EXISTS
                  -- check into a full scan of Ancestry_matchTrees per match.
                  AND EXISTS (SELECT 1 FROM Ancestry_matchTrees mt
                              WHERE mt.matchid = mg.matchGuid)
                ORDER BY mg.sharedCentimorgans DESC";
                return await dbConnection.QueryAsync<CommonAncestorMatchInfo>(q, testGuid);
            }
            catch (OperationCanceledException) { throw; }
            catch { return new List<CommonAncestorMatchInfo>(); }
        }

        /// <summary>
        /// Get match info with common ancestor counts for a specific test kit and company
        /// </summary>
        public async Task<List<CommonAncestorMatchInfo>> GetCommonAncestorMatchInfo(string kitGuid, string company)
        {
            try
            {
                string query;

                // A null company becomes "", and the name is trimmed and lower-cased before the
                // switch. "gedmatch" and "genesis" share one query. Any other name returns an
                // empty list without querying.
                switch ((company ?? string.Empty).Trim().ToLowerInvariant())
                {
                    case "ancestry":
                        query = @"SELECT 
                    mg.matchGuid AS MatchGuid,
                    coalesce(mp.matchName, mg.matchTestDisplayName, mg.matchGuid) AS DisplayName,
                    mg.sharedCentimorgans AS SharedCm,
                    mg.longestSegmentCentimorgans AS LongestSegmentCm,
                    mg.sharedSegment AS SharedSegments,
                    mg.groupName AS PredictedRelationship,
                    coalesce((SELECT COUNT(*) FROM Ancestry_matchTrees mt 
                              WHERE mt.matchid = mg.matchGuid), 0) AS TreeNodeCount
                FROM Ancestry_matchGroups mg
                LEFT JOIN Ancestry_MatchProfile mp ON mp.matchGuid = mg.matchGuid
                WHERE mg.testGuid = ?";
                        break;
                    case "ftdna":
                        // This counts individuals from FTDNA, WikiTree and MyHeritage trees linked
                        // to eKit2, not only FTDNA trees.
                        query = @"SELECT 
                    fm.eKit2 AS MatchGuid,
                    fm.Name AS DisplayName,
                    CAST(fm.totalCM AS REAL) AS SharedCm,
                    CAST(fm.longestCentimorgans AS REAL) AS LongestSegmentCm,
                    0 AS SharedSegments,
                    COALESCE(fm.strSuggestedRelationship, fm.strRelationshipName) AS PredictedRelationship,
                    COALESCE((SELECT COUNT(*) FROM DGIndividual di 
                              INNER JOIN DGTree dt ON di.treeid = dt.Id 
                              WHERE dt.source IN ('FTDNA','WikiTree','MyHeritage')
                              AND dt.matchID = fm.eKit2), 0) AS TreeNodeCount
                FROM FTDNA_Matches2 fm
                WHERE fm.eKit1 = ?";
                        break;
                    case "myheritage":
                        query = @"SELECT 
                    matchid AS MatchGuid,
                    name AS DisplayName,
                    totalCM AS SharedCm,
                    largestCM AS LongestSegmentCm,
                    num_segments AS SharedSegments,
                    estimated_relationship AS PredictedRelationship,
                    COALESCE(tree_size, 0) AS TreeNodeCount
                FROM MH_Match
                WHERE testid = ?";
                        break;
                    case "gedmatch":
                    case "genesis":
                        // The LEFT JOINs keep kits with no WikiTree tree. COUNT(di.Id) skips
                        // NULLs, so those kits report a TreeNodeCount of 0.
                        query = @"SELECT 
                    m.kitb AS MatchGuid,
                    MAX(k.name) AS DisplayName,
                    MAX(m.shared) AS SharedCm,
                    MAX(m.largest) AS LongestSegmentCm,
                    0 AS SharedSegments,
                    NULL AS PredictedRelationship,
                    COUNT(di.Id) AS TreeNodeCount
                FROM GM_Match m
                INNER JOIN GM_Kit k ON k.kit_num = m.kitb
                LEFT JOIN DGTree dt ON dt.treeid = k.WTNameID AND dt.source = 'WikiTree'
                LEFT JOIN DGIndividual di ON di.treeid = dt.Id
                WHERE m.kita = ? GROUP BY m.kitb";
                        break;
                    case "23andme":
                        // dnashared is stored as text and scaled by 7440 to fill SharedCm. For
                        // example, '0.5' gives 3720. A NULL becomes '0' and gives 0, and text with
                        // no numeric prefix also casts to 0 in SQLite.
                        query = @"SELECT 
                    ehid AS MatchGuid,
                    name AS DisplayName,
                    CAST(IFNULL(dnashared, '0') AS REAL) * 7440 AS SharedCm,
                    0 AS LongestSegmentCm,
                    0 AS SharedSegments,
                    NULL AS PredictedRelationship,
                    0 AS TreeNodeCount
                FROM MeAnd23W_Relatives
                WHERE psid = ?";
                        break;
                    default:
                        return new List<CommonAncestorMatchInfo>();
                }

                return await dbConnection.QueryAsync<CommonAncestorMatchInfo>(query, kitGuid);
            }
            catch (OperationCanceledException)
            {
                throw; // propagate cancellation
            }
            catch
            {
                return new List<CommonAncestorMatchInfo>();
            }
        }

        /// <summary>
        /// Returns the WikiTree data for all GEDmatch matches of a test kit,
        /// mapping each DGIndividual to the GEDmatch kit number (matchid).
        /// </summary>
        public async Task<List<GmMatchWithWikiTree>> GetGedMatchMatchesWithWikiTree(string kitGuid)
        {
            // Exceptions propagate from this method. Both kit-number joins and kita are compared
            // through upper(), so case does not matter, but SQLite cannot use a plain column index
            // for them. Only kits with WTId > 0 are returned.
            return await dbConnection.QueryAsync<GmMatchWithWikiTree>(
                "SELECT m.kitb, k.WTId, k.WTNameID, k.name as KitName " +
                "FROM GM_Match m " +
                "INNER JOIN GM_Kit k ON upper(m.kitb) = upper(k.kit_num) " +
                "WHERE upper(m.kita) = ? AND k.WTId > 0", kitGuid.ToUpper());
        }

        /// <summary>
        /// Returns all distinct match rows from Ancestry_matchGroups, with Company hardcoded as "Ancestry".
        /// </summary>
        public async Task<List<MatchImportRow>> GetAncestryMatchesForImport()
        {
            // Every exception is turned into an empty list, including cancellation.
            try
            {
                return await dbConnection.QueryAsync<MatchImportRow>(
                    @"SELECT DISTINCT matchGuid AS MatchGuid, matchTestDisplayName AS DisplayName, 'Ancestry' AS Company, testGuid AS TestKitGuid
                  FROM Ancestry_matchGroups
                  WHERE matchTestDisplayName IS NOT NULL AND matchTestDisplayName != ''");
            }
            catch { return new List<MatchImportRow>(); }
        }

        /// <summary>
        /// Returns all distinct match rows from FTDNA_Matches2, with Company hardcoded as "FTDNA".
        /// </summary>
        public async Task<List<MatchImportRow>> GetFtdnaMatchesForImport()
        {
            try
            {
                return await dbConnection.QueryAsync<MatchImportRow>(
                    @"SELECT DISTINCT eKit2 AS MatchGuid, Name AS DisplayName, 'FTDNA' AS Company, eKit1 AS TestKitGuid
                  FROM FTDNA_Matches2
                  WHERE Name IS NOT NULL AND Name != ''");
            }
            catch { return new List<MatchImportRow>(); }
        }

        /// <summary>
        /// Returns all distinct match rows from MH_Match, with Company hardcoded as "MyHeritage".
        /// </summary>
        public async Task<List<MatchImportRow>> GetMyHeritageMatchesForImport()
        {
            try
            {
                // The test kit is not read here, so TestKitGuid is always ''.
                return await dbConnection.QueryAsync<MatchImportRow>(
                    @"SELECT DISTINCT guid AS MatchGuid, name AS DisplayName, 'MyHeritage' AS Company, '' AS TestKitGuid
                  FROM MH_Match
                  WHERE name IS NOT NULL AND name != ''");
            }
            catch { return new List<MatchImportRow>(); }
        }

        /// <summary>
        /// Returns all distinct match rows from MeAnd23W_Matches, with Company hardcoded as "23andMe".
        /// </summary>
        public async Task<List<MatchImportRow>> Get23andMeMatchesForImport()
        {
            try
            {
                // MatchGuid comes from psid and TestKitGuid from loginUsername.
                return await dbConnection.QueryAsync<MatchImportRow>(
                    @"SELECT DISTINCT psid AS MatchGuid, Name AS DisplayName, '23andMe' AS Company, loginUsername AS TestKitGuid
                  FROM MeAnd23W_Matches
                  WHERE Name IS NOT NULL AND Name != ''");
            }
            catch { return new List<MatchImportRow>(); }
        }

        /// <summary>
        /// Returns WikiTree ancestor records for a given GEDmatch match kit.
        /// Resolves through GM_Kit.WTNameID -> DGTree.treeid -> DGIndividual.treeid.
        /// </summary>
        public async Task<List<DGIndividual>> GetGedmatchWikiTreeForMatch(string gedmatchKitNum)
        {
            try
            {
                // The kit number is compared through upper() on both sides, so case does not
                // matter.
                var q = "SELECT di.* FROM DGIndividual di " +
                        "INNER JOIN DGTree dt ON dt.Id = di.treeid AND dt.source = 'WikiTree' " +
                        "INNER JOIN GM_Kit gk ON gk.WTNameID = dt.treeid " +
                        "WHERE upper(gk.kit_num) = upper(?) " +
                        "AND di.source = 'WikiTree'";
                return await dbConnection.QueryAsync<DGIndividual>(q, gedmatchKitNum);
            }
            catch (OperationCanceledException) { throw; }
            catch { return new List<DGIndividual>(); }
        }

        public async Task<List<DGIndividual>> GetGedmatchWikiTreeForMatches(List<string> gedmatchKitNums)
        {
            if (gedmatchKitNums == null || gedmatchKitNums.Count == 0)
                return new List<DGIndividual>();
            // Kit numbers are upper-cased and single quotes are doubled before being inlined.
            // gk.kit_num is compared without upper(), so stored kit numbers must be upper case to
            // match. A null entry throws before the query runs.
            var inList = string.Join(",", gedmatchKitNums.Select(g => "'" + g.ToUpperInvariant().Replace("'", "''") + "'"));
            // Alias matchID to kit_num so the DGIndividual TableMapping.matchid property picks it up
            // for each row. Override relid for the WT profile's own person (personId == treeid) to '1'
            // because GEDmatch wtwt.csv uses a different numbering than standard pedigree relids —
            // the profile person is always id 1 conceptually even when their Id is not 1.
            var q = "SELECT di.*, " +
                    "gk.kit_num AS matchid, " +
                    "CASE WHEN di.personId = dt.treeid THEN '1' ELSE di.relid END AS relid " +
                    "FROM GM_Kit gk " +
                    "INNER JOIN DGTree dt ON dt.treeid = gk.WTNameID AND dt.source = 'WikiTree' " +
                    "INNER JOIN DGIndividual di ON di.treeid = dt.Id AND di.source = 'WikiTree' " +
                    "WHERE gk.kit_num IN (" + inList + ") " +
                    "ORDER BY gk.kit_num";
            return await dbConnection.QueryAsync<DGIndividual>(q);
        }

        /// <summary>
        /// Returns all distinct match rows from GM_Match joined to GM_Kit for the name,
        /// with Company hardcoded as "GEDMatch".
        /// GM_Kit.kit_num = GM_Match.kitb; GM_Kit.name is the match's display name.
        /// </summary>
        public async Task<List<MatchImportRow>> GetGedMatchMatchesForImport()
        {
            try
            {
                return await dbConnection.QueryAsync<MatchImportRow>(
                    @"SELECT DISTINCT m.kitb AS MatchGuid, k.name AS DisplayName, 'GEDMatch' AS Company, m.kita AS TestKitGuid
                  FROM GM_Match m
                  INNER JOIN GM_Kit k ON k.kit_num = m.kitb
                  WHERE k.name IS NOT NULL AND k.name != ''");
            }
            catch { return new List<MatchImportRow>(); }
        }

        public async Task<List<Ancestry_matchTrees>> GetMatchTreeData()
        {
            // This reads every row in the table with no filter.
            string q = "select * from Ancestry_matchTrees";
            return await dbConnection.QueryAsync<Ancestry_matchTrees>(q);
        }

        /// <summary>
        /// Bulk fetch Ancestry_matchTrees rows for ALL the given matchids in one query.
        /// Caller is responsible for chunking matchGuids at >=900 per IN list (SQLite limit ~999).
        /// </summary>
        public async Task<List<Ancestry_matchTrees>> GetMatchTreeForMatches(List<string> matchGuids)
        {
            if (matchGuids == null || matchGuids.Count == 0)
                return new List<Ancestry_matchTrees>();
            // There is one "?" per guid, so the list length is bounded by SQLite's host-parameter
            // limit. The values are upper-cased and matchid is compared without upper(), which
            // relies on matchid being stored upper case, as both insert paths here do. Ordering by
            // matchid and then relid keeps each match's rows together.
            var inList = string.Join(",", matchGuids.Select(g => "?"));
            var q = "select * from Ancestry_matchTrees where matchid in (" + inList + ") order by matchid, relid";
            return await dbConnection.QueryAsync<Ancestry_matchTrees>(q, matchGuids.Select(g => (object)g.ToUpper()).ToArray());
        }

        /// <summary>
        /// Bulk fetch basePersonId for ALL given FTDNA/WikiTree matchIDs in one query.
        /// Returns a dictionary keyed by matchID → basePersonId.
        /// Used by the bulk GetMatchesWithTreeData path so the AnalyseTree alias can be
        /// assigned without an N+1 per-match lookup.
        /// </summary>
        public async Task<System.Collections.Generic.Dictionary<string, string>>
            GetFtdnaTreeBaseIdsForMatches(List<string> matchGuids)
        {
            // Lookups on the result ignore case, but the IN list compares matchID exactly as
            // passed.
            var result = new System.Collections.Generic.Dictionary<string, string>(
                System.StringComparer.OrdinalIgnoreCase);
            if (matchGuids == null || matchGuids.Count == 0) return result;
            var inList = string.Join(",", matchGuids.Select(g => "'" + g.Replace("'", "''") + "'"));
            var q = "SELECT matchID, basePersonId FROM DGTree " +
                    "WHERE source IN ('FTDNA','WikiTree','MyHeritage') AND matchID IN (" + inList + ")";
            var rows = await dbConnection.QueryAsync<DGTree>(q);
            // The first row per matchID wins and later ones are skipped. The SQL has no ORDER BY,
            // so when several trees share a matchID, which basePersonId is kept is not fixed. A
            // NULL basePersonId is stored as "".
            foreach (var r in rows)
                if (!string.IsNullOrEmpty(r.matchID) && !result.ContainsKey(r.matchID))
                    result[r.matchID] = r.basePersonId ?? string.Empty;
            return result;
        }

        /// <summary>
        /// Bulk fetch DGIndividual rows for the given FTDNA/WikiTree/MyHeritage matchIDs.
        /// The matchid alias trick depends on which DGTree is found first; multiple trees can
        /// share the same matchID across sources, so ordering is undefined. Bulk callers
        /// should rely on a separately-built basePersonId dictionary that names specific
        /// RelationIds per matchid (relid='1' / relid='2') instead of this method's matchid alias.
        /// </summary>
        public async Task<List<DGIndividual>> GetFtdnaTreeForMatches(List<string> matchGuids)
        {
            if (matchGuids == null || matchGuids.Count == 0)
                return new List<DGIndividual>();
            // Unlike GetMatchTreeForMatches, ids are inlined as quoted literals with quotes
            // doubled, so no parameter limit applies. They are compared exactly, with no case
            // change.
            var inList = string.Join(",", matchGuids.Select(g => "'" + g.Replace("'", "''") + "'"));
            // The strictly-correct relid for the "person the user links to on a match's tree"
            // depends on the platform — and we have to read it from DGTree.basePersonId, not the
            // Ancestry-style dt.treeid. The legacy per-match path (GetFtdnaTree) stamps relid='1'
            // for whichever DGIndividual equals dt.treeid, on the (correct for WikiTree profile
            // pages, wrong for FTDNA/MyHeritage GEDCOMs) assumption that treeid is the linked
            // person. Empirically:
            //   - WikiTree: dt.treeid == the profile's WikiTree-id, and the
            //               WT renderer stamps `1` on the profile person => keep that exception.
            //   - FTDNA    : dt.treeid is the FTDNA test taker (not the linked person); the
            //               user-link target lives on DGTree.basePersonId.
            //   - MyHeritage: same as FTDNA — DGMyHeritageD.treeId on the user-link row, copied
            //               verbatim into DGTree.basePersonId.
            // We therefore stamp the real relationId only when:
            //   - dt.source = 'WikiTree' (mirrors legacy code path), OR
            //   - dt.basePersonId IS NOT NULL AND di.personId = dt.basePersonId — the real link.
            // Otherwise the DB-stored relid is preserved verbatim, so multiple non-linked rows
            // can coexist with their genuine ancestry position instead of colliding on '1'.
            var q = "SELECT di.*, dt.matchID as matchid, " +
                    "CASE " +
                    "  WHEN dt.source = 'WikiTree' AND di.personId = dt.treeid THEN '1' " +
                    "  WHEN dt.source <> 'WikiTree' AND dt.basePersonId IS NOT NULL " +
                    "    AND dt.basePersonId <> '' AND di.personId = dt.basePersonId THEN '1' " +
                    "  ELSE di.relid END as relid " +
                    "FROM DGIndividual di " +
                    "INNER JOIN DGTree dt ON di.treeid = dt.Id " +
                    "WHERE dt.source IN ('FTDNA','WikiTree','MyHeritage') " +
                    "AND dt.matchID IN (" + inList + ") " +
                    "ORDER BY dt.matchID";
            return await dbConnection.QueryAsync<DGIndividual>(q);
        }

        /// <summary>
        /// Bulk fetch MH_Ancestors rows for the given match guids. The legacy per-match path
        /// (MyHeritageController.GetMatchTreeData) returns ALL trees regardless of which relid
        /// the MH_TreeRelation links to; we mirror that here. The legacy filter clauses for
        /// MatchTreeOwner=UserJoinTree and relid IN lists are intentionally not applied — they
        /// would gut the result set for matches whose tree the user joined as not-the-tree-owner,
        /// and the legacy /matchtree flow does not apply them either. Give/surname are stored
        /// verbatim from the GEDCOM (the per-match path does not lowercase them, so neither do we).
        /// </summary>
        public async Task<List<MH_Ancestors>> GetMHTreeForMatches(List<string> matchGuids)
        {
            if (matchGuids == null || matchGuids.Count == 0) return new List<MH_Ancestors>();
            var inList = string.Join(",",
                matchGuids.Select(g => "'" + g.ToUpper().Replace("'", "''") + "'"));
            // Both sides are upper-cased. The inner join drops ancestors whose TreeId has no
            // MH_Tree row.
            var q = "SELECT a.* FROM MH_Ancestors a " +
                    "INNER JOIN MH_Tree t ON t.Id = a.TreeId " +
                    "WHERE upper(a.matchid) IN (" + inList + ") " +
                    "ORDER BY a.matchid";
            return await dbConnection.QueryAsync<MH_Ancestors>(q);
        }

        /// <summary>
        /// Insert Ancestry profile
        /// </summary>
        public async Task AddAncestryProfile(Ancestry_Profiles obj)
        {
            // The guid has its double quotes removed and is upper-cased, and obj itself is
            // changed. A null guid throws.
            string strGuid = obj.guid.Replace("\"", string.Empty).ToUpper();
            obj.guid = strGuid;

            try
            {
                string q = "select COUNT(*) from Ancestry_Profiles where upper(guid)=? limit 1";
                int n = await dbConnection.ExecuteScalarAsync<int>(q, strGuid);
                if (n > 0) return;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // If the existence check fails, the error is only logged and the insert still
                // runs.
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Database, ex.Message, "DatabaseOperation");

            }
            // The insert sits outside any try, so insert failures reach the caller.
            await dbConnection.InsertAsync(obj);
        }

        public async Task DeleteMatchTreeData(string matchGuid)
        {
            // upper() on the column removes rows whatever case matchid was stored in.
            await dbConnection.ExecuteAsync("DELETE FROM Ancestry_matchTrees WHERE upper(matchid)=?", matchGuid.ToUpper());
        }

        /// <summary>
        /// Return true if we have already downloaded the users tree
        /// </summary>
        /// <param name="testGuid"></param>
        public async Task<bool> HasUserTree(string testGuid)
        {
            // The user's own tree is looked for in Ancestry_matchTrees with the test guid used as
            // matchid. The match ignores case on both sides.
            var dbTree = await dbConnection.QueryAsync<Ancestry_matchTrees>(
                "SELECT Id FROM Ancestry_matchTrees WHERE upper(matchid) = upper(?) LIMIT 1",
                testGuid);
            if (dbTree.Count == 0) return false;
            return true;
        }

        /// <summary>
        /// Update the treeid on the Ancestry_Profiles table
        /// </summary>
        /// <param name="testGuid"></param>
        /// <param name="treeId"></param>
        public async Task AncestryUpdateProfileTreeId(string testGuid, string treeId)
        {
            // The stored guid is upper-cased for the comparison, so case does not matter.
            await dbConnection.ExecuteAsync(
                "UPDATE Ancestry_Profiles SET treeId = ? WHERE upper(guid) = ?",
                treeId, testGuid.ToUpper());
        }

        /// <summary>
        /// Insert or replace tree ancestor rows, one statement per row.
        /// </summary>
        public async Task AddMatchTreeItems(List<Ancestry_matchTrees> items)
        {
            // Each row is its own statement with no transaction here, so a failure partway leaves
            // the earlier rows written. A null list throws, and a null matchid is stored as "".
            foreach (var item in items)
            {
                string strGuid = (item.matchid ?? "").Replace("\"", string.Empty).ToUpper();
                await dbConnection.ExecuteAsync(
                    "INSERT OR REPLACE INTO Ancestry_matchTrees " +
                    "(matchid, personId, surname, given, subjectGender, birthdate, birthplace, " +
                    "deathdate, deathplace, fatherId, motherId, source, created_date, relid, loginUsername, sync) " +
                    "VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
                    strGuid, item.personId, item.surname, item.given, item.subjectGender,
                    item.birthdate, item.birthplace, item.deathdate, item.deathplace,
                    item.fatherId, item.motherId, item.source, item.created_date,
                    item.relid, item.loginUsername, item.sync);
            }
        }

        /// <summary>
        /// Insert match tree item
        /// </summary>
        public async Task AddMatchTreeItem(Ancestry_matchTrees obj)
        {
            // The steps run in a fixed order. If a row with this matchid and personId already
            // exists, nothing is written. Otherwise any row with the same relid is deleted before
            // the insert, so this path keeps at most one row per relid for a match.
            string strId = obj.matchid.Replace("\"", string.Empty).ToUpper();
            obj.matchid = strId;

            //check if we need to insert item
            try
            {
                string q = "select COUNT(*) from Ancestry_matchTrees where upper(matchid)=? and personid=? limit 1";
                // A failed check is only logged, and the method then goes on to the relid delete
                // and the insert.
                int n = await dbConnection.ExecuteScalarAsync<int>(q, strId, obj.personId);
                if (n > 0) return;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Database, ex.Message, "DatabaseOperation");

            }

            //check if we need to delete existing item with same relid (backward compatability)
            try
            {
                string q = "select COUNT(*) from Ancestry_matchTrees where upper(matchid)=? and relid=? limit 1";
                int n = await dbConnection.ExecuteScalarAsync<int>(q, strId, obj.relid);
                if (n > 0)
                {
                    string del = "delete from Ancestry_matchTrees where upper(matchid)=? and relid=?";
                    await dbConnection.ExecuteAsync(del, strId, obj.relid);
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Database, ex.Message, "DatabaseOperation");

            }

            // Username and sync "0" overwrite whatever the caller set. AddMatchTreeItems does not
            // do this and stores both fields as supplied.
            obj.loginUsername = Username;
            obj.sync = "0";

            try
            {
                // Insert failures are logged and swallowed, so the caller cannot tell whether the
                // row was written.
                await dbConnection.InsertAsync(obj);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Database, ex.Message, "DatabaseOperation");

            }
        }

        /// <summary>
        /// Update the treeRunDate for a tree (use the match guid)
        /// </summary>
        /// <param name="matchGuid"></param>
        public async Task UpdateAncestryTree(string matchGuid)
        {
            // matchguid is compared without upper(), so stored guids must be upper case.
            // date('now') writes the UTC date as YYYY-MM-DD.
            matchGuid = matchGuid.ToUpper();
            await dbConnection.ExecuteAsync("update Ancestry_matchGroups set treeRunDate=date('now') where matchguid=?", matchGuid);
        }

        /// <summary>
        /// Update the matchTreeId for a tree (use the match guid).
        /// When linkedPersonId is supplied the URL is tagged with ?cfpid=§PID§ so the
        /// home person (the user's profile) is preselected as the D-cell anchor of the
        /// chart when the user opens the link in their browser.
        /// linkedPersonId should be the Ancestry profile personId extracted from
        /// Ancestry_Profiles.profileGuidc (base64 of {"treesV2":{"D":{"personId":"..."}}}).
        /// </summary>
        public async Task UpdateAncestryMatchTreeId(string matchGuid, string treeId, string linkedPersonId)
        {
            // An empty treeId leaves the row untouched. The raw treeId is stored in treeId and
            // also embedded in matchTreeId.
            if (string.IsNullOrEmpty(treeId)) return;
            matchGuid = matchGuid.ToUpper();
            string url = "https://www.ancestry.com/family-tree/tree/" + treeId + "/family/pedigree";
            // linkedPersonId is appended as given, with no encoding.
            if (!string.IsNullOrEmpty(linkedPersonId))
                url += "?cfpid=" + linkedPersonId;
            await dbConnection.ExecuteAsync(
                "update Ancestry_matchGroups set matchTreeId=?, treeId=? where matchguid=?", url, treeId, matchGuid);
        }
    }
}
