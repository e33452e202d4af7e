/*
 * Exercises DBManager's write, clear, query and maintenance calls, each test on a fresh database
 * that InitDbTests.Open creates in its own TempDir. Some tests first fill the directory with
 * AlnoTroWriterTests.Write using the MyHeritage, Ancestry and Ftdna samples. They then check that
 * the GF_Sync calls hand out each unsynced row only once, and that clearing one kit leaves other
 * kits' rows in place. The others cover raw SQL, deduplicating inserts, GEDCOM trees, tree
 * assignments and overrides, the people registry reached through a static provider, CSV export,
 * integrity checks, and the NameNormalizer and DoubleMetaphone helpers. Every test that opens a
 * manager closes it before it ends.
 */
using DatabaseCore;
using DatabaseCore.People;
using Newtonsoft.Json.Linq;
using Tests.AlleTo;
using static Tests.CyraRix.Samples;

namespace Tests.DatabaseCore;

/// <summary>The library calls that write, clear or maintain, each on its own database, through DBManager.</summary>
public class LibraryTests
{
    /// <summary>
    /// Kit id used by the MH calls below, built by putting "D-" in front of T.
    /// </summary>
    const string MhKit = "D-" + T;

    [Fact]
    public async Task InitDB_without_init_repairs_a_missing_critical_table()
    {
        using var dir = new TempDir();
        var db = await InitDbTests.Open(dir);
        // Dropping MH_ICW leaves an existing file with one table missing.
        await db.ExecuteQuery("DROP TABLE MH_ICW");
        await db.CloseDB();
        // A schema is verified once per path and process: open a copy, as another start would.
        File.Copy(dir.File("client.db"), dir.File("copy.db"));

        var again = new DBManager { ExportDir = dir.Path };
        // InitDB without init must recreate the dropped table, so the count on it returns 0
        // instead of failing with "no such table".
        Assert.True(await again.InitDB("copy.db"));
        Assert.Equal(0, await again.ExecuteScalar("select count(*) from MH_ICW"));
        await again.CloseDB();
    }

    [Fact]
    public async Task Raw_SQL_passes_through()
    {
        using var dir = new TempDir();
        var db = await InitDbTests.Open(dir);
        // InsertItem and the raw update each yield 1 here, one for each row they touch.
        Assert.Equal(1, await db.InsertItem(new DNA_Kits { company = "FTDNA", guid = "ENC1", name = "Me" }));
        Assert.Equal(1, await db.ExecuteQuery("update DNA_Kits set name = 'Ada' where guid = 'ENC1'"));
        Assert.Equal(1, await db.ExecuteScalar("select count(*) from DNA_Kits where name = 'Ada'"));
        Assert.Equal("Ada", Assert.Single(await db.QueryAsync<DNA_Kits>("select * from DNA_Kits")).name);
        // GdatQueryAsync maps the same select onto DNA_Kits as QueryAsync and returns the single
        // row too.
        Assert.Equal("ENC1", Assert.Single(await db.GdatQueryAsync<DNA_Kits>("select * from DNA_Kits")).guid);
        await db.CloseDB();
    }

