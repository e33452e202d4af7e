/*
 * Fills one client database from every vendor sample through the writer, opens it with the
 * library, and checks that each DBManager read call returns what those sample rows hold.
 * FilledDatabase is an xUnit class fixture. It is built once before the first ReaderTests test
 * runs and disposed after the last, so every test reads the same database. Any row a test adds or
 * changes stays there for the tests that run after it, so each assertion here has to hold in
 * whatever order xUnit picks.
 */
using System.Globalization;
using DatabaseCore;
using Tests.AlleTo;
using Tests.CyraRix;
using static Tests.CyraRix.Samples;

namespace Tests.DatabaseCore;

/// <summary>A client database the writer filled from every sample, opened as a library caller opens it.</summary>
public sealed class FilledDatabase : IAsyncLifetime
{
    /// <summary>
    /// Created at construction, before InitializeAsync, so the folder exists when the writer fills
    /// it.
    /// </summary>
    public TempDir Dir { get; } = new();
    /// <summary>
    /// Stays null until InitializeAsync finishes; xUnit awaits InitializeAsync before it hands the
    /// fixture to the test class.
    /// </summary>
    public DBManager Db { get; private set; }

    public async Task InitializeAsync()
    {
        // The writer runs first and the database is opened afterwards, so the library reads the
        // rows the writer committed from all seven sample sets.
        await AlnoTroWriterTests.Write(Dir, Ancestry, MyHeritage, TwentyThreeAndMe, Ftdna, GedMatch, Genomelink, LivingDna);
        Db = await InitDbTests.Open(Dir);
    }

    public async Task DisposeAsync()
    {
        // Closes the database before the folder is removed, so the file is not held open while it
        // is deleted.
        await Db.CloseDB();
        Dir.Dispose();
    }
}

/// <summary>The library's read calls on a filled database: what they return is what the rows say.</summary>
public class ReaderTests(FilledDatabase filled) : IClassFixture<FilledDatabase>
{
    /// <summary>
    /// Taken from the fixture in the primary constructor; every test instance shares this one
    /// opened database.
    /// </summary>
    private readonly DBManager db = filled.Db;
    /// <summary>
    /// A const can only join constant strings, so T is itself a const; this is the kit key the
    /// MyHeritage calls below use.
    /// </summary>
    const string MhKit = "D-" + T;

    [Fact]
    public async Task Kit_summaries_count_each_vendors_rows()
    {
        var summaries = await db.GetAllKitSummaries();
        // Seven kit keys, one per sample set, compared after sorting so the dictionary's order
        // does not matter.
        Assert.Equal(new[] { "0123456789abcdef", "12345", "AB123", "BC1", "D-" + T, "ENC1", T }.Order(), summaries.Keys.Order());
        Assert.Equal((1, 1, 2, 3), (summaries[T].MatchCount, summaries[T].ICWCount, summaries[T].SurnameCount, summaries[T].AncestorCount));
        Assert.Equal((1, 2, 1), (summaries["ENC1"].MatchCount, summaries["ENC1"].ICWCount, summaries["ENC1"].ChromosomeCount));
        Assert.Equal((1, 1), (summaries[P].MatchCount, summaries[P].ICWCount));
        var kits = await db.KSLoadKits();
        // KSLoadKits must list exactly the kits that GetAllKitSummaries keys, and for P it reports
        // the same ICW count of 1.
        Assert.Equal(summaries.Keys.Order(), kits.Select(k => k.KitIdentifier).Order());
        Assert.Equal(1, kits.Single(k => k.KitIdentifier == P).ICWCount);
        // Expected in exactly this order; the other three sample companies must not appear.
        Assert.Equal(new[] { "23andMe", "Ancestry", "FTDNA", "Genomelink" }, (await db.GetKitsWithMatchAndICW()).Select(k => k.company));
    }

