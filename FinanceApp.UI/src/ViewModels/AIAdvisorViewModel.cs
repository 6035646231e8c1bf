/*
 * Drives an advisor screen with two tabs: an analytics dashboard computed from the database and a
 * chat that sends questions to AIAdvisorService. The constructor starts LoadAnalyticsAsync and
 * then LoadCryptoAsync in sequence without awaiting them; analytics also computes the health
 * score, while subscriptions and net worth history load only when their public methods are called.
 * Every query goes through one shared AppDbContext, and results land in observable properties and
 * collections whose generated change notifications reach the view. The AI features (insights,
 * crypto projections and chat) re-read the provider key, send a prompt, and for the first two
 * parse the reply with ExtractJson before filling their collections.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinanceApp.Data;
using FinanceApp.Data.Enums;
using FinanceApp.Data.Models;
using FinanceApp.Services;
using Microsoft.EntityFrameworkCore;
using System.Collections.ObjectModel;

namespace FinanceApp.UI.ViewModels;

public partial class AIAdvisorViewModel : ObservableObject
{
    /// <summary>
    /// Gateway for every AI call here; insights, crypto projections and chat all go through
    /// AskAdvisorAsync with a prompt and a list of (text, isUser) pairs.
    /// </summary>
    private readonly AIAdvisorService _service;
    /// <summary>
    /// Single context used by every query in this class, including the six per-month cash flow
    /// queries and the separate health score queries.
    /// </summary>
    private readonly AppDbContext _db;
    /// <summary>
    /// Seed text for the Suggestions collection, copied one item per entry in the constructor;
    /// picking one fills the input through UseSuggestion.
    /// </summary>
    private static readonly string[] SuggestedQuestions =
    [
        "What's my biggest financial risk right now?",
        "How can I pay off my debt faster?",
        "Am I saving enough for pridavelnt?",
        "Where am I overspending this month?",
        "What should I prioritize — debt or savings?",
        "Give me a 3-step plan to improve my finances",
    ];

    // ── Chat ──────────────────────────────────────────────────────────────
    [ObservableProperty] private string _activeTab = "Analytics";
    /// <summary>
    /// Each [ObservableProperty] field yields a generated property named without the underscore and
    /// with a capital first letter, for example UserInput, which is what the view and this class
    /// read and write.
    /// </summary>
    [ObservableProperty] private string _userInput = string.Empty;
    [ObservableProperty] private bool _isThinking;
    [ObservableProperty] private bool _hasMessages;
    [ObservableProperty] private bool _hasApiKey;
    /// <summary>
    /// Overwritten by RefreshHasApiKey with provider-specific text; this default holds only until
    /// that first call.
    /// </summary>
    [ObservableProperty] private string _noApiKeyMessage = "Add your AI provider API key in Settings → API Keys.";
    [ObservableProperty] private string _analysisLabel = "AI analysis — not financial advice";

    /// <summary>
    /// Computed from ActiveTab, so they raise no notification of their own; OnActiveTabChanged
    /// raises it for them.
    /// </summary>
    public bool ShowAnalytics => ActiveTab == "Analytics";
    public bool ShowChat      => ActiveTab == "Chat";
    /// <summary>
    /// Shows an ellipsis while a chat request is in flight; OnIsThinkingChanged keeps the binding
    /// current.
    /// </summary>
    public string AskButtonLabel => IsThinking ? "..." : "Ask";

    /// <summary>
    /// Chat log in display order; AskAsync appends the user bubble, a temporary thinking bubble and
    /// then either the reply or an error bubble.
    /// </summary>
    public ObservableCollection<ChatBubble> Messages { get; } = [];
    public ObservableCollection<SuggestedQuestion> Suggestions { get; } = [];

    // ── Analytics ─────────────────────────────────────────────────────────
    [ObservableProperty] private string _netWorthDisplay = "";
    [ObservableProperty] private string _netWorthColor  = "#1A7A3C";
    [ObservableProperty] private string _monthlyIncomeDisp = "";
    [ObservableProperty] private string _monthlySpentDisp  = "";
    [ObservableProperty] private string _savingsRateDisp   = "";
    [ObservableProperty] private string _savingsRateColor  = "#1A7A3C";
    [ObservableProperty] private string _debtToIncomeDisp  = "";
    [ObservableProperty] private string _debtToIncomeColor = "#1A7A3C";
    /// <summary>
    /// Starts true because the constructor begins loading analytics immediately; LoadAnalyticsAsync
    /// clears it in its finally block.
    /// </summary>
    [ObservableProperty] private bool _isLoadingAnalytics = true;
    /// <summary>
    /// Empty on success; otherwise holds either the database recovery message or a chain of
    /// exception messages.
    /// </summary>
    [ObservableProperty] private string _loadError = string.Empty;

    public ObservableCollection<SpendingBar> SpendingBars { get; } = [];
    /// <summary>
    /// Six rows, oldest month first, with the current month flagged IsCurrent.
    /// </summary>
    public ObservableCollection<CashFlowRow> CashFlowRows { get; } = [];
    public ObservableCollection<DebtHealthRow> DebtRows  { get; } = [];

    // ── AI Insights ───────────────────────────────────────────────────────
    public ObservableCollection<AiInsight> Insights { get; } = [];
    [ObservableProperty] private bool _isLoadingInsights;
    [ObservableProperty] private string _insightError = "";
    [ObservableProperty] private string _insightProgress = "";

    // ── Health Score ──────────────────────────────────────────────────────
    public ObservableCollection<HealthScoreItem> HealthItems { get; } = [];
    /// <summary>
    /// Sum of five component scores with maxima 25, 20, 20, 20 and 15, so it ranges from 0 to 100.
    /// </summary>
    [ObservableProperty] private int _healthScore;
    [ObservableProperty] private string _healthScoreLabel = "";
    [ObservableProperty] private string _healthScoreColor = "#1E6EC8";
    [ObservableProperty] private string _healthScoreDesc  = "";

    // ── Subscriptions ─────────────────────────────────────────────────────
    public ObservableCollection<SubscriptionItem> Subscriptions { get; } = [];
    [ObservableProperty] private string _subscriptionTotalMonthly = "";
    [ObservableProperty] private string _subscriptionTotalAnnual = "";
    [ObservableProperty] private int    _subscriptionCount;
    /// <summary>
    /// Computed from SubscriptionCount; OnSubscriptionCountChanged raises its notification.
    /// </summary>
    public string SubscriptionCountLabel => $"{SubscriptionCount} recurring subscriptions detected";

    // ── Crypto Projections ────────────────────────────────────────────────
    public ObservableCollection<CryptoHolding>      CryptoHoldings    { get; } = [];
    /// <summary>
    /// At most one scenario per holding: the debt for which selling that holding saves the most
    /// APR-weighted interest.
    /// </summary>
    public ObservableCollection<CryptoDebtScenario> CryptoScenarios   { get; } = [];
    /// <summary>
    /// Filled only by RunAiProjectionAsync from the AI reply, one entry per item in its projections
    /// array.
    /// </summary>
    public ObservableCollection<CryptoProjection>   CryptoProjections { get; } = [];
    [ObservableProperty] private string _cryptoTotalValue   = "";
    [ObservableProperty] private string _cryptoTotalGain    = "";
    [ObservableProperty] private string _cryptoGainColor    = "#1A7A3C";
    [ObservableProperty] private bool   _hasCrypto;
    [ObservableProperty] private bool _isLoadingCrypto;
    /// <summary>
    /// True only while RunAiProjectionAsync is running, which can outlast IsLoadingCrypto.
    /// </summary>
    [ObservableProperty] private bool    _isProjecting;
    [ObservableProperty] private string  _cryptoLastUpdated = "";
    [ObservableProperty] private string  _aiProjectionSummary = "";
    [ObservableProperty] private string  _bestSellWindow = "";
    [ObservableProperty] private string  _riskLevel = "";
    [ObservableProperty] private string  _riskColor = "#B45309";

    // ── Net Worth History ─────────────────────────────────────────────────
    public ObservableCollection<NetWorthPoint> NetWorthHistory { get; } = [];
    /// <summary>
    /// Set only by LoadNetWorthHistoryAsync, as the change from the oldest to the newest monthly
    /// snapshot.
    /// </summary>
    [ObservableProperty] private string _nwTrend = "";
    [ObservableProperty] private string _nwTrendColor = "#1A7A3C";

    // ── Live Prices (CoinGecko, free, no API key) ─────────────────────────
    private readonly CoinGeckoService _coinGecko;

    /// <summary>
    /// Builds the view model and starts both analytics and crypto loading without awaiting them, so
    /// the constructor returns before any data exists. Both loads use the same injected
    /// AppDbContext, so crypto loading starts only after analytics loading has finished.
    /// </summary>
    public AIAdvisorViewModel(AIAdvisorService service, AppDbContext db, CoinGeckoService coinGecko)
    {
        _service   = service;
        _db        = db;
        _coinGecko = coinGecko;
        // Runs before any load so HasApiKey and the provider-specific labels are set from the
        // start.
        RefreshHasApiKey();
        foreach (var q in SuggestedQuestions)
            Suggestions.Add(new SuggestedQuestion { Text = q });
        // The task is discarded; errors raised inside the loads' try blocks surface through
        // LoadError and AiProjectionSummary rather than through this task.
        _ = LoadInitialAsync();
    }

    private async Task LoadInitialAsync()
    {
        await LoadAnalyticsAsync();
        await LoadCryptoAsync();
    }

    /// <summary>
    /// Generated hook run by the ActiveTab setter after the value changes; it notifies the two tab
    /// visibility flags derived from it.
    /// </summary>
    partial void OnActiveTabChanged(string value)
    {
        OnPropertyChanged(nameof(ShowAnalytics));
        OnPropertyChanged(nameof(ShowChat));
    }

    partial void OnIsThinkingChanged(bool value) => OnPropertyChanged(nameof(AskButtonLabel));

    partial void OnSubscriptionCountChanged(int value) => OnPropertyChanged(nameof(SubscriptionCountLabel));

    /// <summary>
    /// Reads the key and provider from AiProviderHelper on each call, so commands that call it
    /// first pick up a key entered in Settings without rebuilding the view model. An empty or
    /// whitespace key counts as missing.
    /// </summary>
    public void RefreshHasApiKey()
    {
        HasApiKey = !string.IsNullOrWhiteSpace(AiProviderHelper.GetApiKey());
        if (AiProviderHelper.IsOpenAi)
        {
            NoApiKeyMessage = "Add your OpenAI API key in Settings → API Keys.";
            AnalysisLabel = "GPT-4o analysis — not financial advice";
        }
        else
        {
            NoApiKeyMessage = "Add your Claude API key in Settings → API Keys.";
            AnalysisLabel = "Claude Sonnet analysis — not financial advice";
        }
    }

    /// <summary>
    /// Generates SwitchTabCommand; the command parameter becomes ActiveTab verbatim, so only
    /// "Analytics" and "Chat" make a tab visible.
    /// </summary>
    [RelayCommand]
    private void SwitchTab(string tab) => ActiveTab = tab;

    // ── Load All Analytics ─────────────────────────────────────────────────
    public async Task LoadAnalyticsAsync()
    {
        // Resets the flag and error first so a repeat call shows a fresh loading state; every
        // collection is cleared before refilling, so repeated calls do not duplicate rows.
        IsLoadingAnalytics = true;
        LoadError = string.Empty;
        try
        {
            // Local time drives both the current month window and the six monthly cash flow
            // windows below.
            var now   = DateTime.Now;
            // The month window is half-open, [first, nextMonthStart), so a transaction dated exactly
            // on the 1st of next month is left out.
            var first = new DateTime(now.Year, now.Month, 1);
            var nextMonthStart = first.AddMonths(1);

            // Net worth
            var accounts = await _db.Accounts.Where(a => a.IsActive).ToListAsync();
            // Accounts are split by sign: positive balances count as assets and negative ones as
            // debts, so an account at zero counts as neither. Example: 12,000 and 3,000 in assets
            // against a -5,000 card gives 10,000, shown green.
            var totalAssets = accounts.Where(a => a.Balance > 0).Sum(a => a.Balance);
            var totalDebts  = accounts.Where(a => a.Balance < 0).Sum(a => Math.Abs(a.Balance));
            var netWorth    = totalAssets - totalDebts;
            NetWorthDisplay = $"${netWorth:N0}";
            NetWorthColor   = netWorth >= 0 ? "#1A7A3C" : "#C0392B";

            // This month income/spend
            var txs = await _db.Transactions
                .Include(t => t.Category)
                .Where(t => t.TransactionDate >= first && t.TransactionDate < nextMonthStart)
                .ToListAsync();

            // IncomeOnly and SpendingOnly split this month's transactions; spending is summed as
            // absolute values so both totals are positive.
            var income  = txs.IncomeOnly().Sum(t => t.Amount);
            var spent   = txs.SpendingOnly().Sum(t => Math.Abs(t.Amount));
            MonthlyIncomeDisp = $"${income:N0}";
            MonthlySpentDisp  = $"${spent:N0}";

            // Percent of income kept, zero when there is no income. Example: income 5,000 and
            // spending 4,000 give 20%, green; 10% to under 20% is amber, and below 10% is red,
            // including negative rates when spending exceeds income.
            var savingsRate = income > 0 ? (income - spent) / income * 100 : 0;
            SavingsRateDisp = $"{savingsRate:N0}%";
            SavingsRateColor = savingsRate >= 20 ? "#1A7A3C" : savingsRate >= 10 ? "#B45309" : "#C0392B";

            // Minimum payments of debt accounts only, with null counted as zero, over this month's
            // income. Example: 1,500 against 5,000 is 30%, amber; up to 20% is green and above 36%
            // red.
            var debtPayments = accounts.Where(a => a.Balance < 0).Sum(a => a.MinimumPayment ?? 0);
            var dti = income > 0 ? debtPayments / income * 100 : 0;
            DebtToIncomeDisp  = $"{dti:N0}%";
            DebtToIncomeColor = dti <= 20 ? "#1A7A3C" : dti <= 36 ? "#B45309" : "#C0392B";

            // Spending by category
            SpendingBars.Clear();
            // Top eight spending categories by absolute total; transactions without a category are
            // grouped under Uncategorized.
            var topCats = txs
                .SpendingOnly()
                .GroupBy(t => t.Category?.Name ?? "Uncategorized")
                .Select(g => new { Name = g.Key, Total = g.Sum(t => Math.Abs(t.Amount)) })
                .OrderByDescending(x => x.Total)
                .Take(8)
                .ToList();

            // The largest category sets the bar scale; with no spending it falls back to 1 and the
            // loop adds nothing. Example: a top of 1,000 and another at 500 give widths 260 and
            // 130, the 500 amber because it reaches half the top, while red needs three quarters.
            // Pct is the share of all spending, not of the top category.
            var maxSpend = topCats.FirstOrDefault()?.Total ?? 1;
            foreach (var cat in topCats)
                SpendingBars.Add(new SpendingBar
                {
                    Category  = cat.Name,
                    Amount    = $"${cat.Total:N0}",
                    Pct       = $"{cat.Total / (spent > 0 ? spent : 1) * 100:N0}%",
                    BarWidth  = Math.Max(4, (double)(cat.Total / maxSpend) * 260),
                    BarColor  = cat.Total >= maxSpend * 0.75m ? "#C0392B"
                              : cat.Total >= maxSpend * 0.5m  ? "#B45309" : "#1E6EC8",
                });

            // Cash flow last 6 months
            CashFlowRows.Clear();
            // Counts down so rows are added oldest first and i equals 0 for the current month;
            // each month issues its own database query.
            for (int i = 5; i >= 0; i--)
            {
                // Months step back from the first of the current month, so each window is a whole
                // calendar month; with i of 5 the window starts five months before this one.
                var mStart = new DateTime(now.Year, now.Month, 1).AddMonths(-i);
                var mEnd   = mStart.AddMonths(1);
                var mTxs   = await _db.Transactions
                    .Where(t => t.TransactionDate >= mStart && t.TransactionDate < mEnd)
                    .ToListAsync();
                var mIn  = mTxs.IncomeOnly().Sum(t => t.Amount);
                var mOut = mTxs.SpendingOnly().Sum(t => Math.Abs(t.Amount));
                var mNet = mIn - mOut;
                // Income and spending bars share one scale, twice this month's top category total
                // (at least 1), times 90; only the minimum of 4 is enforced, so a month above that
                // total draws wider than 90. The Net text carries its own sign.
                CashFlowRows.Add(new CashFlowRow
                {
                    Month     = mStart.ToString("MMM yy"),
                    Income    = $"${mIn:N0}",
                    Spent     = $"${mOut:N0}",
                    Net       = mNet >= 0 ? $"+${mNet:N0}" : $"-${Math.Abs(mNet):N0}",
                    NetColor  = mNet >= 0 ? "#1A7A3C" : "#C0392B",
                    IsCurrent = i == 0,
                    IncomeBarW = Math.Max(4, (double)(mIn / Math.Max(maxSpend * 2, 1)) * 90),
                    SpentBarW  = Math.Max(4, (double)(mOut / Math.Max(maxSpend * 2, 1)) * 90),
                });
            }

            // Debt health
            DebtRows.Clear();
            // Includes accounts that are in debt or carry a minimum payment, highest interest rate
            // first. InterestRate is a fraction here and becomes a percentage once multiplied by
            // 100.
            foreach (var d in accounts
                .Where(a => a.Balance < 0 || a.MinimumPayment.GetValueOrDefault() > 0)
                .OrderByDescending(a => a.InterestRate.GetValueOrDefault()))
            {
                var bal = Math.Abs(d.Balance);
                var apr = d.InterestRate.GetValueOrDefault() * 100;
                var minPay = d.MinimumPayment.GetValueOrDefault();
                int months = 0;

                // Prefer date-based: LoanStartDate + Term = fixed payoff date
                if (d.LoanTermMonths.HasValue && d.LoanStartDate.HasValue)
                {
                    var payoffDate = d.LoanStartDate.Value.AddMonths(d.LoanTermMonths.Value);
                    // Months left from today to start plus term, using 30.44 days as an average
                    // month and never below zero, so a loan past its payoff date shows 0.
                    months = Math.Max(0, (int)((payoffDate - DateTime.Now).TotalDays / 30.44));
                }
                else if (minPay > 0 && apr > 0)
                {
                    // Fallback: standard amortization formula
                    try
                    {
                        // Solves n = -ln(1 - B·r/P) / ln(1 + r) with monthly rate r. Example:
                        // balance 10,000 at 24% gives r 0.02; at 300 a month B·r/P is 0.667, so n
                        // is 1.099 / 0.0198 ≈ 55.5, rounded up to 56 months.
                        months = (int)Math.Ceiling(
                            -Math.Log(1 - (double)(bal * d.InterestRate.GetValueOrDefault() / 12 / minPay))
                            / Math.Log(1 + (double)(d.InterestRate.GetValueOrDefault() / 12)));
                    }
                    catch { months = 0; }
                }

                // Without a fixed term, zero months shows a dash; with one, the months always
                // print and the payoff month follows in parentheses. Example: 56 months prints as
                // 4yr 8mo.
                var payoffStr = !d.LoanTermMonths.HasValue || !d.LoanStartDate.HasValue
                    ? (months > 0 ? (months < 12 ? $"{months}mo" : $"{months / 12}yr {months % 12}mo") : "—")
                    : (months < 12 ? $"{months}mo" : $"{months / 12}yr {months % 12}mo")
                      + $" ({d.LoanStartDate.Value.AddMonths(d.LoanTermMonths.Value):MMM yyyy})";

                // For fixed-term loans, compute the true P+I+T+I payment from historical principal
                var displayPay = minPay > 0 ? $"${minPay:N0}/mo" : "—";
                // Needs a term, an original amount and a positive payment; otherwise the plain
                // payment text stands.
                if (d.LoanTermMonths.HasValue && d.OriginalLoanAmount.HasValue && minPay > 0)
                {
                    var rMo = d.InterestRate.GetValueOrDefault() / 12;
                    var n = d.LoanTermMonths.Value;
                    if (rMo > 0 && n > 0)
                    {
                        // Standard annuity payment P·r·(1+r)^n / ((1+r)^n - 1). Example: 200,000
                        // at 6% over 360 months gives r 0.005, (1+r)^n ≈ 6.023 and about 1,199.10
                        // a month.
                        var implied = d.OriginalLoanAmount.Value * rMo
                            * (decimal)Math.Pow((double)(1 + rMo), n)
                            / ((decimal)Math.Pow((double)(1 + rMo), n) - 1);
                        // Whatever the recorded payment exceeds the computed one counts as escrow,
                        // shown only above 10 so small rounding gaps get no label. Example: a
                        // recorded 1,600 against 1,199.10 shows about 401 of escrow.
                        var escrow = minPay - Math.Round(implied, 2);
                        if (escrow > 10)
                            displayPay = $"${minPay:N0}/mo (incl. ${escrow:N0} escrow)";
                    }
                }

                // Risk flags follow the same APR bands as AprColor: 20% and up high, 10% to under
                // 20% medium, below 10% low, so exactly one is true.
                DebtRows.Add(new DebtHealthRow
                {
                    Name       = d.Name,
                    Balance    = $"${bal:N0}",
                    Apr        = apr > 0 ? $"{apr:N2}%" : "—",
                    AprColor   = apr >= 20 ? "#C0392B" : apr >= 10 ? "#B45309" : "#718096",
                    MinPayment = displayPay,
                    Payoff     = payoffStr,
                    IsHighRisk = apr >= 20,
                    IsMedRisk  = apr >= 10 && apr < 20,
                    IsLowRisk  = apr < 10,
                });
            }

            // Health score
            await ComputeHealthScore();
        }
        catch (Exception ex)
        {
            // Corruption errors are reported through DatabaseHealthService and shown with its
            // recovery text instead of the raw message.
            if (DatabaseHealthService.IsCorruptionException(ex))
            {
                DatabaseHealthService.MarkCorrupted(ex.Message);
                LoadError = DatabaseHealthService.RecoveryMessage;
            }
            else
            {
                // Appends every inner exception, joined by arrows, so the inner causes reach the
                // user along with the outer message.
                var sb = new System.Text.StringBuilder();
                sb.Append("Failed to load analytics: ").Append(ex.Message);
                var inner = ex.InnerException;
                while (inner is not null)
                {
                    sb.Append(" → ").Append(inner.Message);
                    inner = inner.InnerException;
                }
                LoadError = sb.ToString();
            }
        }
        finally
        {
            IsLoadingAnalytics = false;
        }
    }

    // ── Generate AI Financial Insights ───────────────────────────────────
    [RelayCommand]
    private async Task GenerateInsightsAsync()
    {
        // Re-reads the key on every click; without one the provider-specific message is shown and
        // nothing is cleared or sent.
        RefreshHasApiKey();
        if (!HasApiKey) { InsightError = NoApiKeyMessage; return; }
        IsLoadingInsights = true;
        InsightError = "";
        InsightProgress = "Reading your financial data...";
        Insights.Clear();
        try
        {
            await Task.Delay(400); // brief pause so user sees the message
            InsightProgress = "Analyzing spending patterns...";
            await Task.Delay(300);
            InsightProgress = "Consulting AI advisor...";

            // The prompt asks for exactly four items, but the loop below adds however many the
            // array holds.
            var prompt = "Analyze this user's financial data and give me exactly 4 specific, actionable insights. " +
                         "Format: return a JSON array of objects with 'title' (short), 'body' (2 sentences max), 'type' (one of: warning, tip, positive, action). " +
                         "Respond with ONLY the JSON array, no preamble, no explanation, no markdown code fences.";
            // Sent with an empty history, so the request carries none of the chat conversation.
            var response = await _service.AskAdvisorAsync(prompt, new List<(string, bool)>());

            // Extract JSON robustly: strip markdown fences, find outermost [...]
            var jsonPayload = ExtractJson(response, expectArray: true);

            // No opening bracket in the reply means no JSON was found; the reply itself, shortened
            // by TrimForDisplay, becomes the error text.
            if (jsonPayload is null)
            {
                InsightError = TrimForDisplay(response);
                return;
            }

            // Malformed JSON throws JsonException, handled below with a retry hint; a root that is
            // not an array or a field that is not a string raises a different exception and lands
            // in the generic handler.
            using var doc = System.Text.Json.JsonDocument.Parse(jsonPayload);
            InsightProgress = "Building your insights...";
            // Each array element becomes one insight, styled by type; any type other than warning,
            // positive or action gets the lightbulb icon and amber colors.
            foreach (var item in doc.RootElement.EnumerateArray())
            {
                // Missing or null fields fall back to defaults: type becomes tip, and title and
                // body become empty.
                var type  = item.TryGetProperty("type", out var t) ? t.GetString() ?? "tip" : "tip";
                var title = item.TryGetProperty("title", out var ti) ? ti.GetString() ?? "" : "";
                var body  = item.TryGetProperty("body", out var b) ? b.GetString() ?? "" : "";
                Insights.Add(new AiInsight
                {
                    Title     = title,
                    Body      = body,
                    Type      = type,
                    IconText  = type == "warning" ? "⚠" : type == "positive" ? "✓" : type == "action" ? "→" : "💡",
                    IconColor = type == "warning" ? "#C0392B" : type == "positive" ? "#1A7A3C" : type == "action" ? "#1E6EC8" : "#B45309",
                    TitleColor = type == "warning" ? "#C0392B" : type == "positive" ? "#1A7A3C" : type == "action" ? "#1E6EC8" : "#B45309",
                });
            }
        }
        catch (System.Text.Json.JsonException)
        {
            // Raised by JsonDocument.Parse when the extracted text is not valid JSON, including
            // the unbalanced tail ExtractJson can return.
            InsightError = "AI returned malformed JSON. Try Generate Insights again.";
        }
        catch (Exception ex) { InsightError = "Could not generate insights: " + ex.Message; }
        finally
        {
            // Runs after the early return too, so the spinner and progress text are cleared on
            // every path past the key check.
            IsLoadingInsights = false;
            InsightProgress = "";
        }
    }

    /// <summary>Strips markdown code fences and extracts the outermost JSON array or object.
    /// Handles cases where AI adds commentary before or after the JSON payload.</summary>
    private static string? ExtractJson(string response, bool expectArray)
    {
        // Null, empty or whitespace replies yield null, which callers treat as no JSON found.
        if (string.IsNullOrWhiteSpace(response)) return null;
        var s = response.Trim();

        // Strip markdown code fences (```json ... ``` or ``` ... ```)
        var fenceIdx = s.IndexOf("```", StringComparison.Ordinal);
        // Only the first fenced block is used: the text between the newline after the opening
        // fence, which skips a language tag such as json, and the next fence. With no newline
        // after the fence or no closing fence, the string is left as is.
        if (fenceIdx >= 0)
        {
            var fenceOpen = s.IndexOf('\n', fenceIdx);
            if (fenceOpen > 0)
            {
                var fenceClose = s.IndexOf("```", fenceOpen + 1, StringComparison.Ordinal);
                if (fenceClose > fenceOpen)
                    s = s.Substring(fenceOpen + 1, fenceClose - fenceOpen - 1);
            }
        }

        // Find the outermost [...] or {...}, ignoring brackets inside JSON strings
        var openChar  = expectArray ? '[' : '{';
        var closeChar = expectArray ? ']' : '}';
        // Scanning starts at the first opening character anywhere in the text, so leading
        // commentary is skipped.
        var startIdx  = s.IndexOf(openChar);
        if (startIdx < 0) return null;
        // depth counts unmatched opening characters; only the expected pair is counted, so when
        // looking for an array, braces inside it are ignored.
        int depth = 0;
        bool inString = false, escape = false;
        for (int i = startIdx; i < s.Length; i++)
        {
            var c = s[i];
            // Inside a string literal an escaped character is skipped and only an unescaped quote
            // ends the string, so brackets in values leave depth alone. Example: in [{"t":"a ]
            // b"}] the ] inside the quotes is ignored and the whole array is returned.
            if (inString)
            {
                if (escape) { escape = false; continue; }
                if (c == '\\') { escape = true; continue; }
                if (c == '"') inString = false;
                continue;
            }
            if (c == '"') { inString = true; continue; }
            if (c == openChar) depth++;
            else if (c == closeChar)
            {
                depth--;
                // Returning on the first return to depth zero drops any commentary after the
                // payload.
                if (depth == 0) return s.Substring(startIdx, i - startIdx + 1);
            }
        }
        // Unbalanced — return from start to end and let JSON parser report error
        return s.Substring(startIdx).Trim();
    }

    /// <summary>
    /// Turns a raw AI reply into text short enough for an error label.
    /// </summary>
    private static string TrimForDisplay(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "Empty response.";
        s = s.Trim();
        // Line breaks become spaces so the text stays on one line.
        s = s.Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ");
        // Caps at 250 characters: 247 kept plus three dots.
        return s.Length > 250 ? s[..247] + "..." : s;
    }

    // ── Health Score ──────────────────────────────────────────────────────
    private async Task ComputeHealthScore()
    {
        // Runs its own queries rather than reusing LoadAnalyticsAsync's data, and works on a
        // rolling six-month window instead of calendar months.
        HealthItems.Clear();
        var now = DateTime.Now;
        var accounts = await _db.Accounts.Where(a => a.IsActive).ToListAsync();
        // The cutoff is now minus six months to the day, not the first of a month.
        var txs = await _db.Transactions.Where(t => t.TransactionDate >= now.AddMonths(-6)).ToListAsync();

        var netWorth = accounts.Where(a => a.Balance > 0).Sum(a => a.Balance)
                     - accounts.Where(a => a.Balance < 0).Sum(a => Math.Abs(a.Balance));
        // Totals are divided by 6 however many months actually hold data, giving monthly averages.
        var income6m = txs.IncomeOnly().Sum(t => t.Amount) / 6;
        var spent6m = txs.SpendingOnly().Sum(t => Math.Abs(t.Amount)) / 6;
        // Cash on hand is the sum of Savings and Checking balances, negative ones included.
        var savings = accounts.Where(a => a.AccountType == AccountType.Savings || a.AccountType == AccountType.Checking)
                               .Sum(a => a.Balance);
        int score = 0;

        // Savings rate: 25pts
        var savingsRate = income6m > 0 ? (income6m - spent6m) / income6m * 100 : 0;
        // Bands: 20% or more scores 25, 10% or more 18, 5% or more 10, any positive rate 5,
        // otherwise 0.
        int srScore = savingsRate >= 20 ? 25 : savingsRate >= 10 ? 18 : savingsRate >= 5 ? 10 : savingsRate > 0 ? 5 : 0;
        score += srScore;
        HealthItems.Add(new HealthScoreItem { Label = "Savings Rate", Value = $"{savingsRate:N0}%", Score = srScore, MaxScore = 25, Color = srScore >= 20 ? "#1A7A3C" : srScore >= 10 ? "#B45309" : "#C0392B", Icon = "💰", Tip = "Target 20%+ of income" });

        // Emergency fund: 20pts
        var monthsSaved = spent6m > 0 ? (double)(savings / spent6m) : 0;
        // Months of average spending covered by cash. Example: 9,000 over 3,000 monthly spending
        // is 3.0 months, 14 points; with no spending the ratio is 0.
        int efScore = monthsSaved >= 6 ? 20 : monthsSaved >= 3 ? 14 : monthsSaved >= 1 ? 7 : 0;
        score += efScore;
        HealthItems.Add(new HealthScoreItem { Label = "Emergency Fund", Value = $"{monthsSaved:N1} months", Score = efScore, MaxScore = 20, Color = efScore >= 16 ? "#1A7A3C" : efScore >= 10 ? "#B45309" : "#C0392B", Icon = "🛡️", Tip = "Target 3–6 months of expenses" });

        // DTI: 20pts
        var debtPays = accounts.Where(a => a.Balance < 0).Sum(a => a.MinimumPayment.GetValueOrDefault());
        // No income yields 100%, which scores 0. Example: 1,400 in payments on 5,000 income is
        // 28%, 15 points.
        var dti = income6m > 0 ? (double)(debtPays / income6m * 100) : 100;
        int dtiScore = dti <= 15 ? 20 : dti <= 28 ? 15 : dti <= 36 ? 10 : dti <= 50 ? 5 : 0;
        score += dtiScore;
        HealthItems.Add(new HealthScoreItem { Label = "Debt-to-Income", Value = $"{dti:N0}%", Score = dtiScore, MaxScore = 20, Color = dtiScore >= 16 ? "#1A7A3C" : dtiScore >= 10 ? "#B45309" : "#C0392B", Icon = "📊", Tip = "Keep below 36% for financial health" });

        // High APR debt: 20pts
        var highApr = accounts.Where(a => a.InterestRate.GetValueOrDefault() * 100 >= 20 && a.Balance < 0).Sum(a => Math.Abs(a.Balance));
        // Sums balances of debts at 20% APR or more; none gives the full 20, under 5,000 gives 12,
        // under 15,000 gives 7, anything larger 2.
        int hrScore = highApr == 0 ? 20 : highApr < 5000 ? 12 : highApr < 15000 ? 7 : 2;
        score += hrScore;
        HealthItems.Add(new HealthScoreItem { Label = "High-APR Debt", Value = highApr == 0 ? "None" : $"${highApr:N0}", Score = hrScore, MaxScore = 20, Color = hrScore >= 16 ? "#1A7A3C" : hrScore >= 10 ? "#B45309" : "#C0392B", Icon = "⚡", Tip = "Eliminate 20%+ APR debt first" });

        // Net worth 15pts
        int nwScore = netWorth > 100000 ? 15 : netWorth > 0 ? 10 : netWorth > -50000 ? 5 : 0;
        // Net worth bands: over 100,000 scores 15, positive 10, above -50,000 5, otherwise 0.
        score += nwScore;
        HealthItems.Add(new HealthScoreItem { Label = "Net Worth", Value = $"${netWorth:N0}", Score = nwScore, MaxScore = 15, Color = nwScore >= 12 ? "#1A7A3C" : nwScore >= 7 ? "#B45309" : "#C0392B", Icon = "📈", Tip = "Growing net worth signals financial progress" });

        // Example total: 18 + 14 + 15 + 12 + 10 = 69, labelled Good but colored amber with the
        // middle description, since color and description switch at 70 while the label switches at
        // 65.
        HealthScore = score;
        HealthScoreColor = score >= 70 ? "#1A7A3C" : score >= 50 ? "#B45309" : "#C0392B";
        HealthScoreLabel = score >= 80 ? "Excellent" : score >= 65 ? "Good" : score >= 50 ? "Fair" : "Needs Work";
        HealthScoreDesc  = score >= 70 ? "Your finances are in solid shape. Keep building on your strengths."
            : score >= 50 ? "Making progress — focus on the red items above to improve your score."
            : "Your finances need attention. Prioritize emergency fund and high-APR debt.";
    }

    // ── Subscriptions Detection ───────────────────────────────────────────
    public async Task LoadSubscriptionsAsync()
    {
        // Clears the list first so each call rebuilds it from the database.
        Subscriptions.Clear();
        // Looks back thirteen months, so a yearly charge can appear twice; such a pair has a gap
        // far over 35 days and is dropped by the filter below.
        var cutoff = DateTime.Now.AddMonths(-13);

        // Fetch all spending transactions with a description, newest first
        var recurring = await _db.Transactions
            .Include(t => t.Category)
            .SpendingOnly()
            .Where(t => t.TransactionDate >= cutoff && t.Description != null)
            .OrderByDescending(t => t.TransactionDate)
            .ToListAsync();

        // Group by normalized description (strip numbers/IDs)
        var groups = recurring
            .GroupBy(t => NormalizeMerchant(t.Description!))
            .Where(g => g.Count() >= 2)
            .Select(g =>
            {
                // Newest first, so ordered[0] is the last charge and each gap below is positive.
                var ordered = g.OrderByDescending(t => t.TransactionDate).ToList();
                // Averages the distinct absolute amounts, not every charge. Example: 9.99, 9.99
                // and 12.99 give (9.99 + 12.99) / 2 = 11.49.
                var avg = ordered.Select(t => Math.Abs(t.Amount)).Distinct().ToList().Average();
                // Days between consecutive charges, averaged into AvgDiff; groups averaging more
                // than 35 days are dropped next.
                var gaps = new List<double>();
                for (int i = 0; i < ordered.Count - 1; i++)
                    gaps.Add((ordered[i].TransactionDate - ordered[i + 1].TransactionDate).TotalDays);
                return new
                {
                    Name     = g.Key,
                    Avg      = avg,
                    Count    = ordered.Count,
                    Last     = ordered[0].TransactionDate,
                    AvgDiff  = gaps.Any() ? gaps.Average() : 30.0,
                    Category = ordered[0].Category?.Name ?? "",
                };
            })
            .Where(g => g.AvgDiff <= 35) // roughly monthly or biweekly
            .OrderByDescending(g => g.Avg)
            .Take(20)
            .ToList();

        decimal totalMonthly = 0, totalAnnual = 0;
        foreach (var g in groups)
        {
            // Frequency from the average gap: up to 8 days is weekly (52 a year), up to 16
            // bi-weekly (26), otherwise monthly (12). Example: 11.49 every 30 days gives 137.88 a
            // year and 11.49 a month.
            var freq = g.AvgDiff <= 8 ? "Weekly" : g.AvgDiff <= 16 ? "Bi-weekly" : "Monthly";
            var annual = g.AvgDiff <= 8 ? g.Avg * 52 : g.AvgDiff <= 16 ? g.Avg * 26 : g.Avg * 12;
            var monthly = annual / 12;
            var daysSinceLast = (DateTime.Now - g.Last).TotalDays;
            // Flagged as possibly overdue when the time since the last charge exceeds one and a
            // half average gaps, for example more than 45 days on a 30-day pattern.
            var status = daysSinceLast > g.AvgDiff * 1.5 ? "Overdue?" : "Active";
            var statusColor = daysSinceLast > g.AvgDiff * 1.5 ? "#B45309" : "#1A7A3C";
            totalMonthly += monthly;
            totalAnnual += annual;
            Subscriptions.Add(new SubscriptionItem
            {
                Name = g.Name,
                AmountRaw = g.Avg,
                Amount = $"${g.Avg:N2}",
                Frequency = freq,
                LastCharged = g.Last.ToString("MMM d"),
                TimesThisYear = g.Count,
                AnnualCost = $"${annual:N0}/yr",
                Category = g.Category,
                StatusText = status,
                StatusColor = statusColor,
            });
        }
        SubscriptionTotalMonthly = $"${totalMonthly:N0}/mo";
        SubscriptionTotalAnnual  = $"${totalAnnual:N0}/yr";
        // Set last; its change hook updates SubscriptionCountLabel.
        SubscriptionCount        = Subscriptions.Count;
    }

    /// <summary>
    /// Grouping key: the uppercased description with every run of four or more digits removed and
    /// spaces collapsed. Example: "Gym ref 12345" and "GYM REF 67890" both become GYM REF.
    /// </summary>
    private static string NormalizeMerchant(string desc)
    {
        // Normalize case
        desc = desc.ToUpperInvariant();
        // Remove long numbers (reference IDs)
        var cleaned = System.Text.RegularExpressions.Regex.Replace(desc, @"\d{4,}", "").Trim();
        // Collapse multiple spaces
        cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, @"\s+", " ").Trim();
        // If only digits were present, the uppercased original is kept so the key is never empty.
        return cleaned.Length > 0 ? cleaned : desc;
    }

    /// <summary>
    /// Loads spot prices from CoinGecko.
    /// Falls back to whatever price was last recorded in the DB if CoinGecko has no price.
    /// </summary>
    [RelayCommand]
    public async Task LoadCryptoAsync()
    {
        // Refreshes the key first because the AI projection at the end runs only when one is set;
        // holdings, scenarios, projections and AI texts are cleared up front so a reload starts
        // blank.
        RefreshHasApiKey();
        IsLoadingCrypto = true;
        CryptoHoldings.Clear();
        CryptoScenarios.Clear();
        CryptoProjections.Clear();
        AiProjectionSummary = "";
        BestSellWindow = "";
        RiskLevel = "";
        try
        {
            // Only active crypto assets with both a symbol and a quantity are priced.
            var cryptoAssets = await _db.Assets
                .Where(a => a.IsActive && a.AssetType == AssetType.Crypto
                            && a.CryptoSymbol != null && a.CryptoQty != null)
                .ToListAsync();

            // With none, HasCrypto goes false and the finally block still clears the loading flag.
            if (!cryptoAssets.Any()) { HasCrypto = false; return; }
            HasCrypto = true;

            // Distinct symbols, so the price service is asked once per coin even when several
            // assets share one.
            var symbols = cryptoAssets.Select(a => a.CryptoSymbol!).Distinct().ToList();

            // ── Fetch spot prices from CoinGecko ──────────────────────────
            // Returns Dictionary<symbol, USD price>; missing symbols fall back to DB LivePrice
            var freshPrices = await _coinGecko.GetPricesAsync(symbols);

            decimal totalValue = 0, totalGain = 0;
            var holdingPromptLines = new List<string>();
            foreach (var asset in cryptoAssets)
            {
                // Use CoinGecko data when available, otherwise fall back to DB price
                var price = asset.CryptoSymbol is not null && freshPrices.TryGetValue(asset.CryptoSymbol, out var fp)
                    ? fp
                    : asset.LivePrice ?? 0;

                // PurchasePrice is used as the total cost basis of the holding, not a per-unit
                // price, and a zero basis reports 0% gain. Example: 0.5 units at 60,000 is 30,000;
                // with a 20,000 basis the gain is 10,000, +50.0%.
                var qty         = asset.CryptoQty ?? 0;
                var currentVal  = qty * price;
                var purchasePriceTotal = asset.PurchasePrice;
                var gain        = currentVal - purchasePriceTotal;
                var gainPct     = purchasePriceTotal > 0 ? gain / purchasePriceTotal * 100 : 0;

                totalValue += currentVal;
                totalGain  += gain;

                CryptoHoldings.Add(new CryptoHolding
                {
                    Name          = asset.Name,
                    Symbol        = asset.CryptoSymbol ?? "",
                    Quantity      = $"{qty:N4} {asset.CryptoSymbol}",
                    CurrentValue  = $"${currentVal:N2}",
                    PurchasePrice = $"${purchasePriceTotal:N2}",
                    GainLoss      = gain >= 0 ? $"+${gain:N2}" : (gain < 0 ? $"-${Math.Abs(gain):N2}" : "$0"),
                    GainLossPct   = gainPct >= 0 ? $"+{gainPct:N1}%" : $"{gainPct:N1}%",
                    GainLossColor = gain >= 0 ? "#1A7A3C" : "#C0392B",
                    LivePrice     = $"${price:N2}",
                    ValueRaw      = currentVal,
                    GainRaw       = gain,
                    PurchaseRaw   = purchasePriceTotal,
                    QtyRaw        = qty,
                    LivePriceRaw  = price,
                });
                // One line per holding for the AI prompt, built from the same price and gain shown
                // in the list.
                holdingPromptLines.Add($"{asset.CryptoSymbol}: {qty:N4} units @ ${price:N2} (cost basis ${purchasePriceTotal:N2}, {(gain>=0?"+":"")}${gain:N2})");
            }

            CryptoTotalValue  = $"${totalValue:N2}";
            CryptoTotalGain   = totalGain >= 0 ? $"+${totalGain:N2}" : $"-${Math.Abs(totalGain):N2}";
            CryptoGainColor   = totalGain >= 0 ? "#1A7A3C" : "#C0392B";
            // Stamped with the load time even when some prices came from the stored fallback.
            CryptoLastUpdated = $"Live prices  ·  {DateTime.Now:MMM d, h:mm tt}";

            // ── Debt-less vs Debt Scenario Analysis ───────────────────────
            var debtAccounts = await _db.Accounts.Where(a => a.Balance < 0).ToListAsync();
            // Candidate debts: negative-balance accounts at 8% APR or more, keeping the four
            // highest rates.
            var highApr = debtAccounts
                .Where(a => a.InterestRate.GetValueOrDefault() * 100 >= 8)
                .OrderByDescending(a => a.InterestRate.GetValueOrDefault())
                .Take(4)
                .ToList();

            // Largest holdings first, so CryptoScenarios follows holding value order.
            foreach (var holding in CryptoHoldings.OrderByDescending(h => h.ValueRaw))
            {
                // Only a positive gain is taxed; the after-tax amount is what could go toward a
                // debt. Example: value 30,000 with a 10,000 gain leaves 28,000.
                var estimatedTax    = holding.GainRaw > 0 ? holding.GainRaw * 0.20m : 0; // rough 20% cap gains
                var netAfterTax = holding.ValueRaw - estimatedTax;

                // Keep only the debt where this holding saves the most APR-weighted interest
                CryptoDebtScenario? bestScenario = null;
                // Starts at zero, so a scenario is kept only when some debt shows a positive
                // weighted saving.
                decimal bestWeightedSaving = 0;

                foreach (var debt in highApr)
                {
                    var debtBal = Math.Abs(debt.Balance);
                    var apr     = debt.InterestRate.GetValueOrDefault() * 100;
                    // A missing minimum payment defaults to 2% of the balance.
                    var minPay  = debt.MinimumPayment ?? (debtBal * 0.02m);
                    var monthlyRate = debt.InterestRate.GetValueOrDefault() / 12;

                    // How many months until balance hits 0 with minPayment, with and without the lump sum
                    decimal interestSaved = 0;
                    // Requires the payment to exceed one month's interest; otherwise the debt
                    // never amortizes and the saving stays 0.
                    if (monthlyRate > 0 && minPay > debtBal * monthlyRate)
                    {
                        try
                        {
                            // At most the whole balance is paid; a remainder of 1 or less counts
                            // as cleared, with zero months left.
                            var lumpApplied = Math.Min(netAfterTax, debtBal);
                            var remainingBal = Math.Max(0, debtBal - lumpApplied);

                            // The payment exceeds the monthly interest here, so both logs get a
                            // positive argument and the month counts are finite.
                            int monthsWithout = (int)Math.Ceiling(-Math.Log(1 - (double)(debtBal * monthlyRate / minPay)) / Math.Log(1 + (double)monthlyRate));
                            int monthsWithLump = remainingBal > 1
                                ? (int)Math.Ceiling(-Math.Log(1 - (double)(remainingBal * monthlyRate / minPay)) / Math.Log(1 + (double)monthlyRate))
                                : 0;

                            // Approximate interest saved = total paid minus principal, without vs with the lump
                            interestSaved = (decimal)Math.Max(0,
                                (monthsWithout * (double)minPay) - (double)debtBal -
                                (monthsWithLump * (double)minPay - (double)remainingBal));
                        }
                        catch { /* math edge case - fallback */ }
                    }

                    // Weights the saving by APR. Example: 5,000 at 24% with a 150 payment takes 56
                    // months and 3,400 interest; a 2,000 lump leaves 3,000, taking 26 months and
                    // 900 interest; the 2,500 saved weighs 600, and above 500 saved it is
                    // Recommended.
                    var weightedSaving = interestSaved * (apr / 100);
                    // Strictly greater, so between equal weighted savings the earlier, higher-rate
                    // debt wins.
                    if (weightedSaving > bestWeightedSaving)
                    {
                        bestWeightedSaving = weightedSaving;
                        bestScenario = new CryptoDebtScenario
                        {
                            CryptoName      = holding.Symbol,
                            CryptoValue     = holding.CurrentValue,
                            DebtName        = debt.Name,
                            DebtBalance     = $"${debtBal:N0}",
                            Apr             = $"{apr:N1}%",
                            TaxNote         = holding.GainRaw > 0 ? $"~${estimatedTax:N0} cap gains tax" : "No tax (at a loss)",
                            AfterTax        = $"${netAfterTax:N0} net",
                            InterestSaved   = interestSaved > 0 ? $"${interestSaved:N0}" : "—",
                            FullyClears     = netAfterTax >= debtBal,
                            Verdict         = netAfterTax >= debtBal
                                                ? $"✓ Fully clears {debt.Name} — saves ${interestSaved:N0} interest"
                                                : interestSaved > 0
                                                ? $"Reduces by ${Math.Min(netAfterTax, debtBal):N0} — saves ${interestSaved:N0} interest"
                                                : $"Partially reduces {debt.Name}",
                            VerdictColor    = netAfterTax >= debtBal ? "#1A7A3C" : interestSaved > 500 ? "#B45309" : "#718096",
                            Recommended     = interestSaved > 500,
                        };
                    }
                }

                // Holdings for which no debt gave a positive saving add no scenario.
                if (bestScenario is not null)
                    CryptoScenarios.Add(bestScenario);
            }

            // Run AI projection async — only if API key exists
            if (!string.IsNullOrEmpty(AiProviderHelper.GetApiKey()) && holdingPromptLines.Any())
                _ = RunAiProjectionAsync(holdingPromptLines, highApr);
        }
        catch (Exception ex) { AiProjectionSummary = ex.Message; }
        finally { IsLoadingCrypto = false; }
    }

    /// <summary>
    /// Not awaited by LoadCryptoAsync, so it can finish after IsLoadingCrypto is false;
    /// IsProjecting covers this phase. debts is the same high-APR list used for the scenarios.
    /// </summary>
    private async Task RunAiProjectionAsync(List<string> holdings, List<Account> debts)
    {
        IsProjecting = true;
        try
        {
            // Each debt is summarised as name, balance and APR; an empty list leaves nothing after
            // the label.
            var debtSummary = string.Join(", ", debts.Select(d => $"{d.Name} ${Math.Abs(d.Balance):N0} @ {d.InterestRate.GetValueOrDefault() * 100:N1}% APR"));
            // Asks for a single JSON object; the field names in the template are the ones read
            // back below.
            var prompt = $"I hold these crypto assets: {string.Join("; ", holdings)}\n" +
                         $"My high-interest debts: {debtSummary}\n" +
                         $"Today is {DateTime.Now:MMMM d, yyyy}.\n\n" +
                         "Respond ONLY with a JSON object (no markdown):\n" +
                         "{\n  \"summary\": \"2-sentence market outlook for these specific assets\",\n" +
                         "  \"risk\": \"Low|Medium|High|Very High\",\n" +
                         "  \"bestWindow\": \"e.g. Q2 2025 or Next 30-60 days or Wait 6+ months\",\n" +
                         "  \"projections\": [\n" +
                         "    {\"symbol\":\"BTC\",\"outlook\":\"bullish/bearish/neutral\",\"targetLow\":0,\"targetHigh\":0,\"timeframe\":\"3-6 months\",\"action\":\"Hold/Sell/Partial sell\",\"reasoning\":\"1 sentence\"}\n" +
                         "  ]\n}";

            var response = await _service.AskAdvisorAsync(prompt, new List<(string,bool)>());

            // Looks for the outermost braces; a reply without a brace becomes an error line in the
            // summary.
            var jsonPayload = ExtractJson(response, expectArray: false);
            if (jsonPayload is null)
            {
                AiProjectionSummary = "AI projection unavailable: " + TrimForDisplay(response);
                return;
            }
            using var doc  = System.Text.Json.JsonDocument.Parse(jsonPayload);
            var root = doc.RootElement;
            // Missing fields leave the texts empty, and a missing risk is read as Medium.
            AiProjectionSummary = root.TryGetProperty("summary",   out var su) ? su.GetString() ?? "" : "";
            BestSellWindow      = root.TryGetProperty("bestWindow",out var bw) ? bw.GetString() ?? "" : "";
            var risk            = root.TryGetProperty("risk",      out var rk) ? rk.GetString() ?? "Medium" : "Medium";
            RiskLevel           = risk;
            // Any risk text besides Low, Medium and High, such as Very High, gets the fourth
            // color.
            RiskColor           = risk == "Low" ? "#1A7A3C" : risk == "Medium" ? "#B45309" : risk == "High" ? "#C0392B" : "#7B2D8B";

            CryptoProjections.Clear();
            // A reply without projections keeps the summary, risk and window already set.
            if (!root.TryGetProperty("projections", out var projections)) return;
            foreach (var item in projections.EnumerateArray())
            {
                var sym     = item.TryGetProperty("symbol",       out var s)  ? s.GetString()  ?? "" : "";
                var outlook = item.TryGetProperty("outlook",      out var o)  ? o.GetString()  ?? "" : "";
                var action  = item.TryGetProperty("action",       out var a)  ? a.GetString()  ?? "" : "";
                // GetDecimal requires a JSON number; a quoted or non-numeric value throws and the
                // generic handler reports the projection as unavailable. A missing target becomes
                // 0, and a low target of 0 shows a dash.
                var lo      = item.TryGetProperty("targetLow",    out var tl) ? tl.GetDecimal() : 0;
                var hi      = item.TryGetProperty("targetHigh",   out var th) ? th.GetDecimal() : 0;
                var tf      = item.TryGetProperty("timeframe",    out var tf2)? tf2.GetString() ?? "" : "";
                var reason  = item.TryGetProperty("reasoning",    out var re) ? re.GetString()  ?? "" : "";
                // Matches the projected symbol to a loaded holding ignoring case, to show its
                // current price; unmatched symbols show a dash.
                var holding = CryptoHoldings.FirstOrDefault(h => h.Symbol.Equals(sym, StringComparison.OrdinalIgnoreCase));

                // Outlook has its first letter capitalised for display while its color tests the
                // raw lowercase text; action colors test Contains("Sell") case-sensitively, so
                // "Sell" gets the first color while "Partial sell" gets the third.
                CryptoProjections.Add(new CryptoProjection
                {
                    Symbol       = sym,
                    Outlook      = outlook.Length > 0 ? char.ToUpper(outlook[0]) + outlook[1..] : "Neutral",
                    OutlookColor = outlook == "bullish" ? "#1A7A3C" : outlook == "bearish" ? "#C0392B" : "#B45309",
                    TargetRange  = lo > 0 ? $"${lo:N0} – ${hi:N0}" : "—",
                    Timeframe    = tf,
                    Action       = action,
                    ActionColor  = action.Contains("Sell") ? "#C0392B" : action == "Hold" ? "#1E6EC8" : "#B45309",
                    ActionBg     = action.Contains("Sell") ? "#FDECEA" : action == "Hold" ? "#EBF3FF" : "#FEF3C7",
                    Reasoning    = reason,
                    CurrentPrice = holding?.LivePrice ?? "—",
                });
            }
        }
        catch (System.Text.Json.JsonException) { AiProjectionSummary = "AI returned malformed JSON. Click ⟳ Refresh to try again."; }
        catch (Exception ex) { AiProjectionSummary = "AI projection unavailable: " + ex.Message; }
        finally { IsProjecting = false; }
    }

    // ── Net Worth History ─────────────────────────────────────────────────
    public async Task LoadNetWorthHistoryAsync()
    {
        // Rebuilds twelve monthly points by working backwards from today's balances, loading every
        // transaction into memory.
        NetWorthHistory.Clear();
        var accounts = await _db.Accounts.Where(a => a.IsActive).ToListAsync();
        // The starting point is the plain sum of active balances, with debts counted negative.
        var currentNW = accounts.Sum(a => a.Balance);

        // Pull all transactions and subtract backwards to derive historical snapshots
        var allTxs = await _db.Transactions.OrderByDescending(t => t.TransactionDate).ToListAsync();

        var snapshots = new List<(DateTime Month, decimal NetWorth)>();
        var runningNW = currentNW;
        var now = DateTime.Now;
        // Walks from the current month back eleven months; each point is recorded before that
        // month's transactions are subtracted, so it shows net worth at the end of that month.
        // Example: 10,000 now with this month netting +1,500 gives 10,000 for this month and 8,500
        // for last month.
        for (int i = 0; i < 12; i++)
        {
            var mStart = new DateTime(now.Year, now.Month, 1).AddMonths(-i);
            var mEnd   = mStart.AddMonths(1);
            // Inserting at the front keeps the list oldest first.
            snapshots.Insert(0, (mStart, runningNW));
            var mTxs = allTxs.Where(t => t.TransactionDate >= mStart && t.TransactionDate < mEnd);
            runningNW -= mTxs.Sum(t => t.Amount);
        }

        // Bars scale to the largest absolute value, up to 120 high with a minimum of 4; a negative
        // month gets a bar sized by its magnitude and a red color.
        var maxAbs = snapshots.Any() ? snapshots.Max(s => Math.Abs(s.NetWorth)) : 1;
        foreach (var (month, nw) in snapshots)
        {
            NetWorthHistory.Add(new NetWorthPoint
            {
                Month    = month.ToString("MMM yy"),
                Value    = nw >= 0 ? $"${nw:N0}" : $"-${Math.Abs(nw):N0}",
                ValueRaw = nw,
                Color    = nw >= 0 ? "#1A7A3C" : "#C0392B",
                BarHeight = maxAbs > 0 ? Math.Max(4, (double)(Math.Abs(nw) / maxAbs) * 120) : 4,
                IsPositive = nw >= 0,
            });
        }

        if (snapshots.Count >= 2)
        {
            // Newest minus oldest snapshot, the change across the twelve points.
            var delta = snapshots.Last().NetWorth - snapshots.First().NetWorth;
            NwTrend = delta >= 0 ? $"+${delta:N0} over 12 months" : $"-${Math.Abs(delta):N0} over 12 months";
            NwTrendColor = delta >= 0 ? "#1A7A3C" : "#C0392B";
        }
    }

    [RelayCommand]
    private async Task AskAsync()
    {
        // The trimmed text is what gets sent; whitespace-only input returns before anything
        // changes.
        var q = UserInput.Trim();
        if (string.IsNullOrWhiteSpace(q)) return;
        // Re-reads the key so HasApiKey is current, then switches to the chat tab and empties the
        // input before the request starts.
        RefreshHasApiKey();
        ActiveTab = "Chat";
        UserInput = string.Empty;
        HasMessages = true;
        Messages.Add(new ChatBubble { Text = q, IsUser = true, Time = DateTime.Now });
        // Placeholder bubble marked IsThinking; it is removed on both success and failure.
        var thinking = new ChatBubble { Text = "●●●", IsUser = false, IsThinking = true, Time = DateTime.Now };
        Messages.Add(thinking);
        IsThinking = true;
        try
        {
            // History excludes the placeholder and, through SkipLast(1), the question just added,
            // since q is passed separately. Example: after one earlier exchange, history holds
            // only that question and its answer.
            var history = Messages
                .Where(m => !m.IsThinking)
                .SkipLast(1)
                .Select(m => (m.Text, m.IsUser))
                .ToList();
            var response = await _service.AskAdvisorAsync(q, history);
            Messages.Remove(thinking);
            Messages.Add(new ChatBubble { Text = response, IsUser = false, Time = DateTime.Now });
        }
        catch
        {
            // Any exception, whatever its cause, shows the same generic error bubble.
            Messages.Remove(thinking);
            Messages.Add(new ChatBubble { Text = "Something went wrong. Check your API key in Settings.", IsUser = false, IsError = true, Time = DateTime.Now });
        }
        finally { IsThinking = false; }
    }

    [RelayCommand]
    private void UseSuggestion(string question)
    {
        // Only fills the input and switches tab; the user still sends it with Ask.
        UserInput = question;
        ActiveTab = "Chat";
    }

    [RelayCommand]
    private void ClearChat()
    {
        // Also resets HasMessages; the suggestions stay.
        Messages.Clear();
        HasMessages = false;
    }
}
