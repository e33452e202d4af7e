/*
 * Queues parsed captures on an unbounded single-reader channel and writes them to the database
 * from one background consumer task. InitAsync must run first: it opens the database, sets db and
 * starts ConsumeAsync, and Enqueue throws until then. The consumer drains the channel and passes
 * each capture to WriteCaptureAsync, which dispatches on the runtime type of each row. Several
 * writes first read stored rows so that empty incoming fields do not overwrite values already
 * learned. Match-list kits that received rows are collected in dirtyKits and get their summaries
 * refreshed after ten idle seconds, or when DisposeAsync completes the channel.
 */
using System.Threading.Channels;
using DatabaseCore;
using CyraRix;
using CyraRix.Ancestry;

namespace AlleTo;

/// <summary>
/// Captured data ready to write, consumed by one background task.
/// This writer only consumes the typed rows.
/// </summary>
public sealed class AlnoTroWriter : IAsyncDisposable
{
    private readonly string dbFolder;
    private readonly string dbName;
    /// <summary>
    /// Null until InitAsync succeeds. Enqueue checks it, and the consumer code dereferences it with
    /// ! because ConsumeAsync is only started after db has been assigned.
    /// </summary>
    private ClientDbManager? db;
    /// <summary>
    /// The task running ConsumeAsync. It stays null if InitAsync never completed, and DisposeAsync
    /// awaits it only when it is set.
    /// </summary>
    private Task? consumer;

    /// <summary>
    /// Unbounded, so TryWrite accepts every capture until the writer is completed. SingleReader
    /// matches the one consumer loop that reads it.
    /// </summary>
    private readonly Channel<ParsedCapture> queue =
        Channel.CreateUnbounded<ParsedCapture>(new UnboundedChannelOptions { SingleReader = true });

    /// <summary>
    /// Kits whose match lists received rows since the last summary refresh. It is read and changed
    /// only by methods called from ConsumeAsync, so no lock is taken. The set keeps one entry per
    /// kit, so a kit seen in many captures is refreshed once.
    /// </summary>
    private readonly HashSet<(string company, string kit)> dirtyKits = new();
    /// <summary>
    /// How long the consumer waits with no new captures before it refreshes dirty kit summaries.
    /// </summary>
    private static readonly TimeSpan SummaryIdleDelay = TimeSpan.FromSeconds(10);

    /// <summary>Raised on the consumer task after each dequeued capture is
    /// written (or fails). Used by callers to auto-refresh browse grids.</summary>
    public event EventHandler<CaptureWriteResult>? WriteCompleted;

    /// <summary>
    /// Only stores the location. No file or database work happens until InitAsync.
    /// </summary>
    public AlnoTroWriter(string dbFolder, string dbName)
    {
        this.dbFolder = dbFolder;
        this.dbName = dbName;
    }

    public string DbPath => Path.Combine(dbFolder, dbName);

    /// <summary>
    /// Opens (creating if needed) the database and starts the consumer task.
    /// </summary>
    public async Task InitAsync()
    {
        // CreateDirectory does nothing when the folder already exists, so repeated starts are
        // fine.
        Directory.CreateDirectory(dbFolder);
        var manager = new ClientDbManager();
        manager.ExportDir = dbFolder;
        // On failure the last logged manager error becomes the exception text and the manager is
        // closed. db stays null, so Enqueue keeps refusing captures.
        if (!await manager.InitDB(dbName, init: true))
        {
            var reason = manager.ErrorMessages.Count > 0
                ? manager.ErrorMessages[^1] : "unknown error";
            // CloseDB is passed as a delegate and run on the thread pool rather than on the
            // caller's thread.
            await Task.Run(manager.CloseDB);
            throw new InvalidOperationException($"Could not initialize AlnoTro database: {reason}");
        }
        manager.AllowDoubleQuotedStrings();
        db = manager;
        // Started only after db is set, so every db! in the consumer code sees a value.
        consumer = Task.Run(ConsumeAsync);
    }

    public void Enqueue(ParsedCapture capture)
    {
        if (db == null) throw new InvalidOperationException("AlnoTroWriter is not initialized.");
        // Returns right away; the capture is written later on the consumer task. Once DisposeAsync
        // has completed the writer, TryWrite returns false and the capture is not queued.
        queue.Writer.TryWrite(capture);
    }

