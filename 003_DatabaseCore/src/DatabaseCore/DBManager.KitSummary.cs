/*
 * Builds per-kit summary counts (matches, ICW, chromosome rows, surnames, ancestors, trees) for
 * each DNA testing company and keeps a DNA_KitSummary rollup table of those counts. KSLoadKits
 * recomputes every kit live, with one aggregate query per company. KSLoadKitsFromRollup reads the
 * stored rows and falls back to KSLoadKits when the rollup is empty or unreadable.
 * UpdateKitSummary recomputes one kit with the same per-company query narrowed by a ?1 parameter,
 * writes it through UpsertKitSummary and then raises KitSummaryUpdated. DeleteKitData removes a
 * kit's imported rows and its rollup row, and every method works through the partial class's
 * shared dbConnection.
 */
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlnoTro.Logging;


namespace DatabaseCore
{
    public partial class DBManager
    {
        /// <summary>
        /// Runs one aggregate query per company and concatenates the rows in a fixed order:
        /// Ancestry first, then FTDNA, MyHeritage, 23andMe, Gedmatch, LivingDNA and Genomelink. A
        /// failing company is logged and skipped so the others still appear, and only cancellation
        /// escapes. The column aliases in each query match KSKit property names, which is how
        /// QueryAsync maps the rows.
        /// </summary>
        public async Task<List<KSKit>> KSLoadKits()
        {
            // Accumulates rows across all companies, so a partial result is returned when some
            // queries fail.
            var results = new List<KSKit>();

            // Ancestry runs outside AppendServiceKitsIfPresentAsync with no table-existence check.
            // A missing Ancestry table therefore surfaces as an exception that the catch below
            // logs, and the list stays empty before the other companies are added.
            try
            {
                // Kits come from DNA_Kits rows whose company is 'Ancestry', so a kit with match
                // groups but no DNA_Kits row is not listed here. The left join to trees keeps kits
                // whose matches have no tree, giving zero surname, ancestor and tree counts while
                // MatchCount still counts every distinct match guid. ICWCount is a zero
                // placeholder that the second query fills in.
                var ancestryQuery = @"
                    select 'Ancestry' as Company, p.name as KitName, m.testguid as KitIdentifier,
                        count(distinct t.Surname) as SurnameCount,
                        count(distinct t.personId) as AncestorCount,
                        count(distinct t.matchid) as TreeCount,
                        count(distinct m.matchguid) as MatchCount,
                        0 as ICWCount,
                        0 as ChromosomeCount
                    from DNA_Kits p
                    inner join Ancestry_matchGroups m on m.testguid = p.guid
                    left join Ancestry_matchTrees t on t.matchid = m.matchGuid
                    where p.company = 'Ancestry'
                    group by m.testGuid";
                // Counts Ancestry_ICW rows per kit, reached through the kit's match guids. This is
                // a plain row count, not a distinct one. Only KitIdentifier and ICWCount of the
                // mapped KSKit objects are used; the other properties stay at their defaults.
                var ancestryICWQuery = @"
                    select m.testguid as KitIdentifier, count(i.icwid) as ICWCount
                    from Ancestry_matchGroups m
                    inner join Ancestry_ICW i on i.matchid = m.matchGuid
                    group by m.testGuid";

                var ancestryKits = await dbConnection.QueryAsync<KSKit>(ancestryQuery);
                var ancestryICW = await dbConnection.QueryAsync<KSKit>(ancestryICWQuery);
                // Indexes ICW counts by kit identifier, with one row per kit because the query
                // groups by testGuid. Null identifiers are skipped because a Dictionary key cannot
                // be null.
                var icwByKit = new Dictionary<string, int>();
                foreach (var item in ancestryICW)
                {
                    if (item.KitIdentifier != null)
                        icwByKit[item.KitIdentifier] = item.ICWCount;
                }
                // A kit absent from icwByKit keeps the 0 from the main query. For example, a kit
                // whose match guids have 12 ICW rows between them ends up with ICWCount 12.
                foreach (var kit in ancestryKits)
                {
                    if (kit.KitIdentifier != null && icwByKit.TryGetValue(kit.KitIdentifier, out var icw))
                        kit.ICWCount = icw;
                }
                results.AddRange(ancestryKits);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the caller can stop the whole load. Any other error
                // loses only the Ancestry rows, and execution continues with the other companies.
                throw;
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Database, "KSLoadKits: Ancestry query failed", "KSLoadKits");
            }

