/*
 * End-to-end tests of GdatSyncService: client.db is filled through AlnoTroWriterTests.Write, then
 * the service scans it for captured kits. The service also creates a profile in a .gdat file and
 * syncs chosen kits into it, while the tests check tallies, kit keys and row counts. Tallies
 * renders each ImportTally as "Source created/linked/segments/icws", for example "FTDNA 1/1/1/2".
 */
using AlleTo;
using Tests.CyraRix;

namespace Tests.AlleTo;

public class GdatSyncServiceTests
{
    [Fact]
    public async Task Scan_create_sync_and_sync_again()
    {
        using var dir = new TempDir();
        await AlnoTroWriterTests.Write(dir, Samples.Ftdna, Samples.MyHeritage, Samples.LivingDna, Samples.Ancestry,
            Samples.TwentyThreeAndMe);
        var client = dir.File("client.db");
        var gdat = dir.File("family.gdat");
        var sync = new GdatSyncService();

        var kits = await sync.GetCapturedKitsAsync(client);
        Assert.Equal(new[] { "MyHeritage:D-" + Samples.T, "23andMe:" + Samples.P, "FTDNA:ENC1", "Ancestry:" + Samples.T, "LivingDNA:BC1" },
            kits.Select(k => k.Vendor + ":" + k.Key));
        Assert.Equal("Me", kits.Single(k => k.Vendor == "FTDNA").Name);

        // family.gdat does not exist yet, and creating a profile on that path works.
        var id = await sync.CreateProfileAsync(gdat, "Ada Lovelace");
        Assert.Equal(id, Assert.Single(await sync.GetProfilesAsync(gdat)).Id);

        var chosen = kits.Where(k => k.Vendor is "FTDNA" or "MyHeritage").ToList();
        var first = await sync.SyncAsync(gdat, id, client, chosen);
        Assert.True(first.Succeeded, first.Error);
        // A sync that succeeds leaves a backup file at the reported path.
        Assert.True(File.Exists(first.BackupPath));
        Assert.Equal("FTDNA 1/1/1/2 MyHeritage 1/1/1/2", Tallies(first));
        // Kit keys come back ordered by source id, so FTDNA (2) comes before MyHeritage (6).
        Assert.Equal(new[] { (2, "ENC1"), (6, "D-" + Samples.T) },
            (await sync.GetProfileKitKeysAsync(gdat, id)).Select(k => (k.Source, k.Key)));

        var again = await sync.SyncAsync(gdat, id, client, chosen);
        // A second sync of the same kits creates no people but still links the match, segment and
        // ICWs. The counts below staying at 2 show that the rows were updated rather than
        // duplicated.
        Assert.Equal("FTDNA 0/1/1/2 MyHeritage 0/1/1/2", Tallies(again));
        Assert.Equal(2L, dir.Count("family.gdat", "dna_match"));
        Assert.Equal(2L, dir.Count("family.gdat", "person"));
        Assert.Equal(2L, dir.Count("family.gdat", "kit_key"));

        var others = await sync.SyncAsync(gdat, id, client, kits.Where(k => k.Vendor is "Ancestry" or "23andMe").ToList());
        Assert.True(others.Succeeded, others.Error);
        // The Ancestry match M is stored under source 5 with the name "N" from the captured
        // profile data.
        Assert.Equal("N", dir.Scalar("family.gdat", $"select name from person where source = 5 and external_id = '{Samples.M}'"));
        // The 23andMe proportions become cM by multiplying by 7440. The match's 0.012 gives 89.28
        // cM and the ICW's 0.01 gives 74.4 cM, each checked to 3 decimal places.
        Assert.Equal(0.012 * 7440, (double)dir.Scalar("family.gdat", "select shared_cm from dna_match where source = 1"), 3);
        Assert.Equal(0.01 * 7440, (double)dir.Scalar("family.gdat", "select shared_cm from icw where source = 1"), 3);
    }

    [Fact]
    public async Task Two_kits_of_one_vendor_both_bring_their_matches()
    {
        using var dir = new TempDir();
        var ft = Samples.Ftdna;
        // The second batch's header names kit ENC2, and its match list carries E5 instead of E2.
        // Under that batch's fresh registry, E5 belongs to the second kit.
        await AlnoTroWriterTests.Write(dir, ft, new[] { ft[0] with { Body = ft[0].Body.Replace("ENC1", "ENC2") },
            ft[1] with { Body = ft[1].Body.Replace("\"E2\"", "\"E5\"") } });
        var sync = new GdatSyncService();
        var id = await sync.CreateProfileAsync(dir.File("family.gdat"), "Ada");

        var result = await sync.SyncAsync(dir.File("family.gdat"), id, dir.File("client.db"),
            await sync.GetCapturedKitsAsync(dir.File("client.db")));
        // Both kits fold into a single FTDNA tally: two people and two matches, but the segment
        // and ICWs exist only for the first kit.
        Assert.Equal("FTDNA 2/2/1/2", Tallies(result));
    }

    static string Tallies(Gdat.Core.Import.ImportResult r)
        => string.Join(" ", r.Tallies.Select(t => $"{t.Source} {t.PeopleCreated}/{t.MatchesLinked}/{t.Segments}/{t.Icws}"));

    [Fact]
    public async Task A_file_that_is_not_GDAT_fails_clearly()
    {
        using var dir = new TempDir();
        File.WriteAllText(dir.File("notes.txt"), "not a database, just some text that is long enough to be read");
        var sync = new GdatSyncService();

        // Plain text is rejected as a GDAT file with InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => sync.GetProfilesAsync(dir.File("notes.txt")));
        var id = await sync.CreateProfileAsync(dir.File("family.gdat"), "Ada");
        // Scalar runs this statement to create a database file with one unrelated table. That
        // database is rejected too.
        dir.Scalar("other.db", "create table t (x)");
        await Assert.ThrowsAsync<InvalidDataException>(() => sync.GetProfilesAsync(dir.File("other.db")));

        // A bad client file does not throw from SyncAsync. It comes back as a failed result whose
        // Error names the file.
        var result = await sync.SyncAsync(dir.File("family.gdat"), id, dir.File("notes.txt"),
            new[] { new CapturedKit(2, "FTDNA", "ENC1", null) });
        Assert.False(result.Succeeded);
        Assert.Contains("notes.txt", result.Error);
    }
}