    [Fact]
    public async Task Logins_and_tags_keep_one_row_each()
    {
        using var dir = new TempDir();
        var db = await InitDbTests.Open(dir);
        var login = await db.Add_DNALogin(new DNA_Login { company = "Ancestry", username = "Alice@Example.com" });
        Assert.NotEqual(0, login);
        // Adding the same company and username again must return the same nonzero id, not create a
        // second login.
        Assert.Equal(login, await db.Add_DNALogin(new DNA_Login { company = "Ancestry", username = "Alice@Example.com" }));

        var tag = new DNA_Tag { company = "Ancestry", matchguid = M, testguid = T, name = "Brick wall", created_date = "2024-01-01" };
        await db.Add_DNATag(tag);
        // A second tag with the same company, match, test and name but a later created_date must
        // leave the first row and its date unchanged.
        await db.Add_DNATag(new DNA_Tag { company = "Ancestry", matchguid = M, testguid = T, name = "Brick wall", created_date = "2025-06-01" });
        Assert.Equal("2024-01-01", Assert.Single(await db.QueryAsync<DNA_Tag>("select * from DNA_Tag")).created_date);
        // The embedded double quotes in the name must not break the insert, and the two identical
        // items must collapse to one row in GetMatchData.
        for (var i = 0; i < 2; i++)
            await db.AddMatchItem(new MeAnd23W_Matches { Name = "Ann \"Nan\" Lee" });
        Assert.Single(await db.GetMatchData());

        // Setting a birth year before the kit row exists stores nothing, so the read returns null;
        // the same call only takes effect after InsertKit.
        await db.SetKitBirthYear("Ancestry", T, 1950);
        Assert.Null(await db.GetKitBirthYear("Ancestry", T));
        await db.InsertKit(new DNA_Kits { company = "Ancestry", guid = T, name = "Me" });
        await db.SetKitBirthYear("Ancestry", T, 1950);
        Assert.Equal(1950, await db.GetKitBirthYear("Ancestry", T));
        await db.CloseDB();
    }

    [Fact]
    public async Task A_WikiTree_is_fresh_only_within_its_age()
    {
        using var dir = new TempDir();
        var db = await InitDbTests.Open(dir);
        await db.Add_DGTree(new DGTree { source = "WikiTree", treeid = "Lovelace-1", matchID = "", UpdateDate = DateTime.UtcNow });
        // UpdateDate is the current UTC time, so the tree is within an age of 30; a tree id with
        // no row is not fresh.
        Assert.True(await db.HasFreshWikiTree("Lovelace-1", 30));
        Assert.False(await db.HasFreshWikiTree("Byron-2", 30));

        // UpdateDate is stored as ticks, so the raw update writes the Ticks of a time 40 days
        // back. With an age of 30 the tree is then stale, while an age of 0 is expected to accept
        // it.
        await db.ExecuteQuery($"update DGTree set UpdateDate = {DateTime.UtcNow.AddDays(-40).Ticks}");
        Assert.False(await db.HasFreshWikiTree("Lovelace-1", 30));
        Assert.True(await db.HasFreshWikiTree("Lovelace-1", 0));
        await db.CloseDB();
    }

    [Fact]
    public async Task GEDCOM_trees_and_their_people()
    {
        using var dir = new TempDir();
        var db = await InitDbTests.Open(dir);
        // InsertGedcomTree returns the new tree id, which the person rows use as their treeid.
        var id = await db.InsertGedcomTree(new DGTree { treeid = "family.ged", name = "Family" });
        await db.InsertGedcomPersons(new List<DGIndividual>
        {
            new() { treeid = id, personId = "I1", given = "Ada", surname = "Lovelace", birthdate = "10 DEC 1815" },
            new() { treeid = id, personId = "I2", given = "Byron", surname = "King", birthdate = "ABT 1836" },
        });
        Assert.Equal(2, await db.GetGedcomPersonCount(id));
        // With null as the base person, the expected home name is the second person's: given name,
        // surname and only the year from "ABT 1836".
        Assert.Equal("Byron King (b. 1836)", await db.GetGedcomHomePersonName(id, null));

        // Once I1 is the base person, both stored fields read back and the home name follows that
        // person, with the year taken from the full date.
        await db.SetGedcomTreeBasePerson(id, "I1");
        await db.SetGedcomTreeSourcePath(id, "/home/ada/family.ged");
        var tree = await db.GetGedcomTree(id);
        Assert.Equal(("I1", "/home/ada/family.ged"), (tree.basePersonId, tree.sourceFilePath));
        Assert.Equal("Ada Lovelace (b. 1815)", await db.GetGedcomHomePersonName(id, tree.basePersonId));

        // The replacement row sets no treeid, yet it must be listed under this tree with I1 and I2
        // gone, so the call links the new rows and drops the old ones.
        await db.ReplaceGedcomPersons(id, new List<DGIndividual> { new() { personId = "I3", given = "Anne" } });
        Assert.Equal(new[] { "I3" }, (await db.GetGedcomPersonsForTree(id)).Select(p => p.personId));
        Assert.Single(await db.GetAllGedcomPersons());
        Assert.Single(await db.GetGedcomTrees());

        // Deleting the tree must also remove its people, so the count for the old id falls to 0.
        await db.DeleteGedcomTree(id);
        Assert.Empty(await db.GetGedcomTrees());
        Assert.Equal(0, await db.GetGedcomPersonCount(id));
        await db.CloseDB();
    }