            // Driven by FTDNA_Matches2 grouped per ekit1, so every kit with at least one match row
            // appears; without a DNA_Kits row its KitName is null. Each count comes from its own
            // subquery pre-grouped to one row per ekit1 and left-joined on the kit, so the counts
            // do not multiply each other, and ifnull turns a missing subquery row into 0. The
            // filter ifnull(surname,' ') > ' ' drops null and empty surnames, and upper() makes
            // 'Smith' and 'SMITH' count once.
            var ftdnaQuery = @"
                    select 'FTDNA' as Company, k.name as KitName, m.ekit1 as KitIdentifier,
                        ifnull(t.SurnameCount, 0) as SurnameCount,
                        ifnull(t.AncestorCount, 0) as AncestorCount,
                        ifnull(t.TreeCount, 0) as TreeCount,
                        m.MatchCount,
                        ifnull(i.ICWCount, 0) as ICWCount,
                        ifnull(c.ChromosomeCount, 0) as ChromosomeCount
                    from (
                        select ekit1, count(distinct id) as MatchCount
                        from FTDNA_Matches2 group by ekit1
                    ) m
                    left join DNA_Kits k on k.guid = m.ekit1
                    left join (
                        -- Distinct surnames/ancestors/trees across ALL trees linked to the kit's matches
                        -- (DGTree.matchID = the match's eKit2). No source filter: includes both FTDNA-native
                        -- and MyHeritage trees, matching the KSLoadSurnames/KSLoadAncestors search.
                        select fm.ekit1,
                            count(distinct upper(di.surname)) as SurnameCount,
                            count(distinct di.id) as AncestorCount,
                            count(distinct dt.id) as TreeCount
                        from FTDNA_Matches2 fm
                        inner join DGTree dt on dt.matchID = fm.eKit2
                        inner join DGIndividual di on di.treeid = dt.id
                        where ifnull(di.surname, ' ') > ' '
                        group by fm.ekit1
                    ) t on m.ekit1 = t.ekit1
                    left join (
                        select mc.ekit1, count(*) as ChromosomeCount
                        from FTDNA_matches2 mc
                        inner join FTDNA_Chromo2 cc on mc.ekit1 = cc.ekit1 and mc.ekit2 = cc.ekit2
                        group by mc.ekit1
                    ) c on m.ekit1 = c.ekit1
                    left join (
                        select eKitKit, count(*) as ICWCount
                        from FTDNA_ICW2 group by eKitKit
                    ) i on m.ekit1 = i.eKitKit";

            // MH_Match holds kit ids with a 'D-' prefix where DNA_Kits.guid has 'dnakit-', so the
            // join rewrites the guid before comparing; guid 'dnakit-X' matches testid 'D-X'. Trees
            // are reached by matching a match's tree_url to MH_Tree.treeurl. Unlike FTDNA,
            // surnames here are counted without upper() or a blank filter.
            var myHeritageQuery = @"
                    select 'MyHeritage' as Company, k.name as KitName, m.testid as KitIdentifier,
                        ifnull(ta.SurnameCount, 0) as SurnameCount,
                        ifnull(ta.AncestorCount, 0) as AncestorCount,
                        ifnull(ta.TreeCount, 0) as TreeCount,
                        m.MatchCount,
                        ifnull(i.ICWCount, 0) as ICWCount,
                        ifnull(c.ChromosomeCount, 0) as ChromosomeCount
                    from (
                        select testid, count(distinct matchid) as MatchCount
                        from MH_Match group by testid
                    ) m
                    left join DNA_Kits k on m.testid = replace(k.guid,'dnakit-','D-') and k.company='MyHeritage'
                    left join (
                        select mm.testid,
                            count(distinct a.surname) as SurnameCount,
                            count(distinct a.id) as AncestorCount,
                            count(distinct t.id) as TreeCount
                        from MH_Match mm
                        inner join MH_Tree t on mm.tree_url = t.treeurl
                        inner join MH_Ancestors a on t.id = a.treeid
                        group by mm.testid
                    ) ta on m.testid = ta.testid
                    left join (
                        select guid1, count(*) as ChromosomeCount
                        from MH_Chromo group by guid1
                    ) c on m.testid = c.guid1
                    left join (
                        select mm.testid, count(*) as ICWCount
                        from MH_Match mm
                        inner join MH_ICW i on mm.matchid = i.id1
                        group by mm.testid
                    ) i on m.testid = i.testid";

            // TreeCount is derived rather than counted: 1 when the kit's family tree has any
            // ancestor, else 0, so at most one tree per kit is reported. ICWs are attributed
            // through a distinct (psid, ehid) list, so repeated relative rows do not double-count
            // the same ICW. ChromosomeCount counts distinct ShareID1 values per ShareID rather
            // than rows.
            var meAnd23Query = @"
                    select '23andMe' as Company, k.name as KitName, m.psid as KitIdentifier,
                        ifnull(t.SurnameCount, 0) as SurnameCount,
                        ifnull(t.AncestorCount, 0) as AncestorCount,
                        CASE WHEN ifnull(t.AncestorCount, 0) > 0 THEN 1 ELSE 0 END as TreeCount,
                        m.MatchCount,
                        ifnull(i.ICWCount, 0) as ICWCount,
                        ifnull(c.ChromosomeCount, 0) as ChromosomeCount
                    from (
                        select psid, count(distinct ehid) as MatchCount
                        from MeAnd23W_Relatives group by psid
                    ) m
                    left join DNA_Kits k on k.guid = m.psid
                    left join (
                        select psid,
                            count(distinct last_name) as SurnameCount,
                            count(distinct node_id) as AncestorCount
                        from MeAnd23W_FamilyTree
                        where ifnull(last_name, ' ') > ' '
                        group by psid
                    ) t on m.psid = t.psid
                    left join (
                        select r.psid, count(*) as ICWCount
                        from MeAnd23W_ICW w join (select distinct psid, ehid from MeAnd23W_Relatives) r on r.ehid = w.id1 group by r.psid
                    ) i on m.psid = i.psid
                    left join (
                        select ShareID, count(distinct ShareID1) as ChromosomeCount
                        from MeAnd23W_FIANew group by ShareID
                    ) c on m.psid = c.ShareID";

            // Names come from GM_Kit by kit_num rather than DNA_Kits. Tree counts follow each
            // match kitb to its GM_Kit WTNameID and then to DGTree and DGIndividual rows whose
            // source is 'WikiTree', so a match with no linked tree contributes nothing. For ICWs,
            // with kit K having matches A and B, an edge A→B counts once for K, while an edge A→Z
            // is dropped when Z is not a match of K.
            var gedmatchQuery = @"
                    select 'Gedmatch' as Company, k2.name as KitName, m.kita as KitIdentifier,
                        ifnull(ca.SurnameCount, 0) as SurnameCount,
                        ifnull(ca.AncestorCount, 0) as AncestorCount,
                        ifnull(ca.TreeCount, 0) as TreeCount,
                        m.MatchCount,
                        ifnull(i.ICWCount, 0) as ICWCount,
                        ifnull(c.ChromosomeCount, 0) as ChromosomeCount
                    from (
                        select kita, count(distinct kitb) as MatchCount
                        from GM_Match group by kita
                    ) m
                    left join GM_Kit k2 on k2.kit_num = m.kita
                    left join (
                        select gm.kita as kita,
                            count(distinct upper(di.surname)) as SurnameCount,
                            count(distinct di.Id) as AncestorCount,
                            count(distinct dt.Id) as TreeCount
                        from GM_Match gm
                        inner join GM_Kit gk on gk.kit_num = gm.kitb
                        inner join DGTree dt on dt.matchID = gk.WTNameID and dt.source = 'WikiTree'
                        inner join DGIndividual di on di.treeid = dt.Id and di.source = 'WikiTree'
                        where ifnull(di.surname, ' ') > ' '
                        group by gm.kita
                    ) ca on m.kita = ca.kita
                    left join (
                        select kita, count(*) as ChromosomeCount
                        from GM_Segment group by kita
                    ) c on m.kita = c.kita
                    left join (
                        -- GM_ICW rows store match-pair edges (kita=sourceMatch, kitb=targetMatch);
                        -- neither column is the user's kit. Attribute each edge to a user kit by
                        -- joining both endpoints against GM_Match (per-user matches list).
                        select ma.kita as kita, count(*) as ICWCount
                        from GM_ICW gi
                        inner join GM_Match ma on ma.kitb = gi.kita
                        inner join GM_Match mb on mb.kita = ma.kita and mb.kitb = gi.kitb
                        group by ma.kita
                    ) i on m.kita = i.kita";

            // Only matches and segment rows are counted. The surname, ancestor, tree and ICW
            // columns are constant zeros, and DNA_Kits is joined on both guid and company.
            var livingDnaQuery = @"
                    select 'LivingDNA' as Company, k.name as KitName, m.barcode as KitIdentifier,
                        0 as SurnameCount,
                        0 as AncestorCount,
                        0 as TreeCount,
                        m.MatchCount,
                        0 as ICWCount,
                        ifnull(c.ChromosomeCount, 0) as ChromosomeCount
                    from (
                        select barcode, count(distinct matchBarcode) as MatchCount
                        from LivingDNA_Matches group by barcode
                    ) m
                    left join DNA_Kits k on k.guid = m.barcode and k.company = 'LivingDNA'
                    left join (
                        select barcode, count(*) as ChromosomeCount
                        from LivingDNA_Segments group by barcode
                    ) c on m.barcode = c.barcode";

            // ownerUserId is cast to TEXT so KitIdentifier is a string like the other companies'
            // identifiers and can be compared with DNA_Kits.guid. ChromosomeCount is a constant 0.
            var genomelinkQuery = @"
                    select 'Genomelink' as Company, k.name as KitName, CAST(m.ownerUserId as TEXT) as KitIdentifier,
                        0 as SurnameCount,
                        0 as AncestorCount,
                        0 as TreeCount,
                        m.MatchCount,
                        ifnull(i.ICWCount, 0) as ICWCount,
                        0 as ChromosomeCount
                    from (
                        select ownerUserId, count(distinct userId) as MatchCount
                        from Genomelink_Matches group by ownerUserId
                    ) m
                    left join DNA_Kits k on k.guid = CAST(m.ownerUserId as TEXT) and k.company = 'Genomelink'
                    left join (
                        select ownerUserId, count(*) as ICWCount
                        from Genomelink_ICW group by ownerUserId
                    ) i on m.ownerUserId = i.ownerUserId";

            // The order of these calls fixes the company order in the returned list. Each is
            // awaited in turn on the shared connection. The table name given is the one each query
            // is driven from, so a database without that table skips the company without logging.
            await AppendServiceKitsIfPresentAsync(results, "FTDNA", "FTDNA_Matches2", ftdnaQuery);
            await AppendServiceKitsIfPresentAsync(results, "MyHeritage", "MH_Match", myHeritageQuery);
            await AppendServiceKitsIfPresentAsync(results, "23andMe", "MeAnd23W_Relatives", meAnd23Query);
            await AppendServiceKitsIfPresentAsync(results, "Gedmatch", "GM_Match", gedmatchQuery);
            await AppendServiceKitsIfPresentAsync(results, "LivingDNA", "LivingDNA_Matches", livingDnaQuery);
            await AppendServiceKitsIfPresentAsync(results, "Genomelink", "Genomelink_Matches", genomelinkQuery);

            return results;
        }

