// Part of stubs/Gdat, a small working replacement for the GDAT library (see GdatDatabase.cs).

namespace Gdat.Core.Model
{
    /// <summary>A GDAT profile (a person whose kits are gathered).</summary>
    public sealed record GdatProfile(long Id, string Name);
}

namespace Gdat.Core.Data
{
    /// <summary>The fields of a new profile.</summary>
    public sealed record ProfileEdit(string Name, string Key, string Notes, bool IsDefault);

    /// <summary>A kit linked to a profile: the source (vendor id) and the vendor's kit key.</summary>
    public sealed record KitKey(int Source, string Key, string? Name);
}

namespace Gdat.Core.Import
{
    public sealed class ImportOptions
    {
        /// <summary>The source ids to import.</summary>
        public ISet<int> Sources { get; set; } = new HashSet<int>();

        /// <summary>Replace what an earlier import of the source wrote, instead of skipping it.</summary>
        public bool ReplaceExisting { get; set; }

        /// <summary>Import a source only when a kit key is given for it.</summary>
        public bool RequireKitKey { get; set; }
    }

    /// <summary>What one source's import did.</summary>
    public sealed class ImportTally
    {
        public string Source { get; init; } = "";
        public int PeopleCreated { get; set; }
        public int MatchesLinked { get; set; }
        public int Segments { get; set; }
        public int Icws { get; set; }
        public int Skipped { get; set; }
        public List<string> Warnings { get; } = new();
    }

    public sealed class ImportResult
    {
        public bool Succeeded { get; set; }
        public string Error { get; set; } = "";
        public string BackupPath { get; set; } = "";
        public List<ImportTally> Tallies { get; } = new();
    }
}