    /// <summary>
    /// Loops until the channel is completed and empty. The idle timeout applies only while
    /// dirtyKits has entries; otherwise the wait has no limit. Example: captures that each add a
    /// kit arrive at 0, 3 and 8 seconds. Each drain ends with a fresh 10-second wait, so the
    /// refresh fires about 18 seconds in, plus write time.
    /// </summary>
    private async Task ConsumeAsync()
    {
        while (true)
        {
            bool more;
            // A new token for each wait makes the 10 seconds count from the end of the last drain,
            // not from the first arrival.
            using (var idle = new CancellationTokenSource(SummaryIdleDelay))
            {
                try
                {
                    more = await queue.Reader.WaitToReadAsync(
                        dirtyKits.Count > 0 ? idle.Token : CancellationToken.None);
                }
                catch (OperationCanceledException)
                {
                    // RefreshKitSummariesAsync empties dirtyKits, so the next wait uses
                    // CancellationToken.None and can block indefinitely.
                    await RefreshKitSummariesAsync();
                    continue;
                }
            }
            // WaitToReadAsync returns false only once the writer is completed and every queued
            // item has been read. Summaries get one last refresh before the loop ends.
            if (!more)
            {
                await RefreshKitSummariesAsync();
                break;
            }
            // Takes everything already queued before waiting again, so a burst is written back to
            // back.
            while (queue.Reader.TryRead(out var capture))
            {
                await WriteOneAsync(capture);
            }
        }
    }

    /// <summary>
    /// Catches every exception so that one bad capture cannot end the consumer loop. The failure is
    /// reported through the event instead. If WriteCaptureAsync throws partway, written stays 0
    /// even though earlier rows may already be stored.
    /// </summary>
    private async Task WriteOneAsync(ParsedCapture capture)
    {
        var written = 0;
        string? error = null;
        try
        {
            db!.AllowDoubleQuotedStrings();
            written = await WriteCaptureAsync(capture);
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }

        // Only mark the kit dirty here; dirty kits are refreshed once the
        // arrival burst goes idle.
        if (error == null && written > 0 && SummaryKit(capture) is { } fk)
            dirtyKits.Add(fk);

        // Invoked synchronously on the consumer task, so the next capture is not written until the
        // handlers return.
        WriteCompleted?.Invoke(this, new CaptureWriteResult(capture, written, error));
    }

    /// <summary>
    /// Only match-list captures count. Each vendor string maps to the company name passed to
    /// UpdateKitSummary and to the Context key that holds the kit id. Example: "GEDmatch" yields
    /// company "Gedmatch" with the kit taken from Context["kita"]. An unknown vendor, a missing key
    /// or an empty value returns null.
    /// </summary>
    private static (string Company, string Kit)? SummaryKit(ParsedCapture capture)
    {
        if (capture.EndpointKind != "MatchList") return null;
        var (company, idKey) = capture.Vendor switch
        {
            "Ancestry" => ("Ancestry", "testGuid"),
            "FTDNA" => ("FTDNA", "eKit1"),
            "MyHeritage" => ("MyHeritage", "testid"),
            "23andMe" => ("23andMe", "psid"),
            "GEDmatch" => ("Gedmatch", "kita"),
            "Genomelink" => ("Genomelink", "ownerUserId"),
            "LivingDNA" => ("LivingDNA", "barcode"),
            _ => ("", ""),
        };
        return company.Length > 0 && capture.Context.TryGetValue(idKey, out var kit) && kit.Length > 0
            ? (company, kit) : null;
    }

    /// <summary>Runs the main app's own kit-summary derivation for kits
    /// whose captures arrived recently.</summary>
    private async Task RefreshKitSummariesAsync()
    {
        // Iterates over a copy because the loop removes entries, and removing from a HashSet while
        // enumerating it would throw.
        foreach (var (company, kit) in dirtyKits.ToList())
        {
            try
            {
                db!.AllowDoubleQuotedStrings();
                await db.UpdateKitSummary(company, kit);
            }
            catch
            {
                // Summary refresh is best-effort; raw matches already saved.
            }
            // Removed whether or not the update threw, so a failing kit is retried only after
            // another capture marks it dirty again.
            dirtyKits.Remove((company, kit));
        }
    }

