// stubs/AlnoTroSite: starts the stand-in AlnoTro site (see AlnoTroSiteServer.cs).
// Usage: AlnoTroSite --accounts accounts.json [--port 5080] [--policy 2026-10]
//                    [--latest-version 1.0.0] [--latest-url https://www.alnotro.com/download.html]
using System.Text.Json;
using AlnoTroSite;

string Arg(string name, string fallback)
{
    var i = Array.IndexOf(args, name);
    return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
}

var accounts = JsonSerializer.Deserialize<List<SiteAccount>>(File.ReadAllText(Arg("--accounts", "accounts.json")),
    new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new();
using var server = new AlnoTroSiteServer(accounts, Arg("--policy", "2026-10"), Arg("--latest-version", "1.0.0"),
    Arg("--latest-url", "https://www.alnotro.com/download.html"), int.Parse(Arg("--port", "5080")));
Console.WriteLine($"AlnoTro site stand-in on {server.Url} ({accounts.Count} accounts); Ctrl+C stops it.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
await stop.Task;
