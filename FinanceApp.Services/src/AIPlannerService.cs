/*
 * Builds a three-month financial plan by summarising the user's accounts, recent transactions,
 * current budget and interest-bearing debts as text, sending that text inside a fixed prompt to
 * whichever AI provider AiProviderHelper selects, and parsing the model's JSON reply into
 * FullPlanResult. GenerateFullPlanAsync drives the flow: BuildContextAsync reads the database, the
 * helper supplies the key, URLs and reply extraction, and ParseMonthReview and ParseMonthPlan map
 * the reply's sections onto MonthReview and MonthPlan. Failures after the key check come back as
 * an Error string rather than being thrown.
 */
using System.Text;
using System.Text.Json;
using FinanceApp.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace FinanceApp.Services;

public class AIPlannerService
{
    private readonly AppDbContext     _db;
    private readonly HttpClient       _http;
    private readonly ILogger<AIPlannerService> _logger;

    public AIPlannerService(AppDbContext db, HttpClient http, ILogger<AIPlannerService> logger)
    {
        _db = db; _http = http; _logger = logger;
    }

    /// <summary>
    /// Returns either a populated plan or a result whose Error is set. BuildContextAsync runs
    /// before the key check and outside the try, so a database exception reaches the caller instead
    /// of becoming an Error.
    /// </summary>
    public async Task<FullPlanResult> GenerateFullPlanAsync()
    {
        var context = await BuildContextAsync();
        var apiKey  = GetApiKey();

        if (string.IsNullOrEmpty(apiKey))
        {
            var p = AiProviderHelper.IsOpenAi ? "OpenAI" : "Claude (Anthropic)";
            return new FullPlanResult { Error = $"No {p} API key configured. Add your key in Settings → API Keys." };
        }

        // Month starts are derived from the first of the current month, so AddMonths never has to
        // clamp a day; in mid-November the three labels come out as November, December and
        // January, with the year advancing on the last one.
        var now        = DateTime.Now;
        var thisMonth  = new DateTime(now.Year, now.Month, 1);
        var nextMonth  = thisMonth.AddMonths(1);
        var month3     = thisMonth.AddMonths(2);

        // Doubled quotes and braces are escapes in the verbatim interpolated string, so the model
        // sees a literal JSON template; its keys must match those read by ParseMonthReview,
        // ParseMonthPlan and the overall_insight lookup below.
        var prompt = $@"You are a personal financial planner. Review the user's financial history and create a 3-month rolling plan.

Today is {now:MMMM d, yyyy}.
This month = {thisMonth:MMMM yyyy}, Next month = {nextMonth:MMMM yyyy}, Month after = {month3:MMMM yyyy}.

=== FINANCIAL DATA ===
{context}
======================

Respond ONLY with valid JSON (no markdown fences):
{{
  ""this_month"": {{
    ""status"": ""on_track"" | ""watch"" | ""action_needed"",
    ""summary"": ""2 sentences reviewing this month's performance using real dollar amounts"",
    ""wins"": [""one thing done well with $ amount""],
    ""problems"": [""one specific problem with $ amount""],
    ""actions"": [""urgent action with $ amount"", ""second action with $ amount""]
  }},
  ""next_month"": {{
    ""theme"": ""3-4 word theme for next month"",
    ""goal"": ""one sentence goal for next month with specific target $ amount"",
    ""budget_targets"": [
      {{""category"": ""category name"", ""target"": ""$X"", ""why"": ""brief reason""}},
      {{""category"": ""category name"", ""target"": ""$X"", ""why"": ""brief reason""}},
      {{""category"": ""category name"", ""target"": ""$X"", ""why"": ""brief reason""}}
    ],
    ""actions"": [""specific step 1 with $ amount"", ""specific step 2 with $ amount"", ""specific step 3 with $ amount""]
  }},
  ""month3"": {{
    ""theme"": ""3-4 word theme"",
    ""goal"": ""one sentence goal for this month with specific target"",
    ""milestone"": ""one concrete financial milestone to hit by end of this month"",
    ""actions"": [""step 1"", ""step 2"", ""step 3""]
  }},
  ""overall_insight"": ""One powerful sentence about the user's financial trajectory""
}}

Rules: use real $ amounts from the data, never generic advice, be specific and actionable.";

        try
        {
            HttpRequestMessage request;
            // Both branches send the whole prompt as a single user message capped at 1024 tokens;
            // only the endpoint, model and authentication headers differ per provider.
            if (AiProviderHelper.IsOpenAi)
            {
                var payload = JsonSerializer.Serialize(new { model = AiProviderHelper.OpenAiModel, max_tokens = 1024, messages = new[] { new { role = "user", content = prompt } } });
                request = new HttpRequestMessage(HttpMethod.Post, AiProviderHelper.OpenAiUrl)
                { Content = new StringContent(payload, Encoding.UTF8, "application/json") };
                request.Headers.Add("Authorization", $"Bearer {apiKey}");
            }
            else
            {
                var payload = JsonSerializer.Serialize(new { model = AiProviderHelper.ClaudeModel, max_tokens = 1024, messages = new[] { new { role = "user", content = prompt } } });
                request = new HttpRequestMessage(HttpMethod.Post, AiProviderHelper.AnthropicUrl)
                { Content = new StringContent(payload, Encoding.UTF8, "application/json") };
                // Anthropic authenticates with an x-api-key header plus an API version header,
                // where OpenAI uses a bearer token.
                request.Headers.Add("x-api-key", apiKey);
                request.Headers.Add("anthropic-version", "2023-06-01");
            }

            var response = await _http.SendAsync(request);
            // A non-success status reports only the numeric code, so a 401 from OpenAI gives "API
            // error 401 — check your OpenAI API key in Settings."
            if (!response.IsSuccessStatusCode)
            {
                var providerName = AiProviderHelper.IsOpenAi ? "OpenAI" : "Claude";
                return new FullPlanResult { Error = $"API error {(int)response.StatusCode} — check your {providerName} API key in Settings." };
            }

            var json = await response.Content.ReadAsStringAsync();
            // ParseResponse extracts the model's text for the current provider; markdown code
            // fences are then stripped, so a reply of ```json{...}``` becomes {...} before
            // parsing.
            var rawContent = AiProviderHelper.ParseResponse(json)
                .Replace("```json", "").Replace("```", "").Trim();

            // Invalid JSON here, or a non-array value where the parse helpers expect a list,
            // throws and is reported through the catch below.
            using var doc = JsonDocument.Parse(rawContent);
            var root = doc.RootElement;

            // The month labels come from the local dates computed above, not from the reply; each
            // section falls back to an empty object if its key is missing.
            return new FullPlanResult
            {
                GeneratedAt     = DateTime.Now.ToString("h:mm tt · MMMM d"),
                ThisMonthLabel  = thisMonth.ToString("MMMM yyyy"),
                NextMonthLabel  = nextMonth.ToString("MMMM yyyy"),
                Month3Label     = month3.ToString("MMMM yyyy"),
                OverallInsight  = root.TryGetProperty("overall_insight", out var oi) ? oi.GetString() ?? "" : "",
                ThisMonth       = ParseMonthReview(root, "this_month"),
                NextMonth       = ParseMonthPlan(root, "next_month"),
                Month3          = ParseMonthPlan(root, "month3"),
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "AI Planner failed");
            return new FullPlanResult { Error = "Could not generate plan: " + ex.Message };
        }
    }