    /// <summary>
    /// Ordered write: tree first (tree_id FK), then individuals with the
    /// tree's auto-increment id.
    /// </summary>
    private async Task<int> WriteCaptureAsync(ParsedCapture capture)
    {
        // Returns a count of stored rows or items. Multi-item payloads add their item counts, and
        // relationship rows can add zero.
        var written = 0;
        // A capture that carries a tree takes only this path. It returns early, so no other row
        // types in it are dispatched and RunBookkeepingAsync does not run.
        var tree = capture.Rows.OfType<DGTree>().FirstOrDefault();
        if (tree != null)
        {
            // FTDNA tree rows ship without the match's kit IDs, so look
            // them up by the tree url.
            if (tree.source == "FTDNA" && string.IsNullOrEmpty(tree.matchID))
                await ResolveFtdnaTreeOwnerAsync(tree);
            // The id returned for the inserted tree becomes each individual's treeid, which is why
            // the tree must be written before the individuals.
            var treeDbId = await db!.Add_DGTree(tree);
            written++;
            foreach (var individual in capture.Rows.OfType<DGIndividual>())
            {
                individual.treeid = treeDbId;
                await db.Add_DGIndividual(individual);
                written++;
            }
            return written;
        }

        // Stores or finds the kit named in the context before the rows are dispatched, then stamps
        // its row id onto every MH_Match in the capture. The guid doubles as the name, and
        // AddKitWithFallbackNameAsync blanks it when a stored name already exists.
        if (capture.Context.TryGetValue("kitGuid", out var kitGuid)
            && capture.Vendor == "MyHeritage")
        {
            var mhKitId = await AddKitWithFallbackNameAsync(new DNA_Kits
            {
                company = "MyHeritage",
                guid = kitGuid,
                name = kitGuid,
            });
            foreach (var mhMatch in capture.Rows.OfType<MH_Match>())
                mhMatch.kitId = mhKitId;
        }

        // Painter segments go in one replace call and end the write. Their count is the result,
        // and bookkeeping is skipped.
        var painterSegs = capture.Rows.OfType<Ancestry_EthnicitySegment>().ToList();
        if (painterSegs.Count > 0)
        {
            await db!.ReplaceAncestryEthnicitySegments(painterSegs);
            return painterSegs.Count;
        }

        // Runs segment refiling and eviction before the switch inserts the new LivingDNA rows. A
        // false result ends the write with nothing inserted and no bookkeeping.
        if (capture.Vendor == "LivingDNA" && !await PrepareLivingDnaReplaceAsync(capture))
            return 0; // orphan segment-only capture: no match row, no barcode

        // Each row takes exactly one case. Rows of the batch types handled below, and any type
        // with no case, pass through the switch untouched.
        foreach (var row in capture.Rows)
        {
            switch (row)
            {
                case MH_Match mhMatch:
                    // Ethnicity-only captures carry null match fields — keep
                    // the existing notes rather than clobbering them with null.
                    await PreserveMhNotesAsync(mhMatch);
                    await db!.AddMH_Match(mhMatch);
                    written++;
                    break;
                // Adds whatever ExecuteQuery returns rather than a fixed 1, and both values go
                // through Sql so quotes are doubled.
                case MhMatchNoteUpdate noteUpdate:
                    written += await db!.ExecuteQuery(
                        $"update MH_Match set notes = {Sql(noteUpdate.Notes)} " +
                        $"where guid = {Sql(noteUpdate.MatchGuid)}");
                    break;
                case MH_Chromo mhChromo:
                    await db!.AddMH_Chromo(mhChromo);
                    written++;
                    break;
                case MH_Triangulate mhTriangulation:
                    await db!.AddMH_Triangulation(mhTriangulation);
                    written++;
                    break;
                case MH_ICW mhIcw:
                    await db!.AddMH_ICW(mhIcw);
                    written++;
                    break;
                // A plain DNA_Kits row is added as it is. The KitWithFallbackName case below keeps
                // a kit name that is already stored.
                case DNA_Kits dnaKit:
                    await db!.Add_DNAKit(dnaKit);
                    written++;
                    break;
                case KitWithFallbackName kit:
                    await AddKitWithFallbackNameAsync(kit.Kit);
                    written++;
                    break;
                case FTDNA_Matches2 ftMatch:
                    await db!.AddFTDNA_matchitem2(ftMatch);
                    written++;
                    break;
                case FTDNA_Chromo2 ftChromo:
                    await db!.AddFTDNA_Chromo2(ftChromo);
                    written++;
                    break;
                case FTDNA_Tree ftTree:
                    await db!.AddFTDNA_Tree(ftTree);
                    written++;
                    break;
                case Ancestry_matchGroups anMatch:
                    // Runs before the upsert so that a zero percentDna picks up the stored value
                    // first.
                    await PreserveAncestryPercentDnaAsync(anMatch);
                    await db!.AddGroupItem(anMatch);
                    written++;
                    break;
                case DNA_Tag tag:
                    await db!.Add_DNATag(tag);
                    written++;
                    break;
                case Ancestry_MatchProfile anProfile:
                    await db!.UpsertAncestryMatchProfile(anProfile);
                    written++;
                    break;
                // Counted once per match guid flagged, not once per row.
                case AncestryCommonAncestorsUpdate anCommon:
                    await db!.SetAncestryCommonAncestorFlags(anCommon.TestGuid, anCommon.MatchGuids.ToList());
                    written += anCommon.MatchGuids.Count;
                    break;
                case Ancestry_Profiles anProfiles:
                    await db!.AddAncestryProfile(anProfiles);
                    written++;
                    break;
                case AncestryMatchEthnicity anEth:
                    await db!.AddMatchEthnicity(anEth.MatchGuid,
                        anEth.Regions.ToList(), anEth.MatchRegions.ToList());
                    written += anEth.MatchRegions.Count;
                    break;
                case AncestryRelationshipUpdate rel:
                    // Can add 0 when the shared-cM check rejects the row.
                    written += await WriteRelationshipAsync(rel);
                    break;
                case AncestrySharedDnaUpdate dna:
                    await WriteSharedDnaAsync(dna);
                    written++;
                    break;
                case AncestryTreeDataJson treeJson:
                    await db!.AncestrySaveTreeData2Async(treeJson.Json);
                    written++;
                    break;
                case AncestryAncestorCouple anc:
                    await db!.SaveAncestryAncestorCoupleAsync(anc);
                    written++;
                    break;
                case AncestrySharedJourneysRow anJourney:
                    await db!.AddSharedJourneys(anJourney.TestGuid, anJourney.MatchGuid, anJourney.Items.ToList());
                    written += anJourney.Items.Count;
                    break;
                case GM_Kit gmKit:
                    await db!.AddGM_Kit(gmKit);
                    // The insert runs first, then BackfillGmKitAsync fills only the stored columns
                    // that are still empty.
                    await BackfillGmKitAsync(gmKit);
                    written++;
                    break;
                case GM_Match gmMatch:
                    await db!.AddGM_Match(gmMatch);
                    written++;
                    break;
                case GM_Segment gmSegment:
                    await db!.AddGM_Segment(gmSegment);
                    written++;
                    break;
                case Genomelink_Matches glMatch:
                    await PreserveGenomelinkKinshipAsync(glMatch);
                    await db!.AddOrUpdateGenomelink_Match(glMatch);
                    written++;
                    break;
                case Genomelink_ICW glIcw:
                    await db!.AddOrUpdateGenomelink_ICW(glIcw);
                    written++;
                    break;
                case LivingDNA_Matches ldMatch:
                    await db!.AddOrUpdateLivingDNA_Match(ldMatch);
                    written++;
                    break;
                case LivingDNA_Segments ldSegment:
                    await db!.AddLivingDNA_Segment(ldSegment);
                    written++;
                    break;
                case LivingDNA_Dashboard ldDashboard:
                    await db!.AddLivingDNA_Dashboard(ldDashboard);
                    written++;
                    break;
                case MeAnd23W_ICW meIcw:
                    await db!.AddM23ICW(meIcw);
                    written++;
                    break;
                case MeAnd23W_FIANew meFia:
                    await db!.AddFIAItem(meFia);
                    written++;
                    break;
                case HaplogroupUpdate haplogroups:
                    // Null haplogroups are passed as empty strings.
                    await db!.UpdateHaplogroups(haplogroups.Psid, haplogroups.ProfileId, haplogroups.Maternal ?? "", haplogroups.Paternal ?? "");
                    written++;
                    break;
                case FamilyTreeUrlUpdate treeUrl:
                    await db!.UpdateFamilyTreeUrl(treeUrl.Psid, treeUrl.MatchProfileId, treeUrl.Url);
                    written++;
                    break;
                // Updates every stored relative row with this ehid, whatever its psid. The count
                // equals the number of rows found, and it is 0 when none exist.
                case RelativeProfileDetailsUpdate prof:
                    foreach (var rel in await db!.QueryAsync<MeAnd23W_Relatives>(
                                 "select * from MeAnd23W_Relatives where ehid = " + Sql(prof.Ehid)))
                    {
                        await db.UpdateRelativeProfileDetails(
                            rel.psid, prof.Ehid, prof.BirthYear, prof.TimeLastActive,
                            prof.AboutMe, prof.GenotypeStatus);
                        written++;
                    }
                    break;
                case MeAnd23W_Haplo meHaplo:
                    await db!.AddHaploItem(meHaplo);
                    written++;
                    break;
                case MeAnd23W_Shares meShare:
                    await db!.AddShareItem(meShare);
                    written++;
                    break;
                case MeAnd23W_FamilyTree meTreeNode:
                    await db!.AddFamilyTreeNode(meTreeNode);
                    written++;
                    break;
                case AncestryCompositionData meComp:
                    await db!.SaveAncestryCompData(meComp.Psid,
                        meComp.Summaries.ToList(), meComp.Segments.ToList());
                    written += meComp.Summaries.Count + meComp.Segments.Count;
                    break;
                case GmCommonAncestors gmAnc:
                    await db!.AddGM_CommonAncestorsBulk(gmAnc.Kita, gmAnc.Ancestors.ToList());
                    written += gmAnc.Ancestors.Count;
                    break;
                case GmCommonLocations gmLoc:
                    await db!.AddGM_CommonLocationsBulk(gmLoc.Kita, gmLoc.Locations.ToList());
                    written += gmLoc.Locations.Count;
                    break;
            }
        }

        // Batch payloads share one statement per kind.
        var relatives = capture.Rows.OfType<MeAnd23W_Relatives>().ToList();
        if (relatives.Count > 0)
        {
            // Fills empty birth-year and last-active fields from stored rows before the bulk
            // upsert can overwrite them.
            await PreserveRelativeProfileFieldsAsync(relatives);
            await db!.AddRelativeItemsBulk(relatives);
            written += relatives.Count;
        }
        var ftIcw = capture.Rows.OfType<FTDNA_ICW2>().ToList();
        if (ftIcw.Count > 0)
        {
            await db!.AddFTDNA_icw2(ftIcw);
            written += ftIcw.Count;
        }
        var anIcw = capture.Rows.OfType<Ancestry_ICW>().ToList();
        if (anIcw.Count > 0)
        {
            await db!.AddICWItemsBulk(anIcw);
            written += anIcw.Count;
        }
        var anTrees = capture.Rows.OfType<Ancestry_matchTrees>().ToList();
        if (anTrees.Count > 0)
        {
            await db!.AddMatchTreeItems(anTrees);
            written += anTrees.Count;
        }

        // Compare page: only a compare that captured the tree gets
        // UpdateAncestryTree's treeCaptured/isComplete.
        foreach (var cmp in capture.Rows.OfType<AncestryCompareUpdate>())
        {
            if (cmp.TreeCaptured)
            {
                await db!.UpdateAncestryTree(cmp.MatchGuid);
                if (!string.IsNullOrEmpty(cmp.TreeId))
                {
                    await db.AncestryUpdateTreeId(cmp.MatchGuid, cmp.TreeId);
                    await db.UpdateAncestryMatchTreeId(cmp.MatchGuid, cmp.TreeId, cmp.LinkedPersonId ?? string.Empty);
                }
            }
            await db!.UpdateAncestryMatch(cmp.TestGuid, cmp.MatchGuid);
        }
        var gmIcw = capture.Rows.OfType<GM_ICW>().ToList();
        if (gmIcw.Count > 0)
        {
            await db!.AddGM_ICWBulk(gmIcw);
            written += gmIcw.Count;
        }

        // Reached only by the general path. The tree, painter-segment and rejected LivingDNA
        // returns all skip it.
        await RunBookkeepingAsync(capture);
        return written;
    }

