/*
 * Lets the tester pick a GDAT SQLite file and one of its profiles, lists the kits captured in the
 * client database as checkable choices, and copies the checked kits into that profile through
 * GdatSyncService. Opening the window, leaving the path box, Browse and New profile all lead to
 * LoadProfilesAsync, which fills the profile list. A profile selection change leads to
 * LoadKitsAsync, which rebuilds kitChoices and pre-checks the kits the profile already holds.
 * Sync_Click reads the check state back from kitChoices, runs the sync with progress written to
 * the log, then reloads the kits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using TalleRix.Services;
using AlleTo;
using Gdat.Core.Import;
using Gdat.Core.Model;

namespace TalleRix;

/// <summary>
/// Copies captured data into a GDAT profile. For each captured vendor family the tester
/// chooses which kit (distinct asked-for id) represents them in this profile. Only chosen kits sync.
/// </summary>
public partial class GdatSyncWindow : Window
{
    private readonly AppSettings settings;
    private readonly string clientDbPath;
    private readonly GdatSyncService sync = new GdatSyncService();
    /// <summary>
    /// Replaced as a whole by LoadKitsAsync and bound to KitList, so this same list holds the
    /// tester's check marks that Sync_Click later reads.
    /// </summary>
    private List<KitChoice> kitChoices = new List<KitChoice>();
    /// <summary>
    /// Set at the start of every profile load, even when the file is missing, so LostFocus reloads
    /// only when the trimmed text has actually changed.
    /// </summary>
    private string? loadedPath;   // the path whose profiles are listed

    /// <summary>
    /// With an empty client database path, File.Exists is false, so the kit list always stays empty
    /// and explains why.
    /// </summary>
    public GdatSyncWindow() : this(new AppSettings(), "") { }

    public GdatSyncWindow(AppSettings settings, string clientDbPath)
    {
        this.settings = settings;
        this.clientDbPath = clientDbPath;
        InitializeComponent();
        GdatPathBox.Text = settings.GdatDbPath;
        // Compares trimmed text, so leaving the box after adding only surrounding spaces does not
        // reload.
        GdatPathBox.LostFocus += async (_, _) => { if (GdatPathBox.Text?.Trim() != loadedPath) await LoadProfilesAsync(); };
        Loaded += async (_, _) => await LoadProfilesAsync();
    }

    private async Task LoadProfilesAsync()
    {
        // Recorded before validation so a bad path is not re-checked on every focus loss.
        var path = loadedPath = GdatPathBox.Text?.Trim();
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            ProfileCombo.ItemsSource = null;
            // Still refreshes the kit area so the empty-list reason matches the new path.
            await LoadKitsAsync();
            return;
        }
        try
        {
            var profiles = await sync.GetProfilesAsync(path);
            ProfileCombo.ItemsSource = profiles;
            ProfileCombo.DisplayMemberBinding = new Avalonia.Data.Binding(nameof(GdatProfile.Name));
            // Selecting the first profile raises SelectionChanged, which loads that profile's
            // kits; with no profiles nothing is selected.
            if (profiles.Count > 0) ProfileCombo.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            Log("Could not read GDAT file: " + ex.Message);
            Log("If this file is Xojo-encrypted, export a decrypted copy from GDAT first.");
            // Clearing the profiles makes WhyNoKits report a file with no readable profiles.
            ProfileCombo.ItemsSource = null;
            await LoadKitsAsync();
        }
    }

    private async void ProfileCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        => await LoadKitsAsync();

    private async Task LoadKitsAsync()
    {
        var gdatPath = GdatPathBox.Text?.Trim();
        // Kits need a chosen profile, an existing GDAT file and an existing client database; any
        // gap clears the list and shows a reason instead.
        if (ProfileCombo.SelectedItem is not GdatProfile profile || string.IsNullOrEmpty(gdatPath)
            || !File.Exists(gdatPath) || !File.Exists(clientDbPath))
        {
            kitChoices = new List<KitChoice>();
            KitList.ItemsSource = null;
            // Say *why* there are no kits; silence here just reads as "broken".
            ShowKits(WhyNoKits(File.Exists(clientDbPath), gdatPath,
                !string.IsNullOrEmpty(gdatPath) && File.Exists(gdatPath), ProfileCombo.ItemCount));
            return;
        }
        try
        {
            var captured = await sync.GetCapturedKitsAsync(clientDbPath);
            // Pre-check the kits this profile already has, so re-syncing stays one-click. A kit
            // is keyed by (source, key), so match on both, not the key alone.
            var existing = await sync.GetProfileKitKeysAsync(gdatPath, profile.Id);
            // Pairs of (source, key) let a HashSet match both parts at once, so a key shared by
            // two sources does not pre-check the wrong kit.
            var existingPairs = existing.Select(k => (k.Source, k.Key)).ToHashSet();
            kitChoices = captured.Select(k => new KitChoice
            {
                Kit = k,
                IsSelected = existingPairs.Contains((k.Source, k.Key)),
            }).ToList();
            KitList.ItemsSource = kitChoices;

            if (kitChoices.Count == 0)
                ShowKits("No kits have been captured yet. Browse your match list on a vendor's " +
                         "site in TalleRix, then come back here.");
            else
                ShowKits(null, existingPairs.Count > 0
                    ? "Pre-checked from this profile's saved kits. Adjust if needed."
                    : "Select which captured kit(s) belong to this profile.");
        }
        catch (Exception ex) { Log("Could not load captured kits: " + ex.Message); }
    }

    /// <summary>
    /// Passing null for either text hides that element, so one call both sets and clears the
    /// empty-list message and the hint.
    /// </summary>
    private void ShowKits(string? whyEmpty, string? hint = null)
    {
        KitEmptyText.Text = whyEmpty;
        KitEmptyText.IsVisible = whyEmpty != null;
        KitHint.Text = hint;
        KitHint.IsVisible = hint != null;
    }

    /// <summary>
    /// The single most useful thing to tell the tester when the kit list is empty, in priority
    /// order: no captures, no GDAT file, no profile, no profile chosen.
    /// </summary>
    internal static string WhyNoKits(bool hasCaptures, string? gdatPath, bool gdatExists, int profileCount)
    {
        // Checks run in order and the first failure wins; for example, with captures present and
        // the path "x.db" missing, the result is the "No file was found at x.db" message.
        if (!hasCaptures)
            return "Nothing has been captured yet, so there are no kits to sync. " +
                   "Browse your match list on a vendor's site in TalleRix first.";
        if (string.IsNullOrEmpty(gdatPath) || !gdatExists)
            return string.IsNullOrEmpty(gdatPath)
                ? "No kits are listed yet. Choose a GDAT file above; your captured kits appear here " +
                  "once a file and a profile are chosen. Your captured data is safe in the AlnoTro database."
                : $"No file was found at {gdatPath}. Choose the decrypted GDAT .db file with Browse…";
        // Also reached when the file could not be read, because the profile list was cleared in
        // that case.
        if (profileCount == 0)
            return "This GDAT file has no profiles (or could not be read — see below). Create one with " +
                   "New profile… and your captured kits will be listed here.";
        return "Choose a profile above to list your captured kits.";
    }

    private async void BrowseGdat_Click(object? sender, RoutedEventArgs e)
    {
        var top = TopLevel.GetTopLevel(this);
        if (top == null) return;
        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose the decrypted GDAT database",
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("SQLite database") { Patterns = new[] { "*.db", "*.sqlite" } } },
        });
        // A cancelled picker returns no files and leaves the current path untouched.
        if (files.Count != 1) return;
        // Items that are not on the local file system have no local path and are ignored.
        var path = files[0].TryGetLocalPath();
        if (path == null) return;
        GdatPathBox.Text = path;
        await LoadProfilesAsync();
    }

    private async void NewProfile_Click(object? sender, RoutedEventArgs e)
    {
        var path = GdatPathBox.Text?.Trim();
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) { Log("Choose a GDAT file first."); return; }
        var nameBox = new TextBox { Watermark = "Profile name (e.g. the tester's name)" };
        var create = new Button { Content = "Create", IsDefault = true };
        var dialog = new Window
        {
            Title = "New GDAT profile",
            Width = 380, Height = 140, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel { Margin = new Avalonia.Thickness(16), Spacing = 12, Children = { nameBox, create } }
        };
        // Closing with true makes ShowDialog return true; closing the dialog any other way returns
        // false and nothing is created.
        create.Click += (_, _) => dialog.Close(true);
        var created = await dialog.ShowDialog<bool>(this);
        var name = nameBox.Text?.Trim() ?? "";
        // A blank or whitespace-only name creates nothing.
        if (!created || name.Length == 0) return;
        try
        {
            var id = await sync.CreateProfileAsync(path, name);
            Log($"Created profile '{name}' (id {id}).");
            await LoadProfilesAsync();
            // The reload has already selected the first profile; this then switches to the new one
            // by its id.
            ProfileCombo.SelectedItem = (ProfileCombo.ItemsSource as IEnumerable<GdatProfile>)?.FirstOrDefault(p => p.Id == id);
        }
        catch (Exception ex) { Log("Could not create profile: " + ex.Message); }
    }

    private async void Sync_Click(object? sender, RoutedEventArgs e)
    {
        var gdat = GdatPathBox.Text?.Trim();
        // Validation happens in the same order as the messages, so the tester sees the earliest
        // missing step first.
        if (string.IsNullOrEmpty(gdat) || !File.Exists(gdat)) { Log("Choose a GDAT file first."); return; }
        if (ProfileCombo.SelectedItem is not GdatProfile profile) { Log("Choose a profile (or create one)."); return; }
        if (!File.Exists(clientDbPath)) { Log("AlnoTro database not found at " + clientDbPath + " — capture some data first."); return; }

        // Only checked kits are synced; unchecked vendors are left out of this run.
        var chosen = kitChoices.Where(c => c.IsSelected).Select(c => c.Kit).ToList();
        if (chosen.Count == 0) { Log("Check at least one kit for this profile. (Unselected vendors are skipped.)"); return; }

        // The path is saved only after every check passes, so an unusable choice is never
        // remembered.
        settings.GdatDbPath = gdat;        // remember for next launch
        settings.Save();

        // Disabled for the whole run so a second click cannot start an overlapping sync; finally
        // re-enables it even after a failed result or an exception.
        SyncButton.IsEnabled = false;
        LogBox.Text = "";
        Log("Syncing " + clientDbPath);
        Log($"→ {gdat} (profile: {profile.Name})");
        Log("Kits: " + string.Join(", ", chosen.Select(k => k.Vendor + ":" + k.Key)));
        // Progress created on the UI thread posts its reports back there, so the service's
        // messages can safely reach the log box.
        var progress = new Progress<string>(Log);
        try
        {
            var result = await sync.SyncAsync(gdat, profile.Id, clientDbPath, chosen, progress);
            // Failure arrives either as an unsuccessful result or as an exception; both are logged
            // and no tallies are shown.
            if (!result.Succeeded)
            {
                Log("Sync FAILED: " + result.Error);
                return;
            }
            Log("Backup: " + result.BackupPath);
            foreach (var t in result.Tallies)
            {
                Log($"{t.Source}: {t.PeopleCreated} new people, {t.MatchesLinked} matches, {t.Segments} segments, {t.Icws} ICWs ({t.Skipped} skipped)");
                foreach (var w in t.Warnings) Log("  warning: " + w);
            }
            Log("Done.");
            // Reloading lets the check marks reflect what the profile now holds after the sync.
            await LoadKitsAsync();          // re-check the profile's saved kits
        }
        catch (Exception ex) { Log("Sync FAILED: " + ex.Message); }
        finally { SyncButton.IsEnabled = true; }
    }

    private void Close_Click(object? sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// Appends rather than replaces, so each message adds a line to the running log.
    /// </summary>
    private void Log(string message) => LogBox.Text += message + Environment.NewLine;
}
