// Part of stubs/Gdat, a small working replacement for the GDAT library (see GdatDatabase.cs).
using Gdat.Core.Data;
using Gdat.Core.Model;

namespace Gdat.Data.Repositories;

/// <summary>Profiles and the kit keys linked to them.</summary>
public sealed class ProfileRepository
{
    private readonly GdatDatabase db;

    public ProfileRepository(GdatDatabase db) => this.db = db;

    public async Task<IReadOnlyList<GdatProfile>> GetAllAsync(CancellationToken ct)
    {
        var profiles = new List<GdatProfile>();
        await using var cmd = db.Command("SELECT id, name FROM profile ORDER BY name, id");
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            profiles.Add(new GdatProfile(reader.GetInt64(0), reader.GetString(1)));
        return profiles;
    }

    public async Task<long> CreateAsync(ProfileEdit profile, CancellationToken ct)
    {
        return Convert.ToInt64(await db.ScalarAsync(
            "INSERT INTO profile (name, key, notes, is_default) VALUES ($name, $key, $notes, $default) RETURNING id", ct,
            ("$name", profile.Name), ("$key", profile.Key), ("$notes", profile.Notes), ("$default", profile.IsDefault)));
    }

    public async Task<IReadOnlyList<KitKey>> GetKitKeysAsync(long profileId, CancellationToken ct)
    {
        var keys = new List<KitKey>();
        await using var cmd = db.Command(
            "SELECT source, key, name FROM kit_key WHERE profile_id = $p ORDER BY source, key", ("$p", profileId));
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            keys.Add(new KitKey(reader.GetInt32(0), reader.GetString(1), reader.IsDBNull(2) ? null : reader.GetString(2)));
        return keys;
    }

    public Task AddKitKeyAsync(long profileId, int source, string key, string? name, CancellationToken ct)
        => db.ExecuteAsync(
            "INSERT INTO kit_key (profile_id, source, key, name) VALUES ($p, $s, $k, $n) " +
            "ON CONFLICT (profile_id, source, key) DO UPDATE SET name = coalesce(excluded.name, kit_key.name)",
            ct, ("$p", profileId), ("$s", source), ("$k", key), ("$n", name));
}
