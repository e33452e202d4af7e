/*
 * Checks that DBManager.InitDB creates the full schema in a fresh TempDir and can open it again.
 * It also checks that a write lock held by a second connection is reported, that adding a kit
 * twice keeps one row, and that a file which is not a database raises the fatal callback only once
 * per reset. Open is the shared helper: it points a new manager at the directory, requires InitDB
 * with init to succeed, and returns the manager still open, so each caller must call CloseDB
 * itself.
 */
using DatabaseCore;
using Microsoft.Data.Sqlite;

namespace Tests.DatabaseCore;

public class InitDbTests
{
    /// <summary>
    /// Table names InitDB must create. Assert.Subset treats the names found in sqlite_master as the
    /// superset, so extra tables in the file pass, but any name here that is missing or renamed
    /// fails the test.
    /// </summary>
    static readonly string[] Tables =
    {
        "AncestryAncestorCouple", "Ancestry_Ethnicity", "Ancestry_EthnicityRegion", "Ancestry_EthnicitySegment",
        "Ancestry_ICW", "Ancestry_Kit", "Ancestry_Locations", "Ancestry_MatchEthnicityRegion", "Ancestry_MatchProfile",
        "Ancestry_Profiles", "Ancestry_RelationshipPredictions", "Ancestry_SharedBirthLocations",
        "Ancestry_SharedJourneys", "Ancestry_TreeData", "Ancestry_matchDetail", "Ancestry_matchGroups",
        "Ancestry_matchTrees", "Computed_AncestorStatus", "Computed_CommonAncestors", "DGIndividual", "DGTree",
        "DNA_KitSummary", "DNA_Kits", "DNA_Login", "DNA_Process", "DNA_Schedule", "DNA_Tag", "FTDNA_Chromo2",
        "FTDNA_ICW2", "FTDNA_Kit", "FTDNA_Matches2", "FTDNA_Tree", "GM_CommonAncestor", "GM_CommonLocation", "GM_ICW",
        "GM_Kit", "GM_Match", "GM_Segment", "GM_TriangulatedSegment", "Gather_History", "Genomelink_ICW",
        "Genomelink_Matches", "Kit_TreeAssignment", "LivingDNA_Dashboard", "LivingDNA_Matches", "LivingDNA_Segments",
        "MH_Ancestors", "MH_Chromo", "MH_ICW", "MH_Match", "MH_Tree", "MH_Triangulate", "Match_TreeOverride",
        "MeAnd23W_AncestryCompSegments", "MeAnd23W_AncestryCompSummary", "MeAnd23W_FIANew", "MeAnd23W_FamilyTree",
        "MeAnd23W_Haplo", "MeAnd23W_ICW", "MeAnd23W_Kit", "MeAnd23W_Matches", "MeAnd23W_Profiles",
        "MeAnd23W_Relatives", "MeAnd23W_Shares", "MeAnd23W_Triag", "Settings",
    };

    internal static async Task<DBManager> Open(TempDir dir, string name = "client.db")
    {
        var db = new DBManager { ExportDir = dir.Path };
        // ErrorMessages are joined into the failure text so that a failed init shows its reasons
        // in the test output.
        Assert.True(await db.InitDB(name, init: true), string.Join("\n", db.ErrorMessages));
        return db;
    }

    [Fact]
    public async Task InitDB_creates_every_table_and_opens_again()
    {
        using var dir = new TempDir();
        var db = await Open(dir);
        // The manager is closed before a separate SqliteConnection reads the file, so the check
        // looks at what was written to disk.
        await db.CloseDB();

        using (var c = new SqliteConnection("Data Source=" + dir.File("client.db")))
        {
            c.Open();
            var cmd = c.CreateCommand();
            // sqlite_master lists every schema object; type='table' keeps the tables and drops
            // indexes, views and triggers.
            cmd.CommandText = "select name from sqlite_master where type='table'";
            var names = new HashSet<string>();
            using (var r = cmd.ExecuteReader())
                while (r.Read()) names.Add(r.GetString(0));
            Assert.Subset(names, Tables.ToHashSet());
        }

        // A second InitDB with init on the finished file must also succeed, so initialising an
        // existing schema can be repeated.
        var again = await Open(dir);
        await again.CloseDB();
    }

