using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Threading;
using TalleRix.Models;
using CyraRix;
using AlleTo;

namespace TalleRix.Services;

/// <summary>
/// Watches captured JSON for vendor genetic data, records it, and writes it to the DNAGedcom
/// database when that is enabled.
/// </summary>
/// <remarks>
/// A captured body is recognized (or not) on the calling thread, then its rows are queued for the
/// database writer on that thread too, so the order the browser produced the responses in is the
/// order the queue builds the database up in. Only the outcome of a write is posted to the UI
/// thread.
/// </remarks>
public sealed class CapturePipeline
{
    /// <summary>
    /// Entries exist only for captures handed to a writer. They are keyed by the ParsedCapture
    /// instance itself, so only the result for that same object can clear its entry.
    /// </summary>
    private readonly ConcurrentDictionary<ParsedCapture, RecognizedCapture> pending = new();
    private readonly ConcurrentDictionary<string, byte> loggedShapes = new();   // endpoints logged, once each per session

    /// <summary>Null while no database write is wanted or possible.</summary>
    public AlnoTroWriter? Writer { get; set; }

    /// <summary>Raised for every capture that was recognized and kept.</summary>
    public event EventHandler<RecognizedCapture>? Recognized;

    /// <summary>
    /// Raised on the UI thread when the database refused a capture.
    /// </summary>
    public event EventHandler<CaptureWriteResult>? WriteFailed;

    public CapturePipeline(VendorParserRegistry registry, Func<string?> getPageUrl)
    {
        this.registry = registry;
        this.getPageUrl = getPageUrl;
    }

    private readonly VendorParserRegistry registry;
    private readonly Func<string?> getPageUrl;

    /// <summary>Whether a URL belongs to a registered vendor.</summary>
    public bool IsVendorUrl(string url) => registry.IsVendorUrl(url);

    public void OnCapture(JsonCapture capture)
    {
        // Only vendor traffic is worth anyone's attention here. Everything else the browser loads
        // is dropped by host before it can be mistaken for a match.
        if (!registry.IsVendorUrl(capture.Url))
        {
            LogEndpointShape(capture.Url, capture.Body, null);
            return;
        }

        // The capture's own page URL wins. The getter is only a fallback for responses whose
        // originating page could not be read.
        var parsed = registry.TryParse(new CapturedResponse(capture.Url, capture.Method, capture.StatusCode,
                                                            capture.Body, capture.PageUrl ?? getPageUrl(),
                                                            capture.RequestBody));
        LogEndpointShape(capture.Url, capture.Body, parsed);

        if (parsed is null) return;

        var recognized = new RecognizedCapture
        {
            Timestamp = capture.Timestamp,
            Vendor = parsed.Vendor,
            EndpointKind = parsed.EndpointKind,
            RowCount = parsed.Rows.Count,
        };

        // Writer is read once into a local, so clearing it from another thread between the null
        // check and Enqueue cannot cause a call on null.
        var writer = Writer;
        if (writer is not null)
        {
            recognized.WriteStatus = "pending";
            // The entry goes in before Enqueue. A write that finishes at once on the writer thread
            // must find it, or its outcome would be dropped by TryRemove.
            pending[parsed] = recognized;
            writer.Enqueue(parsed);
        }
        else
        {
            recognized.WriteStatus = "not written (DB disabled)";
        }

        // Raised synchronously on the capturing thread, not the UI thread. WriteStatus may still
        // read "pending" here and change later on the UI thread.
        Recognized?.Invoke(this, recognized);
    }

    private void LogEndpointShape(string url, string body, ParsedCapture? parsed)
    {
        // Only Ancestry's API endpoints are logged, once per endpoint shape and outcome.
        if (!VendorHost.Is(url, "ancestry.com") || !url.Contains("/api/", StringComparison.OrdinalIgnoreCase)) return;

        var shape = EndpointShape.Of(url);
        var outcome = parsed is null ? "not stored" : $"{parsed.EndpointKind}, {parsed.Rows.Count} rows";
        // The key holds only the shape and whether parsing failed, so a shape is logged at most
        // twice per session: once unrecognized, once recognized. Later row counts for it are never
        // logged.
        if (loggedShapes.TryAdd($"{shape}|{parsed is null}", 0))
            AlnoTro.Logging.AppInsightsLogger.LogInfo(
                AlnoTro.Logging.AppInsightsLogger.ServiceArea.Browser,
                $"Endpoint {shape}: {outcome}; body {BodyShape(body)}", "Capture.Endpoint");
    }

    /// <summary>
    /// Describes the structure of a body. Only true/false flags are shown with their values; every
    /// other property is named without its value.
    /// </summary>
    private static string BodyShape(string body)
    {
        // Any parse failure, including an empty body, is reported as "non-JSON" rather than
        // thrown.
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(body);
            var root = document.RootElement;
            // Example: {"ok":true,"data":[1,2]} gives "{ok=True, data}". An object with 16 keys
            // gives "object with 16 keys", and an array of 3 gives "[3 items]".
            return root.ValueKind switch
            {
                System.Text.Json.JsonValueKind.Object when root.EnumerateObject().Count() <= 15
                    => "{" + string.Join(", ", root.EnumerateObject().Select(p =>
                            p.Value.ValueKind is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False
                                ? $"{p.Name}={p.Value}" : p.Name)) + "}",
                System.Text.Json.JsonValueKind.Object => $"object with {root.EnumerateObject().Count()} keys",
                System.Text.Json.JsonValueKind.Array => $"[{root.GetArrayLength()} items]",
                _ => root.ValueKind.ToString(),
            };
        }
        catch { return "non-JSON"; }
    }

    /// <summary>Runs on the database writer's thread; the outcome is handed to the UI thread.</summary>
    public void OnWriteCompleted(object? sender, CaptureWriteResult result)
    {
        // The entry is removed on the writer's thread before posting. A result with no entry, such
        // as one queued elsewhere or already handled, is ignored.
        if (!pending.TryRemove(result.Capture, out var recognized)) return;

        Dispatcher.UIThread.Post(() =>
        {
            if (result.Error is not null)
            {
                Telemetry.WriteFailed(result.Capture.Vendor, result.Capture.EndpointKind, result.Error);
                recognized.Error = result.Error;
                WriteFailed?.Invoke(this, result);
            }
            else
            {
                // recognized is only changed here on the UI thread after it has been published.
                recognized.WriteStatus = $"written ({result.RowsWritten})";
            }
        });
    }
}
