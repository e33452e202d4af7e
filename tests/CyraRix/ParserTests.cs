/*
 * Checks that each vendor's sample responses, parsed in order through one VendorParserRegistry,
 * give the expected vendor, endpoint kind, row types and context keys. The order matters because
 * the registry carries data from earlier responses into later ones. Describe turns a capture into
 * one comparable string, and ParseAll runs a sample array and fails on any ParseFailed. Further
 * tests cover culture-independent numbers, reports for dropped rows and crashes, VendorHost's host
 * checks and EndpointShape's removal of ids.
 */
using System.Globalization;
using CyraRix;
using CyraRix.Ancestry;
using DatabaseCore;

namespace Tests.CyraRix;

public class ParserTests
{
    /// <summary>"Vendor/Kind Row,Row [context keys]", or "null".</summary>
    static string Describe(ParsedCapture p) => p == null ? "null"
        : $"{p.Vendor}/{p.EndpointKind} {string.Join(",", p.Rows.Select(r => r.GetType().Name))} [{string.Join(",", p.Context.Keys)}]";

    /// <summary>Parses each sample in order through one registry and checks what it became.</summary>
    static List<ParsedCapture> ParseAll(CapturedResponse[] samples, params string[] expected)
    {
        var registry = Samples.Registry();
        // A parse exception fails the test right away with vendor, URL and message, instead of
        // surfacing later as a mismatched "null".
        registry.ParseFailed += (_, e) => Assert.Fail($"{e.Vendor} {e.Url}: {e.Message}");
        // ToList parses each response exactly once and in order. The list is enumerated for
        // Describe and also returned, so a lazy Select would parse again and repeat any state
        // changes.
        var parsed = samples.Select(registry.TryParse).ToList();
        Assert.Equal(expected, parsed.Select(Describe));
        return parsed;
    }

    [Fact]
    public void Ancestry_endpoints()
    {
        // The kinship and tags responses give no capture ("null"), yet their data is still used.
        // The tag label appears later on the match list.
        var p = ParseAll(Samples.Ancestry,
            "Ancestry/Kits DNA_Kits []",
            "null",
            "null",
            "Ancestry/MatchList Ancestry_matchGroups,DNA_Tag,KitWithFallbackName [testGuid,totalPages]",
            "Ancestry/ICW Ancestry_ICW,Ancestry_ICW [matchGuid,testGuid,isLastPage]",
            "Ancestry/Ethnicity AncestryMatchEthnicity [matchGuid]",
            "Ancestry/Journeys AncestrySharedJourneysRow [testGuid,matchGuid]",
            "Ancestry/Predictions AncestryRelationshipUpdate [testGuid]",
            "Ancestry/Kits DNA_Kits []",
            "Ancestry/Kits Ancestry_Profiles []",
            "Ancestry/TreeData AncestryTreeDataJson [testGuid]",
            "Ancestry/AncestorCouples AncestryAncestorCouple,AncestryCompareUpdate [matchGuid,testGuid]",
            "Ancestry/Tree Ancestry_matchTrees,Ancestry_matchTrees,Ancestry_matchTrees,AncestryCompareUpdate [matchGuid,testGuid]",
            "Ancestry/Profile Ancestry_MatchProfile []",
            "Ancestry/CommonAncestors AncestryCommonAncestorsUpdate [testGuid]",
            "Ancestry/MatchList Ancestry_matchGroups [testGuid,matchGuid]",
            "Ancestry/MatchList AncestrySharedDnaUpdate [testGuid,matchGuid]",
            "Ancestry/EthnicitySegments Ancestry_EthnicitySegment,Ancestry_EthnicitySegment [testGuid]");

        var match = p[3].Rows.OfType<Ancestry_matchGroups>().Single();
        // The match list's tag "3" text becomes the match note.
        Assert.Equal((Samples.M, 850.5m, "note text"), (match.matchGuid, match.sharedCentimorgans, match.note));
        // Tag "9" on the match resolves to the label "Brick wall", taken from the earlier tags
        // response that itself parsed to null.
        Assert.Equal("Brick wall", p[3].Rows.OfType<DNA_Tag>().Single().name);
        // The subnav response gives the test guid in lower case, but the kit row holds T in upper
        // case.
        Assert.Equal(Samples.T, p[8].Rows.OfType<DNA_Kits>().Single().guid);
        var ethnicity = (AncestryMatchEthnicity)p[5].Rows[0];
        Assert.Equal((Samples.M, "Scotland", 12), (ethnicity.MatchGuid, ethnicity.Regions[0].regionDisplayName, ethnicity.MatchRegions[0].percent));
    }

