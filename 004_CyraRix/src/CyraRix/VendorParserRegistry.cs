namespace CyraRix;

/// <summary>
/// Parser layer over <see cref="IVendorParser"/>s. Crashes are reported through <see cref="ParseFailed"/>;
/// the error message may contain URL credential material.
/// </summary>
public sealed class VendorParserRegistry
{
    private readonly IReadOnlyList<IVendorParser> parsers;

    public VendorParserRegistry(IEnumerable<IVendorParser> parsers)
    {
        // The sequence is copied once, so parser order stays fixed and the source is not
        // enumerated again.
        this.parsers = parsers.ToList();
    }

    /// <summary>Whether any parser claims the URL.</summary>
    public bool IsVendorUrl(string url) => parsers.Any(p => p.CanHandle(url));

    /// <summary>
    /// <c>ParseFailed</c> carries (vendor, url, message) so the caller can log it; the caller is expected
    /// to scrub the url and message before logging. <c>RowsDropped</c> reports rows a parser dropped.
    /// </summary>
    public event EventHandler<(string Vendor, string Url, string Message)>? ParseFailed;

    public event EventHandler<RowDropReport>? RowsDropped;

    /// <summary>null when no parser claims or the parser crashed (crashed is reported via ParseFailed).</summary>
    public ParsedCapture? TryParse(CapturedResponse response)
    {
        foreach (var parser in parsers)
        {
            // Only the first parser that claims the URL runs. Its result is returned even when it
            // is null.
            if (!parser.CanHandle(response.Url)) continue;
            // The tally opens before Parse() and closes in finally, so a parser that throws never leaves
            // a dangling tally behind.
            var tally = RowDrops.Begin();
            ParsedCapture? result;
            try { result = parser.Parse(response); }
            catch (Exception e)
            {
                ParseFailed?.Invoke(this, (parser.Vendor, response.Url, e.Message));
                // A crash skips the RowsDropped report. The finally block still closes the tally.
                return null;
            }
            finally
            {
                RowDrops.End();
            }
            // Drops are reported even when the result is null, in which case the endpoint kind is
            // "unknown".
            if (tally.Dropped > 0)
            {
                RowsDropped?.Invoke(this, new RowDropReport(
                    parser.Vendor, result?.EndpointKind ?? "unknown", response.Url, tally.Seen, tally.Dropped, tally.FirstError));
            }
            return result;
        }
        return null;
    }
}
