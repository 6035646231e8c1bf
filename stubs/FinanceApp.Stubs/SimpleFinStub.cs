// Stands in for a SimpleFIN Bridge server: the claim endpoint a setup token points at and the
// accounts endpoint of the access URL it hands back. Accounts and transactions come from
// simplefin.json in the data folder (setting DataFolder, default ./data; transaction dates as days
// before today). The program reaches it through the setup token the user pastes: base64 of
// http://<stand-in>/simplefin/claim/<any id> (README).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace FinanceApp.Stubs;

public static class SimpleFinStub
{
    private static readonly HashSet<string> Claimed = new();

    public static void MapSimpleFin(this WebApplication app)
    {
        var dataFile = Path.Combine(app.Configuration["DataFolder"] ?? Path.Combine(app.Environment.ContentRootPath, "data"), "simplefin.json");

        // A setup token can be claimed once; the access URL carries credentials derived from its id.
        app.MapPost("/simplefin/claim/{id}", (string id, HttpRequest request) =>
        {
            lock (Claimed)
                if (!Claimed.Add(id)) return Results.StatusCode(403);
            var access = $"{request.Scheme}://{Uri.EscapeDataString(id)}:{Secret(id)}@{request.Host}/simplefin";
            return Results.Text(access);
        });

        app.MapGet("/simplefin/accounts", (HttpRequest request) =>
        {
            if (!Authorized(request)) return Results.StatusCode(403);
            var balancesOnly = request.Query["balances-only"] == "1";
            long? startDate = long.TryParse(request.Query["start-date"], out var s) ? s : null;
            var now = DateTimeOffset.UtcNow;
            var data = JsonNode.Parse(File.ReadAllText(dataFile))!;

            var accounts = new JsonArray();
            foreach (var a in data["accounts"]!.AsArray())
            {
                var account = new JsonObject
                {
                    ["id"] = (string?)a!["id"],
                    ["name"] = (string?)a["name"],
                    ["currency"] = (string?)a["currency"] ?? "USD",
                    ["balance"] = (string?)a["balance"],
                    ["balance-date"] = now.ToUnixTimeSeconds(),
                    ["org"] = a["org"]?.DeepClone(),
                };
                if (!balancesOnly)
                {
                    var transactions = new JsonArray();
                    foreach (var t in a["transactions"]!.AsArray())
                    {
                        var posted = now.AddDays(-(int)t!["days_ago"]!).ToUnixTimeSeconds();
                        if (startDate is long from && posted < from) continue;
                        transactions.Add(new JsonObject
                        {
                            ["id"] = (string?)t["id"],
                            ["posted"] = (bool?)t["pending"] == true ? 0 : posted,
                            ["amount"] = (string?)t["amount"],
                            ["description"] = (string?)t["description"],
                            ["payee"] = (string?)t["payee"],
                            ["memo"] = (string?)t["memo"],
                            ["pending"] = (bool?)t["pending"] ?? false,
                        });
                    }
                    account["transactions"] = transactions;
                }
                accounts.Add(account);
            }
            return Results.Json(new JsonObject { ["errors"] = new JsonArray(), ["accounts"] = accounts });
        });
    }

    private static string Secret(string id) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("simplefin-stub|" + id)))[..24].ToLowerInvariant();

    /// <summary>Basic auth must carry a claimed id and the secret made for it.</summary>
    private static bool Authorized(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Basic ")) return false;
        string decoded;
        try { decoded = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..])); }
        catch (FormatException) { return false; }
        var parts = decoded.Split(':', 2);
        return parts.Length == 2 && parts[1] == Secret(parts[0]);
    }
}
