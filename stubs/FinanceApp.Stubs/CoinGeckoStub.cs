// Stand-in for CoinGecko's public simple-price API (https://api.coingecko.com/api/v3), which
// FinanceApp.Services.CoinGeckoService calls for USD spot prices of crypto assets:
//   GET {base}/simple/price?ids=bitcoin,ethereum&vs_currencies=usd
//   -> {"bitcoin":{"usd":67000.12},"ethereum":{"usd":3500.5}}
// The prices come from coingecko-prices.json in the data folder (setting DataFolder, default
// ./data), in the reply's own shape: {"<coin id>":{"<currency>":price,...},...}. The file is read
// on every request, so a run may change prices while the stand-in runs. Ids or currencies the file
// lacks are left out of the reply, as CoinGecko leaves out ids it does not know.
// The program reaches it through COINGECKO_API_URL=http://<host>:<port>/coingecko.
using System.Text.Json;

namespace FinanceApp.Stubs;

public static class CoinGeckoStub
{
    public static void MapCoinGecko(this WebApplication app)
    {
        var dataFolder = app.Configuration["DataFolder"] ?? Path.Combine(app.Environment.ContentRootPath, "data");
        var pricesFile = Path.Combine(dataFolder, "coingecko-prices.json");

        app.MapGet("/coingecko/simple/price", (string? ids, string? vs_currencies) =>
        {
            var prices = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, decimal>>>(
                File.ReadAllText(pricesFile)) ?? new();
            var currencies = Split(vs_currencies);

            var reply = new Dictionary<string, Dictionary<string, decimal>>();
            foreach (var id in Split(ids))
            {
                if (!prices.TryGetValue(id, out var quotes)) continue;
                reply[id] = quotes.Where(q => currencies.Contains(q.Key, StringComparer.OrdinalIgnoreCase))
                                  .ToDictionary(q => q.Key.ToLowerInvariant(), q => q.Value);
            }
            return Results.Json(reply);
        });
    }

    private static string[] Split(string? list) =>
        (list ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
