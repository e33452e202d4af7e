using System;

namespace TalleRix.Models;

/// <summary>One response body the browser captured.</summary>
public sealed record JsonCapture(
    DateTime Timestamp,
    string Url,
    string Method,
    int StatusCode,
    int SizeBytes,
    string Body,
    bool IsTruncated,
    string? PageUrl,
    string? RequestBody)
{
    /// <summary>The URL without its scheme and query.</summary>
    public string DisplayUrl => Uri.TryCreate(Url, UriKind.Absolute, out var uri) ? uri.Host + uri.AbsolutePath : Url;

    public string SizeDisplay => SizeBytes switch
    {
        < 1024 => $"{SizeBytes} B",
        < 1024 * 1024 => $"{SizeBytes / 1024.0:0.#} KB",
        _ => $"{SizeBytes / (1024.0 * 1024):0.#} MB",
    };
}
