/*
 * Checks the merge rules the DBManager write calls keep and the gather history they record, each
 * test on a fresh database in its own temporary folder. AddGroupItem and AddGroupItemsAsync must
 * let later, thinner saves of a match leave stored values in place. UpdateKitSummary must recount
 * one vendor's kit, and reopening a database must merge duplicate rows before it rebuilds a unique
 * index. Names with apostrophes must still pass through the person lookup. Each test closes its
 * database before the folder is disposed.
 */
using DatabaseCore;
using Tests.AlleTo;
using static Tests.CyraRix.Samples;

namespace Tests.DatabaseCore;

/// <summary>The rules the library calls rest on, and the gather history they keep.</summary>
public class RuleTests
{
    [Fact]
    public async Task AddGroupItem_keeps_stored_values_a_later_partial_save_lacks()
    {
        using var dir = new TempDir();
        var db = await InitDbTests.Open(dir);
        // The first save of M carries every field, so each later save can be checked against these
        // values.
        await db.AddGroupItem(new Ancestry_matchGroups
        {
            testGuid = T, matchGuid = M, matchTestDisplayName = "Ann Lee", sharedCentimorgans = 50.5m, sharedSegment = 4,
            meiosisValue = 7, confidence = 0.8f, parentCluster = "p1", groupName = "2nd cousin", treeId = "123",
            icwRunDate = "2024-01-01", paternal = true, commonAncestor = true,
        });
        // A second match, G, so the table holds two rows and the final count shows that the later
        // saves of M added none.
        await db.AddGroupItem(new Ancestry_matchGroups { testGuid = T, matchGuid = G, matchTestDisplayName = "Bo Lee", sharedCentimorgans = 20m });

        // The daily list save: whole cM, no segments, no cluster, a blocked cluster, no names.
        await db.AddGroupItem(new Ancestry_matchGroups { testGuid = T, matchGuid = M, sharedCentimorgans = 50m, parentCluster = "blocked", treeId = "0" });
        // A "name unavailable" save changes nothing.
        await db.AddGroupItem(new Ancestry_matchGroups { testGuid = T, matchGuid = M, matchTestDisplayName = "name unavailable", sharedCentimorgans = 9m });

        var rows = await db.SPAncGroups();
        Assert.Equal(2, rows.Count);
        var m = rows.Single(r => r.matchGuid == M);
        // Every field keeps the first save's value: 50.5 cM survives the later 50 and 9 saves, p1
        // survives blocked, 123 survives 0, and the name survives both the missing name and the
        // name unavailable saves.
        Assert.Equal(("Ann Lee", 50.5m, 4, 7, 0.8f, "p1", "2nd cousin", "123", "2024-01-01", true, true),
            (m.matchTestDisplayName, m.sharedCentimorgans, m.sharedSegment, m.meiosisValue, m.confidence, m.parentCluster,
             m.groupName, m.treeId, m.icwRunDate, m.paternal, m.commonAncestor));

        // The batch save keeps phasing and run state, and a batch that names a match twice loses nothing.
        await db.ExecuteQuery($"update Ancestry_matchGroups set matchRunDate = '2024-02-02', fetchedSegmentInfo = 1 where matchGuid = '{M}'");
        // Both batch items carry only T, M and 50 cM; with M listed twice, neither copy may clear
        // the cluster, the paternal flag or the run state.
        await db.AddGroupItemsAsync(new() { new() { testGuid = T, matchGuid = M, sharedCentimorgans = 50m }, new() { testGuid = T, matchGuid = M, sharedCentimorgans = 50m } });
        m = Assert.Single(await db.SPAncGroups(), r => r.matchGuid == M);
        Assert.Equal(("p1", true, "2024-02-02", true), (m.parentCluster, m.paternal, m.matchRunDate, m.fetchedSegmentInfo));
        await db.CloseDB();
    }

    [Fact]
    public async Task UpdateKitSummary_counts_each_vendors_tables()
    {
        using var dir = new TempDir();
        await AlnoTroWriterTests.Write(dir, Ftdna, GedMatch, LivingDna, Genomelink);
        var db = await InitDbTests.Open(dir);
        // Clears every summary row first, so the keys read below come only from the
        // UpdateKitSummary calls.
        await db.ExecuteQuery("delete from DNA_KitSummary");
        // The GEDmatch ICW pair counts once both of its kits are matches.
        await db.AddGM_Match(new GM_Match { kita = "AB123", kitb = "EF789", shared = 12.5m });

        // The Nobody company with kit X must add no row: five calls leave four keys.
        foreach (var (company, kit) in new[] { ("FTDNA", "ENC1"), ("Gedmatch", "AB123"), ("LivingDNA", "BC1"), ("Genomelink", "12345"), ("Nobody", "X") })
            await db.UpdateKitSummary(company, kit);

        var summaries = await db.GetAllKitSummaries();
        Assert.Equal(new[] { "12345", "AB123", "BC1", "ENC1" }, summaries.Keys.Order());
        Assert.Equal((1, 2, 1), (summaries["ENC1"].MatchCount, summaries["ENC1"].ICWCount, summaries["ENC1"].ChromosomeCount));
        // AB123 counts one more match than the single GEDmatch sample match, coming from the EF789
        // row added above, and two ICWs.
        Assert.Equal((2, 2, 1), (summaries["AB123"].MatchCount, summaries["AB123"].ICWCount, summaries["AB123"].ChromosomeCount));
        Assert.Equal((1, 1), (summaries["BC1"].MatchCount, summaries["BC1"].ChromosomeCount));
        Assert.Equal((1, 1), (summaries["12345"].MatchCount, summaries["12345"].ICWCount));
        await db.CloseDB();
    }

