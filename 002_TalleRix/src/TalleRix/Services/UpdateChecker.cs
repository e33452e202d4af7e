using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace TalleRix.Services;

/// <summary>A newer TalleRix and where to download it.</summary>
public sealed record UpdateInfo(string Version, string DownloadUrl);

/// <summary>Asks the AlnoTro site (<see cref="AccountService.SiteUrl"/>) for the latest version.</summary>
public static class UpdateChecker
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public static TimeSpan RecheckInterval { get; } = TimeSpan.FromDays(1);

    /// <summary>The latest version when it is newer than this one; null when not, or when the site can't be reached.</summary>
    public static async Task<UpdateInfo?> CheckAsync()
    {
        try
        {
            using var response = await Http.GetAsync(new Uri(AccountService.SiteUrl, "api/latest"));
            if (!response.IsSuccessStatusCode) return null;
            var latest = await AccountService.ReadAsync(response);
            var version = (string?)latest?["version"];
            var url = (string?)latest?["url"];
            var running = typeof(AppInfo).Assembly.GetName().Version ?? new Version(0, 0);
            return Version.TryParse(version, out var offered) && offered > running && !string.IsNullOrEmpty(url)
                ? new UpdateInfo(version!, url)
                : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            return null;
        }
    }
}
