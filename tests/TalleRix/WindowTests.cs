/*
 * Opens the app's windows on the Avalonia headless platform and works them as a user would:
 * setting control values, clicking buttons by their text and checking what ends up in the settings
 * file or on screen. Each test gets its own temporary settings file through
 * AppSettings.SettingsPathOverride, restored in Dispose. The Settings file collection keeps these
 * tests from running beside AccountTests. Until polls for work that finishes after the click or
 * Show call returns.
 */
using System.Text.Json;
using AlleTo;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using TalleRix;
using TalleRix.Services;
using Tests.AlleTo;
using Tests.CyraRix;

namespace Tests.TalleRix;

/// <summary>The windows' jobs, as a user works them, on the headless platform.</summary>
[Collection("Settings file")]
public class WindowTests : IDisposable
{
    private readonly TempDir dir = new();

    public WindowTests() => AppSettings.SettingsPathOverride = dir.File("settings.json");

    public void Dispose()
    {
        AppSettings.SettingsPathOverride = null;
        dir.Dispose();
    }

    /// <summary>
    /// The null-forgiving operator only quiets the compiler; a wrong name yields null and the test
    /// fails where the control is used.
    /// </summary>
    static T Find<T>(Window window, string name) where T : Control => window.FindControl<T>(name)!;

