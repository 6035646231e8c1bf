using System.Text.Json;

namespace FinanceApp.Services;

/// <summary>
/// Spot prices in USD from CoinGecko's public simple-price API (free, no API key):
/// GET {base}/simple/price?ids=bitcoin,ethereum&amp;vs_currencies=usd answers
/// {"bitcoin":{"usd":67000.12},"ethereum":{"usd":3500.5}}. CoinGecko names coins by id, so
/// ticker symbols are mapped to ids; a symbol not in the map is sent as an id as it is.
/// </summary>
public class CoinGeckoService
{
    private const string DefaultBaseUrl = "https://api.coingecko.com/api/v3";
    private static string BaseUrl => Environment.GetEnvironmentVariable("COINGECKO_API_URL") ?? DefaultBaseUrl;

    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private static readonly Dictionary<string, string> SymbolToId = new(StringComparer.OrdinalIgnoreCase)
    {
        ["BTC"]   = "bitcoin",
        ["ETH"]   = "ethereum",
        ["USDT"]  = "tether",
        ["BNB"]   = "binancecoin",
        ["SOL"]   = "solana",
        ["XRP"]   = "ripple",
        ["USDC"]  = "usd-coin",
        ["ADA"]   = "cardano",
        ["DOGE"]  = "dogecoin",
        ["TRX"]   = "tron",
        ["AVAX"]  = "avalanche-2",
        ["DOT"]   = "polkadot",
        ["LINK"]  = "chainlink",
        ["MATIC"] = "matic-network",
        ["LTC"]   = "litecoin",
        ["BCH"]   = "bitcoin-cash",
        ["XLM"]   = "stellar",
        ["ATOM"]  = "cosmos",
        ["SHIB"]  = "shiba-inu",
        ["UNI"]   = "uniswap",
        ["XMR"]   = "monero",
        ["ETC"]   = "ethereum-classic",
        ["ALGO"]  = "algorand",
    };

    /// <summary>The ticker symbols the service knows a CoinGecko id for.</summary>
    public static IReadOnlyList<string> KnownSymbols { get; } = SymbolToId.Keys.ToList();

    /// <summary>
    /// USD price per symbol, keyed by the symbols as given (any case). Symbols CoinGecko has no
    /// price for are missing from the result. Throws when CoinGecko can't be reached.
    /// </summary>
    public async Task<Dictionary<string, decimal>> GetPricesAsync(IEnumerable<string> symbols)
    {
        var result = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        var idsBySymbol = symbols
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToDictionary(s => s, s => SymbolToId.TryGetValue(s, out var id) ? id : s.ToLowerInvariant(),
                StringComparer.OrdinalIgnoreCase);
        if (idsBySymbol.Count == 0) return result;

        var ids = string.Join(",", idsBySymbol.Values.Distinct().Select(Uri.EscapeDataString));
        var json = await _http.GetStringAsync($"{BaseUrl}/simple/price?ids={ids}&vs_currencies=usd");
        using var doc = JsonDocument.Parse(json);

        foreach (var (symbol, id) in idsBySymbol)
        {
            if (doc.RootElement.TryGetProperty(id, out var coin) &&
                coin.TryGetProperty("usd", out var usd) &&
                usd.TryGetDecimal(out var price))
                result[symbol] = price;
        }
        return result;
    }

    /// <summary>
    /// The USD price of one coin, or 0 and a message the dialog shows when there is none.
    /// Never throws.
    /// </summary>
    public async Task<(decimal price, string? error)> GetPriceSafeAsync(string symbol)
    {
        try
        {
            var prices = await GetPricesAsync(new[] { symbol });
            return prices.TryGetValue(symbol.Trim(), out var price)
                ? (price, null)
                : (0m, $"No price found for {symbol}. Check the coin symbol (e.g. BTC, ETH, ADA).");
        }
        catch (Exception ex)
        {
            return (0m, "Could not fetch the price: " + ex.Message);
        }
    }
}
