/*
 * Drives JsonCaptureService through a hand-raised INetwork to check what it captures, then follows
 * one capture through CapturePipeline and AlnoTroWriter into a database row. TestNetwork raises
 * the started, bytes and completed events of one response in that order. Capture wires a fresh
 * service whose CaptureCompleted event adds to a list. The remaining tests check the dump file,
 * the clearing of a browser profile's site stores, and the wording DatabaseLock uses for lock
 * errors.
 */
using System.Text;
using AlleTo;
using Avalonia.Headless.XUnit;
using DotNetBrowser.Handlers;
using DotNetBrowser.Net;
using DotNetBrowser.Net.Events;
using DotNetBrowser.Net.Handlers;
using TalleRix.Models;
using TalleRix.Services;
using Tests.CyraRix;

namespace Tests.TalleRix;

/// <summary>A browser network that the test raises the events of.</summary>
sealed class TestNetwork : INetwork
{
    /// <summary>
    /// Raised only from Respond, synchronously, so a capture is in the list as soon as Respond
    /// returns.
    /// </summary>
    public event EventHandler<ResponseStartedEventArgs> ResponseStarted;
    public event EventHandler<ResponseBytesReceivedEventArgs> ResponseBytesReceived;
    public event EventHandler<RequestCompletedEventArgs> RequestCompleted;
    public event EventHandler<RequestDestroyedEventArgs> RequestDestroyed;
    public Handler<SendUploadDataParameters, SendUploadDataResponse> SendUploadDataHandler { get; set; }

    /// <summary>One whole response, in the order the engine reports it.</summary>
    public void Respond(string url, string body, string mime = "application/json", int status = 200)
    {
        // All three events share this one request object, so a handler can tie the bytes and the
        // completion to the start.
        var request = new UrlRequest(url, "GET");
        ResponseStarted?.Invoke(this, new ResponseStartedEventArgs(request, status));
        ResponseBytesReceived?.Invoke(this, new ResponseBytesReceivedEventArgs(request, Encoding.UTF8.GetBytes(body), new MimeType(mime)));
        RequestCompleted?.Invoke(this, new RequestCompletedEventArgs(request, status));
    }
}

public class CaptureTests
{
    static (TestNetwork, JsonCaptureService, List<JsonCapture>) Capture()
    {
        var network = new TestNetwork();
        var service = new JsonCaptureService(network);
        var captured = new List<JsonCapture>();
        // Subscribed before any Respond call, since events raised earlier would reach no handler.
        service.CaptureCompleted += (_, c) => captured.Add(c);
        return (network, service, captured);
    }

    /// <summary>
    /// Runs on the headless Avalonia dispatcher, whose queued jobs are run below.
    /// </summary>
    [AvaloniaFact]
    public async Task A_vendor_response_ends_as_rows_and_a_recognized_entry()
    {
        using var dir = new TempDir();
        var (network, service, _) = Capture();
        var pipeline = new CapturePipeline(Samples.Registry(), () => null);
        var recognized = new List<RecognizedCapture>();
        pipeline.Recognized += (_, r) => recognized.Add(r);
        // The pipeline is fed from the service's event and the writer's completion is routed back
        // to it, so one capture travels from service to pipeline to writer and back.
        service.CaptureCompleted += (_, c) => pipeline.OnCapture(c);
        var writer = new AlnoTroWriter(dir.Path, "client.db");
        await writer.InitAsync();
        writer.WriteCompleted += pipeline.OnWriteCompleted;
        pipeline.Writer = writer;

        var sample = Samples.LivingDna[1];
        network.Respond(sample.Url, sample.Body);
        // This second response matches no vendor and yields no recognized entry.
        network.Respond("https://www.example.com/api/other", "{}");

        var entry = Assert.Single(recognized);
        // The second LivingDNA sample is recognized as a match list with two rows.
        Assert.Equal(("LivingDNA", "MatchList", 2), (entry.Vendor, entry.EndpointKind, entry.RowCount));
        // Awaited before the checks, and RunJobs runs the dispatcher jobs queued meanwhile, so
        // both the status and the row are read after the write.
        await writer.DisposeAsync();
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.Equal("written (2)", entry.WriteStatus);
        Assert.Equal(1L, dir.Count("client.db", "LivingDNA_Matches", "matchBarcode = 'BC2'"));
    }