    [Fact]
    public async Task Tree_assignment_overrides_and_computed_ancestors()
    {
        using var dir = new TempDir();
        var db = await InitDbTests.Open(dir);
        await db.AssignTreeToKit(T, "Ancestry", "gedcom", 5, null, "first");
        // A second assignment for the same kit replaces the first: one row remains, holding tree
        // 6, and a lower-cased guid still finds it.
        await db.AssignTreeToKit(T, "Ancestry", "gedcom", 6, null, "second");
        Assert.Equal(6, (await db.GetTreeAssignmentForKit(T.ToLowerInvariant())).TreeId);
        Assert.Single(await db.GetAllTreeAssignments());
        // A kit that has an assignment but no saved status counts as needing computation until
        // SaveComputedAncestorStatus runs.
        Assert.Single(await db.GetKitsNeedingComputation());

        await db.SaveComputedAncestors(new List<Computed_CommonAncestors>
        {
            new() { KitGuid = T, MatchGuid = M, AncestorName = "Wm Smith", Generation = 3 },
            new() { KitGuid = T, MatchGuid = M, AncestorName = "Ann Lee", Generation = 2 },
        });
        await db.SaveComputedAncestorStatus(new Computed_AncestorStatus { KitGuid = T, Company = "Ancestry", AncestorsFound = 2 });
        // The expected order differs from insertion order, so the read does its own ordering.
        Assert.Equal(new[] { "Ann Lee", "Wm Smith" }, (await db.GetComputedAncestorsForKit(T)).Select(a => a.AncestorName));
        Assert.Equal(2, (await db.GetComputedAncestorStatus(T)).AncestorsFound);
        Assert.Empty(await db.GetKitsNeedingComputation());

        await db.OverrideMatchTree(M, "Ancestry", 9, "mine");
        // The override is found with a lower-cased match guid and must be gone after
        // RemoveMatchTreeOverride.
        Assert.Equal(9, (await db.GetMatchTreeOverride(M.ToLowerInvariant())).OverrideTreeId);
        await db.RemoveMatchTreeOverride(M);
        Assert.Null(await db.GetMatchTreeOverride(M));

        // Clearing the kit's computed ancestors must also remove its status row, leaving no
        // statuses at all.
        await db.ClearComputedAncestorsForKit(T);
        Assert.Empty(await db.GetAllComputedAncestorStatuses());
        await db.RemoveTreeAssignment(T);
        Assert.Null(await db.GetTreeAssignmentForKit(T));
        await db.CloseDB();
    }