    /// <summary>
    /// A missing section yields a default MonthReview with status watch; a missing or null status
    /// also falls back to watch, and null array items become empty strings.
    /// </summary>
    private static MonthReview ParseMonthReview(JsonElement root, string key)
    {
        if (!root.TryGetProperty(key, out var m)) return new MonthReview();
        return new MonthReview
        {
            Status   = m.TryGetProperty("status",   out var s) ? s.GetString() ?? "watch" : "watch",
            Summary  = m.TryGetProperty("summary",  out var s2) ? s2.GetString() ?? "" : "",
            Wins     = m.TryGetProperty("wins",     out var w) ? w.EnumerateArray().Select(x => x.GetString() ?? "").ToList() : new(),
            Problems = m.TryGetProperty("problems", out var p) ? p.EnumerateArray().Select(x => x.GetString() ?? "").ToList() : new(),
            Actions  = m.TryGetProperty("actions",  out var a) ? a.EnumerateArray().Select(x => x.GetString() ?? "").ToList() : new(),
        };
    }

    /// <summary>
    /// Used for both next_month and month3; the prompt asks for milestone only in month3 and
    /// budget_targets only in next_month, so the absent fields stay empty. Each missing target
    /// field falls back to an empty string.
    /// </summary>
    private static MonthPlan ParseMonthPlan(JsonElement root, string key)
    {
        if (!root.TryGetProperty(key, out var m)) return new MonthPlan();
        var targets = new List<BudgetTarget>();
        if (m.TryGetProperty("budget_targets", out var bt))
        {
            foreach (var t in bt.EnumerateArray())
                targets.Add(new BudgetTarget {
                    Category = t.TryGetProperty("category", out var c) ? c.GetString() ?? "" : "",
                    Target   = t.TryGetProperty("target",   out var tg) ? tg.GetString() ?? "" : "",
                    Why      = t.TryGetProperty("why",      out var w) ? w.GetString() ?? "" : "",
                });
        }
        return new MonthPlan
        {
            Theme        = m.TryGetProperty("theme",     out var th) ? th.GetString() ?? "" : "",
            Goal         = m.TryGetProperty("goal",      out var g)  ? g.GetString() ?? ""  : "",
            Milestone    = m.TryGetProperty("milestone", out var ms) ? ms.GetString() ?? "" : "",
            BudgetTargets = targets,
            Actions      = m.TryGetProperty("actions",   out var a)  ? a.EnumerateArray().Select(x => x.GetString() ?? "").ToList() : new(),
        };
    }

