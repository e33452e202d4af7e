/*
 * Hosts a tabbed embedded Chromium browser whose network responses are captured as JSON, passed
 * through per-vendor parsers, and optionally written to a database through AlnoTroWriter. On load,
 * the engine starts first. Its start registers the capture service, and that service's
 * CaptureCompleted handler sends each capture to the optional dump, the current pipeline and the
 * on-screen list. InitCapturePipelineAsync must then run after every engine start, because it
 * installs the capture service's URL predicate and opens the writer. When saved settings point at
 * a different database, RestartBrowserAsync tears down the tabs, capture service and engine, then
 * starts everything again. The fields engine, captureService, pipeline, writer, tabs and activeTab
 * are shared by all of these paths.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TalleRix.Models;
using TalleRix.Services;
using CyraRix;
using CyraRix.Ancestry;
using CyraRix.Ftdna;
using CyraRix.GedMatch;
using CyraRix.Genomelink;
using CyraRix.LivingDna;
using CyraRix.MyHeritage;
using CyraRix.TwentyThreeAndMe;
using AlleTo;
using AlnoTro.Logging;
using DotNetBrowser;
using DotNetBrowser.AvaloniaUi;
using DotNetBrowser.Browser;
using DotNetBrowser.Browser.Events;
using DotNetBrowser.Browser.Handlers;
using DotNetBrowser.Engine;
using DotNetBrowser.Handlers;
using DotNetBrowser.Navigation.Events;

namespace TalleRix;

public partial class MainWindow : Window
{
    /// <summary>
    /// Delay before the next attempt to open a locked database. Each failed attempt in
    /// OpenWriterAsync schedules exactly one more attempt after this interval.
    /// </summary>
    private static readonly TimeSpan WriterRetryInterval = TimeSpan.FromSeconds(15);

    private const string DefaultUrl = "https://www.alnotro.com/";
    private readonly AccountService account;

    private IEngine? engine;
    private string? licenseKey;
    private BrowserTab? activeTab;

    /// <summary>
    /// Follows activeTab, so it is null before the first tab exists and during a restart.
    /// Navigation handlers that go through it then do nothing.
    /// </summary>
    private IBrowser? Browser => activeTab?.Browser;

    private readonly ObservableCollection<JsonCapture> captures = new();
    private readonly ObservableCollection<RecognizedCapture> recognized = new();
    /// <summary>
    /// Running row totals keyed by "Vendor EndpointKind", used for the summary line. Only
    /// AddRecognized touches them, so ClearButton_Click leaves them as they are.
    /// </summary>
    private readonly Dictionary<string, int> vendorCounts = new();
    /// <summary>
    /// Loaded once, when the window object is built. The same instance is handed to the account
    /// service and to every dialog, and those dialogs change it in place.
    /// </summary>
    private readonly AppSettings settings = AppSettings.Load();
    private readonly ObservableCollection<BrowserTab> tabs = new();

    /// <summary>
    /// Cache of parsers, one per parser type, reused across pipeline rebuilds. RestartBrowserAsync
    /// empties it so the new engine starts with fresh parser state.
    /// </summary>
    private readonly Dictionary<Type, IVendorParser> vendorParsers = new();
    private JsonCaptureService? captureService;
    private CapturePipeline? pipeline;
    private AlnoTroWriter? writer;
    private DispatcherTimer? writerRetry;
    /// <summary>
    /// Set after the first lock failure is sent to telemetry and cleared after a successful open. A
    /// run of retries therefore reports only once.
    /// </summary>
    private bool writerLockReported;
    private string? updateUrl;
    /// <summary>
    /// Starts at construction time, so the first update check happens no sooner than
    /// UpdateChecker.RecheckInterval after start-up. The hourly timer also has to tick before then.
    /// </summary>
    private DateTime lastUpdateCheck = DateTime.Now;
    /// <summary>
    /// Non-null exactly while a URL list runs. BatchButton_Click uses it as the "running" flag, and
    /// restart and close use it to cancel the run.
    /// </summary>
    private CancellationTokenSource? batchCts;
    private bool capturePanelVisible;
    private int brandClickCount;
    private DateTime lastBrandClick;
    private DispatcherTimer? periodicTimer;

    public MainWindow()
    {
        // Must come before the ItemsSource assignments below, since the named controls are created
        // by it.
        InitializeComponent();
        CaptureList.ItemsSource = captures;
        RecognizedList.ItemsSource = recognized;
        TabStrip.ItemsSource = tabs;
        account = new AccountService(settings);
        // Posted to the UI thread because RefreshAccountUi sets control properties. This works the
        // same whichever thread raises Changed.
        account.Changed += (_, _) => Dispatcher.UIThread.Post(RefreshAccountUi);
        Loaded += MainWindow_Loaded;
        // Resolved here because StartEngineAsync reads licenseKey when the window has loaded.
        licenseKey = ResolveLicenseKey();
        SettingsResetBanner.IsVisible = AppSettings.LoadProblem != null;
    }

    private async void MainWindow_Loaded(object? sender, RoutedEventArgs e)
    {
        // If the engine fails to start, the status line already explains why. No tabs or pipeline
        // are created, and the browsing buttons are not enabled.
        if (!await StartEngineAsync()) return;

        SetBrowsingEnabled(true);
        // Comes after the engine start because it sets captureService.ForceCaptureUrl and needs
        // the capture service that StartEngineAsync created.
        await InitCapturePipelineAsync();
        // restore the last session's tabs, in the same order
        if (settings.OpenTabs.Count == 0) CreateTab(DefaultUrl); else
            foreach (var url in settings.OpenTabs) CreateTab(url);
        StatusText.Text = ReadyText;
        // Fire-and-forget; InitAccountAsync catches its own exceptions.
        _ = InitAccountAsync();
        StartPeriodicChecks();
    }

    private async Task<bool> StartEngineAsync()
    {
        try
        {
            // One profile folder, reused on every run and on every restart within a run.
            var userData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TalleRix", "BrowserData");
            Directory.CreateDirectory(userData);
            // Runs before anything touches the folder and is limited to ten seconds, so an engine
            // still shutting down on this profile is given time first.
            await BrowserProfileCache.WaitUntilFreeAsync(userData, TimeSpan.FromSeconds(10));
            BrowserProfileCache.ClearSiteStores(userData);

            // With off-screen rendering, each tab's BrowserView draws the page.
            var options = new EngineOptions.Builder
            {
                LicenseKey = licenseKey,
                RenderingMode = RenderingMode.OffScreen,
                UserDataDirectory = userData,
            };
            // used only to test the browser through the debugging protocol (DevTools, etc.)
            if (int.TryParse(Environment.GetEnvironmentVariable("TALLERIX_DEBUG_PORT"), out var debugPort) &&
                debugPort > 0)
            {
                options.ChromiumSwitches.Add($"--remote-debugging-port={debugPort}");
                options.ChromiumSwitches.Add("--remote-allow-origins=*");
            }

            // Engine creation runs on the thread pool, so the window keeps painting while Chromium
            // starts.
            engine = await Task.Run(() => EngineFactory.Create(options.Build()));
        }
        catch (UserDataInUseException)
        {
            // Thrown when another engine holds the profile folder, which for this app means a
            // second copy was started.
            Telemetry.Info("Second instance started while TalleRix was already running", "Engine.Create");
            StatusText.Text = "TalleRix is already running. Use the window that is already open, " +
                              "or close it and start again.";
            return false;
        }
        catch (Exception ex)
        {
            Telemetry.Error(ex, "Browser engine failed to start: " + ex.Message, "Engine.Create");
            StatusText.Text = "Failed to start browser engine: " + ex.Message;
            return false;
        }

        // Not awaited; failures are logged inside ClearHttpCacheAsync and do not block start-up.
        _ = ClearHttpCacheAsync(engine!);

        // Listens on the default profile's network. Every tab is created from this engine's
        // default browser factory, so all tabs feed the same capture service.
        captureService = new JsonCaptureService(engine!.Profiles.Default.Network);
        // Null unless the environment asks for a dump, hence the null-conditional Write below.
        var dump = CaptureDump.FromEnvironment();
        // The pipeline field is read each time a capture arrives. A rebuilt pipeline therefore
        // gets later captures, and captures that arrive before the first build are only listed.
        // The list update is posted because AddCapture changes UI-bound collections.
        captureService.CaptureCompleted += (_, capture) =>
        {
            dump?.Write(capture);
            pipeline?.OnCapture(capture);
            Dispatcher.UIThread.Post(() => AddCapture(capture));
        };

        return true;
    }

    private string? ReadyText => writer != null ? $"Ready — saving to {writer.DbPath}" : "Ready";

    /// <summary>
    /// Turned off during a restart so no navigation or new tab reaches a browser that is being
    /// disposed.
    /// </summary>
    private void SetBrowsingEnabled(bool enabled)
    {
        BackButton.IsEnabled = enabled;
        ForwardButton.IsEnabled = enabled;
        ReloadButton.IsEnabled = enabled;
        GoButton.IsEnabled = enabled;
        BatchButton.IsEnabled = enabled;
        NewTabButton.IsEnabled = enabled;
    }

    private async Task RestartBrowserAsync()
    {
        var oldEngine = engine;
        if (oldEngine == null) return;

        // Taken before the teardown. Tabs with no URL are skipped, so the saved index can point
        // past the end of the list; it is clamped after the tabs are recreated.
        var urls = OpenTabUrls();
        // IndexOf returns -1 if the active tab is somehow not in the list; Max turns that into 0.
        var active = activeTab == null ? 0 : Math.Max(0, tabs.IndexOf(activeTab));

        // Cancelling makes RunBatchAsync stop. That loop also notices its tab is gone once the
        // tabs are cleared below.
        batchCts?.Cancel();
        SetBrowsingEnabled(false);
        StatusText.Text = "Restarting the browser so every page is fetched again…";

        // The old tabs, the old capture registration and the old engine all have to be
        // gone before a new engine is created on the same profile folder.
        foreach (var tab in tabs.ToList())
        {
            // The view is removed and the event handlers detached before the browser is disposed,
            // so no queued handler or view keeps using a disposed browser.
            BrowserHost.Children.Remove(tab.View);
            tab.DetachEvents?.Invoke();
            tab.Browser.Dispose();
        }

        tabs.Clear();
        activeTab = null;
        captureService?.Dispose();
        captureService = null;
        engine = null;

        // Disposed on the thread pool and awaited, so the profile is released before
        // StartEngineAsync opens it again.
        await Task.Run(oldEngine.Dispose);
        // Cleared so parsers built for the new engine do not carry per-site state from the old
        // session.
        vendorParsers.Clear();
        // A failed restart leaves browsing disabled with no tabs; the status line carries the
        // error.
        if (!await StartEngineAsync()) return;
        await InitCapturePipelineAsync();

        if (urls.Count == 0) urls.Add(DefaultUrl);
        foreach (var url in urls) CreateTab(url);
        // Example: with three URLs and the second tab active (index 1), tab 1 is selected again.
        // If no URLs were saved, the single default tab gives Min(1, 0) = 0.
        SelectTab(tabs[Math.Min(active, tabs.Count - 1)]);

        SetBrowsingEnabled(true);
    }

    /// <summary>
    /// Tabs that have no URL yet are left out of both session restore and restart.
    /// </summary>
    private List<string> OpenTabUrls() => tabs.Select(t => t.Browser.Url).Where(u => !string.IsNullOrEmpty(u)).ToList();

    private static async Task ClearHttpCacheAsync(IEngine engine)
    {
        // The response cache is keyed by URL. Without this, a restarted browser serves
        // yesterday's JSON off disk instead of asking the site again.
        try
        {
            await engine.Profiles.Default.HttpCache.Clear();
        }
        catch (Exception ex)
        {
            Telemetry.Warning(
                $"Could not clear the browser's HTTP cache ({ex.GetType().Name}: {ex.Message})",
                "Browser.ClearCache");
        }
    }

    /// <summary>
    /// Does nothing without an engine. Navigate works on Browser, which is the new tab because
    /// AttachTab has just selected it.
    /// </summary>
    private void CreateTab(string? url = null)
    {
        if (engine == null) return;
        AttachTab(engine.CreateBrowser());
        if (url != null) Navigate(url);
    }

    /// Adopts a browser as a tab — used for new tabs and for popups a page opens.
    private BrowserTab AttachTab(IBrowser tabBrowser)
    {
        // MyHeritage and some other sites check the browser against a brand list;
        // "Chromium" in the user-agent is not on it, so the site sometimes refused to
        // proceed. Sent as Chrome from the first request.
        PresentAsChrome(tabBrowser);

        // Window popups must be handled or the engine ignores them and a site that opens
        // its login or a files page in a popup just sits there. Popups become tabs.
        tabBrowser.CreatePopupHandler = new Handler<CreatePopupParameters, CreatePopupResponse>(_ => CreatePopupResponse.Create());
        // The popup browser is adopted on the UI thread because AttachTab adds controls and
        // changes the tab list.
        tabBrowser.OpenPopupHandler = new Handler<OpenPopupParameters>(p =>
            Dispatcher.UIThread.Post(() => AttachTab(p.PopupBrowser)));

        // Each tab has its own view inside BrowserHost. SelectTab shows one view at a time by
        // toggling visibility rather than swapping views in and out.
        var tabView = new BrowserView();
        tabView.InitializeFrom(tabBrowser);

        var tab = new BrowserTab(tabBrowser, tabView);

        // Handlers are kept in locals so DetachEvents can unsubscribe exactly these delegates.
        EventHandler<TitleChangedEventArgs> onTitleChanged = (_, e) =>
            Dispatcher.UIThread.Post(() => tab.Title = e.Title);
        EventHandler<NavigationFinishedEventArgs> onNavigationFinished = (_, _) =>
            Dispatcher.UIThread.Post(() =>
            {
                // Background tabs finishing a load do not overwrite the address bar.
                if (activeTab == tab) AddressBox.Text = tabBrowser.Url;
            });
        tabBrowser.TitleChanged += onTitleChanged;
        tabBrowser.Navigation.NavigationFinished += onNavigationFinished;
        tab.DetachEvents = () =>
        {
            tabBrowser.TitleChanged -= onTitleChanged;
            tabBrowser.Navigation.NavigationFinished -= onNavigationFinished;
        };

        tabs.Add(tab);
        BrowserHost.Children.Add(tabView);
        // Every new tab, popups included, becomes the active tab.
        SelectTab(tab);
        return tab;
    }

    /// <summary>
    /// Sets IsActive for the tab strip and view visibility for the content area, then shows the
    /// chosen tab's URL.
    /// </summary>
    private void SelectTab(BrowserTab tab)
    {
        activeTab = tab;
        foreach (var t in tabs)
        {
            t.IsActive = t == tab;
            t.View.IsVisible = t == tab;
        }

        AddressBox.Text = tab.Browser.Url;
    }

    /// <summary>
    /// A tab not in the list, for example after a second click on its close button, is ignored.
    /// </summary>
    private void CloseTab(BrowserTab tab)
    {
        var index = tabs.IndexOf(tab);
        if (index < 0) return;

        tabs.RemoveAt(index);
        BrowserHost.Children.Remove(tab.View);
        tab.DetachEvents?.Invoke();
        tab.Browser.Dispose();

        // The window always keeps at least one tab, so closing the last one opens the default
        // page.
        if (tabs.Count == 0)
        {
            CreateTab(DefaultUrl);
            return;
        }

        // Example: closing the active tab at index 2 of three selects Min(2, 1) = 1, the tab now
        // at the end. Closing a background tab leaves the selection unchanged.
        if (activeTab == tab) SelectTab(tabs[Math.Min(index, tabs.Count - 1)]);
    }

    private void SettingsResetDismiss_Click(object? sender, RoutedEventArgs e) =>
        SettingsResetBanner.IsVisible = false;

    /// <summary>
    /// Hides the banner, then runs the same path as the settings button, including a pipeline
    /// rebuild or browser restart.
    /// </summary>
    private void SettingsResetOpen_Click(object? sender, RoutedEventArgs e)
    {
        SettingsResetBanner.IsVisible = false;
        SettingsButton_Click(sender, e);
    }

    private void NewTabButton_Click(object? sender, RoutedEventArgs e) => CreateTab(DefaultUrl);

    private void Tab_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Each tab strip item's DataContext is its BrowserTab.
        if ((sender as Control)?.DataContext is BrowserTab tab) SelectTab(tab);
    }

    private void TabClose_Click(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is BrowserTab tab) CloseTab(tab);
    }

    /// Chromium's user-agent says "Chromium" where Chrome says "Google Chrome", and
    /// UserAgentMetadata carries the same difference as structured client hints. Sites
    /// that allow-list browsers (MyHeritage among them) check those brand names rather
    /// than the raw string, so both are changed to present the browser as Chrome.
    private void PresentAsChrome(IBrowser browser)
    {
        try
        {
            // Only the user-agent string changes; the engine version inside it stays the same.
            browser.UserAgent = browser.UserAgent.Replace("Chromium", "Chrome");

            // The builder starts from the browser's existing metadata, so the Chrome brand is
            // added next to the existing entries rather than replacing them.
            var metadata = new UserAgentMetadata.Builder(browser.UserAgentMetadata);
            AddChromeBrand(metadata.BrandVersionList);
            AddChromeBrand(metadata.BrandFullVersionList);
            browser.UserAgentMetadata = metadata.Build();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not set Chrome user agent: " + ex.Message;
        }
    }

    /// Adds a "Google Chrome" brand unless one is listed, taking the version of the
    /// Chromium entry, else of the first entry, else "150".
    private static void AddChromeBrand(IList<UserAgentBrandVersion> brands)
    {
        // Example: entries "Chromium" 120 and a filler brand 8 give an added "Google Chrome" 120.
        // An empty list gives "150". A list already naming Google Chrome is left as it is.
        if (brands.Any(b => b.Brand == "Google Chrome")) return;

        var version = brands.FirstOrDefault(b => b.Brand.Contains("Chromium"))?.Version
                      ?? brands.FirstOrDefault()?.Version
                      ?? "150";
        brands.Add(new UserAgentBrandVersion.Builder { Brand = "Google Chrome", Version = version }.Build());
    }

    /// Parsers keep per-site state, so there is one per type rather than one per capture.
    private IVendorParser Parser<T>() where T : IVendorParser, new() =>
        vendorParsers.TryGetValue(typeof(T), out var parser) ? parser : vendorParsers[typeof(T)] = new T();

    /// <summary>
    /// Runs at start-up, after each restart, and after settings are saved with an unchanged
    /// database. Each call builds a new registry and pipeline from the enabled vendors and replaces
    /// the pipeline field, so the old pipeline stops receiving captures.
    /// </summary>
    private async Task InitCapturePipelineAsync()
    {
        var parsers = new List<IVendorParser>();
        if (settings.EnableMyHeritage) parsers.Add(Parser<MyHeritageParser>());
        if (settings.Enable23andMe) parsers.Add(Parser<TwentyThreeAndMeParser>());
        if (settings.EnableFtdna) parsers.Add(Parser<FtdnaParser>());
        if (settings.EnableAncestry) parsers.Add(Parser<AncestryParser>());
        if (settings.EnableGedMatch) parsers.Add(Parser<GedMatchParser>());
        if (settings.EnableGenomelink) parsers.Add(Parser<GenomelinkParser>());
        if (settings.EnableLivingDna) parsers.Add(Parser<LivingDnaParser>());
        var registry = new VendorParserRegistry(parsers);
        registry.ParseFailed += (_, e) =>
        {
            // Telemetry and the status line get EndpointShape.Of of the URL, not the URL itself.
            var endpointKind = EndpointShape.Of(e.Url);
            Telemetry.ParseFailed(e.Vendor, endpointKind, e.Message);
            Dispatcher.UIThread.Post(() => StatusText.Text = $"Parse failed: {endpointKind} — {e.Message}");
        };
        registry.RowsDropped += (_, report) =>
        {
            Telemetry.RowsDropped(report);
            // Make the loss visible, but only when it was total — a single empty section
            // on a big page is not worth a banner.
            if (report.AllDropped)
                Dispatcher.UIThread.Post(() => StatusText.Text =
                    $"{report.Vendor}: none of the {report.Seen} rows on this page could be read — " +
                    "the site may have changed. Nothing was saved from it.");
        };
        // The pipeline is given a function rather than a value, so it reads the active tab's URL
        // at the moment it asks.
        pipeline = new CapturePipeline(registry, () => Browser?.Url);
        pipeline.Recognized += (_, capture) => Dispatcher.UIThread.Post(() => AddRecognized(capture));
        // Only lock errors reach the status line here; other write failures are not shown by this
        // handler.
        pipeline.WriteFailed += (_, result) =>
        {
            if (DatabaseLock.IsLockError(result.Error) && writer != null)
                StatusText.Text = DatabaseLock.WriteMessage($"{result.Capture.Vendor} {result.Capture.EndpointKind}", writer.DbPath);
        };

        if (captureService != null)
        {
            // A capture-dump session also wants the site's own pages, not just its data API.
            var dumping = CaptureDump.FromEnvironment() != null;
            // Replaced on every rebuild so the predicate follows the new registry's enabled
            // vendors.
            captureService.ForceCaptureUrl =
                url => registry.IsVendorUrl(url) || (dumping && CaptureDump.IsPageOrApi(url));
        }

        // The previous writer is closed before a new one opens. If database writing is now turned
        // off, writer stays null and the new pipeline has no Writer.
        if (writer != null)
        {
            await writer.DisposeAsync();
            writer = null;
        }

        if (settings.WriteToDnaGedcom)
        {
            // Re-armed per pipeline so a force-close on the new database isn't shadowed by the
            // flag left set against the one this restart just replaced.
            AppInsightsLogger.ResetDatabaseFatalTracking();
            // Database-fatal reports are shown on the status line through the UI thread.
            AppInsightsLogger.OnDatabaseFatal = reason => Dispatcher.UIThread.Post(() =>
                StatusText.Text = "AlnoTro database problem — captures may not be saved: " + reason);
            // The pipeline is passed in so that any retry stays tied to the pipeline that asked
            // for it.
            await OpenWriterAsync(pipeline);
        }
    }

    /// Opens the database for the given pipeline, retrying while it is locked, so a lock
    /// held for a while must not be the end of writing.
    private async Task OpenWriterAsync(CapturePipeline forPipeline)
    {
        // Cancels any pending retry, so only one retry chain is ever running.
        writerRetry?.Stop();
        writerRetry = null;

        // A fresh writer is made on each attempt; one that fails is not kept.
        var newWriter = new AlnoTroWriter(settings.DnaGedcomDbFolder, settings.DnaGedcomDbName);
        try
        {
            await newWriter.InitAsync();
        }
        catch (Exception ex)
        {
            // Errors other than locks are reported and not retried. Writing stays off until the
            // next pipeline rebuild.
            if (!DatabaseLock.IsLockError(ex.Message))
            {
                Telemetry.Error(ex, "Could not open AlnoTro DB: " + ex.Message, "Writer.Init");
                StatusText.Text = "Could not open AlnoTro DB: " + ex.Message;
            }
            else
            {
                // Only for the start of a run of failures — one per retry would flood telemetry.
                if (!writerLockReported)
                {
                    Telemetry.Error(ex, "Could not open AlnoTro DB: " + ex.Message, "Writer.Init");
                    writerLockReported = true;
                }

                StatusText.Text = DatabaseLock.OpenMessage(newWriter.DbPath);

                // Acts as a one-shot timer: the tick stops it, and a further failure creates a new
                // timer.
                writerRetry = new DispatcherTimer { Interval = WriterRetryInterval };
                writerRetry.Tick += async (_, _) =>
                {
                    writerRetry?.Stop();
                    // A settings restart may have replaced the pipeline meanwhile, and a
                    // writer that won the lock during that window must not be orphaned.
                    if (pipeline == forPipeline && writer == null) await OpenWriterAsync(forPipeline);
                };
                writerRetry.Start();
            }

            return;
        }

        // Re-arms reporting so the next run of lock failures is sent to telemetry again.
        writerLockReported = false;
        // WriteCompleted is wired to this pipeline before the writer is handed to it.
        newWriter.WriteCompleted += forPipeline.OnWriteCompleted;
        forPipeline.Writer = newWriter;
        writer = newWriter;
        StatusText.Text = $"AlnoTro DB: {newWriter.DbPath}";
    }

    private void AddRecognized(RecognizedCapture capture)
    {
        // Newest first, matching the raw capture list.
        recognized.Insert(0, capture);
        var endpoint = $"{capture.Vendor} {capture.EndpointKind}";
        // Example: two "X matches" captures with 50 and 30 rows give "X matches: 80".
        vendorCounts[endpoint] = vendorCounts.GetValueOrDefault(endpoint) + capture.RowCount;
        RecognizedSummaryText.Text = string.Join("  ·  ",
            vendorCounts.OrderBy(p => p.Key).Select(p => $"{p.Key}: {p.Value}"));
    }

    private async void BatchButton_Click(object? sender, RoutedEventArgs e)
    {
        // Click again while it's running to stop.
        if (batchCts != null)
        {
            batchCts.Cancel();
            return;
        }

        var window = new BatchWindow(settings);
        await window.ShowDialog(this);
        // Urls stays null when the dialog is cancelled or closed without a valid start.
        if (window.Urls is { Count: > 0 } urls)
            await RunBatchAsync(urls, window.WaitSeconds);
    }

    /// Drives the active tab through each URL in turn, waiting on each one so the browser
    /// has time to fetch its JSON before moving on — without this the captures overlap.
    private async Task RunBatchAsync(IReadOnlyList<string> urls, int waitSeconds)
    {
        // The run stays on the tab that was active when it started; switching tabs does not move
        // it.
        var batchTab = activeTab;
        if (batchTab == null) return;
        // Kept both locally and in the field. The finally block then disposes this run's source
        // even if the field is cleared elsewhere.
        var cts = batchCts = new CancellationTokenSource();
        var token = cts.Token;

        try
        {
            for (var i = 0; i < urls.Count && !token.IsCancellationRequested; i++)
            {
                // Closing the run's tab ends it; the finally block still resets the button.
                if (!tabs.Contains(batchTab))
                {
                    StatusText.Text = "URL list stopped — its tab was closed.";
                    return;
                }

                var url = urls[i];
                BatchButton.Content = $"Stop ({i + 1}/{urls.Count})";
                if (activeTab == batchTab) AddressBox.Text = url;
                StatusText.Text = $"URL list {i + 1}/{urls.Count}: loading {url}…";

                try
                {
                    // Each page gets at most 60 seconds to load. The ContinueWith observes a
                    // faulted navigation so its exception is not left unobserved.
                    var navigation = batchTab.Browser.Navigation.LoadUrl(url);
                    _ = navigation.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                    // WhenAny returns the cancelled delay without throwing, so a stop request is
                    // picked up by the check after this try block.
                    await Task.WhenAny(navigation, Task.Delay(TimeSpan.FromSeconds(60), token));
                }
                catch (Exception)
                {
                    // Reached when LoadUrl itself throws. The run still waits the capture time and
                    // goes on to the next URL.
                    StatusText.Text = $"URL list {i + 1}/{urls.Count}: failed to load {url} — moving on.";
                }

                if (token.IsCancellationRequested) break;

                StatusText.Text = $"URL list {i + 1}/{urls.Count}: capturing {url} for {waitSeconds}s…";
                // The wait is what lets each page's JSON arrive before the next load. Cancelling
                // it ends the loop.
                try { await Task.Delay(TimeSpan.FromSeconds(waitSeconds), token); }
                catch (OperationCanceledException) { break; }
            }

            // Example: a finished one-URL list reads "visited 1 page".
            StatusText.Text = token.IsCancellationRequested
                ? "URL list stopped."
                : $"URL list finished — visited {urls.Count} page{(urls.Count == 1 ? "" : "s")}.";
        }
        finally
        {
            cts.Dispose();
            batchCts = null;
            BatchButton.Content = "URL List…";
        }
    }

    private async void GdatSyncButton_Click(object? sender, RoutedEventArgs e)
    {
        // With no open writer, the path comes from settings, so the sync window still gets the
        // configured database.
        var dbPath = writer?.DbPath ?? Path.Combine(settings.DnaGedcomDbFolder, settings.DnaGedcomDbName);
        await new GdatSyncWindow(settings, dbPath).ShowDialog(this);
    }

    private async void SettingsButton_Click(object? sender, RoutedEventArgs e)
    {
        // Settings are edited in place, so the path is recorded before the dialog to compare it
        // afterwards.
        var databaseBefore = Path.Combine(settings.DnaGedcomDbFolder, settings.DnaGedcomDbName);
        var window = new SettingsWindow(settings);
        await window.ShowDialog(this);
        if (!window.Saved) return;

        var databaseAfter = Path.Combine(settings.DnaGedcomDbFolder, settings.DnaGedcomDbName);
        // With the same database, or no engine, only the pipeline is rebuilt. A different database
        // restarts the browser so every page is fetched again for it.
        if (engine == null || SettingsWindow.SamePath(databaseBefore, databaseAfter))
        {
            await InitCapturePipelineAsync();
            return;
        }

        await RestartBrowserAsync();
    }

    private void StartPeriodicChecks()
    {
        // One hourly timer runs both the daily version log and the update check.
        periodicTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(1) };
        periodicTimer.Tick += (_, _) =>
        {
            // A session left open across midnight still counts the new day.
            AppInsightsLogger.LogDailyVersionIfNeeded();

            // The update check is rate-limited by RecheckInterval. The hourly tick only decides
            // whether that interval has passed.
            if (DateTime.Now - lastUpdateCheck < UpdateChecker.RecheckInterval) return;
            lastUpdateCheck = DateTime.Now;
            _ = OfferUpdateIfAvailableAsync();
        };
        periodicTimer.Start();
    }

    private async Task OfferUpdateIfAvailableAsync()
    {
        // No update found means nothing changes; the button stays hidden.
        if (await UpdateChecker.CheckAsync() is not { } update) return;
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            updateUrl = update.DownloadUrl;
            UpdateButton.Content = $"Update to {update.Version}";
            UpdateButton.IsVisible = true;
        });
    }

    private async Task InitAccountAsync()
    {
        try
        {
            // A restored session, or the user's choice to skip login, means no dialog is shown.
            if (await account.RestoreAsync() || settings.SkipLogin) return;
            await ShowLoginAsync(askedAtStartup: true);
        }
        catch (Exception ex)
        {
            // This runs from a fire-and-forget; an exception here is unobserved.
            Telemetry.Error(ex, "Account start-up failed: " + ex.Message, "Account.Init");
        }
    }

    private async Task ShowLoginAsync(bool askedAtStartup)
    {
        var window = new LoginWindow(account, settings, askedAtStartup)
        {
            // Links in the sign-in window open as tabs.
            OpenUrl = OpenInTab,
        };
        // The dialog's result is not used; sign-in changes reach the UI through account.Changed.
        await window.ShowDialog<bool>(this);
    }

    private void RefreshAccountUi()
    {
        var user = account.Current;
        AccountButton.Content = user?.Username ?? "AlnoTro account";
        AccountStatusItem.Header = user == null ? "Not signed in" : $"{user.Username} — {user.LevelDisplay}";
        SignInItem.IsVisible = user == null;
        SignOutItem.IsVisible = user != null;
        UpgradeAccountButton.IsVisible = user?.CanUpgrade == true;
        UpgradeItem.Header = user?.IsPaid == true ? "Upgrade subscription…" : "Subscribe…";
        // Also visible when signed out, since CanUpgrade is then null rather than false.
        UpgradeItem.IsVisible = user?.CanUpgrade != false;
        // Hidden here and shown again only when ShowSubscriptionDetailsAsync returns details.
        AccountDetailsItem.IsVisible = false;
        PolicyBanner.IsVisible = account.NeedsPolicyAcceptance;

        // The one account fact only alnotro.com knows: when the paid period ends.
        if (user?.IsPaid == true) _ = ShowSubscriptionDetailsAsync();
    }

    private async Task ShowSubscriptionDetailsAsync()
    {
        var details = await account.GetSubscriptionDetailsAsync();
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            AccountDetailsItem.Header = details;
            // Current is checked again because the user may have signed out while the details were
            // loading.
            AccountDetailsItem.IsVisible = details != null && account.Current != null;
        });
    }

    private async void SignInItem_Click(object? sender, RoutedEventArgs e) =>
        await ShowLoginAsync(askedAtStartup: false);

    private void SignOutItem_Click(object? sender, RoutedEventArgs e)
    {
        account.SignOut();
        StatusText.Text = "Signed out of AlnoTro";
    }

    private void UpgradeAccountButton_Click(object? sender, RoutedEventArgs e)
    {
        // Aggregate only — the account level, no identity in it.
        Telemetry.Info("Upgrade opened (level " + (account.Current?.Level ?? "signed out") + ")",
            "Account.Upgrade");
        OpenInTab("https://www.alnotro.com/subscribe.html");
    }

    private async void AcceptPolicy_Click(object? sender, RoutedEventArgs e)
    {
        // Disabled during the request so a second click cannot send it twice.
        AcceptPolicyButton.IsEnabled = false;
        if (!await account.AcceptPolicyAsync())
            StatusText.Text = "Couldn't record your acceptance — try again, or accept on www.alnotro.com.";
        AcceptPolicyButton.IsEnabled = true;
    }

    private void PolicyChanges_Click(object? sender, RoutedEventArgs e) =>
        OpenInTab("https://www.alnotro.com/privacy.html#what-changed");

    private void ManageAccountItem_Click(object? sender, RoutedEventArgs e) =>
        OpenInTab("https://www.alnotro.com/account.html");

    /// Opens the link as a new tab, or in the system browser while the engine is not up.
    private void OpenInTab(string url)
    {
        if (engine != null)
            CreateTab(url);
        else
        {
            // Engine not up yet (can happen very early in start-up): fall back to the
            // browser rather than losing the link.
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                StatusText.Text = $"Open {url} in your browser ({ex.Message})";
            }
        }
    }

    private void UpdateButton_Click(object? sender, RoutedEventArgs e)
    {
        // updateUrl is set only after an update was found, which is also when the button becomes
        // visible.
        if (updateUrl != null) Process.Start(new ProcessStartInfo(updateUrl) { UseShellExecute = true });
    }

    /// <summary>
    /// The environment variable wins over the file; the placeholder text in the file counts as no
    /// key. Returning null passes no key to the engine options.
    /// </summary>
    private static string? ResolveLicenseKey()
    {
        // 1. Environment variable (useful for CI / scripted launches)
        var fromEnv = Environment.GetEnvironmentVariable("DOTNETBROWSER_LICENSE");
        if (!string.IsNullOrWhiteSpace(fromEnv)) return fromEnv.Trim();

        // 2. Local license file next to the app
        var path = Path.Combine(AppContext.BaseDirectory, "dotnetbrowser.license");
        if (File.Exists(path))
        {
            var key = File.ReadAllText(path).Trim();
            if (!string.IsNullOrWhiteSpace(key) && key != "PASTE_YOUR_KEY_HERE")
                return key;
        }

        return null;
    }

    private void AddCapture(JsonCapture capture)
    {
        captures.Insert(0, capture);
        CaptureCountText.Text = $"JSON captures ({captures.Count})";
    }

    private void ToggleCapturePanel()
    {
        capturePanelVisible = !capturePanelVisible;
        CapturePanel.IsVisible = capturePanelVisible;
        PanelSplitter.IsVisible = capturePanelVisible;
        // Column 1 is the 4-pixel splitter and column 2 the panel at 2* width; both collapse to 0
        // when hidden.
        ContentGrid.ColumnDefinitions[1].Width = new GridLength(capturePanelVisible ? 4 : 0);
        ContentGrid.ColumnDefinitions[2].Width = capturePanelVisible ? new GridLength(2, GridUnitType.Star) : new GridLength(0);
    }

    private void BrandTitle_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var now = DateTime.UtcNow;
        // Example: five clicks, each within 800 ms of the one before, toggle the panel. A longer
        // pause starts the count again at 1.
        brandClickCount = now - lastBrandClick <= TimeSpan.FromMilliseconds(800) ? brandClickCount + 1 : 1;
        lastBrandClick = now;
        if (brandClickCount >= 5)
        {
            brandClickCount = 0;
            ToggleCapturePanel();
        }
    }

    private void Navigate(string input)
    {
        // Typing this command toggles the capture panel without navigating, and the address bar
        // goes back to the current URL.
        if (string.Equals(input.Trim(), "dg:json", StringComparison.OrdinalIgnoreCase))
        {
            AddressBox.Text = Browser?.Url ?? "";
            ToggleCapturePanel();
            return;
        }

        var browser = Browser;
        if (browser == null || string.IsNullOrWhiteSpace(input)) return;

        var url = input.Trim();
        // Any input without a scheme is treated as an https address.
        if (!url.Contains("://")) url = "https://" + url;

        AddressBox.Text = url;
        StatusText.Text = $"Loading {url}…";

        // When the load finishes, the address and status update only if this browser is still the
        // active tab.
        browser.Navigation.LoadUrl(url).ContinueWith(_ => Dispatcher.UIThread.Post(() =>
        {
            if (activeTab?.Browser == browser)
            {
                AddressBox.Text = browser.Url;
                StatusText.Text = ReadyText;
            }
        }));
    }

    private void AddressBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) Navigate(AddressBox.Text ?? "");
    }

    private void GoButton_Click(object? sender, RoutedEventArgs e) => Navigate(AddressBox.Text ?? "");
    private void BackButton_Click(object? sender, RoutedEventArgs e) { Browser?.Navigation.GoBack(); SyncAddressBarSoon(); }
    private void ForwardButton_Click(object? sender, RoutedEventArgs e) { Browser?.Navigation.GoForward(); SyncAddressBarSoon(); }
    private void ReloadButton_Click(object? sender, RoutedEventArgs e) => Browser?.Navigation.Reload();

    /// <summary>
    /// Reads the URL 500 ms after back or forward. NavigationFinished also updates the box later.
    /// </summary>
    private void SyncAddressBarSoon() =>
        DispatcherTimer.RunOnce(() => { if (Browser != null) AddressBox.Text = Browser.Url; }, TimeSpan.FromMilliseconds(500));

    private void ClearButton_Click(object? sender, RoutedEventArgs e)
    {
        // Clears only the raw capture list; recognized captures and their totals stay.
        captures.Clear();
        CaptureCountText.Text = "JSON captures (0)";
        BodyView.Text = "";
    }

    private void PauseToggle_IsCheckedChanged(object? sender, RoutedEventArgs e)
    {
        // Does nothing before the engine starts, so a toggle made then does not affect the capture
        // service.
        if (captureService != null) captureService.IsPaused = PauseToggle.IsChecked == true;
    }

    private void CaptureList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (CaptureList.SelectedItem is JsonCapture capture)
            BodyView.Text = PrettyPrint(capture.Body);
    }

    private async void CopyButton_Click(object? sender, RoutedEventArgs e)
    {
        if (CaptureList.SelectedItem is not JsonCapture capture)
        {
            StatusText.Text = "Select a capture in the list first.";
            return;
        }

        var text = $"URL: {capture.Url}\n{capture.Method} {capture.StatusCode} · {capture.SizeDisplay}" +
                   (capture.IsTruncated ? " (truncated)" : "") + "\n\n" + PrettyPrint(capture.Body);
        await CopyToClipboardAsync(text, "Copied capture (URL + body).");
    }

    private async void CopyBodyButton_Click(object? sender, RoutedEventArgs e)
    {
        if (CaptureList.SelectedItem is not JsonCapture capture)
        {
            StatusText.Text = "Select a capture in the list first.";
            return;
        }

        await CopyToClipboardAsync(PrettyPrint(capture.Body), "Copied JSON body.");
    }

    private async Task CopyToClipboardAsync(string text, string successMessage)
    {
        try
        {
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard == null)
            {
                StatusText.Text = "Clipboard unavailable.";
                return;
            }

            await clipboard.SetTextAsync(text);
            StatusText.Text = successMessage;
        }
        catch (Exception ex)
        {
            StatusText.Text = "Copy failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Bodies that are not valid JSON, such as truncated ones, are shown as they are.
    /// </summary>
    private static string PrettyPrint(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return JsonSerializer.Serialize(doc.RootElement, new JsonSerializerOptions { WriteIndented = true });
        }
        catch (JsonException)
        {
            return body;
        }
    }

    private async void Window_Closed(object? sender, EventArgs e)
    {
        periodicTimer?.Stop();
        batchCts?.Cancel();
        // Tabs are saved only when an engine exists. A failed start therefore does not overwrite
        // the saved session with an empty list.
        if (engine != null)
        {
            // The next start opens the same tabs again.
            settings.OpenTabs = OpenTabUrls();
            settings.Save();
        }
        captureService?.Dispose();
        foreach (var tab in tabs) tab.Browser.Dispose();
        engine?.Dispose();

        // The writer is closed after the engine, so no further captures reach it during shutdown.
        if (writer != null) await writer.DisposeAsync();

        // Gives telemetry queued during the session a chance to be sent before exit.
        Telemetry.Flush(TimeSpan.FromSeconds(5));
    }
}