    [Fact]
    public async Task The_people_registry_works_through_GatherPeopleRegistry()
    {
        using var dir = new TempDir();
        var db = await InitDbTests.Open(dir);
        // PeopleRegistryProvider.Source is static: it is pointed at a GatherPeopleRegistry over
        // this database here and set back to null before the test ends.
        PeopleRegistryProvider.Source = () => Task.FromResult<IPeopleRegistry>(new GatherPeopleRegistry(db));
        // The cast reaches the PeopleRegistryBase calls used below.
        var registry = (PeopleRegistryBase)await PeopleRegistryProvider.GetAsync();

        await registry.AssignTreeToKit(T, "Ancestry", "gedcom", 4, null, null);
        // The assignment made through the registry reads back through db directly, so the registry
        // writes into this same database.
        Assert.Equal(4, (await db.GetTreeAssignmentForKit(T)).TreeId);
        await registry.ExcludeMatch(T, M, "Ancestry", "duplicate");
        // The excluded-guid lookup is made with a lower-cased kit id and still finds M.
        Assert.Equal(new[] { M }, await registry.GetExcludedMatchGuids(T.ToLowerInvariant()));
        await registry.UpsertWikiTreePerson(new WikiTreePersonRow { WikiTreeId = "Lovelace-1", FirstName = "Ada" });
        Assert.Equal("Ada", (await registry.GetWikiTreePerson("Lovelace-1")).FirstName);
        // Syncing an empty person list must report 0 for each of the four counts.
        Assert.Equal((0, 0, 0, 0), await registry.SyncGedcomTreeToPersons(1, "gedcom", new List<DGIndividual>()));

        // What GDAT has not taken over yet answers as PeopleRegistryBase says.
        Assert.Empty(await registry.FindDuplicatesByName());
        await Assert.ThrowsAsync<NotSupportedException>(() => registry.AddPerson(new DNA_Person()));
        PeopleRegistryProvider.Source = null;
        await db.CloseDB();
    }