    /// <summary>
    /// Finds exactly one button whose content is that string and raises its Click event directly,
    /// so its handlers run without pointer input; Single throws if no button, or more than one,
    /// carries the text.
    /// </summary>
    static void Click(Window window, string content) =>
        window.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == content)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    static async Task Until(Func<bool> done)
    {
        // Polls every 50 ms up to 200 times, about ten seconds, then asserts once more so a
        // timeout fails the test.
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    [AvaloniaFact]
    public async Task Main_window_shows_the_engines_licence_refusal()
    {
        var window = new MainWindow();
        window.Show();
        var status = Find<TextBlock>(window, "StatusText");
        // The status line must report that the browser engine refused its licence, and with a
        // readable settings file the reset banner stays hidden.
        await Until(() => status.Text!.Contains("licence"));
        Assert.StartsWith("Failed to start browser engine", status.Text);
        Assert.False(Find<Border>(window, "SettingsResetBanner").IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public void An_unreadable_settings_file_shows_the_reset_banner()
    {
        // A settings file that is not JSON is set aside as settings.json.unreadable, and the main
        // window shows the reset banner.
        File.WriteAllText(dir.File("settings.json"), "{ not json");
        var window = new MainWindow();
        Assert.True(Find<Border>(window, "SettingsResetBanner").IsVisible);
        Assert.True(File.Exists(dir.File("settings.json.unreadable")));
    }

    [AvaloniaFact]
    public void Settings_open_with_the_saved_values_and_Save_writes_them_Cancel_keeps_them()
    {
        // FTDNA is not set here, so its default of true shows in the window.
        new AppSettings { DnaGedcomDbFolder = dir.Path, DnaGedcomDbName = "mine.db", Enable23andMe = false, SendDiagnostics = false }.Save();

        var window = new SettingsWindow(AppSettings.Load());
        Assert.Equal((dir.Path, "mine.db", false, true, false),
            (Find<TextBox>(window, "DbFolderBox").Text, Find<TextBox>(window, "DbNameBox").Text,
             Find<CheckBox>(window, "TwentyThreeCheck").IsChecked, Find<CheckBox>(window, "FtdnaCheck").IsChecked,
             Find<CheckBox>(window, "SendDiagnosticsCheck").IsChecked));
        Assert.Equal(AppInfo.VersionLabel, Find<TextBlock>(window, "VersionText").Text);

        Find<CheckBox>(window, "FtdnaCheck").IsChecked = false;
        // Cancel leaves the saved file as it was, so FTDNA is still enabled.
        Click(window, "Cancel");
        Assert.True(AppSettings.Load().EnableFtdna);

        window = new SettingsWindow(AppSettings.Load());
        Find<CheckBox>(window, "FtdnaCheck").IsChecked = false;
        Find<TextBox>(window, "DbNameBox").Text = "other.db";
        Click(window, "Save");
        var saved = AppSettings.Load();
        Assert.Equal((false, "other.db", false), (saved.EnableFtdna, saved.DnaGedcomDbName, saved.Enable23andMe));
        // The file holds the name as an indented JSON property.
        Assert.Contains("\"DnaGedcomDbName\": \"other.db\"", File.ReadAllText(dir.File("settings.json")));
    }

    [AvaloniaFact]
    public void Use_the_Clients_database_fills_the_fields_from_its_settings()
    {
        ClientDatabaseLocator.ClientSettingsPath = dir.File("client-settings.json");
        // The client's settings give the folder and a name without an extension; the window adds
        // .db and turns on writing to the client database.
        File.WriteAllText(ClientDatabaseLocator.ClientSettingsPath,
            JsonSerializer.Serialize(new { DBFolder = dir.Path, DBName = "client" }));
        var window = new SettingsWindow(new AppSettings { WriteToDnaGedcom = false });

        Click(window, "Use the AlnoTro Client's database");
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();

        Assert.Equal((true, dir.Path, "client.db"), (Find<CheckBox>(window, "WriteToAlnoTroCheck").IsChecked,
            Find<TextBox>(window, "DbFolderBox").Text, Find<TextBox>(window, "DbNameBox").Text));
        Assert.StartsWith("This is the AlnoTro Client's database", Find<TextBlock>(window, "ClientDbHint").Text);
    }

    [AvaloniaFact]
    public void The_URL_list_refuses_an_empty_list_and_a_bad_wait_and_keeps_a_good_list()
    {
        var settings = new AppSettings();
        var window = new BatchWindow(settings);
        var urls = Find<TextBox>(window, "UrlsBox");
        var wait = Find<TextBox>(window, "WaitBox");
        var error = Find<TextBlock>(window, "ErrorText");

        // A comment line and blank lines count as no URL.
        urls.Text = "# nothing but a comment\n\n";
        Click(window, "Start");
        Assert.Equal("Enter at least one URL.", error.Text);

        urls.Text = "www.ancestry.com/dna\nhttps://www.myheritage.com/dna";
        // 0 and 601 fall outside 1 to 600 and ten does not parse, so each gives the same error and
        // Urls stays null.
        foreach (var bad in new[] { "0", "601", "ten" })
        {
            wait.Text = bad;
            Click(window, "Start");
            Assert.Equal("Wait must be 1–600 seconds.", error.Text);
        }
        Assert.Null(window.Urls);

        wait.Text = "30";
        Click(window, "Start");
        Assert.Equal(new[] { "https://www.ancestry.com/dna", "https://www.myheritage.com/dna" }, window.Urls);

        var again = new BatchWindow(AppSettings.Load());
        // The list and the wait were saved, so a new window built from the loaded settings shows
        // them.
        Assert.Equal((urls.Text, "30"), (Find<TextBox>(again, "UrlsBox").Text, Find<TextBox>(again, "WaitBox").Text));
    }

    [AvaloniaFact]
    public async Task Sync_to_GDAT_lists_profiles_and_kits_and_syncs_a_kit()
    {
        await AlnoTroWriterTests.Write(dir, Samples.Ftdna, Samples.LivingDna);
        var gdat = dir.File("family.gdat");
        // One GDAT profile, plus a client database with the FTDNA and LivingDNA samples, gives the
        // window one profile and two kits to list.
        await new GdatSyncService().CreateProfileAsync(gdat, "Jane Doe");

        var window = new GdatSyncWindow(new AppSettings { GdatDbPath = gdat }, dir.File("client.db"));
        window.Show();
        var profiles = Find<ComboBox>(window, "ProfileCombo");
        var kits = Find<ItemsControl>(window, "KitList");
        // Kits load asynchronously after Show, so the test polls until both appear.
        await Until(() => kits.ItemCount == 2);
        Assert.Equal("Jane Doe", ((Gdat.Core.Model.GdatProfile)profiles.SelectedItem!).Name);
        var choices = kits.ItemsSource!.Cast<KitChoice>().ToList();
        Assert.Equal(new[] { "FTDNA — Me (ENC1)", "LivingDNA — Me (BC1)" }, choices.Select(c => c.Display));

        // Only the FTDNA kit is chosen before Sync.
        choices[0].IsSelected = true;
        Click(window, "Sync");
        var log = Find<TextBox>(window, "LogBox");
        await Until(() => log.Text!.Contains("Done."));
        Assert.Contains("FTDNA: 1 new people, 1 matches, 1 segments, 2 ICWs", log.Text);
        // After the sync one kit is still shown as selected, and the GDAT path has been saved to
        // settings.
        await Until(() => kits.ItemsSource!.Cast<KitChoice>().Count(c => c.IsSelected) == 1);
        Assert.Equal(gdat, AppSettings.Load().GdatDbPath);
        window.Close();
    }
}
