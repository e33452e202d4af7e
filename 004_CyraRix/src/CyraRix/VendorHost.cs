namespace CyraRix;

/// <summary>
/// Exact-host and exact-TLD matching for vendor parsers, sharing one defense against hostile URLs.
/// </summary>
public static class VendorHost
{
    private const string LocalSuffix = ".localhost";

    /// <summary>
    /// Whether this process accepts <c>*.localhost</c> as a vendor host (over http or https). Default off.
    /// </summary>
    public static bool AcceptLocalTestHosts { get; set; }

    /// <summary>
    /// Host-label-boundary equality: exact host or subdomain of <paramref name="domain"/>. Accepts ONLY
    /// https. NEVER raw-substring: "safe-google.com.evil.example" contains "google.com" but is a different host.
    /// </summary>
    public static bool Is(string url, string domain)
    {
        var host = HostOf(url);
        // The host is already lower-cased, but IsOrUnder still compares ignoring case, so a
        // mixed-case domain argument matches too.
        return host is not null && IsOrUnder(host, domain);
    }

    /// <summary>
    /// Public-suffix-bounded equality for a name on any TLD. Accepts <c>name</c> as a host label with
    /// nothing but a recognised public suffix after it - <c>google.com</c>, <c>google.es</c>,
    /// <c>google.co.jp</c>, <c>asd.google.us</c> - and nothing else. <c>google.com.evil.example</c> is
    /// refused because more labels follow the suffix; <c>evilgoogle.com</c> is refused because it is not
    /// a label boundary.
    /// </summary>
    public static bool IsAnyTld(string url, string name)
    {
        var host = HostOf(url);
        if (host is null) return false;
        var labels = host.Split('.');
        // The loop stops before the last label, so the name must be followed by at least one more
        // label. The first label equal to the name decides the result, and later matches are not
        // tried.
        for (var i = 0; i < labels.Length - 1; i++)
        {
            if (!labels[i].Equals(name, StringComparison.OrdinalIgnoreCase)) continue;
            // For example, "asd.google.co.jp" matches at index 1 with suffix ["co", "jp"] and is
            // accepted. "google.com.evil.example" leaves three labels and is refused.
            return IsPublicSuffix(labels[(i + 1)..]);
        }
        return false;
    }

    /// <summary>
    /// The path of an absolute URL. An empty path is returned for "can't tell", so a page the caller could
    /// not classify is never silently claimed as one it was never handed.
    /// </summary>
    public static string PathOf(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.AbsolutePath : string.Empty;

    /// <summary>
    /// The shared descent rule: exact host, or subdomain - never bare substring.
    /// </summary>
    private static bool IsOrUnder(string host, string domain)
        => host.Equals(domain, StringComparison.OrdinalIgnoreCase)
           || host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A single ASCII-letter label of at least two letters, or <c>co</c>/<c>com</c> followed by a
    /// two-letter ASCII-letter label.
    /// </summary>
    private static bool IsPublicSuffix(string[] labels)
        => labels.Length switch
        {
            1 => labels[0].Length >= 2 && labels[0].All(char.IsAsciiLetter),
            2 => labels[0] is "co" or "com" && labels[1].Length == 2 && labels[1].All(char.IsAsciiLetter),
            _ => false,
        };

    /// <summary>
    /// The lower-cased host of an absolute https URL without a trailing dot, or null. When local test hosts
    /// are accepted, a <c>*.localhost</c> host over http or https yields the host without that suffix.
    /// </summary>
    private static string? HostOf(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return null;
        // Trimming the trailing dot lets "google.com." compare equal to "google.com". Lower-casing
        // lets the ordinal suffix check below catch ".LOCALHOST".
        var host = u.Host.TrimEnd('.').ToLowerInvariant();
        if (AcceptLocalTestHosts && host.EndsWith(LocalSuffix, StringComparison.Ordinal)
            && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps))
        {
            // "google.com.localhost" is judged as "google.com", so test hosts go through the same
            // matching as real ones.
            return host[..^LocalSuffix.Length];
        }

        // Plain http and any other scheme yield null, so Is and IsAnyTld return false for them.
        return u.Scheme == Uri.UriSchemeHttps ? host : null;
    }
}