    /// <summary>
    /// Produces plain text for the prompt: a net-worth line, one block for the current month and
    /// each of the two before it, an optional budget total, and debt lines.
    /// </summary>
    private async Task<string> BuildContextAsync()
    {
        var sb  = new StringBuilder();
        var now = DateTime.Now;

        var accounts = await _db.Accounts.Where(a => a.IsActive).ToListAsync();
        // Positive balances count as assets and negative ones as debts; balances of 5000, 1200 and
        // -3000 give assets 6200, debts 3000 and a net worth of 3200.
        var assets   = accounts.Where(a => a.Balance > 0).Sum(a => a.Balance);
        var debts    = accounts.Where(a => a.Balance < 0).Sum(a => Math.Abs(a.Balance));
        sb.AppendLine($"Net worth: ${assets - debts:N0} (assets ${assets:N0}, debts ${debts:N0})");

        // i = 0 is the current month, 1 the previous and 2 the one before; each query covers the
        // range from that month's first day up to, but not including, the next month's first day.
        for (int i = 0; i < 3; i++)
        {
            var first = new DateTime(now.Year, now.Month, 1).AddMonths(-i);
            var txs   = await _db.Transactions.Include(t => t.Category)
                .Where(t => t.TransactionDate >= first && t.TransactionDate < first.AddMonths(1)).ToListAsync();
            var income   = txs.Where(t => t.Amount > 0).Sum(t => t.Amount);
            var expenses = txs.Where(t => t.Amount < 0).Sum(t => Math.Abs(t.Amount));
            sb.AppendLine($"\n{first:MMMM yyyy}: income ${income:N0}, spent ${expenses:N0}, net ${income-expenses:N0}");
            // Only expenses are grouped; transactions without a category are pooled as
            // Uncategorized, and the six largest groups by absolute spend are listed.
            foreach (var g in txs.Where(t => t.Amount < 0).GroupBy(t => t.Category?.Name ?? "Uncategorized").OrderByDescending(x => x.Sum(t => Math.Abs(t.Amount))).Take(6))
                sb.AppendLine($"  {g.Key}: ${g.Sum(t => Math.Abs(t.Amount)):N0}");
        }

        // Only the budget for the current calendar month is used; if none exists, the budget line
        // is left out.
        var budget = await _db.Budgets.Include(b => b.Envelopes)
            .FirstOrDefaultAsync(b => b.Month == now.Month && b.Year == now.Year);
        if (budget != null)
            sb.AppendLine($"\nBudget this month: ${budget.Envelopes.Sum(e => e.AllocatedAmount):N0}");

        // Debt lines cover only accounts with a positive interest rate and a negative balance,
        // highest rate first; a rate of 0.1999 prints as 19.99% APR.
        foreach (var acc in accounts.Where(a => a.InterestRate > 0 && a.Balance < 0).OrderByDescending(a => a.InterestRate))
            sb.AppendLine($"Debt — {acc.Name}: ${Math.Abs(acc.Balance):N0} @ {acc.InterestRate * 100:N2}% APR, min ${acc.MinimumPayment:N0}/mo");

        return sb.ToString();
    }

    /// <summary>
    /// Resolved through the helper, so the key follows the selected provider.
    /// </summary>
    private static string GetApiKey() => AiProviderHelper.GetApiKey();
}

/// <summary>
/// On failure only Error is set, and every other member keeps its empty default.
/// </summary>
public class FullPlanResult
{
    public string?      Error          { get; set; }
    /// <summary>
    /// True whenever Error holds text; the success path never sets Error.
    /// </summary>
    public bool         IsError        => !string.IsNullOrEmpty(Error);
    public string       GeneratedAt    { get; set; } = string.Empty;
    public string       ThisMonthLabel { get; set; } = string.Empty;
    public string       NextMonthLabel { get; set; } = string.Empty;
    public string       Month3Label    { get; set; } = string.Empty;
    public string       OverallInsight { get; set; } = string.Empty;
    public MonthReview  ThisMonth      { get; set; } = new();
    public MonthPlan    NextMonth      { get; set; } = new();
    public MonthPlan    Month3         { get; set; } = new();
}

public class MonthReview
{
    /// <summary>
    /// Defaults to watch, matching the parser's fallback.
    /// </summary>
    public string       Status   { get; set; } = "watch";
    public string       Summary  { get; set; } = string.Empty;
    public List<string> Wins     { get; set; } = new();
    public List<string> Problems { get; set; } = new();
    public List<string> Actions  { get; set; } = new();
}

public class MonthPlan
{
    public string              Theme         { get; set; } = string.Empty;
    public string              Goal          { get; set; } = string.Empty;
    public string              Milestone     { get; set; } = string.Empty;
    public List<BudgetTarget>  BudgetTargets { get; set; } = new();
    public List<string>        Actions       { get; set; } = new();
}

/// <summary>
/// Target keeps the model's text, such as "$X", and is not parsed into a number.
/// </summary>
public class BudgetTarget
{
    public string Category { get; set; } = string.Empty;
    public string Target   { get; set; } = string.Empty;
    public string Why      { get; set; } = string.Empty;
}