        /// <summary>
        /// Adds the kits that sql finds when tableName exists; a failed query is logged per company.
        /// </summary>
        private async Task AppendServiceKitsIfPresentAsync(List<KSKit> results, string company, string tableName, string sql)
        {
            // Only the driving table is checked. A query that touches some other missing table
            // still throws and lands in the catch below.
            try
            {
                // Binds tableName as a parameter against sqlite_master, limited to entries of type
                // 'table'.
                var exists = await dbConnection.ExecuteScalarAsync<int>(
                    "SELECT count(*) FROM sqlite_master WHERE type='table' AND name=?", tableName);
                // A count of zero means the table is absent, and nothing is added for this
                // company.
                if (exists > 0)
                    results.AddRange(await dbConnection.QueryAsync<KSKit>(sql));
            }
            catch (OperationCanceledException)
            {
                // Cancellation is not caught in KSLoadKits around these calls, so it aborts the
                // remaining companies and reaches the caller.
                throw;
            }
            catch (Exception ex)
            {
                // The company name in the message identifies which query failed. Rows that earlier
                // companies added stay in the list.
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Database, $"KSLoadKits: {company} query failed", "KSLoadKits");
            }
        }

        /// <summary>
        /// Rollup version - reads from DNA_KitSummary instead of recalculating.
        /// </summary>
        public async Task<List<KSKit>> KSLoadKitsFromRollup()
        {
            // Any exception other than cancellation, including a missing DNA_KitSummary table,
            // falls through to the live KSLoadKits path.
            try
            {
                // Read from rollup table instead of recalculating
                var summaries = await dbConnection.QueryAsync<DNA_KitSummary>("SELECT * FROM DNA_KitSummary WHERE MatchCount > 0 ORDER BY Company, KitName");

                if (!summaries.Any())
                {
                    // Fallback to full query if rollup empty (first run) or all kits have 0 matches
                    Console.WriteLine("Rollup table empty, falling back to full query. Consider running RebuildAllKitSummaries()");
                    // KSLoadKits only reads and never writes the rollup, so this fallback repeats
                    // on every call until the rollup gets rows with matches.
                    return await KSLoadKits();
                }

                // Convert to KSKit format for compatibility with existing code
                var results = summaries.Select(s => new KSKit
                {
                    Company = s.Company,
                    KitIdentifier = s.KitIdentifier,
                    KitName = s.KitName,
                    MatchCount = s.MatchCount,
                    ICWCount = s.ICWCount,
                    ChromosomeCount = s.ChromosomeCount,
                    SurnameCount = s.SurnameCount,
                    AncestorCount = s.AncestorCount,
                    TreeCount = s.TreeCount,
                    LastUpdated = s.LastUpdated
                }).ToList();

                // Rows arrive ordered by Company and then KitName, whereas KSLoadKits follows its
                // query sequence. Every field, LastUpdated included, is copied one-to-one;
                // KSLoadKits rows leave LastUpdated unset.
                return results;
            }
            catch (OperationCanceledException)
            {
                // Cancellation bypasses the fallback so the caller can stop.
                throw;
            }
            catch (Exception ex)
            {
                // Table might not exist yet - fallback gracefully
                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Database, $"Error loading from rollup table: {ex.Message}, falling back to full query", nameof(KSLoadKitsFromRollup));
                // The failure is logged at info level with only the exception message, then the
                // live path runs. Failures inside KSLoadKits are logged separately there.
                return await KSLoadKits();
            }
        }

        /// <summary>
        /// Raised after a kit's DNA_KitSummary row has been recalculated. Fires on both
        /// success and failure of the recalculation.
        /// </summary>
        public static event Action<string, string>? KitSummaryUpdated;

        /// <summary>
        /// Wraps UpdateKitSummaryCore so that KitSummaryUpdated fires once per call whatever
        /// happens. UpdateKitSummaryCore logs and swallows most errors, so normally only
        /// cancellation propagates, and in that case the event still fires before the exception
        /// continues.
        /// </summary>
        public async Task UpdateKitSummary(string company, string kitIdentifier)
        {
            try
            {
                await UpdateKitSummaryCore(company, kitIdentifier);
            }
            finally
            {
                // Handler exceptions are swallowed so a throwing subscriber cannot fail the update
                // or replace an exception already in flight. Because the event is static, updates
                // from every DBManager instance reach the same subscribers.
                try { KitSummaryUpdated?.Invoke(company, kitIdentifier); } catch { }
            }
        }

        /// <summary>
        /// Recomputes one kit's row with the same aggregates as KSLoadKits, filtered by ?1, adds a
        /// LastUpdated text from SQLite's datetime('now') (UTC, 'YYYY-MM-DD HH:MM:SS') and upserts
        /// it. An unknown company, or a kit with no match rows, produces no row. Nothing is then
        /// written, and an existing rollup row keeps its old values.
        /// </summary>
        private async Task UpdateKitSummaryCore(string company, string kitIdentifier)
        {
            try
            {
                // Null is normalised to an empty string before it is bound as a parameter or
                // placed in the log message.
                kitIdentifier ??= "";

                // Recalculate summary counts for this specific kit - much faster than full recalc.
                if (company == "Ancestry")
                {
                    // Unlike KSLoadKits, this query is driven by Ancestry_matchGroups and
                    // left-joins DNA_Kits. A kit with matches but no DNA_Kits row therefore still
                    // gets a row, with its testguid as KitName.
                    var ancestrySql = @"
                        select 'Ancestry' as Company, ifnull(k.name, m.testguid) as KitName, m.testguid as KitIdentifier,
                            count(distinct t.Surname) as SurnameCount,
                            count(distinct t.personId) as AncestorCount,
                            count(distinct t.matchid) as TreeCount,
                            count(distinct m.matchguid) as MatchCount,
                            0 as ICWCount,
                            0 as ChromosomeCount,
                            datetime('now') as LastUpdated
                        from Ancestry_matchGroups m
                        left join DNA_Kits k on k.guid = m.testguid and k.company = 'Ancestry'
                        left join Ancestry_matchTrees t on t.matchid = m.matchGuid
                        where m.testguid = ?1
                        group by m.testGuid";
                    // Ancestry ICW needs separate query
                    var ancestryICWSql = @"
                        select count(i.icwid)
                        from Ancestry_matchGroups m
                        inner join Ancestry_ICW i on i.matchid = m.matchGuid
                        where m.testguid = ?1";

                    // The group by yields at most one row, so FirstOrDefault is null only when the
                    // kit has no match groups.
                    var ancestryResults = await dbConnection.QueryAsync<DNA_KitSummary>(ancestrySql, kitIdentifier);
                    var ancestrySummary = ancestryResults.FirstOrDefault();
                    if (ancestrySummary != null)
                    {
                        // Replaces the 0 placeholder before the upsert; the scalar count is 0 when
                        // the kit's matches have no ICW rows.
                        ancestrySummary.ICWCount = await dbConnection.ExecuteScalarAsync<int>(ancestryICWSql, kitIdentifier);
                        await UpsertKitSummary(ancestrySummary);
                    }
                    // Returning here keeps Ancestry away from the switch below, which has no
                    // Ancestry arm and would yield null.
                    return;
                }

                // Each arm mirrors the KSLoadKits query for its company, with ?1 placed inside
                // every subquery so only this kit's rows are aggregated. Gedmatch here uses
                // ifnull(k.name, m.kita), so KitName falls back to the kit number. Genomelink
                // casts ?1 to INTEGER so that a text identifier such as '12345' compares as 12345.
                // The 23andMe ICW subquery has no group by, so it always returns one row whose
                // psid is ?1, with a count of 0 when nothing matches.
                var sql = company switch
                {
                    "FTDNA" => @"
                        select 'FTDNA' as Company, k.name as KitName, m.ekit1 as KitIdentifier,
                            ifnull(t.SurnameCount, 0) as SurnameCount,
                            ifnull(t.AncestorCount, 0) as AncestorCount,
                            ifnull(t.TreeCount, 0) as TreeCount,
                            m.MatchCount,
                            ifnull(i.ICWCount, 0) as ICWCount,
                            ifnull(c.ChromosomeCount, 0) as ChromosomeCount,
                            datetime('now') as LastUpdated
                        from (
                            select ekit1, count(distinct id) as MatchCount
                            from FTDNA_Matches2 where ekit1 = ?1 group by ekit1
                        ) m
                        left join DNA_Kits k on k.guid = m.ekit1
                        left join (
                            -- Distinct counts across ALL trees linked to the kit's matches (matchID = eKit2),
                            -- both FTDNA-native and MyHeritage — matches the search queries and KSLoadKits.
                            select fm.ekit1,
                                count(distinct upper(di.surname)) as SurnameCount,
                                count(distinct di.id) as AncestorCount,
                                count(distinct dt.id) as TreeCount
                            from FTDNA_Matches2 fm
                            inner join DGTree dt on dt.matchID = fm.eKit2
                            inner join DGIndividual di on di.treeid = dt.id
                            where fm.ekit1 = ?1 and ifnull(di.surname, ' ') > ' '
                            group by fm.ekit1
                        ) t on m.ekit1 = t.ekit1
                        left join (
                            select mc.ekit1, count(*) as ChromosomeCount
                            from FTDNA_matches2 mc
                            inner join FTDNA_Chromo2 cc on mc.ekit1 = cc.ekit1 and mc.ekit2 = cc.ekit2
                            where mc.ekit1 = ?1
                            group by mc.ekit1
                        ) c on m.ekit1 = c.ekit1
                        left join (
                            select eKitKit, count(*) as ICWCount
                            from FTDNA_ICW2 where eKitKit = ?1 group by eKitKit
                        ) i on m.ekit1 = i.eKitKit",
                    "MyHeritage" => @"
                        select 'MyHeritage' as Company, k.name as KitName, m.testid as KitIdentifier,
                            ifnull(ta.SurnameCount, 0) as SurnameCount,
                            ifnull(ta.AncestorCount, 0) as AncestorCount,
                            ifnull(ta.TreeCount, 0) as TreeCount,
                            m.MatchCount,
                            ifnull(i.ICWCount, 0) as ICWCount,
                            ifnull(c.ChromosomeCount, 0) as ChromosomeCount,
                            datetime('now') as LastUpdated
                        from (
                            select testid, count(distinct matchid) as MatchCount
                            from MH_Match where testid = ?1 group by testid
                        ) m
                        left join DNA_Kits k on m.testid = replace(k.guid,'dnakit-','D-') and k.company='MyHeritage'
                        left join (
                            select mm.testid,
                                count(distinct a.surname) as SurnameCount,
                                count(distinct a.id) as AncestorCount,
                                count(distinct t.id) as TreeCount
                            from MH_Match mm
                            inner join MH_Tree t on mm.tree_url = t.treeurl
                            inner join MH_Ancestors a on t.id = a.treeid
                            where mm.testid = ?1
                            group by mm.testid
                        ) ta on m.testid = ta.testid
                        left join (
                            select guid1, count(*) as ChromosomeCount
                            from MH_Chromo where guid1 = ?1 group by guid1
                        ) c on m.testid = c.guid1
                        left join (
                            select mm.testid, count(*) as ICWCount
                            from MH_Match mm
                            inner join MH_ICW i on mm.matchid = i.id1
                            where mm.testid = ?1
                            group by mm.testid
                        ) i on m.testid = i.testid",
                    "23andMe" => @"
                        select '23andMe' as Company, k.name as KitName, m.psid as KitIdentifier,
                            ifnull(t.SurnameCount, 0) as SurnameCount,
                            ifnull(t.AncestorCount, 0) as AncestorCount,
                            CASE WHEN ifnull(t.AncestorCount, 0) > 0 THEN 1 ELSE 0 END as TreeCount,
                            m.MatchCount,
                            ifnull(i.ICWCount, 0) as ICWCount,
                            ifnull(c.ChromosomeCount, 0) as ChromosomeCount,
                            datetime('now') as LastUpdated
                        from (
                            select psid, count(distinct ehid) as MatchCount
                            from MeAnd23W_Relatives where psid = ?1 group by psid
                        ) m
                        left join DNA_Kits k on k.guid = m.psid
                        left join (
                            select psid,
                                count(distinct last_name) as SurnameCount,
                                count(distinct node_id) as AncestorCount
                            from MeAnd23W_FamilyTree
                            where ifnull(last_name, ' ') > ' ' and psid = ?1
                            group by psid
                        ) t on m.psid = t.psid
                        left join (
                            select ?1 as psid, count(*) as ICWCount
                            from MeAnd23W_ICW where id1 in (select ehid from MeAnd23W_Relatives where psid = ?1)
                        ) i on m.psid = i.psid
                        left join (
                            select ShareID, count(distinct ShareID1) as ChromosomeCount
                            from MeAnd23W_FIANew where ShareID = ?1 group by ShareID
                        ) c on m.psid = c.ShareID",
                    "Gedmatch" => @"
                        select 'Gedmatch' as Company, ifnull(k.name, m.kita) as KitName, m.kita as KitIdentifier,
                            ifnull(ca.SurnameCount, 0) as SurnameCount,
                            ifnull(ca.AncestorCount, 0) as AncestorCount,
                            ifnull(ca.TreeCount, 0) as TreeCount,
                            m.MatchCount,
                            ifnull(i.ICWCount, 0) as ICWCount,
                            ifnull(c.ChromosomeCount, 0) as ChromosomeCount,
                            datetime('now') as LastUpdated
                        from (
                            select kita, count(distinct kitb) as MatchCount
                            from GM_Match where kita = ?1 group by kita
                        ) m
                        left join GM_Kit k on k.kit_num = m.kita
                        left join (
                            select gm.kita as kita,
                                count(distinct upper(di.surname)) as SurnameCount,
                                count(distinct di.Id) as AncestorCount,
                                count(distinct dt.Id) as TreeCount
                            from GM_Match gm
                            inner join GM_Kit gk on gk.kit_num = gm.kitb
                            inner join DGTree dt on dt.matchID = gk.WTNameID and dt.source = 'WikiTree'
                            inner join DGIndividual di on di.treeid = dt.Id and di.source = 'WikiTree'
                            where ifnull(di.surname, ' ') > ' ' and gm.kita = ?1
                            group by gm.kita
                        ) ca on m.kita = ca.kita
                        left join (
                            select kita, count(*) as ChromosomeCount
                            from GM_Segment where kita = ?1 group by kita
                        ) c on m.kita = c.kita
                        left join (
                            -- GM_ICW rows store (kita=sourceMatch, kitb=targetMatch) — neither
                            -- column is the user's kit. Count edges whose endpoints are both
                            -- known matches of this kit via GM_Match.
                            select ma.kita as kita, count(*) as ICWCount
                            from GM_ICW gi
                            inner join GM_Match ma on ma.kitb = gi.kita
                            inner join GM_Match mb on mb.kita = ma.kita and mb.kitb = gi.kitb
                            where ma.kita = ?1
                            group by ma.kita
                        ) i on m.kita = i.kita",
                    "LivingDNA" => @"
                        select 'LivingDNA' as Company, k.name as KitName, m.barcode as KitIdentifier,
                            0 as SurnameCount,
                            0 as AncestorCount,
                            0 as TreeCount,
                            m.MatchCount,
                            0 as ICWCount,
                            ifnull(c.ChromosomeCount, 0) as ChromosomeCount,
                            datetime('now') as LastUpdated
                        from (
                            select barcode, count(distinct matchBarcode) as MatchCount
                            from LivingDNA_Matches where barcode = ?1 group by barcode
                        ) m
                        left join DNA_Kits k on k.guid = m.barcode and k.company = 'LivingDNA'
                        left join (
                            select barcode, count(*) as ChromosomeCount
                            from LivingDNA_Segments where barcode = ?1 group by barcode
                        ) c on m.barcode = c.barcode",
                    "Genomelink" => @"
                        select 'Genomelink' as Company, k.name as KitName, CAST(m.ownerUserId as TEXT) as KitIdentifier,
                            0 as SurnameCount,
                            0 as AncestorCount,
                            0 as TreeCount,
                            m.MatchCount,
                            ifnull(i.ICWCount, 0) as ICWCount,
                            0 as ChromosomeCount,
                            datetime('now') as LastUpdated
                        from (
                            select ownerUserId, count(distinct userId) as MatchCount
                            from Genomelink_Matches where ownerUserId = CAST(?1 as INTEGER) group by ownerUserId
                        ) m
                        left join DNA_Kits k on k.guid = CAST(m.ownerUserId as TEXT) and k.company = 'Genomelink'
                        left join (
                            select ownerUserId, count(*) as ICWCount
                            from Genomelink_ICW where ownerUserId = CAST(?1 as INTEGER) group by ownerUserId
                        ) i on m.ownerUserId = i.ownerUserId",
                    _ => null
                };

                // Null means the company matched no arm. The call then writes nothing and raises
                // no error.
                if (sql != null)
                {
                    // kitIdentifier is passed once; SQLite's numbered ?1 lets every placeholder in
                    // the statement reuse that single value.
                    var results = await dbConnection.QueryAsync<DNA_KitSummary>(sql, kitIdentifier);
                    var summary = results.FirstOrDefault();
                    // No row comes back when the kit has no match rows, because each query is
                    // driven by its grouped match subquery.
                    if (summary != null)
                    {
                        await UpsertKitSummary(summary);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Errors are logged at info level and swallowed, so the caller sees success while
                // the rollup row keeps its previous values.
                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Database, $"Error updating kit summary for {company}/{kitIdentifier}: {ex.Message}", nameof(UpdateKitSummary));
            }
        }

        /// <summary>
        /// Deletes all imported data for a given kit (matches, ICW, chromosomes, etc.)
        /// and removes the corresponding DNA_KitSummary row.
        /// </summary>
        public async Task DeleteKitData(string company, string kitIdentifier)
        {
            // Null becomes an empty string so every DELETE binds a value, and so does the final
            // rollup delete.
            kitIdentifier ??= "";

            // Each statement is a separate ExecuteAsync call. If one fails midway, the earlier
            // deletes stay applied, and the rollup row remains because its delete comes last.
            try
            {
                // An unknown or null company matches no case, so only the DNA_KitSummary delete
                // runs.
                switch (company)
                {
                    case "Ancestry":
                        // Rows are deleted by testguid, the same key the Ancestry summary queries
                        // group on.
                        await dbConnection.ExecuteAsync("DELETE FROM Ancestry_matchGroups WHERE testguid = ?", kitIdentifier);
                        break;

                    case "FTDNA":
                        // All three FTDNA tables are keyed directly by the kit id, as eKitKit or
                        // eKit1, so their order here does not depend on a subquery.
                        await dbConnection.ExecuteAsync("DELETE FROM FTDNA_ICW2 WHERE eKitKit = ?", kitIdentifier);
                        await dbConnection.ExecuteAsync("DELETE FROM FTDNA_Chromo2 WHERE eKit1 = ?", kitIdentifier);
                        await dbConnection.ExecuteAsync("DELETE FROM FTDNA_Matches2 WHERE eKit1 = ?", kitIdentifier);
                        break;

                    case "MyHeritage":
                        // Must run before the MH_Match delete because it finds the ICW rows
                        // through this kit's matchids. Run afterwards, the subquery would find
                        // nothing and the ICW rows would remain.
                        await dbConnection.ExecuteAsync("DELETE FROM MH_ICW WHERE id1 IN (SELECT matchid FROM MH_Match WHERE testid = ?)", kitIdentifier);
                        await dbConnection.ExecuteAsync("DELETE FROM MH_Chromo WHERE guid1 = ?", kitIdentifier);
                        await dbConnection.ExecuteAsync("DELETE FROM MH_Match WHERE testid = ?", kitIdentifier);
                        break;

                    // ?1 binds the single argument to both subqueries. The ICW delete must precede
                    // the Relatives delete, which removes the ehids it selects on. If ehid E is a
                    // match of kits P and Q, deleting P keeps E's ICW rows for Q.
                    case "23andMe":
                        // An ICW is keyed to the match's ehid, which another kit may share.
                        await dbConnection.ExecuteAsync("DELETE FROM MeAnd23W_ICW WHERE id1 IN (SELECT ehid FROM MeAnd23W_Relatives WHERE psid = ?1)" +
                            " AND id1 NOT IN (SELECT ehid FROM MeAnd23W_Relatives WHERE psid <> ?1 AND ehid IS NOT NULL)", kitIdentifier);
                        await dbConnection.ExecuteAsync("DELETE FROM MeAnd23W_FIANew WHERE ShareID = ?", kitIdentifier);
                        await dbConnection.ExecuteAsync("DELETE FROM MeAnd23W_Relatives WHERE psid = ?", kitIdentifier);
                        break;

                    case "Gedmatch":
                        // Segments and matches are both keyed by kita, the same column the
                        // Gedmatch summary queries group on.
                        await dbConnection.ExecuteAsync("DELETE FROM GM_Segment WHERE kita = ?", kitIdentifier);
                        await dbConnection.ExecuteAsync("DELETE FROM GM_Match WHERE kita = ?", kitIdentifier);
                        break;

                    case "LivingDNA":
                        await dbConnection.ExecuteAsync("DELETE FROM LivingDNA_Segments WHERE barcode = ?", kitIdentifier);
                        await dbConnection.ExecuteAsync("DELETE FROM LivingDNA_Matches WHERE barcode = ?", kitIdentifier);
                        break;

                    case "Genomelink":
                        // The identifier is cast to INTEGER to compare with ownerUserId, as in the
                        // summary queries.
                        await dbConnection.ExecuteAsync("DELETE FROM Genomelink_ICW WHERE ownerUserId = CAST(? AS INTEGER)", kitIdentifier);
                        await dbConnection.ExecuteAsync("DELETE FROM Genomelink_Matches WHERE ownerUserId = CAST(? AS INTEGER)", kitIdentifier);
                        break;
                }

                // Remove kit summary row
                await dbConnection.ExecuteAsync("DELETE FROM DNA_KitSummary WHERE Company = ? AND KitIdentifier = ?", company ?? "", kitIdentifier);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Database, $"Error deleting kit data for {company}/{kitIdentifier}", nameof(DeleteKitData));
                // Unlike the summary methods, delete failures are logged and then rethrown, so the
                // caller learns the kit may be only partly deleted.
                throw;
            }
        }

        /// <summary>
        /// Writes one rollup row with INSERT OR REPLACE; whether a row for the same kit is replaced
        /// rather than added depends on the table's unique key. Null company, identifier and name
        /// are stored as empty strings, which keeps them consistent with the empty-string keys that
        /// DeleteKitData uses.
        /// </summary>
        private async Task UpsertKitSummary(DNA_KitSummary s)
        {
            var safeCompany = s.Company ?? "";
            var safeIdentifier = s.KitIdentifier ?? "";
            var safeName = s.KitName ?? "";
            // Every query in UpdateKitSummaryCore supplies LastUpdated from datetime('now'). This
            // local-time fallback applies only when it is null, and it uses the same 'yyyy-MM-dd
            // HH:mm:ss' layout.
            var lastUpdated = s.LastUpdated ?? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            await dbConnection.ExecuteAsync(@"INSERT OR REPLACE INTO DNA_KitSummary
                (Company, KitIdentifier, KitName, MatchCount, ICWCount, ChromosomeCount, SurnameCount, AncestorCount, TreeCount, LastUpdated)
                VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
                safeCompany, safeIdentifier, safeName, s.MatchCount, s.ICWCount, s.ChromosomeCount, s.SurnameCount, s.AncestorCount, s.TreeCount, lastUpdated);
        }

        /// <summary>
        /// Runs SQLite's ANALYZE, which stores table and index statistics in the sqlite_stat
        /// tables. The query planner uses them to choose indexes for joins and groupings such as
        /// those above.
        /// </summary>
        public async Task AnalyzeDatabase()
        {
            await this.dbConnection.ExecuteAsync("ANALYZE");
        }
    }
}