    [Fact]
    public async Task InitDB_removes_duplicates_before_it_adds_a_unique_index()
    {
        using var dir = new TempDir();
        var db = await InitDbTests.Open(dir);
        // Dropping both indexes lets the duplicate rows below be inserted; reopening the database
        // must clean them up and put the index back.
        await db.ExecuteQuery("DROP INDEX IDX_GM_KIT");
        await db.ExecuteQuery("DROP INDEX IDX_GM_ICWa");
        // Two rows for one kit, one carrying only an email and the other only a name.
        await db.ExecuteQuery("insert into GM_Kit (kit_num, name, email) values ('AB123', '', 'ada@example.com')");
        await db.ExecuteQuery("insert into GM_Kit (kit_num, name, email) values ('AB123', 'Ada', '')");
        await db.ExecuteQuery("insert into GM_ICW (kita, kitb, totalCM) values ('AB123', 'CD456', 12.5)");
        await db.ExecuteQuery("insert into GM_ICW (kita, kitb, totalCM) values ('AB123', 'CD456', 12.5)");
        // Tree people without a person id are not duplicates of each other.
        await db.ExecuteQuery($"insert into Ancestry_matchTrees (matchid, given) values ('{M}', 'A')");
        await db.ExecuteQuery($"insert into Ancestry_matchTrees (matchid, given) values ('{M}', 'B')");
        await db.CloseDB();

        // Reopening runs the start-up steps on the file as it was left above.
        db = await InitDbTests.Open(dir);
        var kit = Assert.Single(await db.SPGMKit());
        // The merge keeps the non-empty name from one duplicate and the non-empty email from the
        // other.
        Assert.Equal(("Ada", "ada@example.com"), (kit.name, kit.email));
        Assert.Single(await db.SPGMICW());
        Assert.Equal(2, (await db.SPAncTrees()).Count);
        // Reads the index definition from sqlite_master; its SQL text must contain UNIQUE.
        Assert.Equal(1, await db.ExecuteScalar("select count(*) from sqlite_master where name = 'IDX_GM_KIT' and sql like '%UNIQUE%'"));
        await db.CloseDB();
    }

    [Fact]
    public async Task Gather_history_and_its_summary()
    {
        using var dir = new TempDir();
        await AlnoTroWriterTests.Write(dir, Ancestry);
        var db = await InitDbTests.Open(dir);
        var run = new Gather_History { company = "Ancestry", kitIdentifier = T, kitDescription = "Me", requestDate = "2026-12-01" };
        // The first run is inserted and then finalized; the second run is only inserted, with a
        // later request date.
        await db.InsertGatherHistory(run);
        await db.FinalizeGatherHistory(run);
        await db.InsertGatherHistory(new Gather_History { company = "Ancestry", kitIdentifier = T, kitDescription = "Me", requestDate = "2026-12-09", metricMatchCount = 0 });

        // The history lists the later request first.
        Assert.Equal(new[] { "2026-12-09", "2026-12-01" }, (await db.LoadGatherHistory()).Select(h => h.requestDate));
        var summary = Assert.Single(await db.LoadGatherHistorySummary());
        // One summary row for the kit: the later request date, one match, three tree people, one
        // ICW and a top value of 50.5 cM.
        Assert.Equal(("2026-12-09", 1, 3, 1, 50.5m), (summary.LastRequestDate, summary.MatchCount, summary.TreeCount, summary.ICWCount, summary.MaxCM));

        run.kitDescription = "Mine";
        // The first run object is updated after the second insert, and its new description shows
        // up in the list.
        await db.UpdateGatherHistory(run);
        Assert.Contains(await db.LoadGatherHistory(), h => h.kitDescription == "Mine");
        // After an update of schedule 1, the schedule list holds exactly one entry.
        await db.UpdateSchedule(new DNA_Schedule { Id = 1 });
        Assert.Single(await db.LoadSchedules());
        await db.CloseDB();
    }

    [Fact]
    public async Task Names_with_quotes_are_escaped_into_the_SQL()
    {
        using var dir = new TempDir();
        var db = await InitDbTests.Open(dir);
        await db.AddGroupItem(new Ancestry_matchGroups { testGuid = T, matchGuid = M, sharedCentimorgans = 50.5m });
        await db.AddMatchTreeItems(new List<Ancestry_matchTrees>
        {
            new() { matchid = M, given = "Mary", surname = "O'Brien", birthplace = "Cork", personId = "p1", relid = "1" },
        });

        // The surname O'Brien, apostrophe included, must find M, while O'Brian must find nothing.
        var person = new KSName { Name = "Mary", Surname = "O'Brien", BirthPlace = "Cork" };
        Assert.Equal(M, Assert.Single(await db.GetAncestryMatchesContainingPerson(T, person)).MatchGuid);
        Assert.Empty(await db.GetAncestryMatchesContainingPerson(T, new KSName { Name = "Mary", Surname = "O'Brian" }));
        await db.CloseDB();
    }
}
