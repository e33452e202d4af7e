/*
 * Tests that vendor captures, parsed and fed to an AlnoTroWriter, land as rows in client.db inside
 * a temporary directory. Write is the shared helper, and GdatSyncServiceTests reuses it to build
 * its input. It parses every batch with a fresh registry from Samples and queues the recognised
 * results on one writer. It then disposes the writer and requires that no write reported an error.
 * Each test then checks the database with TempDir's Count and Scalar queries.
 */
using AlleTo;
using CyraRix;
using Tests.CyraRix;

namespace Tests.AlleTo;

public class AlnoTroWriterTests
{
    /// <summary>
    /// Writes each batch through its own registry (as after a restart) into one AlnoTroWriter, then
    /// closes it, which refreshes the kit summaries as when captures go idle.
    /// </summary>
    internal static async Task Write(TempDir dir, params IEnumerable<CapturedResponse>[] batches)
    {
        var writer = new AlnoTroWriter(dir.Path, "client.db");
        await writer.InitAsync();
        var errors = new List<string>();
        // Only results that carry an Error are kept. The add is done under a lock so that handler
        // calls from more than one thread can't corrupt the list.
        writer.WriteCompleted += (_, r) => { if (r.Error != null) lock (errors) errors.Add(r.Error); };
        foreach (var batch in batches)
        {
            // A new registry per batch drops whatever the parsers carried from earlier responses,
            // such as a kit seen in a header. Later batches must therefore stand on their own, as
            // they would after a restart.
            var registry = Samples.Registry();
            foreach (var response in batch)
                if (registry.TryParse(response) is { } parsed)
                    writer.Enqueue(parsed);
        }
        // Errors are asserted only after the writer has been disposed.
        await writer.DisposeAsync();
        Assert.Empty(errors);
    }

    [Theory]
    [InlineData("Ancestry", "Ancestry_matchGroups:1 Ancestry_ICW:2 Ancestry_matchTrees:3 Ancestry_MatchProfile:1 Ancestry_Profiles:1 Ancestry_TreeData:1 Ancestry_EthnicitySegment:2 Ancestry_MatchEthnicityRegion:1 Ancestry_SharedJourneys:1 Ancestry_RelationshipPredictions:1 AncestryAncestorCouple:1 DNA_Tag:1 DNA_Kits:1")]
    [InlineData("MyHeritage", "MH_Match:1 MH_Chromo:1 MH_ICW:2 MH_Triangulate:2 DGTree:1 DGIndividual:1 DNA_Kits:1")]
    [InlineData("TwentyThreeAndMe", "MeAnd23W_Relatives:1 MeAnd23W_Shares:1 MeAnd23W_ICW:1 MeAnd23W_FIANew:2 MeAnd23W_Haplo:2 MeAnd23W_FamilyTree:1 MeAnd23W_AncestryCompSummary:2 MeAnd23W_AncestryCompSegments:1 DNA_Kits:1")]
    [InlineData("Ftdna", "FTDNA_Matches2:1 FTDNA_Chromo2:1 FTDNA_ICW2:2 FTDNA_Tree:1 DGTree:1 DGIndividual:1 DNA_Kits:1")]
    [InlineData("GedMatch", "GM_Kit:2 GM_Match:1 GM_Segment:2 GM_ICW:2 GM_CommonAncestor:1 GM_CommonLocation:1 DNA_Kits:1")]
    [InlineData("Genomelink", "Genomelink_Matches:1 Genomelink_ICW:1 DNA_Kits:1")]
    [InlineData("LivingDna", "LivingDNA_Matches:1 LivingDNA_Segments:1 LivingDNA_Dashboard:1 DNA_Kits:1")]
    public async Task Each_vendors_rows_land_in_their_tables_and_its_kit_summary(string samplesField, string expected)
    {
        using var dir = new TempDir();
        // Reads the public static field of Samples named by samplesField through reflection. The
        // InlineData name must match a field exactly (for example "Ftdna"), or GetField returns
        // null and the null-forgiving call throws.
        var samples = (CapturedResponse[])typeof(Samples).GetField(samplesField)!.GetValue(null)!;
        await Write(dir, samples);

        // Rebuilds the expected "table:count" string from the actual counts. For example,
        // "MH_ICW:2" becomes "MH_ICW:" plus the real row count of MH_ICW, so a mismatch shows
        // every table's count in one diff.
        var counts = expected.Split(' ').Select(e => e.Split(':')[0]).Select(t => $"{t}:{dir.Count("client.db", t)}");
        Assert.Equal(expected, string.Join(" ", counts));
        // Each sample set has one kit, so it must leave exactly one summary row.
        Assert.Equal(1L, dir.Count("client.db", "DNA_KitSummary"));
    }