    [Fact]
    public void MyHeritage_endpoints()
    {
        var p = ParseAll(Samples.MyHeritage,
            "MyHeritage/Kits DNA_Kits []",
            "MyHeritage/MatchNotes MhMatchNoteUpdate []",
            "MyHeritage/MatchList MH_Match [testid,kitGuid,totalAvailable]",
            "MyHeritage/Segments MH_Chromo [matchGuid]",
            "MyHeritage/ICW MH_ICW,MH_ICW [matchGuid]",
            "MyHeritage/Triangulation MH_Triangulate,MH_Triangulate [guid1,guid2,kitid]",
            "MyHeritage/Tree DGTree,DGIndividual [treeId,rootPersonId]");

        // The notes response parsed just before (p[1]) supplies the notes on this match list row.
        // The ids split from "dnamatch-D-T-D-M" into "D-T" and "D-M".
        var match = (MH_Match)p[2].Rows[0];
        Assert.Equal(("D-" + Samples.T, "D-" + Samples.M, 55.5m, "hello world"), (match.testid, match.matchid, match.totalCM, match.notes));
        // The tree id "tree-1" comes from the root person id "tree-1-500001", not from the URL.
        Assert.Equal("tree-1", ((DGTree)p[6].Rows[0]).treeid);
    }

    [Fact]
    public void TwentyThreeAndMe_endpoints()
    {
        var p = ParseAll(Samples.TwentyThreeAndMe,
            "23andMe/MatchList MeAnd23W_Relatives,MeAnd23W_Shares,KitWithFallbackName [psid]",
            "23andMe/Profile RelativeProfileDetailsUpdate [ehid]",
            "23andMe/ICW MeAnd23W_ICW [psid,ehid]",
            "23andMe/Segments MeAnd23W_FIANew,MeAnd23W_FIANew [psid,ehid]",
            "23andMe/Haplogroup MeAnd23W_Haplo,MeAnd23W_Haplo,HaplogroupUpdate [psid]",
            "23andMe/FamilyBackground FamilyTreeUrlUpdate [psid,ehid]",
            "23andMe/FamilyTree MeAnd23W_FamilyTree [psid]",
            "23andMe/FamilyTree MeAnd23W_FamilyTree [psid]",
            "23andMe/Composition AncestryCompositionData [psid]");

        // The ICW URL's query is not part of the relative's id.
        Assert.Equal(Samples.E, p[2].Context["ehid"]);
        // The ICW row's id1 is that same relative id.
        Assert.Equal(Samples.E, ((MeAnd23W_ICW)p[2].Rows[0]).id1);
    }

    [Fact]
    public void Ftdna_endpoints()
    {
        // The POST at index 2 carries the matched kit E3 in its request body and becomes an ICW
        // with eKitMatch1. The matrix match list at index 5 gives null but maps names to ekits for
        // the matrix data that follows.
        var p = ParseAll(Samples.Ftdna,
            "FTDNA/Kits DNA_Kits [eKit1]",
            "FTDNA/MatchList FTDNA_Matches2,KitWithFallbackName [eKit1,totalAvailable]",
            "FTDNA/ICW FTDNA_Matches2,KitWithFallbackName,FTDNA_ICW2,FTDNA_ICW2 [eKit1,totalAvailable,eKitMatch1]",
            "FTDNA/Segments FTDNA_Chromo2 [eKit1]",
            "FTDNA/ICW FTDNA_ICW2,FTDNA_ICW2 [matchEkit]",
            "null",
            "FTDNA/ICW FTDNA_ICW2 [eKit1]",
            "FTDNA/Tree DGTree,DGIndividual [treeId,rootId]",
            "FTDNA/Tree FTDNA_Tree [treeKitNum]");

        // A surnames array that mixes objects and plain strings keeps the match.
        Assert.Equal("Smith / Jones", ((FTDNA_Matches2)p[1].Rows[0]).userSurnames);
        // The matrix data cell "25.5 cM" between the two named people becomes the ICW's shared cM.
        Assert.Equal(25.5m, ((FTDNA_ICW2)p[6].Rows[0]).sharedCentimorgans);
    }

