namespace CyraRix;

/// <summary>
/// What one parser made of one captured response: the rows of one endpoint kind and a small string context.
/// </summary>
public sealed record ParsedCapture(
    string Vendor,
    string EndpointKind,
    IReadOnlyList<object> Rows,
    IReadOnlyDictionary<string, string> Context)
{
    /// <summary>A shared, empty context.</summary>
    public static IReadOnlyDictionary<string, string> EmptyContext { get; } =
        new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(new Dictionary<string, string>());
}

/// <summary>
/// One response the browser captured: the request URL and method, the status, the body, the page it came
/// from and the request body.
/// </summary>
public sealed record CapturedResponse(
    string Url,
    string Method,
    int StatusCode,
    string Body,
    string? PageUrl,
    string? RequestBody);
