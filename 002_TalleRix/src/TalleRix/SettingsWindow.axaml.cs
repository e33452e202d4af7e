using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using TalleRix.Services;
using System.Threading.Tasks;

namespace TalleRix;

public partial class SettingsWindow : Window
{
    private readonly AppSettings settings;

    public bool Saved { get; private set; }

    /// <summary>
    /// Binds to a fresh AppSettings. Saving from this instance writes those default-based values.
    /// </summary>
    public SettingsWindow() : this(new AppSettings()) { }

    public SettingsWindow(AppSettings settings)
    {
        this.settings = settings;
        InitializeComponent();
        WriteToAlnoTroCheck.IsChecked = settings.WriteToDnaGedcom;
        DbFolderBox.Text = settings.DnaGedcomDbFolder;
        DbNameBox.Text = settings.DnaGedcomDbName;
        GdatPathBox.Text = settings.GdatDbPath;
        MyHeritageCheck.IsChecked = settings.EnableMyHeritage;
        TwentyThreeCheck.IsChecked = settings.Enable23andMe;
        FtdnaCheck.IsChecked = settings.EnableFtdna;
        AncestryCheck.IsChecked = settings.EnableAncestry;
        GedMatchCheck.IsChecked = settings.EnableGedMatch;
        GenomelinkCheck.IsChecked = settings.EnableGenomelink;
        LivingDnaCheck.IsChecked = settings.EnableLivingDna;
        SendDiagnosticsCheck.IsChecked = settings.SendDiagnostics;
        VersionText.Text = AppInfo.VersionLabel;
        // Hints reflect the loaded values before any typing happens.
        RefreshDbHints();
    }

    // Updates the target/Client hints as the folder or file name is typed.
    private void DbTarget_Changed(object? sender, TextChangedEventArgs e) => RefreshDbHints();

    private void RefreshDbHints()
    {
        // TextChanged can fire during InitializeComponent, before the hint controls exist.
        if (DbTargetHint == null || ClientDbHint == null) return;
        var folder = DbFolderBox.Text?.Trim();
        var name = DbNameBox.Text?.Trim();
        // Both fields are needed. Trim makes whitespace-only input count as empty.
        string? target = (string.IsNullOrEmpty(folder) || string.IsNullOrEmpty(name))
            ? null
            : Path.Combine(folder, name);

        DbTargetHint.Text = DescribeTarget(target, target != null && File.Exists(target));
        // Find rereads the client's settings file on every keystroke, so a client configured
        // meanwhile shows up.
        ClientDbHint.Text = DescribeClient(target, ClientDatabaseLocator.Find());
    }

    /// <summary>Where captures go, or a prompt if the target is incomplete.</summary>
    internal static string DescribeTarget(string? target, bool exists) =>
        target == null ? "Enter a folder and a file name."
        : exists ? $"Captures are written to {target}."
        : $"Captures are written to {target} (a new file, created on the first capture).";

    /// <summary>
    /// Whether captures this browser writes show up in the Client right away.
    /// That only happens when both sides point at the same file - otherwise the
    /// user should hear it from here rather than wonder why nothing shows up.
    /// </summary>
    internal static string DescribeClient(string? target, (string Folder, string Name)? client)
    {
        if (client is not { } c)
            return "No AlnoTro Client database found on this computer.";

        var clientPath = Path.Combine(c.Folder, c.Name);
        // Target not chosen yet: still name the Client's file, because "Use the
        // Client's database" is exactly what makes this just work.
        if (!SamePath(target, clientPath))
            return $"The AlnoTro Client uses a different file: {clientPath}. "
                 + "Captures appear in the Client only when both use the same file.";

        return "This is the AlnoTro Client's database, so captures appear directly in the Client. "
             + "Avoid browsing here while the Client is running a gather on the same file.";
    }

