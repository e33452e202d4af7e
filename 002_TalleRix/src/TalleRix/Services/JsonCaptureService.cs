using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using DotNetBrowser.Handlers;
using DotNetBrowser.Net;
using DotNetBrowser.Net.Events;
using DotNetBrowser.Net.Handlers;

namespace TalleRix.Services;

/// <summary>
/// Buffers selected response bodies per UrlRequest from browser network events and reports each
/// completed one once through CaptureCompleted. Events may arrive on different threads, hence the
/// concurrent maps and per-body locks.
/// </summary>
public sealed class JsonCaptureService : IDisposable
{
    /// <summary>Bodies are not read past this size; one that reached it counts as truncated.</summary>
    private const int MaxBodyBytes = 20 * 1024 * 1024;

    public event EventHandler<Models.JsonCapture>? CaptureCompleted;

    /// <summary>When true, no response bodies are buffered or reported: responses still
    /// flow to the browser, they just are not handed on to anything.</summary>
    public bool IsPaused { get; set; }

    /// <summary>Answers whether a URL's traffic should be captured whatever its type.</summary>
    public Func<string, bool>? ForceCaptureUrl { get; set; }

    // The bodies of responses selected for capture, by request.
    private readonly ConcurrentDictionary<UrlRequest, MemoryStream> bodies = new();
    private readonly ConcurrentDictionary<UrlRequest, int> statusCodes = new();   // recorded at ResponseStarted so it can be reported later
    private readonly ConcurrentDictionary<UrlRequest, string> requestBodies = new();   // what was sent, for the requests whose URL is asked for
    private readonly ConcurrentDictionary<UrlRequest, byte> cutByPause = new();   // responses that lost bytes to a pause: never reported

    public JsonCaptureService(INetwork network)
    {
        this.network = network;
        network.ResponseStarted += OnResponseStarted;
        network.ResponseBytesReceived += OnResponseBytesReceived;
        network.RequestCompleted += OnRequestCompleted;
        network.RequestDestroyed += OnRequestDestroyed;
        // The handler always returns Continue, so keeping a request body never holds up or alters
        // the upload.
        network.SendUploadDataHandler = new Handler<SendUploadDataParameters, SendUploadDataResponse>(OnSendUploadData);
    }

    private readonly INetwork network;

    /// <summary>Longer request bodies are not kept.</summary>
    private const int MaxRequestBodyChars = 64 * 1024;

    /// <summary>Keeps the body of a request sent to a URL whose traffic is asked for.</summary>
    private SendUploadDataResponse OnSendUploadData(SendUploadDataParameters p)
    {
        try
        {
            if (!IsPaused && ForceCaptureUrl?.Invoke(p.UrlRequest.Url) == true)
            {
                string? text = p.UploadData switch
                {
                    TextData t => t.Data,
                    BytesData b => Encoding.UTF8.GetString(b.Data.ToArray()),
                    FormData f => string.Join("&", f.Data.Select(kv => kv.Key + "=" + kv.Value)),
                    _ => null,
                };

                // Empty bodies and those over 65,536 characters are not kept at all, not cut down.
                if (text is { Length: > 0 and <= MaxRequestBodyChars })
                    requestBodies[p.UrlRequest] = text;
            }
        }
        catch (Exception ex) when (ex is ObjectDisposedException or DotNetBrowser.Engine.ConnectionClosedException)
        {
            // The request or the browser is already gone; the upload goes on regardless.
        }

        return SendUploadDataResponse.Continue();
    }

    private static bool IsJsonMimeType(MimeType mime)
    {
        var value = mime?.Value;
        if (string.IsNullOrEmpty(value)) return false;
        return value.Equals("application/json", StringComparison.OrdinalIgnoreCase)
            || value.Equals("text/json", StringComparison.OrdinalIgnoreCase)
            || value.EndsWith("+json", StringComparison.OrdinalIgnoreCase);
    }

    private void OnResponseStarted(object? sender, ResponseStartedEventArgs e)
    {
        // The status is recorded here, while the request is alive, to be reported on completion.
        statusCodes[e.UrlRequest] = e.ResponseCode;
    }

