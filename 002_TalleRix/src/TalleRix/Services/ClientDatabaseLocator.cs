using System;
using System.IO;
using System.Text.Json;

namespace TalleRix.Services;

/// <summary>
/// Finds the DNAGedcom client's database, which it writes to its own settings.json.
/// </summary>
/// <remarks>
/// The client's settings are read rather than asked for again. The file is only read, never
/// written.
/// </remarks>
public static class ClientDatabaseLocator
{
    /// <summary>
    /// The setter lets code inside the assembly point the lookup at another settings file.
    /// </summary>
    internal static string ClientSettingsPath { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DNAGedcom", "settings.json");

    /// <returns>
    /// The folder and file name the client is configured to use, or null when either has not been
    /// configured or its settings file cannot be read.
    /// </returns>
    public static (string Folder, string Name)? Find()
    {
        // A missing, unreadable or malformed file, or a root that is not an object, all yield null
        // instead of an exception.
        try
        {
            if (!File.Exists(ClientSettingsPath)) return null;

            using var document = JsonDocument.Parse(File.ReadAllText(ClientSettingsPath));
            var folder = Str(document.RootElement, "DBFolder");
            var name = Str(document.RootElement, "DBName");
            if (string.IsNullOrWhiteSpace(folder) || string.IsNullOrWhiteSpace(name)) return null;

            // A name without an extension gets the default .db.
            if (!Path.HasExtension(name)) name += ".db";
            // Example: DBName "matches" becomes "matches.db", while "matches.sqlite" is kept as it
            // is.
            return (folder, name);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A missing key, or one holding a number, bool or null, counts as not configured.
    /// </summary>
    private static string? Str(JsonElement root, string key) =>
        root.TryGetProperty(key, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;
}