    [Fact]
    public void GedMatch_endpoints()
    {
        var p = ParseAll(Samples.GedMatch,
            "GEDmatch/MatchList GM_Kit,DNA_Kits,GM_Kit,GM_Match [kita]",
            "GEDmatch/Segments GM_Kit,GM_Segment,GM_Segment [kita]",
            "GEDmatch/ICW GM_ICW []",
            "GEDmatch/Clusters GmCommonAncestors,GmCommonLocations [kita]");

        // A GEDmatch kit row is stored with the company written as "Gedmatch".
        Assert.Equal("Gedmatch", p[0].Rows.OfType<DNA_Kits>().Single().company);
    }

    [Fact]
    public void Genomelink_endpoints()
    {
        // The single-match detail response gives a Genomelink_Matches row, not a separate update
        // type.
        ParseAll(Samples.Genomelink,
            "Genomelink/MatchList Genomelink_Matches,KitWithFallbackName [ownerUserId]",
            "Genomelink/MatchList Genomelink_Matches [ownerUserId]",
            "Genomelink/ICW Genomelink_ICW [ownerUserId,matchUserId]");
    }

    [Fact]
    public void LivingDna_endpoints()
    {
        var p = ParseAll(Samples.LivingDna,
            "LivingDNA/Kits DNA_Kits []",
            "LivingDNA/MatchList LivingDNA_Matches,KitWithFallbackName [barcode,totalAvailable]",
            "LivingDNA/Segments LivingDNA_Segments [relId,barcode]",
            "LivingDNA/Dashboard LivingDNA_Dashboard [barcode]");

        // The segment URL carries only the relationship id 99. The barcode BC1 is matched through
        // the match list parsed earlier, whose match has rel_id 99.
        Assert.Equal("BC1", ((LivingDNA_Segments)p[2].Rows[0]).barcode);
    }

