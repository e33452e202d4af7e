using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace TalleRix.Services;

/// <summary>Persisted app settings, written as JSON at %APPDATA%\TalleRix\settings.json.</summary>
public sealed class AppSettings
{
    public string GdatDbPath { get; set; }
    public string DnaGedcomUsername { get; set; }
    public string DnaGedcomToken { get; set; }
    /// <summary>
    /// The version of the privacy policy the user last agreed to; null until they answer it.
    /// </summary>
    public string? AcceptedPolicyVersion { get; set; }
    public bool SkipLogin { get; set; }

    /// <summary>The DNAGedcom client's own DB folder, usable when DNAGedcomClient isn't configured.</summary>
    public string DnaGedcomDbFolder { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DNAGedcom");
    public string DnaGedcomDbName { get; set; } = "dnagedcom.db";

    /// <summary>When on, captured kits are written to the DNAGedcom database. On by default.</summary>
    public bool WriteToDnaGedcom { get; set; } = true;

    /// <summary>Whether usage diagnostics are sent. On by default.</summary>
    public bool SendDiagnostics { get; set; } = true;

    // Per-vendor capture switches. Persisted per install, in the same place as the database settings.
    public bool EnableMyHeritage { get; set; } = true;
    public bool Enable23andMe { get; set; } = true;
    public bool EnableFtdna { get; set; } = true;
    public bool EnableAncestry { get; set; } = true;
    public bool EnableGedMatch { get; set; } = true;
    public bool EnableGenomelink { get; set; } = true;
    public bool EnableLivingDna { get; set; } = true;

    /// <summary>URLs for batch capture, one per line.</summary>
    public string BatchUrls { get; set; } = "";
    public int BatchWaitSeconds { get; set; } = 10;

    /// <summary>The URLs of the tabs open when the window last closed, in order.</summary>
    public List<string> OpenTabs { get; set; } = new();

    /// <summary>
    /// When set, this replaces the default path for loading, saving and the unreadable copy.
    /// </summary>
    internal static string? SettingsPathOverride { get; set; }

    private static string SettingsPath =>
        SettingsPathOverride ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalleRix", "settings.json");

    /// <summary>Why the last load had to fall back to defaults, or null if the file was read fine.</summary>
    public static string? LoadProblem { get; private set; }

    /// <summary>Where an unreadable settings file is preserved, if it had to be replaced by defaults.</summary>
    public static string UnreadableCopyPath => SettingsPath + ".unreadable";

    public static AppSettings Load()
    {
        // Reset on every call so a problem from an earlier load isn't reported again.
        LoadProblem = null;
        try
        {
            // A missing file is not a problem: defaults are returned and LoadProblem stays null. A
            // file holding JSON null throws here and is handled as unreadable.
            if (File.Exists(SettingsPath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath))
                       ?? throw new JsonException("settings file is empty");
        }
        catch (Exception ex)
        {
            // Never silently. A corrupt file is copied aside before the next save overwrites it,
            // so the settings that were in it are not destroyed before anyone can look at them.
            LoadProblem = ex.GetType().Name;
            // Only the exception type name is kept. The copy overwrites any earlier one, so only
            // the latest unreadable file is preserved.
            try { File.Copy(SettingsPath, UnreadableCopyPath, overwrite: true); }
            catch (Exception) { /* the main startup error will say the file is unreadable */ }
        }

        // The unreadable file itself stays in place until the next Save overwrites it.
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            // The whole file is rewritten each time as indented JSON. On failure a warning goes to
            // telemetry and the in-memory settings stay as they were.
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            // The caller cannot do anything with an exception, and a silent failure would leave the
            // user thinking their settings were kept.
            Telemetry.Warning($"Settings could not be saved ({ex.GetType().Name})", "Settings.Save");
        }
    }
}
