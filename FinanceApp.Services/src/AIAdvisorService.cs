/*
 * Answers a personal-finance question by building a text snapshot of the user's accounts,
 * current-month transactions, budget and debts from the database, embedding it in a system prompt,
 * and posting it with the prior chat turns to OpenAI or Anthropic, whichever AiProviderHelper
 * selects. AskAdvisorAsync calls BuildFinancialContextAsync first, then reads the key, builds the
 * provider-specific JSON body and headers, sends it, and passes the reply body to
 * AiProviderHelper.ParseResponse. HTTP and network failures come back as user-facing text rather
 * than exceptions. The file-scoped classes at the end mirror the choices → message → content shape
 * of an OpenAI reply.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using FinanceApp.Data;
using FinanceApp.Data.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace FinanceApp.Services;

/// <summary>
/// Personal AI finance advisor backed by OpenAI or Anthropic Claude.
/// Fetches live financial context (balances, spending, budget) and sends
/// it alongside the user's question to provide personalized advice.
/// </summary>
public class AIAdvisorService
{
    private readonly AppDbContext _db;
    private readonly HttpClient _http;
    private readonly ILogger<AIAdvisorService> _logger;

    /// <summary>
    /// Resolved through the helper on every access rather than stored.
    /// </summary>
    private static string ApiUrl => AiProviderHelper.OpenAiUrl;
    /// <summary>
    /// Used only on the OpenAI path; the Anthropic body names its model inline.
    /// </summary>
    private const string Model    = "gpt-4o";

    public AIAdvisorService(AppDbContext db, HttpClient http, ILogger<AIAdvisorService> logger)
    {
        _db     = db;
        _http   = http;
        _logger = logger;
    }

    /// <summary>Ask the AI advisor a question. Returns the response text.</summary>
    public async Task<string> AskAdvisorAsync(string question,
        List<(string text, bool isUser)> history)
    {
        // This runs before the key check and outside the try, so the database queries happen even
        // without a key, and their exceptions reach the caller.
        var context = await BuildFinancialContextAsync();

        var systemPrompt = $"""
            You are Vaultly's personal Finance Advisor. You have access to the user's real
            financial data shown below. Give specific, actionable, personalized advice.
            Be concise but thorough. Use dollar amounts from their data. Format with short
            paragraphs. Never give generic advice — always reference their specific numbers.

            === USER'S FINANCIAL SNAPSHOT ===
            {context}
            ================================
            """;

        var apiKey   = AiProviderHelper.GetApiKey();

        // With no key, no request is sent; the message names whichever provider is currently
        // selected.
        if (string.IsNullOrEmpty(apiKey))
        {
            var provider = AiProviderHelper.IsOpenAi ? "OpenAI" : "Claude (Anthropic)";
            return $"No {provider} API key configured. Add your key in Settings → API Keys.";
        }

        try
        {
            HttpRequestMessage req;
            if (AiProviderHelper.IsOpenAi)
            {
                // OpenAI expects the system prompt as the first message, followed by history in
                // the given order, with the new question last.
                var messages = new List<object> { new { role = "system", content = systemPrompt } };
                foreach (var (text, isUser) in history)
                    messages.Add(new { role = isUser ? "user" : "assistant", content = text });
                messages.Add(new { role = "user", content = question });

                var body = JsonSerializer.Serialize(new { model = Model, max_tokens = 1024, messages });
                req = new HttpRequestMessage(HttpMethod.Post, ApiUrl)
                {
                    Content = new StringContent(body, Encoding.UTF8, "application/json")
                };
                req.Headers.Add("Authorization", $"Bearer {apiKey}");
            }
            else
            {
                // Anthropic takes the system prompt as a top-level field, so this list holds only
                // history and the question.
                var messages = new List<object>();
                foreach (var (text, isUser) in history)
                    messages.Add(new { role = isUser ? "user" : "assistant", content = text });
                messages.Add(new { role = "user", content = question });

                var body = JsonSerializer.Serialize(new
                {
                    model = "claude-sonnet-4-5",
                    max_tokens = 1024,
                    system = systemPrompt,
                    messages
                });
                req = new HttpRequestMessage(HttpMethod.Post, AiProviderHelper.AnthropicUrl)
                {
                    Content = new StringContent(body, Encoding.UTF8, "application/json")
                };
                // Anthropic authenticates with this header instead of a bearer token and also
                // requires the version header.
                req.Headers.Add("x-api-key", apiKey);
                req.Headers.Add("anthropic-version", "2023-06-01");
            }

            var resp = await _http.SendAsync(req);
            // The response body is logged for diagnosis, but the user only sees the numeric
            // status.
            if (!resp.IsSuccessStatusCode)
            {
                var detail = await resp.Content.ReadAsStringAsync();
                _logger.LogWarning("AI API error {Status}: {Body}", resp.StatusCode, detail);
                return $"API error {(int)resp.StatusCode} — check your API key in Settings → API Keys.";
            }

            var json = await resp.Content.ReadAsStringAsync();
            return AiProviderHelper.ParseResponse(json);
        }
        catch (Exception ex)
        {
            // Covers send failures and any exception thrown while parsing the reply.
            _logger.LogError(ex, "AI API call failed");
            return "Connection error. Please ensure you're online and your API key is set in Settings.";
        }
    }

    /// <summary>Build a compact text snapshot of the user's finances for context.</summary>
    private async Task<string> BuildFinancialContextAsync()
    {
        var sb = new StringBuilder();

        // Active accounts
        var accounts = await _db.Accounts
            .AsNoTracking()
            .Where(a => a.IsActive)
            .ToListAsync();

        // Balances are split by sign, so zero-balance accounts count toward neither total.
        // Balances of 5000, -1200 and 0 give assets 5,000, liabilities 1,200 and net worth 3,800.
        var totalAssets      = accounts.Where(a => a.Balance > 0).Sum(a => a.Balance);
        var totalLiabilities = accounts.Where(a => a.Balance < 0).Sum(a => Math.Abs(a.Balance));

        sb.AppendLine($"NET WORTH: ${totalAssets - totalLiabilities:N0}");
        sb.AppendLine($"Total Assets: ${totalAssets:N0} | Total Liabilities: ${totalLiabilities:N0}");
        sb.AppendLine("Accounts:");
        foreach (var a in accounts)
            sb.AppendLine($"  - {a.Name} ({a.AccountType}): ${a.Balance:N2}" +
                         (a.InterestRate > 0 ? $" @ {a.InterestRate*100:N2}% APR" : ""));

        // This month spending by category
        var now   = DateTime.Now;
        // The window runs from the 1st of the current local month, inclusive, to the 1st of the
        // next month, exclusive.
        var first = new DateTime(now.Year, now.Month, 1);
        var txns  = await _db.Transactions.AsNoTracking()
            .Include(t => t.Category)
            .Where(t => t.TransactionDate >= first && t.TransactionDate < first.AddMonths(1))
            .ToListAsync();

        // The sign alone decides the split: positive amounts count as income and negative ones as
        // spending, whatever their category.
        var monthlyIncome   = txns.Where(t => t.Amount > 0).Sum(t => t.Amount);
        var monthlySpending = txns.Where(t => t.Amount < 0).Sum(t => Math.Abs(t.Amount));

        sb.AppendLine($"\nTHIS MONTH ({now:MMMM yyyy}):");
        sb.AppendLine($"  Income: ${monthlyIncome:N0} | Spending: ${monthlySpending:N0} | Net: ${monthlyIncome-monthlySpending:N0}");

        // Transactions with no category are grouped under "Uncategorized"; only the five largest
        // spending totals are listed.
        var topCategories = txns.Where(t => t.Amount < 0)
            .GroupBy(t => t.Category?.Name ?? "Uncategorized")
            .Select(g => new { Cat = g.Key, Total = g.Sum(t => Math.Abs(t.Amount)) })
            .OrderByDescending(x => x.Total)
            .Take(5);

        sb.AppendLine("  Top spending categories:");
        foreach (var c in topCategories)
            sb.AppendLine($"    {c.Cat}: ${c.Total:N0}");

        // Budget
        var budget = await _db.Budgets
            .Include(b => b.Envelopes)
            .FirstOrDefaultAsync(b => b.Month == now.Month && b.Year == now.Year);

        // The budget line appears only when a budget exists for this month and year; its figure is
        // the sum of the envelope allocations.
        if (budget is not null)
        {
            var budgeted = budget.Envelopes.Sum(e => e.AllocatedAmount);
            sb.AppendLine($"\nBUDGET: ${budgeted:N0}/mo budgeted");
        }

        // Debt summary
        var debt = accounts
            .Where(a => a.Balance < 0 || a.AccountType == AccountType.CreditCard
                      || a.AccountType == AccountType.Mortgage || a.AccountType == AccountType.StudentLoan
                      || a.AccountType == AccountType.AutoLoan)
            .OrderByDescending(a => a.InterestRate ?? 0)
            .ToList();

        // The section is skipped when no account qualifies, so the snapshot never shows an empty
        // heading.
        if (debt.Any())
        {
            sb.AppendLine("\nDEBT SUMMARY:");
            foreach (var d in debt)
                sb.AppendLine($"  {d.Name}: ${Math.Abs(d.Balance):N0}" +
                             (d.InterestRate > 0 ? $" @ {d.InterestRate*100:N2}% APR" : ""));
        }

        return sb.ToString();
    }

    /// <summary>
    /// The environment variable takes precedence over the settings file. A missing file, a missing
    /// property or any read or parse error yields an empty string.
    /// </summary>
    private string GetApiKey()
    {
        var envKey = Environment.GetEnvironmentVariable("OPENAI_API_KEY");
        if (!string.IsNullOrEmpty(envKey)) return envKey;

        try
        {
            var prefPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Vaultly", "settings.json");
            if (File.Exists(prefPath))
            {
                using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(prefPath));
                if (doc.RootElement.TryGetProperty("AIApiKey", out var k))
                    return k.GetString() ?? string.Empty;
            }
        }
        catch { }
        return string.Empty;
    }

}

// ─── OpenAI response models ──────────────────────────────────────────────────
file sealed class OpenAiResponse
{
    /// <summary>
    /// Maps the lowercase JSON property names onto the PascalCase C# properties.
    /// </summary>
    [JsonPropertyName("choices")]
    public List<OpenAiChoice>? Choices { get; set; }
}

file sealed class OpenAiChoice
{
    [JsonPropertyName("message")]
    public OpenAiMessage? Message { get; set; }
}

file sealed class OpenAiMessage
{
    [JsonPropertyName("content")]
    public string? Content { get; set; }
}