    [Fact]
    public async Task Cluster_CMA_and_centromic_readers_answer_per_company()
    {
        // One surname row for T: last name B, in one file, with two people; LoadSurnamePeople then
        // lists those two by first name.
        Assert.Equal(("B", 1, 2), (await db.LoadSurname(T)).Select(s => (s.LastName, s.Files, s.People)).Single());
        Assert.Equal(new[] { "A", "F" }, (await db.LoadSurnamePeople("B")).Select(p => p.FirstName).Order());

        // Each pair of kit and company must give exactly one match; the 0 to 9999 cM range is wide
        // enough to take every sample match.
        foreach (var (kit, company, match) in new[] { (T, "Ancestry", M), ("ENC1", "FTDNA", "E2"), ("AB123", "Gedmatch", "CD456"),
                     (MhKit, "MyHeritage", "D-" + M), (P, "23andMe", E) })
            Assert.Equal(match, Assert.Single(await db.GetCLMatch(kit, company, 0, 9999, "")).MatchID);
        // Raising the lower cM bound to 100 drops the only Ancestry match, and an unknown company
        // yields an empty list rather than an error.
        Assert.Empty(await db.GetCLMatch(T, "Ancestry", 100, 9999, ""));
        Assert.Empty(await db.GetCLMatch(T, "Nobody", 0, 9999, ""));
        Assert.Equal(new[] { "p1", "p2", "p3" }, (await db.GetCLAncestor(T, "Ancestry", 0, 9999, "")).Select(a => a.PersonId).Order());

        // Ancestry kits must be absent from the CMA kit list, while the GEDmatch and FTDNA kits
        // answer below.
        Assert.DoesNotContain("Ancestry", (await db.GetCMAKits()).Select(k => k.company));
        Assert.Equal("CD456", Assert.Single(await db.GetCMAMatch("AB123", "Gedmatch")).MatchID);
        Assert.Equal(("CD456", 7.5m), (await db.GetCMAChromo("AB123", "Gedmatch", 0, 9999)).Select(c => (c.KitID, c.cM)).Single());
        Assert.Equal("E2", Assert.Single(await db.GetCMAChromo("ENC1", "FTDNA", 0, 9999)).KitID);
        Assert.False(await db.HasAnyCMAICW("AB123"));
        Assert.Empty(await db.GetCMAChromo(P, "23andMe", 100, 9999));

        // Fractional cM bounds read and write the same under a German culture.
        var culture = CultureInfo.CurrentCulture;
        // The previous culture is held in culture and restored in the finally block even when an
        // assertion throws, so later code does not run under German number formats.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            // Under de-DE, decimal.ToString with the current culture writes 7.25 as "7,25", so
            // these bounds check that fractional limits still bracket the stored values: 7.25 to
            // 7.75 around 7.5 cM, and narrow windows around the FTDNA and MyHeritage matches.
            Assert.Single(await db.GetCMAChromo("AB123", "Gedmatch", 7.25m, 7.75m));
            Assert.Single(await db.GetCLMatch("ENC1", "FTDNA", 55.1m, 55.3m, ""));
            Assert.Single(await db.GetMH_Matches(MhKit, 55.25m, 55.75m));
            // Both updates address the MyHeritage match by its dnamatch id built from the two D-
            // keys, and both run under the German culture.
            await db.MH_UpdateICW($"dnamatch-D-{T}-D-{M}", 7.5m);
            await db.MH_UpdateICWcM($"dnamatch-D-{T}-D-{M}", 9.25m);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
        // Read back after the culture is restored: icwcMlow holds 9.25, the value of the later
        // MH_UpdateICWcM call.
        Assert.Equal(9.25m, Assert.Single(await db.SPMHMatch()).icwcMlow);

        // Restricting to chromosome "1" still returns the GEDmatch kit AB123, named John, with one
        // segment.
        var cb = Assert.Single(await db.GetCBMatches("Gedmatch", new List<string> { "1" }));
        Assert.Equal(("AB123", "John", 1), (cb.KitID, cb.Name, cb.Chromo.Count));
    }

    [Fact]
    public async Task Kit_search_lists()
    {
        // Surnames for T come back in this order with their name counts: B twice, C once.
        Assert.Equal(new[] { ("B", 2), ("C", 1) }, (await db.KSLoadSurnames("Ancestry", T)).Select(s => (s.Surname, s.NameCount)));
        Assert.Equal(new[] { "A", "F" }, (await db.KSLoadNames("Ancestry", T, "B")).Select(n => n.Name));
        Assert.Equal(3, (await db.KSLoadAncestors("Ancestry", T)).Count);
        // KSLoadTrees needs the birth date: with 1900 the person is found and without it nothing
        // is, unlike GetAncestryMatchesContainingPerson below, where empty fields match any value.
        Assert.Single(await db.KSLoadTrees("Ancestry", T, new KSName { Name = "A", Surname = "B", BirthDate = "1900" }));
        Assert.Empty(await db.KSLoadTrees("Ancestry", T, new KSName { Name = "A", Surname = "B" }));
        Assert.Equal(7, (await db.KSLoadKitList()).Count);

        Assert.Equal(("N", 50.5m), (await db.GetAncestryMatchDataForGuid(T, "B", "A")).Select(m => (m.Name, m.SharedCM)).Single());
        // A null given name still yields the single B match.
        Assert.Single(await db.GetAncestryMatchDataForGuid(T, "B", null));
        // One _KS reader per vendor; each must return the one sample match of its kit.
        Assert.Equal("hello world", Assert.Single(await db.GetMHMatchDataForGuid_KS(MhKit)).Notes);
        Assert.Equal("E2", Assert.Single(await db.GetFTDNAMatchDataForGuid_KS("ENC1")).MatchId);
        Assert.Equal("BC2", Assert.Single(await db.GetLivingDNAMatchDataForGuid_KS("BC1")).MatchId);
        Assert.Single(await db.Get23andMeMatchDataForGuid_KS(P));
        Assert.Single(await db.GetGEDmatchMatchDataForGuid_KS("AB123"));
        Assert.Single(await db.GetGenomelinkMatchDataForGuid_KS("12345"));
    }

