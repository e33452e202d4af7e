// stubs/AlnoTroSite: a plain stand-in for the AlnoTro site's account and update service (a sign-in
// service is not rebuilt). A small HTTP server on this machine's loopback that answers the JSON calls
// TalleRix makes: sign-in against accounts read from a JSON file, account and subscription look-ups,
// policy acceptance, and the latest version. Every account is unpaid; only a test's own call to
// SetPaid makes one paid.
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlnoTroSite;

public sealed record SiteAccount(string Username, string Password);

public sealed class AlnoTroSiteServer : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly Dictionary<string, string> passwords;
    private readonly ConcurrentDictionary<string, string> userByToken = new();
    private readonly ConcurrentDictionary<string, DateTime> paidUntil = new(StringComparer.OrdinalIgnoreCase);

    /// <param name="port">The port on this machine's loopback (localhost); 0 takes a free one.</param>
    public AlnoTroSiteServer(IEnumerable<SiteAccount> accounts, string policyVersion, string latestVersion, string latestUrl, int port = 0)
    {
        passwords = accounts.ToDictionary(a => a.Username, a => a.Password, StringComparer.OrdinalIgnoreCase);
        PolicyVersion = policyVersion;
        LatestVersion = latestVersion;
        LatestUrl = latestUrl;
        if (port == 0)
        {
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Url = $"http://localhost:{port}/";
        listener.Prefixes.Add(Url);
        listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string Url { get; }
    public string PolicyVersion { get; set; }
    public string LatestVersion { get; set; }
    public string LatestUrl { get; set; }

    /// <summary>The policy version each user accepted on the site.</summary>
    public ConcurrentDictionary<string, string> AcceptedPolicy { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>For tests only: makes an account paid until the given day.</summary>
    public void SetPaid(string username, DateTime until) => paidUntil[username] = until;

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
            try
            {
                var (status, body) = Answer(context.Request);
                var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(bytes);
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException)
            {
                context.Response.StatusCode = 400;
            }
            context.Response.Close();
        }
    }

    private (int Status, JsonNode Body) Answer(HttpListenerRequest request)
    {
        var route = request.HttpMethod + " " + request.Url!.AbsolutePath.TrimEnd('/');
        if (route == "GET /api/latest")
            return (200, new JsonObject { ["version"] = LatestVersion, ["url"] = LatestUrl });
        if (route == "POST /api/login")
        {
            var login = Read(request);
            var username = (string?)login?["username"] ?? "";
            if (!passwords.TryGetValue(username, out var password) || password != (string?)login?["password"])
                return (401, new JsonObject { ["error"] = "Wrong username or password." });
            var token = Guid.NewGuid().ToString("N");
            userByToken[token] = username;
            var account = Account(username);
            account["token"] = token;
            return (200, account);
        }

        var auth = request.Headers["Authorization"] ?? "";
        if (!auth.StartsWith("Bearer ") || !userByToken.TryGetValue(auth[7..], out var user))
            return (401, new JsonObject { ["error"] = "Not signed in." });
        switch (route)
        {
            case "GET /api/account":
                return (200, Account(user));
            case "GET /api/subscription":
                return (200, new JsonObject
                {
                    ["paidUntil"] = paidUntil.TryGetValue(user, out var until) ? until.ToString("yyyy-MM-dd") : null,
                });
            case "POST /api/policy/accept":
                AcceptedPolicy[user] = (string?)Read(request)?["version"] ?? "";
                return (200, new JsonObject());
            default:
                return (404, new JsonObject { ["error"] = "No such call." });
        }
    }

    private JsonObject Account(string username)
    {
        var paid = paidUntil.TryGetValue(username, out var until) && until >= DateTime.Today;
        return new JsonObject
        {
            ["username"] = passwords.Keys.First(k => k.Equals(username, StringComparison.OrdinalIgnoreCase)),
            ["level"] = paid ? "subscriber" : "free",
            ["paid"] = paid,
            ["canUpgrade"] = !paid,
            ["policyVersion"] = PolicyVersion,
        };
    }

    private static JsonNode? Read(HttpListenerRequest request)
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        return JsonNode.Parse(reader.ReadToEnd());
    }

    public void Dispose() => listener.Close();
}
