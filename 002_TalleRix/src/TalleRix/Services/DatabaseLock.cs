using System;
using System.IO;

namespace TalleRix.Services;

/// <summary>
/// Recognises, and words, the error a locked database gives back. Kept free of the database
/// libraries themselves so the wording and the matching can be tested on their own.
/// </summary>
public static class DatabaseLock
{
    /// <summary>
    /// SQLite and SQLCipher's own messages for "busy, try again", which is what a database held
    /// open by DNAGedcomClient answers with.
    /// </summary>
    public static bool IsLockError(string? message) =>
        message is not null &&
        (message.Contains("database is locked", StringComparison.OrdinalIgnoreCase) ||
         message.Contains("database table is locked", StringComparison.OrdinalIgnoreCase) ||
         message.Contains("DATABASE_LOCKED", StringComparison.Ordinal));

    /// <summary>What the user is told when the database cannot be opened because something else has it.</summary>
    public static string OpenMessage(string dbPath) =>
        "Nothing is being saved: the DNAGedcom database is in use by another program. Close the DNAGedcom Client " +
        $"or any database tool using {Path.GetFileName(dbPath)}; TalleRix will connect again on its own." +
        SyncHint(dbPath);

    /// <summary>What the user is told about one capture that was not saved.</summary>
    public static string WriteMessage(string what, string dbPath) =>
        $"{what} was not saved: the DNAGedcom database is in use by another program. Close the DNAGedcom Client " +
        $"or any database tool using {Path.GetFileName(dbPath)}, then reload the page." + SyncHint(dbPath);

    /// <summary>
    /// The synchronised folder the database is in, when it is one.
    /// </summary>
    /// <remarks>
    /// SQLite over a sync client is a known cause of intermittent locks that look like ordinary
    /// busy errors. Detection is by the folder's own name, which is how the clients name them, and
    /// is knowingly crude: a folder merely named "dropbox" is reported too, and a database inside a
    /// synced folder that no client is watching will not be reported at all.
    /// </remarks>
    public static string? SyncedLocation(string path)
    {
        // Forward slashes and lower case let one set of checks cover Windows and macOS paths.
        var p = path.Replace('\\', '/').ToLowerInvariant();
        if (p.Contains("onedrive")) return "a OneDrive folder";
        if (p.Contains("dropbox")) return "a Dropbox folder";
        if (p.Contains("google drive") || p.Contains("googledrive")) return "a Google Drive folder";
        // "Library/Mobile Documents" is the macOS folder that holds iCloud Drive.
        if (p.Contains("icloud") || p.Contains("/library/mobile documents/")) return "an iCloud folder";
        // This tests the original path because the leading "\\" of a share became "//" in p. Sync
        // names are checked first, so a Dropbox folder on a share reports as Dropbox.
        if (path.StartsWith(@"\\", StringComparison.Ordinal)) return "a network share";

        return null;
    }

    private static string SyncHint(string dbPath)
    {
        var where = SyncedLocation(dbPath);
        // Returns an empty string when the folder is not synced, so the message ends without an
        // extra sentence.
        return where is null ? ""
            : $" The database is in {where}, which can also lock it; a folder that is not synced is safer.";
    }
}