    [Fact]
    public async Task GF_Sync_hands_out_unsynced_rows_once()
    {
        using var dir = new TempDir();
        // The sample rows are written before the manager opens the directory, so InitDB runs on a
        // file that already holds data.
        await AlnoTroWriterTests.Write(dir, MyHeritage, Ancestry, Ftdna);
        var db = await InitDbTests.Open(dir);
        // A second Ancestry match that is the first one's shared match.
        await db.AddGroupItem(new Ancestry_matchGroups { testGuid = T, matchGuid = G, sharedCentimorgans = 30.5m });

        var icw = await db.GetAncestryICWDataForGuid(T);
        // Both directions of the pair are expected; they are sorted before the compare, so the
        // order in which they come back does not matter.
        Assert.Equal(new[] { (G, M), (M, G) }, icw.Select(i => (i.matchid, i.icwid)).Order());
        // Stamping each row with its GF_Sync date takes it out of the unsynced list that the next
        // call returns.
        foreach (var row in icw)
            await db.AncestryICWGF_Sync(row.Id!.Value);
        Assert.Empty(await db.GetAncestryICWDataForGuid(T));
        // Rows captured again after their sync, in the same year, are handed out again.
        await db.ExecuteQuery("update Ancestry_ICW set GF_Sync = '2026-03-01', created_date = '2026-03-02'");
        Assert.Equal(2, (await db.GetAncestryICWDataForGuid(T)).Count);
        // The same rule holds for match groups: a created_date later than GF_Sync brings G back
        // among the unsynced matches.
        await db.ExecuteQuery($"update Ancestry_matchGroups set GF_Sync = '2026-03-01', created_date = '2026-03-02' where matchGuid = '{G}'");
        Assert.Contains(G, (await db.GetAncestryMatchDataForGuid(T)).Select(m => m.matchGuid));

        // One FTDNA segment is stored for the sample kit; once synced, it must no longer be handed
        // out.
        var segment = Assert.Single(await db.GetFTDNAChromoDataForGuid("123456"));
        await db.FTDNAChromoGF_Sync(segment.Id);
        Assert.Empty(await db.GetFTDNAChromoDataForGuid("123456"));

        var mh = Assert.Single(await db.GetMHMatchDataForGuid(MhKit));
        await db.MHMatchGF_Sync(mh.Id);
        Assert.Empty(await db.GetMHMatchDataForGuid(MhKit));

        var match = Assert.Single(await db.GetAncestryMatchDataForGuid(T), m => m.matchGuid == M);
        await db.AncestryMatchGF_Sync(match.Id);
        // AncestryMatchGF_Sync must stamp today's local date as yyyy-MM-dd, which SPAncGroups then
        // returns in GF_Sync.
        Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), Assert.Single(await db.SPAncGroups(), m => m.matchGuid == M).GF_Sync);
        await db.CloseDB();
    }

    [Fact]
    public async Task Clearing_a_kits_data_leaves_other_kits()
    {
        using var dir = new TempDir();
        await AlnoTroWriterTests.Write(dir, MyHeritage, Ftdna, Ancestry);
        var db = await InitDbTests.Open(dir);

        // Clearing MH chromosome and ICW data must remove the segments and null both run dates,
        // but keep the match row itself.
        await db.MHClearChromosome(MhKit);
        await db.MHClearICW(MhKit);
        Assert.Empty(await db.SPMHChromo());
        var mh = Assert.Single(await db.SPMHMatch());
        Assert.Equal((null, null), (mh.chromoRunDate, mh.icwRunDate));

        // A row for another kit with icw_date 5 must come through ResetFTDNA on ENC1 unchanged.
        await db.ExecuteQuery("insert into FTDNA_Matches2 (eKit1, eKit2, icw_date) values ('ENC9', 'E2', 5)");
        await db.ResetFTDNA("ENC1");
        Assert.Equal(5, await db.ExecuteScalar("select icw_date from FTDNA_Matches2 where eKit1 = 'ENC9'"));

        await db.FTDNAClearChromosome("ENC1");
        Assert.Empty(await db.QueryAsync<FTDNA_Chromo2>("select * from FTDNA_Chromo2"));

        await db.AncestryClearTrees(T);
        Assert.Empty(await db.SPAncTrees());
        // Deleting FTDNA data for ENC1 must empty that kit's matches and leave the Ancestry group
        // row in place.
        await db.DeleteKitData("FTDNA", "ENC1");
        Assert.Empty(await db.GetFTDNA_Matches2("ENC1"));
        Assert.Single(await db.SPAncGroups());
        await db.CloseDB();
    }

    [Fact]
    public async Task Both_CSV_exporters_write_a_header_and_the_rows()
    {
        using var dir = new TempDir();
        var db = await InitDbTests.Open(dir);
        // The comma in the name makes a value that a CSV writer has to handle.
        await db.InsertKit(new DNA_Kits { company = "FTDNA", guid = "ENC1", name = "Me, myself" });

        await db.ExportToCSVfile<DNA_Kits>(dir.File("kits.csv"), "select * from DNA_Kits", CancellationToken.None);
        var lines = File.ReadAllLines(dir.File("kits.csv"));
        // StartsWith is used because the header may carry further columns after name.
        Assert.StartsWith("Id,company,guid,name", lines[0]);
        Assert.Contains("ENC1", lines[1]);
        await db.CloseDB();

        // ExportCSV opens the file by directory and name, so it runs after the manager is closed
        // and writes only the selected columns.
        new ExportCSV(dir.Path, "client.db").ExportToCSVfile(dir.File("kits2.csv"), "select company, guid, name from DNA_Kits");
        var exported = File.ReadAllLines(dir.File("kits2.csv"));
        Assert.Equal("company,guid,name", exported[0]);
        Assert.Contains("ENC1", exported[1]);

        // A column of another declared type is written, not left empty.
        dir.Scalar("client.db", "create table Extra (cm decimal, seen datetime); insert into Extra values (12.5, '2024-01-01')");
        new ExportCSV(dir.Path, "client.db").ExportToCSVfile(dir.File("extra.csv"), "select cm, seen from Extra");
        Assert.Equal("12.5,2024-01-01", File.ReadAllLines(dir.File("extra.csv"))[1]);
    }

    [Fact]
    public async Task Ancestry_tree_data_saves_and_reports_a_bad_item()
    {
        using var dir = new TempDir();
        var db = await InitDbTests.Open(dir);
        // The $$ raw string puts T into the JSON as the item's testGuid.
        await db.AncestrySaveTreeDataAsync(JArray.Parse($$"""[{"testGuid":"{{T}}","treeSize":10}]"""));
        Assert.Equal(10, Assert.Single(await db.QueryAsync<Ancestry_TreeData>("select * from Ancestry_TreeData")).TreeSize);
        // An item without testGuid must make the call throw, not be skipped.
        await Assert.ThrowsAnyAsync<Exception>(() => db.AncestrySaveTreeDataAsync(JArray.Parse("""[{"treeSize":3}]""")));
        await db.CloseDB();
    }

    [Fact]
    public async Task Maintenance_checks_and_reopens()
    {
        using var dir = new TempDir();
        var db = await InitDbTests.Open(dir);
        // A new database must pass the integrity check with no message.
        Assert.Equal((true, null), await db.CheckAndRepairIntegrityAsync());
        await db.AnalyzeDatabase();
        // The recursive CTE inserts 200 rows, each with a 4000-character hex name (2000 zero
        // bytes), and the delete then frees their pages, so freelist_count becomes nonzero.
        await db.ExecuteQuery("with recursive c(i) as (select 1 union all select i + 1 from c where i < 200) "
            + "insert into DNA_Kits (company, guid, name) select 'X', i, hex(zeroblob(2000)) from c");
        await db.ExecuteQuery("delete from DNA_Kits");
        Assert.NotEqual(0, await db.ExecuteScalar("PRAGMA freelist_count"));
        // RefreshDB must give the free pages back, which brings freelist_count to 0.
        await db.RefreshDB();
        Assert.Equal(0, await db.ExecuteScalar("PRAGMA freelist_count"));
        await db.CloseDB();

        var maintenance = new DBManager { ExportDir = dir.Path };
        // A missing file must give false and a DB_ERROR|Missing| message; an existing one opens
        // without migration and can be queried.
        Assert.False(await maintenance.OpenWithoutMigrationAsync("missing.db"));
        Assert.StartsWith("DB_ERROR|Missing|", maintenance.ErrorMessages.Last());
        Assert.True(await maintenance.OpenWithoutMigrationAsync("client.db"));
        Assert.Equal(0, await maintenance.ExecuteScalar("select count(*) from DNA_Kits"));
        await maintenance.CloseDB();
    }

    [Fact]
    public void Names_are_cleaned_and_split()
    {
        // A year with a dash has no letter, so it does not count as a name.
        Assert.False(NameNormalizer.HasLetter("1850 -"));
        // The nickname in quotes and the text in parentheses are both stripped from the given
        // name.
        Assert.Equal("William", NameNormalizer.CleanGiven("William \"Bill\" (Ancestor #: 12)"));
        // A backslash separates surname spellings: the first is primary and the rest are
        // alternates.
        var (primary, alternates) = NameNormalizer.SplitSurname("Smith\\Smyth");
        Assert.Equal(("Smith", "Smyth"), (primary, Assert.Single(alternates)));
        Assert.Equal("William Smith", NameNormalizer.FormatDisplayName("William (Bill)", "Smith\\Smyth"));
        // Empty given and surname fall back to "(Unknown)"; AlternatesString returns null when
        // there is only one spelling.
        Assert.Equal("(Unknown)", NameNormalizer.FormatDisplayName("", ""));
        Assert.Equal("Smyth", NameNormalizer.AlternatesString("Smith\\Smyth"));
        Assert.Null(NameNormalizer.AlternatesString("Smith"));
    }

    [Fact]
    public void Double_metaphone_keys_surname_variants_alike()
    {
        // Compute returns a primary and alternate key, compared as a tuple below; variant
        // spellings share the primary key, and digit-only input never counts as a variant.
        Assert.Equal(DoubleMetaphone.Compute("Smith").Primary, DoubleMetaphone.Compute("Smyth").Primary);
        Assert.True(DoubleMetaphone.AreLikelyVariants("Schmidt", "Smith"));
        Assert.False(DoubleMetaphone.AreLikelyVariants("Smith", "Jones"));
        Assert.False(DoubleMetaphone.AreLikelyVariants("123", "456"));
        // CH after a vowel is K before L R N M B H F V W, else X (K); SCH before ER or EN is X (SK).
        Assert.Equal(("LKNR", "LKNR"), DoubleMetaphone.Compute("Lechner"));
        Assert.Equal(("MXT", "MKT"), DoubleMetaphone.Compute("Machado"));
        Assert.Equal(("XNK", "SKNK"), DoubleMetaphone.Compute("Schenk"));
    }
}
