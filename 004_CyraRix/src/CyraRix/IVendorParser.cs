namespace CyraRix;

/// <summary>
/// Uniform shape every backend adapter implements. Callers confirm with <see cref="CanHandle"/>
/// that a captured response is one this parser understands, then call <see cref="Parse"/> to
/// produce the records the downstream stored procedures expect.
/// </summary>
public interface IVendorParser
{
    /// <summary>"Ancestry" / "MyHeritage" / "FTDNA" — the vendor this parser handles.</summary>
    string Vendor { get; }

    /// <summary>
    /// Quick discriminator on the response URL: returns true if this parser believes it can
    /// meaningfully parse the page.
    /// </summary>
    bool CanHandle(string url);

    /// <summary>
    /// Run the parser against one captured response.
    /// </summary>
    ParsedCapture? Parse(CapturedResponse response);
}