    [Fact]
    public void Only_JSON_or_forced_responses_are_captured_and_nothing_while_paused()
    {
        var (network, service, captured) = Capture();
        // An HTML response is not captured until ForceCaptureUrl accepts its URL.
        network.Respond("https://a.example/page", "<html/>", "text/html");
        Assert.Empty(captured);

        service.ForceCaptureUrl = url => url.Contains("/forced");
        network.Respond("https://a.example/forced", "<html/>", "text/html");
        Assert.Equal(("https://a.example/forced", "<html/>", 200), (captured[0].Url, captured[0].Body, captured[0].StatusCode));

        // While paused, even a JSON response is dropped, so the list still has one entry.
        service.IsPaused = true;
        network.Respond("https://a.example/data", "{}");
        Assert.Single(captured);
    }

    [Fact]
    public void A_body_at_the_cap_is_marked_truncated()
    {
        var (network, _, captured) = Capture();
        network.Respond("https://a.example/small", "{}");
        // 20 × 1024 × 1024 = 20,971,520 characters, which must be marked truncated while the
        // two-character body is not.
        network.Respond("https://a.example/big", new string('x', 20 * 1024 * 1024));
        Assert.Equal((false, true), (captured[0].IsTruncated, captured[1].IsTruncated));
    }

    [Fact]
    public void CaptureDump_writes_a_capture_to_the_folder_the_variable_names()
    {
        using var dir = new TempDir();
        // FromEnvironment reads the folder from this variable; it is cleared in finally so later
        // tests do not dump.
        Environment.SetEnvironmentVariable("TALLERIX_DUMP_CAPTURES", dir.Path);
        try
        {
            CaptureDump.FromEnvironment()!.Write(new JsonCapture(DateTime.Now, "https://genomelink.io/dna-match/api/match/12345",
                "GET", 200, 2, "{}", false, null, null));
        }
        finally
        {
            Environment.SetEnvironmentVariable("TALLERIX_DUMP_CAPTURES", null);
        }
        var file = Assert.Single(Directory.GetFiles(dir.Path));
        // The file name is built from the host and path, with slashes turned into underscores and
        // the numeric segment 12345 replaced; the body follows a newline at the end of the file.
        Assert.Contains("genomelink.io_dna-match_api_match__n_", Path.GetFileName(file));
        Assert.EndsWith("\n{}", File.ReadAllText(file));
    }

    [Fact]
    public void BrowserProfileCache_clears_the_site_stores_only_of_a_profile_not_in_use()
    {
        using var dir = new TempDir();
        Directory.CreateDirectory(dir.File("Default/IndexedDB"));
        Directory.CreateDirectory(dir.File("Default/Cookies"));
        // A SingletonLock link whose target ends in this process's id marks the profile as in use,
        // so nothing is cleared.
        File.CreateSymbolicLink(dir.File("SingletonLock"), "host-" + Environment.ProcessId);

        Assert.Empty(BrowserProfileCache.ClearSiteStores(dir.Path));
        Assert.True(Directory.Exists(dir.File("Default/IndexedDB")));

        File.Delete(dir.File("SingletonLock"));
        // With the lock gone, only IndexedDB is cleared and named in the result; Cookies stays.
        Assert.Equal(new[] { "IndexedDB" }, BrowserProfileCache.ClearSiteStores(dir.Path));
        Assert.False(Directory.Exists(dir.File("Default/IndexedDB")));
        Assert.True(Directory.Exists(dir.File("Default/Cookies")));
    }

    [Fact]
    public void DatabaseLock_words_a_locked_and_a_synced_folder_database()
    {
        // Both the writer's DATABASE_LOCKED form and the SQLite error 5 text count as lock errors;
        // other I/O errors do not.
        Assert.True(DatabaseLock.IsLockError("DATABASE_LOCKED|kits|/x/client.db|Database Locked"));
        Assert.True(DatabaseLock.IsLockError("SQLite Error 5: 'database is locked'."));
        Assert.False(DatabaseLock.IsLockError("disk I/O error"));

        // A local path gets a message naming the file with no note about syncing; a path inside a
        // synced folder gets that note at the end.
        var local = DatabaseLock.OpenMessage("/home/ada/data/client.db");
        Assert.Contains("client.db", local);
        Assert.DoesNotContain("synced", local);
        Assert.EndsWith("The database is in a Dropbox folder, which can also lock it; a folder that is not synced is safer.",
            DatabaseLock.WriteMessage("Ancestry MatchList", "/home/ada/Dropbox/client.db"));
    }
}