    // A whole-number shared cM must not replace a fractional one already
    // stored, and zero segment/meiosis counts keep the stored values.
    private async Task WriteSharedDnaAsync(AncestrySharedDnaUpdate dna)
    {
        // The last argument is passed as null here, and the cM precision rules are applied by the
        // UPDATE below.
        await db!.UpdateGroupItem(dna.TestGuid, dna.MatchGuid,
            dna.TotalCm, dna.LongestCm, null);
        // Invariant culture keeps the decimal point in the SQL literal.
        var sharedCm = dna.SharedCm.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Quotes are doubled because the guids go straight into quoted SQL literals.
        var testGuid = dna.TestGuid.Replace("'", "''");
        var matchGuid = dna.MatchGuid.Replace("'", "''");
        await db.ExecuteQuery(
            "UPDATE Ancestry_matchGroups SET " +
            $"sharedCentimorgans = CASE WHEN {sharedCm} != CAST({sharedCm} AS INTEGER) THEN {sharedCm} " +
            $"WHEN sharedCentimorgans != CAST(sharedCentimorgans AS INTEGER) THEN sharedCentimorgans ELSE {sharedCm} END, " +
            $"sharedSegment = CASE WHEN {dna.Segments} > 0 THEN {dna.Segments} ELSE sharedSegment END, " +
            $"meiosisValue = CASE WHEN {dna.Meiosis} > 0 THEN {dna.Meiosis} ELSE meiosisValue END " +
            $"WHERE testGuid = '{testGuid}' AND matchGuid = '{matchGuid}'");
    }

