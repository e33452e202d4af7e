/*
 * Keeps one account signed in against the site's JSON API. LoginAsync and RestoreAsync both finish
 * in SignedIn, which reads the user fields into Current and keeps the site's policyVersion. The
 * token field is the in-memory bearer token that Request attaches to every later call. AppSettings
 * holds the username, the kept token and the accepted policy version, and it is saved after each
 * change. AcceptPolicyAsync and GetSubscriptionDetailsAsync return early unless an earlier sign-in
 * or restore has set the state they need.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace TalleRix.Services;

/// <summary>A signed-in AlnoTro account.</summary>
public sealed record AccountUser(string Username, string? Level, bool IsPaid, bool CanUpgrade)
{
    /// <summary>
    /// An empty level falls back to a paid or free label; otherwise only the first letter is
    /// upper-cased, so "plus" shows as "Plus".
    /// </summary>
    public string LevelDisplay => string.IsNullOrEmpty(Level)
        ? (IsPaid ? "Subscriber" : "Free account")
        : char.ToUpperInvariant(Level[0]) + Level[1..];
}

/// <summary>The answer to a sign-in, with a message for the user.</summary>
public sealed record LoginResult(LoginOutcome Outcome, string Message);

/// <summary>
/// The AlnoTro account, over the site's JSON API: sign-in, a kept token, the privacy-policy
/// acceptance and the subscription. The site is https://www.alnotro.com/ unless TALLERIX_SITE_URL
/// names another address.
/// </summary>
public sealed class AccountService
{
    /// <summary>
    /// One static client is shared by every instance; a request that exceeds 20 seconds fails with
    /// TaskCanceledException, which each caller catches.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private readonly AppSettings settings;
    private string? token;
    private string? sitePolicyVersion;
    private AccountUser? current;

    public AccountService(AppSettings settings) => this.settings = settings;

    /// <summary>The site's address.</summary>
    public static Uri SiteUrl =>
        new(Environment.GetEnvironmentVariable("TALLERIX_SITE_URL") is { Length: > 0 } url
            ? url.TrimEnd('/') + "/"
            : "https://www.alnotro.com/");

    /// <summary>Raised, on any thread, whenever <see cref="Current"/> changes.</summary>
    public event EventHandler? Changed;

    public AccountUser? Current
    {
        get => current;
        private set
        {
            current = value;
            // Changed is raised on every set, including a reassignment of the same user, so
            // listeners re-read dependent values such as NeedsPolicyAcceptance.
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// This is true only when someone is signed in, the site reported a policy version, and that
    /// version differs from the saved one; for example, site "3" with saved "2" gives true, and a
    /// missing site version gives false.
    /// </summary>
    public bool NeedsPolicyAcceptance =>
        current != null && sitePolicyVersion != null && sitePolicyVersion != settings.AcceptedPolicyVersion;

    public async Task<LoginResult> LoginAsync(string user, string password, bool keepSignedIn)
    {
        // A username of only spaces is refused, but the password is only checked for being empty.
        if (string.IsNullOrWhiteSpace(user) || string.IsNullOrEmpty(password))
            return new LoginResult(LoginOutcome.Invalid, "Enter your username and password.");
        try
        {
            using var response = await Http.PostAsJsonAsync(new Uri(SiteUrl, "api/login"),
                new { username = user.Trim(), password });
            var body = await ReadAsync(response);
            // This check comes before EnsureSuccessStatusCode, so a refusal becomes Invalid with
            // the site's "error" text, while any other failing status throws and becomes Error.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                return new LoginResult(LoginOutcome.Invalid, (string?)body?["error"] ?? "Wrong username or password.");
            response.EnsureSuccessStatusCode();

            // The token always stays in memory for Request, but it is written to settings only
            // with keepSignedIn; otherwise the saved token is cleared, so RestoreAsync finds none.
            token = (string?)body?["token"];
            settings.DnaGedcomUsername = user.Trim();
            settings.DnaGedcomToken = keepSignedIn ? token : null;
            settings.Save();
            SignedIn(body!);
            return new LoginResult(LoginOutcome.Success, "Signed in as " + current!.Username);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            // The message names the host from SiteUrl, so an override through the environment
            // variable shows up here.
            return new LoginResult(LoginOutcome.Error, $"Could not reach {SiteUrl.Host}: {ex.Message}");
        }
    }

    /// <summary>Signs in again with the kept token; false when there is none or the site refuses it.</summary>
    public async Task<bool> RestoreAsync()
    {
        // With no kept token this returns false without any network call.
        if (string.IsNullOrEmpty(settings.DnaGedcomToken)) return false;
        token = settings.DnaGedcomToken;
        try
        {
            using var response = await Http.SendAsync(Request(HttpMethod.Get, "api/account"));
            if (!response.IsSuccessStatusCode)
            {
                // Only the in-memory token is cleared; the refused token stays in settings.
                token = null;
                return false;
            }
            SignedIn((await ReadAsync(response))!);
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            token = null;
            return false;
        }
    }

    public void SignOut()
    {
        // The saved username is left in place; Current is cleared last, so Changed listeners see
        // everything already reset.
        token = null;
        sitePolicyVersion = null;
        settings.DnaGedcomToken = null;
        settings.Save();
        Current = null;
    }

    /// <summary>Records on the site, then in the settings, that the user accepted its current policy.</summary>
    public async Task<bool> AcceptPolicyAsync()
    {
        if (token == null || sitePolicyVersion == null) return false;
        try
        {
            var request = Request(HttpMethod.Post, "api/policy/accept");
            // The version sent is the one the site reported at the last sign-in or restore.
            request.Content = JsonContent.Create(new { version = sitePolicyVersion });
            using var response = await Http.SendAsync(request);
            if (!response.IsSuccessStatusCode) return false;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // JsonException is not caught here because no response body is parsed.
            return false;
        }
        // The acceptance is saved locally only after the site has accepted it.
        settings.AcceptedPolicyVersion = sitePolicyVersion;
        settings.Save();
        // Reassigning the same user raises Changed so listeners see NeedsPolicyAcceptance turn
        // false.
        Current = current;
        return true;
    }

    /// <summary>When the paid period ends, or null when there is none or the site can't say.</summary>
    public async Task<string?> GetSubscriptionDetailsAsync()
    {
        if (token == null) return null;
        try
        {
            using var response = await Http.SendAsync(Request(HttpMethod.Get, "api/subscription"));
            if (!response.IsSuccessStatusCode) return null;
            // paidUntil is parsed with the invariant culture and shown with a day, full month name
            // and year in the user's culture; if it is missing or unparsable, the method returns
            // null.
            var paidUntil = (string?)(await ReadAsync(response))?["paidUntil"];
            return DateTime.TryParse(paidUntil, CultureInfo.InvariantCulture, DateTimeStyles.None, out var until)
                ? "Subscribed until " + until.ToString("d MMMM yyyy", CultureInfo.CurrentCulture)
                : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    private void SignedIn(JsonNode account)
    {
        // When policyVersion is missing it becomes null, and NeedsPolicyAcceptance then stays
        // false.
        sitePolicyVersion = (string?)account["policyVersion"];
        // Missing fields take defaults: the saved username, not paid, and able to upgrade.
        Current = new AccountUser(
            (string?)account["username"] ?? settings.DnaGedcomUsername,
            (string?)account["level"],
            (bool?)account["paid"] ?? false,
            (bool?)account["canUpgrade"] ?? true);
    }

    private HttpRequestMessage Request(HttpMethod method, string path)
    {
        // SiteUrl always ends in "/", so a relative path such as "api/account" is appended to it
        // instead of replacing its last segment.
        var request = new HttpRequestMessage(method, new Uri(SiteUrl, path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return request;
    }

    internal static async Task<JsonNode?> ReadAsync(HttpResponseMessage response)
    {
        var text = await response.Content.ReadAsStringAsync();
        // An empty body gives null; malformed JSON throws JsonException, which callers in this
        // class and in UpdateChecker catch.
        return text.Length == 0 ? null : JsonNode.Parse(text);
    }
}