    [Fact]
    public async Task Common_ancestor_and_tree_lookups()
    {
        Assert.Equal(new[] { M }, await db.GetMatchGuidsWithTreeDataForKit(T, "Ancestry"));
        var usable = Assert.Single(await db.GetAncestryMatchesWithUsableTrees(T));
        // The usable-tree row carries both parent display names and the three tree people of M.
        Assert.Equal(("F B", "M C", 3), (usable.MatchFatherDisplayName, usable.MatchMotherDisplayName, usable.TreeNodeCount));
        Assert.Equal(M, Assert.Single(await db.GetCommonAncestorMatchInfo(T, "Ancestry")).MatchGuid);
        // With all four fields given and matching, M is found; first name Z with the same surname
        // finds nothing.
        Assert.Equal(M, Assert.Single(await db.GetAncestryMatchesContainingPerson(T, new KSName { Name = "A", Surname = "B", BirthDate = "1900", BirthPlace = "Ohio" })).MatchGuid);
        Assert.Empty(await db.GetAncestryMatchesContainingPerson(T, new KSName { Name = "Z", Surname = "B" }));
        // Empty fields of the person match any value.
        Assert.Equal(M, Assert.Single(await db.GetAncestryMatchesContainingPerson(T, new KSName { Name = "A", Surname = "B" })).MatchGuid);
        // Adds an ancestor to the MyHeritage match so the next lookup has a person to find; the
        // row stays in the shared database for later tests.
        await db.AddMH_Ancestors(new MH_Ancestors { matchid = $"dnamatch-{MhKit}-D-{M}", personId = "a1", given = "Wm", surname = "Smith" });
        Assert.Equal("John Smith", Assert.Single(await db.GetMHMatchesContainingPerson(MhKit, new KSName { Name = "Wm", Surname = "Smith" })).DisplayName);
        Assert.Equal(3, (await db.GetMatchTreeForMatches(new List<string> { M })).Count);
        Assert.Equal(3, (await db.GetMatchTreeDataForKit(T)).Count);
        // Two kit guids with tree counts, in this order: T with one match tree and three people,
        // and the dnakit- form of T with one of each.
        Assert.Equal(new[] { (T, 1, 3), ("dnakit-" + T, 1, 1) }, (await db.GetKitsWithTreeCounts()).Select(k => (k.KitGuid, k.MatchTreeCount, k.PersonCount)));
        Assert.Equal(T, Assert.Single(await db.GetAncestryKitsWithAncestorCouples()).guid);
        Assert.Equal("F", Assert.Single(await db.GetAncestryAncestorCouplesForKit(T)).FatherDisplayName);
        Assert.Equal(new[] { G }, await db.GetIcwGuidsForMatch("Ancestry", T, M));
        // G is the one ICW of M, shared at 40.2 cM.
        Assert.Equal((G, 40.2m), Assert.Single(await db.GetAncestryIcwSharedCmForMatch(M)));
    }

    [Fact]
    public async Task Match_rows_for_import_need_a_name()
    {
        // Each import reader returns one row for its vendor's named sample match, keyed by match
        // and test kit.
        Assert.Equal(("E2", "John Smith", "ENC1"), (await db.GetFtdnaMatchesForImport()).Select(r => (r.MatchGuid, r.DisplayName, r.TestKitGuid)).Single());
        Assert.Equal("John Smith", Assert.Single(await db.GetMyHeritageMatchesForImport()).DisplayName);
        Assert.Equal(("CD456", "AB123"), (await db.GetGedMatchMatchesForImport()).Select(r => (r.MatchGuid, r.TestKitGuid)).Single());
        // The Ancestry sample's match list carries no display name.
        Assert.Empty(await db.GetAncestryMatchesForImport());
    }

    [Fact]
    public async Task Need_to_fetch_checks_follow_the_run_dates()
    {
        // Without forceRefresh no tree fetch is needed for M; forceRefresh turns the answer to
        // true.
        Assert.False(await db.AncestryNeedTree(M));
        Assert.True(await db.AncestryNeedTree(M, forceRefresh: true));
        Assert.False(await db.AncestryNeedICW(T, M));
        Assert.False(await db.Todo_MEICW(P, E));
        Assert.False(await db.Todo_MEChromo(P, E));
        // True only for a pair that has chromosome rows; the unknown kit E9 gives false.
        Assert.True(await db.FTDNA_HasChromo2(new FTDNA_Matches2 { eKit1 = "ENC1", eKit2 = "E2" }));
        Assert.False(await db.FTDNA_HasChromo2(new FTDNA_Matches2 { eKit1 = "ENC1", eKit2 = "E9" }));
    }

    [Fact]
    public async Task Table_dumps_return_every_row()
    {
        // Each dump returns its whole table with no filter; the GEDmatch kits come back in the
        // order AB123, CD456.
        Assert.Single(await db.SPMHMatch());
        Assert.Equal(2, (await db.SPMHICW()).Count);
        Assert.Equal(new[] { "AB123", "CD456" }, (await db.SPGMKit()).Select(k => k.kit_num));
        Assert.Single(await db.SPAncGroups());
        Assert.Equal(3, (await db.SPAncTrees()).Count);
        Assert.Single(await db.SP23Relative(P));
        Assert.Equal(2, (await db.SP23FIA()).Count);
    }
}