    /// <summary>
    /// Does nothing without a kit_num. It builds one SET clause for each non-empty incoming value,
    /// and each clause writes only when the stored column is null or empty. Example: a stored name
    /// "" becomes the incoming name, while a stored name that is set stays. When no clauses are
    /// built, no query runs.
    /// </summary>
    private async Task BackfillGmKitAsync(GM_Kit kit)
    {
        if (string.IsNullOrEmpty(kit.kit_num))
            return;
        var sets = new List<string>();
        SetIfEmpty("name", kit.name);
        SetIfEmpty("email", kit.email);
        SetIfEmpty("sex", kit.sex);
        SetIfEmpty("mtHaplo", kit.mtHaplo);
        SetIfEmpty("YHaplo", kit.YHaplo);
        SetIfEmpty("Source", kit.Source);
        SetIfEmpty("WTNameID", kit.WTNameID);
        // Numeric columns count as empty when they are null or 0, and only a positive incoming
        // value is offered.
        if (kit.WTId > 0)
            sets.Add($"WTId = CASE WHEN ifnull(WTId, 0) = 0 THEN {kit.WTId} ELSE WTId END");
        if (kit.k2 > 0)
            sets.Add($"k2 = CASE WHEN ifnull(k2, 0) = 0 THEN {kit.k2} ELSE k2 END");
        if (sets.Count > 0)
            await db!.ExecuteQuery(
                "UPDATE GM_Kit SET " + string.Join(", ", sets) +
                " WHERE kit_num = " + Sql(kit.kit_num));

        // A local function that appends to the sets list of the enclosing call.
        void SetIfEmpty(string column, string value)
        {
            if (!string.IsNullOrEmpty(value))
                sets.Add($"{column} = CASE WHEN ifnull({column}, '') = '' THEN {Sql(value)} ELSE {column} END");
        }
    }