    [Fact]
    public async Task A_later_capture_keeps_what_the_preserve_rules_keep()
    {
        using var dir = new TempDir();
        var mh = Samples.MyHeritage;
        var me = Samples.TwentyThreeAndMe;
        var gl = Samples.Genomelink;
        // Batch one has a match list followed by later detail (MyHeritage notes, the 23andMe
        // profile, the Genomelink match detail). Batch two holds every Ancestry sample. Batch
        // three captures the lists again, without notes, last-active time or kinship, under a
        // fresh registry.
        await Write(dir,
            // MyHeritage notes, 23andMe birth year and last active, Genomelink kinship, Ancestry percentDna
            new[] { mh[2], mh[1], me[0], me[1], gl[0], gl[1] },
            Samples.Ancestry,
            new[]
            {
                mh[2],
                me[0] with { Body = me[0].Body.Replace("\"time_last_active\":\"2024-01-01\",", "") },
                gl[0] with { Body = gl[0].Body.Replace("\"kinship_description\":\"kd\",", "") },
            });

        // The note from batch one must survive the re-captured match list, which carries none.
        Assert.Equal("hello world", dir.Scalar("client.db", "select notes from MH_Match"));
        // BirthYear comes from the profile, whose time_last_active of 2024-02-02 overwrote the
        // list's 2024-01-01. The list captured again with that field removed must not clear either
        // value.
        Assert.Equal(("1950", "2024-02-02"), ((string)dir.Scalar("client.db", "select BirthYear from MeAnd23W_Relatives"),
            (string)dir.Scalar("client.db", "select TimeLastActive from MeAnd23W_Relatives")));
        Assert.Equal("2nd cousin", dir.Scalar("client.db", "select kinshipDescription from Genomelink_Matches"));
        // The shared-DNA capture after the relationship data carries no percentDna.
        Assert.Equal(2L, dir.Scalar("client.db", "select percentDna from Ancestry_matchGroups"));
    }

    [Fact]
    public async Task Tree_people_carry_their_trees_row_id()
    {
        using var dir = new TempDir();
        // The MyHeritage pedigree tree and the FTDNA shared pedigree tree each give one DGTree and
        // one DGIndividual.
        await Write(dir, new[] { Samples.MyHeritage[^1], Samples.Ftdna[^2] });

        Assert.Equal(2L, dir.Count("client.db", "DGTree"));
        // Both individuals must point at their own source's DGTree row Id, not at the vendor's
        // tree id such as "tree-1".
        Assert.Equal(2L, dir.Count("client.db", "DGIndividual i", "i.treeid = (select t.Id from DGTree t where t.source = i.source)"));
    }

    [Fact]
    public async Task LivingDNA_segments_replace_the_matchs_stored_segments()
    {
        using var dir = new TempDir();
        var ld = Samples.LivingDna;
        // The second batch re-sends only the shared-segments response, with chromosome 1 changed
        // to 7.
        await Write(dir, ld, new[] { ld[2] with { Body = ld[2].Body.Replace("\"CHROM\":1", "\"CHROM\":7") } });

        // If the earlier segment had been kept beside the new one, group_concat would give two
        // values such as "1,7" instead of "7".
        Assert.Equal("7", Convert.ToString(dir.Scalar("client.db", "select group_concat(chromosome) from LivingDNA_Segments where barcode = 'BC1'")));
    }
}
