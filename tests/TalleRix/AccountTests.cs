/*
 * Runs AccountService and UpdateChecker against a local site server that holds one account,
 * covering sign-in, token keeping, restore, sign-out, policy acceptance and update checks end to
 * end. xUnit builds a new instance per test, so each test gets its own settings file and server.
 * These are wired in through AppSettings.SettingsPathOverride and the TALLERIX_SITE_URL variable,
 * and Dispose clears both again. The Settings file collection keeps these tests from running
 * beside WindowTests, which sets the same static path.
 */
using AlnoTroSite;
using TalleRix.Services;

namespace Tests.TalleRix;

/// <summary>AccountService and UpdateChecker against the stand-in site on this machine.</summary>
[Collection("Settings file")]
public class AccountTests : IDisposable
{
    private readonly TempDir dir = new();
    /// <summary>
    /// One account, ada with password secret, plus a policy version, the latest version on offer
    /// and its download page.
    /// </summary>
    private readonly AlnoTroSiteServer site =
        new(new[] { new SiteAccount("ada", "secret") }, "2026-10", "1.2.0", "https://www.alnotro.com/download.html");

    public AccountTests()
    {
        AppSettings.SettingsPathOverride = dir.File("settings.json");
        Environment.SetEnvironmentVariable("TALLERIX_SITE_URL", site.Url);
    }

    public void Dispose()
    {
        // Cleared first, so no later test reads the variable or this test's settings path.
        Environment.SetEnvironmentVariable("TALLERIX_SITE_URL", null);
        AppSettings.SettingsPathOverride = null;
        site.Dispose();
        dir.Dispose();
    }

    [Fact]
    public async Task Sign_in_keep_the_token_restore_and_sign_out()
    {
        var settings = new AppSettings();
        var account = new AccountService(settings);
        var changes = 0;
        // Counts Changed on this instance only; the restored instance below has no handler.
        account.Changed += (_, _) => changes++;

        var wrong = await account.LoginAsync("ada", "nope", keepSignedIn: true);
        Assert.Equal((LoginOutcome.Invalid, "Wrong username or password."), (wrong.Outcome, wrong.Message));
        Assert.Null(account.Current);

        // The username typed in capitals still signs in; Current reports the lower-case ada, while
        // the saved settings keep ADA as typed.
        var ok = await account.LoginAsync("ADA", "secret", keepSignedIn: true);
        Assert.Equal(LoginOutcome.Success, ok.Outcome);
        Assert.Equal(("ada", "Free", false, true), (account.Current.Username, account.Current.LevelDisplay, account.Current.IsPaid, account.Current.CanUpgrade));
        // A free account has no subscription details.
        Assert.Null(await account.GetSubscriptionDetailsAsync());
        var saved = AppSettings.Load();
        Assert.Equal("ADA", saved.DnaGedcomUsername);
        Assert.NotNull(saved.DnaGedcomToken);

        // The account turns paid on the server, so a restore from the saved token must pick up the
        // new level.
        site.SetPaid("ada", new DateTime(2099, 1, 31));
        var restored = new AccountService(saved);
        Assert.True(await restored.RestoreAsync());
        Assert.Equal(("Subscriber", true, false), (restored.Current.LevelDisplay, restored.Current.IsPaid, restored.Current.CanUpgrade));
        Assert.Contains("2099", await restored.GetSubscriptionDetailsAsync());

        restored.SignOut();
        Assert.Null(restored.Current);
        Assert.Null(AppSettings.Load().DnaGedcomToken);
        Assert.False(await new AccountService(AppSettings.Load()).RestoreAsync());
        // One Changed event: the failed login raised none and the successful one raised one.
        Assert.Equal(1, changes);
    }

    [Fact]
    public async Task Without_keep_me_signed_in_no_token_is_kept()
    {
        var account = new AccountService(new AppSettings());
        await account.LoginAsync("ada", "secret", keepSignedIn: false);
        Assert.NotNull(account.Current);
        Assert.Null(AppSettings.Load().DnaGedcomToken);
    }

    [Fact]
    public async Task The_policy_banner_wants_acceptance_until_it_is_recorded()
    {
        var settings = new AppSettings { AcceptedPolicyVersion = "2025-01" };
        var account = new AccountService(settings);
        Assert.False(account.NeedsPolicyAcceptance);
        await account.LoginAsync("ada", "secret", keepSignedIn: false);
        // The saved policy version is older than the site's, so acceptance is needed once the user
        // is signed in.
        Assert.True(account.NeedsPolicyAcceptance);

        Assert.True(await account.AcceptPolicyAsync());
        Assert.False(account.NeedsPolicyAcceptance);
        Assert.Equal("2026-10", site.AcceptedPolicy["ada"]);
        Assert.Equal("2026-10", AppSettings.Load().AcceptedPolicyVersion);
    }

    [Fact]
    public async Task An_unreachable_site_is_an_error_and_no_update()
    {
        // The server is stopped before the calls, so login reports Error with a could-not-reach
        // message and the update check returns null.
        site.Dispose();
        var result = await new AccountService(new AppSettings()).LoginAsync("ada", "secret", keepSignedIn: true);
        Assert.Equal(LoginOutcome.Error, result.Outcome);
        Assert.StartsWith("Could not reach localhost", result.Message);
        Assert.Null(await UpdateChecker.CheckAsync());
    }

    [Fact]
    public async Task UpdateChecker_offers_only_a_newer_version()
    {
        var update = await UpdateChecker.CheckAsync();
        Assert.Equal(("1.2.0", "https://www.alnotro.com/download.html"), (update.Version, update.DownloadUrl));

        // Offering the app's own assembly version makes the check return null, because only a
        // newer version counts.
        site.LatestVersion = typeof(AppInfo).Assembly.GetName().Version!.ToString();
        Assert.Null(await UpdateChecker.CheckAsync());
    }
}
