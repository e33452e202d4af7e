using Gdat.Core.Import;
using Gdat.Data;
using Gdat.Data.Repositories;
using Gdat.Import.Client;
using Microsoft.Data.Sqlite;

namespace AlleTo;

/// <summary>One distinct kit captured in a client DB, with the best naming available.</summary>
public sealed record CapturedKit(int Source, string Vendor, string Key, string? Name);

/// <summary>
/// Drives the sync flows that were formerly CLI commands (profiles / kit-keys /
/// scan-kits / sync-client), as library calls rather than a subprocess.
/// </summary>
public sealed class GdatSyncService
{
    // Per-vendor extraction of kit keys (+ a name where the client DB carries one).
    // Keys are GUIDs (MyHeritage/FTDNA/Gedmatch/LivingDNA), original->relative (23andMe),
    // user-id (Genomelink), or a profile GUID (Ancestry).
    private static readonly (int Source, string Vendor, string Table, string Sql)[] KitSources =
    {
        (6, "MyHeritage", "MH_Match", """SELECT DISTINCT m.testid AS Key, k.name AS Name FROM MH_Match m LEFT JOIN DNA_Kits k ON k.company='MyHeritage' AND k.guid='dnakit-'||substr(m.testid,3) WHERE m.testid IS NOT NULL AND m.testid<>''"""),
        (1, "23andMe", "MeAnd23W_Relatives", """SELECT DISTINCT psid AS Key, NULL AS Name FROM MeAnd23W_Relatives WHERE psid IS NOT NULL AND psid<>''"""),
        (2, "FTDNA", "FTDNA_Matches2", """SELECT DISTINCT m.eKit1 AS Key, k.name AS Name FROM FTDNA_Matches2 m LEFT JOIN DNA_Kits k ON k.company='FTDNA' AND k.guid=m.eKit1 WHERE m.eKit1 IS NOT NULL AND m.eKit1<>''"""),
        (5, "Ancestry", "Ancestry_matchGroups", """SELECT DISTINCT testGuid AS Key, NULL AS Name FROM Ancestry_matchGroups WHERE testGuid IS NOT NULL AND testGuid<>''"""),
        (3, "GEDmatch", "GM_Match", """SELECT DISTINCT m.kita AS Key, k.name AS Name FROM GM_Match m LEFT JOIN DNA_Kits k ON k.company='Gedmatch' AND k.guid=m.kita WHERE m.kita IS NOT NULL AND m.kita<>''"""),
        (7, "Genomelink", "Genomelink_Matches", """SELECT DISTINCT CAST(m.ownerUserId AS TEXT) AS Key, k.name AS Name FROM Genomelink_Matches m LEFT JOIN DNA_Kits k ON k.company='Genomelink' AND k.guid=CAST(m.ownerUserId AS TEXT) WHERE m.ownerUserId IS NOT NULL"""),
        (8, "LivingDNA", "LivingDNA_Matches", """SELECT DISTINCT m.barcode AS Key, k.name AS Name FROM LivingDNA_Matches m LEFT JOIN DNA_Kits k ON k.company='LivingDNA' AND k.guid=m.barcode WHERE m.barcode IS NOT NULL AND m.barcode<>''"""),
    };

    /// <summary>Profiles in a DGMatches database (opened read-only).</summary>
    public async Task<IReadOnlyList<Gdat.Core.Model.GdatProfile>> GetProfilesAsync(
        string gdatDbPath, CancellationToken ct = default)
    {
        // Opened read-only because this path only reads profiles.
        await using var db = await GdatDatabase.OpenReadOnlyAsync(gdatDbPath, cancellationToken: ct);
        return await new ProfileRepository(db).GetAllAsync(ct);
    }

    /// <summary>Create a profile; returns its new id. (Formerly the `profiles add` CLI command.)</summary>
    public async Task<long> CreateProfileAsync(string gdatDbPath, string name, CancellationToken ct = default)
    {
        await using var db = await GdatDatabase.OpenAsync(gdatDbPath, cancellationToken: ct);
        // Two initials, standard practice (trailing "X" only as a last resort for a single word).
        string key = string.Concat(name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(part => char.ToUpperInvariant(part[0])))
                           .PadRight(2, 'X')[..2];
        return await new ProfileRepository(db).CreateAsync(
            new Gdat.Core.Data.ProfileEdit(name, key, "Created by TalleRix", false), ct);
    }