    // Ancestry's DNATag API returns no percentDna, so the daily match-list
    // scrape's zeroed row must not erase the value a tag capture learned.
    private async Task PreserveAncestryPercentDnaAsync(Ancestry_matchGroups row)
    {
        // Skips the lookup when the incoming value is already positive or either key is missing.
        if (row.percentDna > 0 || string.IsNullOrEmpty(row.testGuid) || string.IsNullOrEmpty(row.matchGuid))
            return;
        // Both guids are upper-cased for the comparison, so this lookup only finds rows whose
        // stored guids are upper-case.
        var existing = await db!.QueryAsync<Ancestry_matchGroups>(
            $"select * from Ancestry_matchGroups where testGuid = '{row.testGuid.ToUpperInvariant().Replace("'", "''")}' " +
            $"and matchGuid = '{row.matchGuid.ToUpperInvariant().Replace("'", "''")}' limit 1");
        // With no stored row, percentDna stays 0.
        if (existing.Count > 0)
            row.percentDna = existing[0].percentDna;
    }

    // AddRelativeItemsBulk's ON CONFLICT update clause overwrites birth date
    // and last-active unconditionally, and the growth-response path does not
    // backfill them either, so the daily relatives scrape must not erase
    // values a profile-info capture already learned.
    private async Task PreserveRelativeProfileFieldsAsync(List<MeAnd23W_Relatives> relatives)
    {
        // Grouped by psid so that each kit costs one query. Rows missing psid or ehid are left as
        // they are.
        foreach (var kit in relatives
                     .Where(r => !string.IsNullOrEmpty(r.psid) && !string.IsNullOrEmpty(r.ehid))
                     .GroupBy(r => r.psid))
        {
            // Keyed by ehid. When several stored rows share an ehid, the first one wins.
            var existing = (await db!.QueryAsync<MeAnd23W_Relatives>(
                    $"select * from MeAnd23W_Relatives where psid = '{kit.Key.Replace("'", "''")}'"))
                .Where(r => !string.IsNullOrEmpty(r.ehid))
                .GroupBy(r => r.ehid)
                .ToDictionary(g => g.Key, g => g.First());
            // Only empty incoming fields are filled, and a non-empty incoming value still replaces
            // the stored one.
            foreach (var incoming in kit)
            {
                if (!existing.TryGetValue(incoming.ehid, out var stored))
                    continue;
                if (string.IsNullOrEmpty(incoming.BirthYear))
                    incoming.BirthYear = stored.BirthYear;
                if (string.IsNullOrEmpty(incoming.TimeLastActive))
                    incoming.TimeLastActive = stored.TimeLastActive;
            }
        }
    }

    // AddOrUpdateGenomelink_Match overwrites kinshipDescription
    // unconditionally, and the kinship endpoint sends the description only
    // when the caller asks for it — so a later batch capture that left the
    // column NULL would otherwise erase a resolved kinship.
    private async Task PreserveGenomelinkKinshipAsync(Genomelink_Matches match)
    {
        // Skips the lookup when a description is present or either id is null. The ids are placed
        // into the SQL unquoted.
        if (!string.IsNullOrEmpty(match.kinshipDescription) || match.ownerUserId is null || match.userId is null)
            return;
        var existing = await db!.QueryAsync<Genomelink_Matches>(
            $"select * from Genomelink_Matches where ownerUserId = {match.ownerUserId} and userId = {match.userId} limit 1");
        if (existing.Count > 0)
            match.kinshipDescription = existing[0].kinshipDescription;
    }

    /// <summary>
    /// Makes a quoted SQL literal. Null becomes '' and inner quotes are doubled, so O'Neil becomes
    /// 'O''Neil'.
    /// </summary>
    private static string Sql(string value) => "'" + (value ?? "").Replace("'", "''") + "'";

    private async Task PreserveMhNotesAsync(MH_Match match)
    {
        // AddMH_Match overwrites notes unconditionally (a KID note-only
        // capture must be able to clear one), but ethnicity/detail-only
        // captures carry no notes — don't let them erase a KID note.
        if (!string.IsNullOrEmpty(match.notes))
            return;
        // Looks the match up by guid. A missing row leaves notes empty.
        var existing = await db!.QueryAsync<MH_Match>(
            "select * from MH_Match where guid = " + Sql(match.guid) + " limit 1");
        if (existing.Count > 0)
            match.notes = existing[0].notes;
    }

    /// <summary>
    /// Blanks the incoming name when the stored kit already has one, so a
    /// capture doesn't overwrite a kept name. Returns the kit's row id.
    /// </summary>
    private async Task<int> AddKitWithFallbackNameAsync(DNA_Kits kit)
    {
        // The empty-string fallbacks keep Replace from being called on a null company or guid.
        var company = (kit.company ?? "").Replace("'", "''");
        var guid = (kit.guid ?? "").Replace("'", "''");
        var existing = await db!.QueryAsync<DNA_Kits>(
            $"select * from DNA_Kits where company = '{company}' and guid = '{guid}' limit 1");
        // Whitespace-only stored names count as no name, so the incoming name is kept in that
        // case.
        if (existing.Count > 0 && !string.IsNullOrWhiteSpace(existing[0].name))
            kit.name = string.Empty;
        // The row id returned by Add_DNAKit is passed straight back to the caller.
        return await db.Add_DNAKit(kit);
    }

    /// <summary>
    /// Segment captures replace the match's stored segments under the
    /// match's known barcode; a dashboard capture replaces the kit's stored
    /// dashboard. Returns false for a segment capture without a rel_id.
    /// </summary>
    private async Task<bool> PrepareLivingDnaReplaceAsync(ParsedCapture capture)
    {
        // Runs for any match rows in the capture before the segment eviction, so that segments are
        // first re-stamped to the match's current barcode.
        await RefileLivingDnaSegmentsAsync(capture.Rows.OfType<LivingDNA_Matches>().ToList());
        var segments = capture.Rows.OfType<LivingDNA_Segments>().ToList();
        if (segments.Count > 0)
        {
            // The first segment's rel_id and barcode stand for the whole batch. A missing or
            // non-positive rel_id rejects the capture.
            var relId = segments[0].rel_id ?? 0;
            if (relId <= 0)
                return false;
            var existing = await db!.QueryAsync<LivingDNA_Matches>(
                $"select * from LivingDNA_Matches where rel_id = {relId} limit 1");
            // The barcode of the stored match is preferred over the segment's own. Example: stored
            // "B1" with segment "G7" stamps every segment "B1". With no stored match, "G7" is
            // used, and if the segment has none, an empty string.
            var barcode = existing.Count > 0 && !string.IsNullOrEmpty(existing[0].barcode)
                ? existing[0].barcode
                : (segments[0].barcode ?? string.Empty);
            foreach (var segment in segments)
                segment.barcode = barcode;
            // Deleting the old segments for this barcode and rel_id lets the inserts in the switch
            // replace them instead of adding to them.
            await db.ExecuteQuery(
                $"DELETE FROM LivingDNA_Segments WHERE barcode = '{barcode.Replace("'", "''")}' AND rel_id = {relId}");
        }
        var dashboard = capture.Rows.OfType<LivingDNA_Dashboard>().FirstOrDefault();
        // Only a dashboard with a non-empty barcode clears the stored dashboard before its insert.
        if (dashboard?.barcode is { Length: > 0 } barcode2)
            await db!.ExecuteQuery($"DELETE FROM LivingDNA_Dashboard WHERE barcode = '{barcode2.Replace("'", "''")}'");
        return true;
    }

    /// <summary>
    /// LivingDNA's segment batch identifies the match by rel_id, and a
    /// guest-owner row's rel_id is keyed by the guest barcode — so the
    /// match scraped later under the real barcode would orphan its
    /// segments on barcode-keyed eviction alone.
    /// </summary>
    private async Task RefileLivingDnaSegmentsAsync(List<LivingDNA_Matches> matches)
    {
        // Only matches with a positive rel_id and a barcode are refiled, grouped by barcode so
        // each statement targets one value.
        foreach (var group in matches
                     .Where(m => m.rel_id is > 0 && !string.IsNullOrEmpty(m.barcode))
                     .GroupBy(m => m.barcode!))
        {
            var barcode = group.Key.Replace("'", "''");
            // Distinct rel_ids are sent in chunks of 500 to limit the size of each IN list.
            // Example: 1200 ids give statements for 500, 500 and 200.
            foreach (var rels in group.Select(m => m.rel_id).Distinct().Chunk(500))
            {
                var relIds = string.Join(",", rels);
                // First deletes segments stored under another barcode when a copy under this
                // barcode already exists. The UPDATE that follows then re-stamps the rest without
                // leaving both copies.
                await db!.ExecuteQuery(
                    $"DELETE FROM LivingDNA_Segments WHERE rel_id IN ({relIds}) AND ifnull(barcode, '') <> '{barcode}' " +
                    $"AND EXISTS (SELECT 1 FROM LivingDNA_Segments k WHERE k.rel_id = LivingDNA_Segments.rel_id AND k.barcode = '{barcode}')");
                await db.ExecuteQuery(
                    $"UPDATE LivingDNA_Segments SET barcode = '{barcode}' WHERE rel_id IN ({relIds}) AND ifnull(barcode, '') <> '{barcode}'");
            }
        }
    }

    /// <summary>
    /// Tree captures don't carry the match's kit id; the match is found by
    /// its familyTreeUrl and the tree's owner filled in.
    /// </summary>
    private async Task ResolveFtdnaTreeOwnerAsync(DGTree tree)
    {
        // A null url becomes empty and quotes are doubled for the literal. When no match has this
        // familyTreeUrl, the tree is left unchanged.
        var url = (tree.treeurl ?? string.Empty).Replace("'", "''");
        var match = await db!.QueryAsync<FTDNA_Matches2>(
            $"select * from FTDNA_Matches2 where familyTreeUrl = '{url}' limit 1");
        if (match.Count == 0)
            return;
        tree.matchID = match[0].eKit2;
        // Trim removes the space left by an empty part, so first "Ann" with last "" gives "Ann".
        tree.name = $"{match[0].FirstName} {match[0].LastName}".Trim();
        // Also fills DGTree rows for this treeid that were stored earlier with no matchID, leaving
        // rows that already have an owner alone.
        await db.ExecuteQuery(
            $"update DGTree set matchID = '{(tree.matchID ?? "").Replace("'", "''")}', name = '{tree.name.Replace("'", "''")}' " +
            $"where source = 'FTDNA' and treeid = '{(tree.treeid ?? "").Replace("'", "''")}' and ifnull(matchID, '') = ''");
    }

    /// <summary>
    /// Returns 0 (row dropped) when a prior capture knows this pair's
    /// shared cM and the new one differs by more than 25% (at least 30 cM)
    /// — that's the other pair member's page.
    /// </summary>
    private async Task<int> WriteRelationshipAsync(AncestryRelationshipUpdate rel)
    {
        // Only a positive incoming cM is checked, and a stored value of 0 accepts anything.
        // Example: stored 200 gives a tolerance of 50, so 260 is dropped. Stored 80 gives a
        // tolerance of 30, so 105 is kept.
        if (rel.SharedCm > 0)
        {
            var stored = await db!.GetMatchSharedCm(rel.TestGuid, rel.MatchGuid);
            var tolerance = Math.Max(30, stored * 0.25m);
            if (stored > 0 && Math.Abs(stored - rel.SharedCm) > tolerance)
                return 0;
        }
        var written = 0;
        // Counts 1 for the relationship fields plus one for each prediction.
        await db!.UpdateRelationshipData(rel.TestGuid, rel.MatchGuid,
            rel.Assignment, rel.Paternal, rel.Maternal, rel.PercentDna);
        written++;
        if (rel.Predictions.Count > 0)
        {
            await db.AddRelationshipPredictions(
                rel.TestGuid, rel.MatchGuid, rel.Predictions.ToList());
            written += rel.Predictions.Count;
        }
        return written;
    }

    /// <summary>
    /// Endpoint-triggered list updates run after each save: MeAnd23W
    /// ICW/segments (psid+ehid), Ancestry ICW on the last page
    /// (testGuid+matchGuid), MH chromo/ICW per-match.
    /// </summary>
    private async Task RunBookkeepingAsync(ParsedCapture capture)
    {
        // Missing keys leave the variables null, and each case below checks them before it calls
        // the database.
        capture.Context.TryGetValue("matchGuid", out var matchGuid);
        capture.Context.TryGetValue("psid", out var psid);
        capture.Context.TryGetValue("ehid", out var ehid);
        capture.Context.TryGetValue("testGuid", out var testGuid);
        switch (capture.Vendor, capture.EndpointKind)
        {
            case ("MyHeritage", "Segments") when matchGuid != null:
                await db!.MH_UpdateChromo(matchGuid);
                break;
            case ("MyHeritage", "ICW") when matchGuid != null:
                await db!.MH_UpdateICW(matchGuid);
                break;
            // Only the presence of isLastPage matters; its value is not read.
            case ("Ancestry", "ICW") when testGuid != null && matchGuid != null
                                          && capture.Context.ContainsKey("isLastPage"):
                await db!.UpdateAncestryICW(testGuid, matchGuid);
                break;
            case ("23andMe", "ICW") when psid != null && ehid != null:
                await db!.Update_MEICW(psid, ehid);
                break;
            case ("23andMe", "Segments") when psid != null && ehid != null:
                await db!.Update_MEChromo(psid, ehid);
                break;
        }
    }

    /// <summary>
    /// Completing the writer lets ConsumeAsync drain what is queued, run its final summary refresh
    /// and exit before the database closes. When InitAsync never succeeded, only the channel is
    /// completed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        queue.Writer.TryComplete();
        if (consumer != null) await consumer;
        if (db != null) await Task.Run(db.CloseDB);
    }
}
