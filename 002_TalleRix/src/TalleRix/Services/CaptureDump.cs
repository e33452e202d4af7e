using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace TalleRix.Services;

/// <summary>
/// A diagnostic aid that writes captured responses out to a folder for inspection.
/// It is off unless an environment variable names the folder.
/// </summary>
public sealed class CaptureDump
{
    private readonly string folder;
    private int sequence;
    /// <summary>
    /// The run's start time goes first in every file name because the sequence restarts at 1 for
    /// each instance. This keeps runs from overwriting each other.
    /// </summary>
    private readonly string started = DateTime.Now.ToString("yyyyMMdd-HHmmss");

    private CaptureDump(string folder)
    {
        this.folder = folder;
    }

    /// <summary>
    /// Returns a dump writer when the TALLERIX_DUMP_CAPTURES environment variable names
    /// a folder, otherwise null.
    /// </summary>
    public static CaptureDump? FromEnvironment()
    {
        var folder = Environment.GetEnvironmentVariable("TALLERIX_DUMP_CAPTURES");
        if (string.IsNullOrWhiteSpace(folder)) return null;

        // This succeeds if the folder already exists. An unusable folder throws here, unlike
        // failures in Write.
        Directory.CreateDirectory(folder);
        return new CaptureDump(folder);
    }

    /// <summary>
    /// Only the responses whose URL reads as a page or a data endpoint; images, scripts, fonts and tracking
    /// traffic are skipped.
    /// </summary>
    public static bool IsPageOrApi(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        var ext = Path.GetExtension(uri.AbsolutePath).ToLowerInvariant();
        // An empty extension covers paths like "/api/matches" or "/". The query string is not part
        // of AbsolutePath.
        return ext is ""
            or ".php"
            or ".html" or ".htm"
            or ".json";
    }

    public void Write(Models.JsonCapture capture)
    {
        try
        {
            // Interlocked gives concurrent writes distinct numbers; the first file is 00001.
            var sequence = Interlocked.Increment(ref this.sequence);
            // Anything but letters, digits, '-' and '.' becomes '_' so the shape can be used in a
            // file name.
            var shape = new string([.. CyraRix.EndpointShape.Of(capture.Url)
                .Select(c => char.IsLetterOrDigit(c) || c is '-' or '.' ? c : '_')]);
            var header = JsonSerializer.Serialize(new
            {
                capture.Timestamp,
                capture.Method,
                capture.StatusCode,
                capture.Url,
                capture.PageUrl,
                capture.SizeBytes,
                capture.IsTruncated,
                capture.RequestBody,
            });
            // The shape is capped at 120 characters. The file holds one JSON header line followed
            // by the raw body.
            File.WriteAllText(Path.Combine(folder, $"{started}_{sequence:D5}_{shape[..Math.Min(shape.Length, 120)]}.txt"),
                              header + "\n" + capture.Body);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Diagnostics must never break capture.
        }
    }
}