    /// <summary>Kits assigned to a profile. (Formerly the `kit-keys list` command.)</summary>
    public async Task<IReadOnlyList<Gdat.Core.Data.KitKey>> GetProfileKitKeysAsync(
        string gdatDbPath, long profileId, CancellationToken ct = default)
    {
        await using var db = await GdatDatabase.OpenReadOnlyAsync(gdatDbPath, cancellationToken: ct);
        return await new ProfileRepository(db).GetKitKeysAsync(profileId, ct);
    }

    /// <summary>
    /// Distinct kits captured in a client DB across all vendor tables, with
    /// a name where the client DB carries one. (Formerly the `scan-kits` command.)
    /// </summary>
    public async Task<IReadOnlyList<CapturedKit>> GetCapturedKitsAsync(
        string clientDbPath, CancellationToken ct = default)
    {
        var result = new List<CapturedKit>();
        // In read-only mode a missing file is not created, so opening it fails.
        await using var conn = new SqliteConnection(
            new SqliteConnectionStringBuilder { DataSource = clientDbPath, Mode = SqliteOpenMode.ReadOnly }.ToString());
        await conn.OpenAsync(ct);
        // DISTINCT applies within each vendor query only. The same key can still appear once per
        // source.
        foreach (var v in KitSources)
        {
            // A client DB holds tables only for the vendors it captured, so missing tables are
            // skipped rather than failing the scan.
            if (!await TableExistsAsync(conn, v.Table, ct)) continue;
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = v.Sql;
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                // Non-text keys such as integers come back as their string form. The Genomelink
                // query does not filter out empty strings, so an empty key is dropped here
                // instead.
                string key = (reader.IsDBNull(0) ? "" : reader.GetValue(0)?.ToString() ?? "");
                if (key.Length == 0) continue;
                string? name = reader.IsDBNull(1) ? null : reader.GetValue(1)?.ToString();
                result.Add(new CapturedKit(v.Source, v.Vendor, key, name));
            }
        }
        return result;
    }

    /// <summary>
    /// Sync a client DB into a DGMatches DB: import matches + trees and link
    /// the selected kits to the profile. (Formerly the `sync-client` command.)
    /// </summary>
    public async Task<ImportResult> SyncAsync(
        string gdatDbPath,
        long profileId,
        string clientDbPath,
        IReadOnlyList<CapturedKit> selectedKits,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        await using var db = await GdatDatabase.OpenAsync(gdatDbPath, cancellationToken: ct);

        // Keys are grouped per source so the importer can filter each vendor's rows by its own kit
        // set. ToHashSet drops duplicate keys within a source.
        var keySetBySource = selectedKits.GroupBy(k => k.Source)
            .ToDictionary(g => g.Key, g => g.Select(k => k.Key).ToHashSet());

        var options = new ImportOptions
        {
            Sources = keySetBySource.Keys.ToHashSet(),
            ReplaceExisting = true,
            RequireKitKey = true,
        };

        var importer = new DnaGedcomClientImporter(null);
        var result = await importer.ImportAsync(
            db, profileId, clientDbPath, options, progress, ct, keySetBySource);

        // The importer leaves kit_key null on tables whose schema has no kit
        // column (MyHeritage, Genomelink, Ancestry), so matches were stored but
        // unassigned. Those kits are derived from the match rows themselves, so
        // assert the profile-kit link directly for every selected kit not
        // already covered.
        var profiles = new ProfileRepository(db);
        // This is read after the import, so links the importer already made for kit-bearing tables
        // are not added a second time.
        var existing = await profiles.GetKitKeysAsync(profileId, ct);
        var existingPairs = existing.Select(k => (k.Source, k.Key)).ToHashSet();
        foreach (var kit in selectedKits)
        {
            // Add returns false for a pair that is already linked or that appeared earlier in
            // selectedKits, so each (source, key) is linked once even if the caller passes
            // duplicates.
            if (!existingPairs.Add((kit.Source, kit.Key))) continue;
            await profiles.AddKitKeyAsync(profileId, kit.Source, kit.Key, kit.Name, ct);
        }
        return result;
    }

    private static async Task<bool> TableExistsAsync(SqliteConnection conn, string table, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText =
            "SELECT 1 FROM sqlite_master WHERE type='table' AND name=$t LIMIT 1";
        // The table name is passed as a parameter, not spliced into the SQL text.
        cmd.Parameters.AddWithValue("$t", table);
        // ExecuteScalar returns null when no row matches, which means the table is absent.
        return (await cmd.ExecuteScalarAsync(ct)) is not null;
    }
}