    /// <summary>
    /// A null target never matches. Full paths are compared, so on Windows "C:\db\..\DB\x.db"
    /// equals "c:\db\X.DB", while on Linux case counts.
    /// </summary>
    internal static bool SamePath(string? a, string b)
    {
        if (a == null) return false;
        try
        {
            return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b),
                OperatingSystem.IsLinux()
                    ? StringComparison.Ordinal
                    : StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // Malformed paths count as different rather than raising an exception from a hint
            // refresh.
            return false;
        }
    }

    // Discovery instead of typing the Client's database path by hand.
    private void UseClientDb_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var client = ClientDatabaseLocator.Find();
        // When no client is found, the fields are left exactly as they were.
        if (client != null)
        {
            WriteToAlnoTroCheck.IsChecked = true;
            DbFolderBox.Text = client.Value.Folder;
            DbNameBox.Text = client.Value.Name;
        }
    }

    // The Avalonia file dialogs must be handed a live folder to open, and a
    // path typed by hand need not exist yet.
    private async Task<IStorageFolder?> CurrentDbFolderAsync()
    {
        var folder = DbFolderBox.Text?.Trim();
        // Null lets the picker choose its own start location.
        return string.IsNullOrEmpty(folder) || !Directory.Exists(folder)
            ? null
            : await StorageProviderExtensions.TryGetFolderFromPathAsync(StorageProvider, folder);
    }

    // Each picker starts inside the folder the box already names, so Browse adjusts
    // what's there instead of opening on MyDocuments every time.
    private async void BrowseDbFolder_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Choose the AlnoTro database folder",
            SuggestedStartLocation = await CurrentDbFolderAsync(),
            AllowMultiple = false
        });
        // A choice with no local file path is ignored.
        if (folders.Count == 1 && folders[0].TryGetLocalPath() is { } path)
            DbFolderBox.Text = path;
    }

    private async void BrowseDbFile_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose the AlnoTro database file",
            SuggestedStartLocation = await CurrentDbFolderAsync(),
            AllowMultiple = false,
            // User types "folder + file name" here, so reflect that back: split the
            // choice into the two fields it will fill in.
            FileTypeFilter = new[]
            {
                new FilePickerFileType("AlnoTro database") { Patterns = new[] { "*.db" } }
            }
        });
        if (files.Count == 1 && files[0].TryGetLocalPath() is { } path)
        {
            var dir = Path.GetDirectoryName(path);
            // Folder and name are only filled in together, never one without the other.
            if (!string.IsNullOrEmpty(dir))
            {
                DbFolderBox.Text = dir;
                DbNameBox.Text = Path.GetFileName(path);
            }
        }
    }

    private async void BrowseGdatFile_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose the decrypted GDAT database",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("SQLite database")
                { Patterns = new[] { "*.db", "*.sqlite" } }
            }
        });
        if (files.Count == 1 && files[0].TryGetLocalPath() is { } path)
            GdatPathBox.Text = path;
    }

    private void Cancel_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Close();

    private void Save_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        settings.WriteToDnaGedcom = WriteToAlnoTroCheck.IsChecked == true;
        // An empty folder or name keeps the previous value, while an empty GDAT path clears it to
        // null.
        settings.DnaGedcomDbFolder = DbFolderBox.Text?.Trim() is { Length: > 0 } f ? f : settings.DnaGedcomDbFolder;
        settings.DnaGedcomDbName = DbNameBox.Text?.Trim() is { Length: > 0 } nm ? nm : settings.DnaGedcomDbName;
        settings.GdatDbPath = GdatPathBox.Text?.Trim() is { Length: > 0 } g ? g : null;
        settings.EnableMyHeritage = MyHeritageCheck.IsChecked == true;
        settings.Enable23andMe = TwentyThreeCheck.IsChecked == true;
        settings.EnableFtdna = FtdnaCheck.IsChecked == true;
        settings.EnableAncestry = AncestryCheck.IsChecked == true;
        settings.EnableGedMatch = GedMatchCheck.IsChecked == true;
        settings.EnableGenomelink = GenomelinkCheck.IsChecked == true;
        settings.EnableLivingDna = LivingDnaCheck.IsChecked == true;
        settings.SendDiagnostics = SendDiagnosticsCheck.IsChecked == true;
        // Applied before Save so diagnostics change at once, even if saving the file fails.
        Services.Telemetry.SetUserEnabled(settings.SendDiagnostics);
        settings.Save();
        // The opener reads Saved after the window closes to tell Save from Cancel or closing.
        Saved = true;
        Close();
    }
}