    [Fact]
    public async Task InitDB_reports_a_database_locked_by_another_connection()
    {
        using var dir = new TempDir();
        // A first open and close leaves a complete database for the lock to be taken on.
        await (await Open(dir)).CloseDB();

        // Pooling=False keeps this connection out of the pool, so disposing it really closes the
        // file.
        using var other = new SqliteConnection("Data Source=" + dir.File("client.db") + ";Pooling=False");
        other.Open();
        using (var begin = other.CreateCommand())
        {
            // BEGIN IMMEDIATE takes SQLite's reserved lock at once and holds it until the
            // transaction ends, so no other connection can write while this one stays open.
            begin.CommandText = "BEGIN IMMEDIATE";
            begin.ExecuteNonQuery();
        }

        var db = new DBManager { ExportDir = dir.Path };
        // The lock must come back as false plus an error message starting with the
        // DATABASE_LOCKED| code, not as an exception.
        Assert.False(await db.InitDB("client.db", init: true));
        Assert.StartsWith("DATABASE_LOCKED|", db.ErrorMessages.Last());
        await db.CloseDB();
    }

    [Fact]
    public async Task Add_DNAKit_twice_keeps_one_row_and_the_stored_name()
    {
        using var dir = new TempDir();
        var db = await Open(dir);

        var id = await db.Add_DNAKit(new DNA_Kits { company = "Ancestry", guid = "G-1", name = "Ada Lovelace" });
        // Same company and guid but a blank name: the same id must come back, and the stored name
        // must not be overwritten by the blank one.
        var again = await db.Add_DNAKit(new DNA_Kits { company = "Ancestry", guid = "G-1", name = " " });

        Assert.Equal(id, again);
        var rows = await db.QueryAsync<DNA_Kits>("select * from DNA_Kits");
        Assert.Equal("Ada Lovelace", Assert.Single(rows).name);
        await db.CloseDB();
    }

    [Fact]
    public async Task A_file_that_is_not_a_database_raises_OnDatabaseFatal_once_until_reset()
    {
        using var dir = new TempDir();
        // 4096 'x' characters with no SQLite header, so opening the file fails with SQLite's "file
        // is not a database" error.
        File.WriteAllText(dir.File("client.db"), new string('x', 4096));
        var reasons = new List<string>();
        // Fatal tracking lives on the static AppInsightsLogger, so it is reset first; otherwise a
        // report left by another test could suppress this one.
        AlnoTro.Logging.AppInsightsLogger.ResetDatabaseFatalTracking();
        AlnoTro.Logging.AppInsightsLogger.OnDatabaseFatal = reasons.Add;
        try
        {
            // Two separate managers fail on the same file, but only one reason must be recorded,
            // because the report is made once until tracking is reset.
            for (var i = 0; i < 2; i++)
            {
                var db = new DBManager { ExportDir = dir.Path };
                Assert.False(await db.InitDB("client.db", init: true));
                await db.CloseDB();
            }
            Assert.Equal(new[] { "file is not a database" }, reasons);

            // After a reset the same failure must be reported again, which brings the count to
            // two.
            AlnoTro.Logging.AppInsightsLogger.ResetDatabaseFatalTracking();
            Assert.False(await new DBManager { ExportDir = dir.Path }.InitDB("client.db", init: true));
            Assert.Equal(2, reasons.Count);
        }
        finally
        {
            // The static callback is cleared in finally so later tests do not add to this list,
            // even if an assertion above fails.
            AlnoTro.Logging.AppInsightsLogger.OnDatabaseFatal = null;
        }
    }
}