    [Fact]
    public void Numbers_read_the_same_under_a_German_culture()
    {
        var culture = CultureInfo.CurrentCulture;
        // de-DE uses a comma as its decimal separator, so reading "850.5" with the current culture
        // would not give 850.5.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var registry = Samples.Registry();
            var prediction = (AncestryRelationshipUpdate)registry.TryParse(Samples.Ancestry[7]).Rows[0];
            Assert.Equal((850.5m, "1st cousin"), (prediction.SharedCm, prediction.Assignment));

            // The FTDNA header is parsed first, following the sample order.
            registry.TryParse(Samples.Ftdna[0]);
            var segment = (FTDNA_Chromo2)registry.TryParse(Samples.Ftdna[3]).Rows[0];
            Assert.Equal(7.5m, segment.cmfloat);
            // Here sharedDna is a JSON number instead of a string. It must still give the decimal
            // 55.2 and the text "55.2", not "55,2".
            var match = (FTDNA_Matches2)registry.TryParse(Samples.Ftdna[1] with
                { Body = Samples.Ftdna[1].Body.Replace("\"sharedDna\":\"55.2\"", "\"sharedDna\":55.2") }).Rows[0];
            Assert.Equal((55.2m, "55.2", "20.1"), (match.totalCMf, match.totalCM, match.longestCentimorgans));
        }
        finally
        {
            // CurrentCulture is per thread. Restoring it stops de-DE from leaking into other tests
            // run on the same thread.
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void A_dropped_row_and_a_crash_are_reported()
    {
        var registry = Samples.Registry();
        var drops = new List<RowDropReport>();
        var failures = new List<(string Vendor, string Url, string Message)>();
        registry.RowsDropped += (_, r) => drops.Add(r);
        registry.ParseFailed += (_, f) => failures.Add(f);

        // One of two segments has no region: seen and dropped.
        var body = Samples.Ancestry[^1].Body.Replace("{\"region\":\"Unassigned\",", "{");
        // Removing the region from one of the two chromosome segments makes that row invalid.
        var parsed = registry.TryParse(Samples.Ancestry[^1] with { Body = body });
        Assert.Single(parsed.Rows);
        var report = Assert.Single(drops);
        // The report counts 2 rows seen and 1 dropped. AllDropped is false because one row still
        // came through.
        Assert.Equal(("Ancestry", "EthnicitySegments", 2, 1, false), (report.Vendor, report.EndpointKind, report.Seen, report.Dropped, report.AllDropped));
        Assert.NotNull(report.FirstError);

        // A body the parser can't read throws inside Parse: ParseFailed, and no result.
        Assert.Null(registry.TryParse(Samples.Ftdna[0] with { Body = "{\"kitEncrypted\":" }));
        Assert.Equal("FTDNA", Assert.Single(failures).Vendor);
    }

    [Fact]
    public void VendorHost_accepts_only_the_vendor_over_https()
    {
        Assert.True(VendorHost.Is("https://www.ancestry.com/x", "ancestry.com"));
        Assert.True(VendorHost.Is("https://ancestry.com/x", "ancestry.com"));
        // Plain http is refused.
        Assert.False(VendorHost.Is("http://www.ancestry.com/x", "ancestry.com"));
        // A host that merely ends with the domain's text, or contains it as a leading label, is
        // refused. Only the domain itself or a subdomain of it counts.
        Assert.False(VendorHost.Is("https://evilancestry.com/x", "ancestry.com"));
        Assert.False(VendorHost.Is("https://ancestry.com.evil.example/x", "ancestry.com"));
        // IsAnyTld accepts the name with any ending such as "co.uk", but not when the name is only
        // the first labels of another domain.
        Assert.True(VendorHost.IsAnyTld("https://www.myheritage.co.uk/x", "myheritage"));
        Assert.False(VendorHost.IsAnyTld("https://myheritage.com.evil.example/x", "myheritage"));

        // Without the switch, a localhost name over http is refused.
        Assert.False(VendorHost.Is("http://ancestry.com.localhost/x", "ancestry.com"));
        // AcceptLocalTestHosts is static, so it is reset in finally to keep it from leaking into
        // other tests.
        VendorHost.AcceptLocalTestHosts = true;
        try
        {
            Assert.True(VendorHost.Is("http://ancestry.com.localhost:5000/x", "ancestry.com"));
        }
        finally
        {
            VendorHost.AcceptLocalTestHosts = false;
        }
    }

    [Fact]
    public void EndpointShape_leaves_no_identifier()
    {
        // The scheme is dropped and GUIDs become {guid}. Query parameter names stay, but their
        // values become {v}.
        Assert.Equal("www.ancestry.com/discoveryui-matches/parents/list/api/matchList/{guid}/with/{guid}/sharedMatches?page={v}",
            EndpointShape.Of($"https://www.ancestry.com/discoveryui-matches/parents/list/api/matchList/{Samples.T}/with/{Samples.M}/sharedMatches?page=2"));
        // The 23andMe hex ids become {id}, while numeric ids below become {n}.
        Assert.Equal("you.23andme.com/p/{id}/relatives_in_common/{id}/",
            EndpointShape.Of($"https://you.23andme.com/p/{Samples.P}/relatives_in_common/{Samples.E}/"));
        Assert.Equal("genomelink.io/dna-match/api/match/{n}/{n}", EndpointShape.Of("https://genomelink.io/dna-match/api/match/12345/777"));
        // Text that does not parse as a URL yields "invalid".
        Assert.Equal("invalid", EndpointShape.Of("not a url"));
    }
}