    private void OnResponseBytesReceived(object? sender, ResponseBytesReceivedEventArgs e)
    {
        if (e.Data is not { Length: > 0 }) return;
        if (IsPaused)
        {
            // A pause mid-response marks the request for good. Bytes resuming after the pause
            // would otherwise be appended to a body with a gap in it.
            cutByPause[e.UrlRequest] = 0;
            return;
        }
        if (cutByPause.ContainsKey(e.UrlRequest)) return;

        // Only JSON responses, or those whose URL is asked for, are read into memory.
        if (!IsJsonMimeType(e.MimeType) && ForceCaptureUrl?.Invoke(e.UrlRequest.Url) != true) return;

        // GetOrAdd may build a spare stream under a race; only the stored one is ever written to.
        var body = bodies.GetOrAdd(e.UrlRequest, _ => new MemoryStream());
        // Bytes and completion can arrive on different threads, so every access to a body goes
        // through its lock.
        lock (body)
        {
            // Bytes arriving once the cap is reached are dropped.
            if (body.Length < MaxBodyBytes)
                body.Write(e.Data, 0, e.Data.Length);
        }
    }

    private void OnRequestCompleted(object? sender, RequestCompletedEventArgs e)
    {
        // These are removed first so they are cleared even for requests whose body was never
        // buffered.
        statusCodes.TryRemove(e.UrlRequest, out var status);
        requestBodies.TryRemove(e.UrlRequest, out var requestBody);
        var cut = cutByPause.TryRemove(e.UrlRequest, out _);

        // Absent when the response was not selected for capture.
        if (!bodies.TryRemove(e.UrlRequest, out var body)) return;

        byte[] data;
        lock (body)
        {
            data = body.ToArray();
            body.Dispose();
        }
        // A pause at completion also discards the body. Its bytes were already copied and the
        // stream released above.
        if (cut || IsPaused) return;

        // A body that reached the cap was cut short.
        var truncated = data.Length >= MaxBodyBytes;

        // A status of 0 means ResponseStarted was not seen for this request, so the completion's
        // code is used.
        var capture = new Models.JsonCapture(
            DateTime.Now, e.UrlRequest.Url, e.UrlRequest.Method,
            status != 0 ? status : e.ResponseCode,
            data.Length, Encoding.UTF8.GetString(data), truncated,
            GetOriginPageUrl(e.UrlRequest),
            requestBody);

        CaptureCompleted?.Invoke(this, capture);
    }

    /// <summary>
    /// The page the request was made from, or null when it cannot be read.
    /// </summary>
    private static string? GetOriginPageUrl(UrlRequest request)
    {
        try
        {
            return request.Browser?.Url;
        }
        catch (Exception ex) when (ex is ObjectDisposedException or DotNetBrowser.Engine.ConnectionClosedException)
        {
            return null;   // the request or the browser is already gone: there is no origin to read
        }
        catch (Exception ex)
        {
            // Other types that have no meaning here land in the same place, so say what arrived.
            if (reportedPageUrlFailures.TryAdd(ex.GetType().FullName ?? "unknown", 0))
                Telemetry.Warning($"Could not read the originating page of a capture ({ex.GetType().Name}: {ex.Message})",
                                  "Capture.PageUrl");
            return null;
        }
    }

    /// <summary>A request torn down without completing; whatever was kept for it is dropped.</summary>
    private void OnRequestDestroyed(object? sender, RequestDestroyedEventArgs e)
    {
        statusCodes.TryRemove(e.UrlRequest, out _);
        requestBodies.TryRemove(e.UrlRequest, out _);
        cutByPause.TryRemove(e.UrlRequest, out _);
        if (bodies.TryRemove(e.UrlRequest, out var body))
        {
            // The lock keeps disposal from racing a write still in progress on another thread.
            lock (body) body.Dispose();
        }
    }

    public void Dispose()
    {
        network.ResponseStarted -= OnResponseStarted;
        network.ResponseBytesReceived -= OnResponseBytesReceived;
        network.RequestCompleted -= OnRequestCompleted;
        network.SendUploadDataHandler = null;
        network.RequestDestroyed -= OnRequestDestroyed;

        // Streams are disposed after the handlers are detached, so no new bytes should reach them.
        foreach (var body in bodies.Values) body.Dispose();
        bodies.Clear();
        statusCodes.Clear();
        requestBodies.Clear();
        cutByPause.Clear();
    }

    // A failure reported once is a clue; reported on every request it is noise, so once per type.
    private static readonly ConcurrentDictionary<string, byte> reportedPageUrlFailures = new();
}
