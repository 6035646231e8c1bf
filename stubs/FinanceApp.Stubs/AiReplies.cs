// The answers of the two AI chat stand-ins (OpenAiStub.cs, AnthropicStub.cs): not a language model,
// but a writer that reads the figures the program puts into its prompts (AIAdvisorService's
// snapshot, AIPlannerService's three months, AIAdvisorViewModel's crypto holdings) and answers in
// the shape the prompt asks for: a JSON array of insights, a crypto projection object, a
// three-month plan object, or plain text for a chat question.
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FinanceApp.Stubs;

public static partial class AiReplies
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private sealed record Month(string Label, decimal Income, decimal Spent, List<(string Name, decimal Total)> Categories);
    private sealed record Debt(string Name, decimal Balance, decimal Apr, decimal MinPayment);
    private sealed record Holding(string Symbol, decimal Qty, decimal Price, decimal Cost, decimal Gain);

    private sealed class Figures
    {
        public decimal? NetWorth;
        public decimal? Budget;
        public List<Month> Months = [];
        public List<Debt> Debts = [];
        public List<Holding> Holdings = [];
        public Month? CurrentMonth => Months.FirstOrDefault();
        public Debt? TopDebt => Debts.Where(d => d.Balance > 0).OrderByDescending(d => d.Apr).FirstOrDefault();
    }

    /// <summary>The reply text to the last user message, given every text of the conversation.</summary>
    public static string Answer(string conversation, string question)
    {
        var f = Read(conversation);
        if (question.Contains("\"this_month\"")) return Plan(f);
        if (question.Contains("\"projections\"")) return Crypto(f);
        if (question.Contains("JSON array")) return Insights(f);
        return Chat(f, question);
    }

    /// <summary>Cuts a reply to max_tokens words, as the real services stop at that many tokens.</summary>
    public static (string text, bool cut) Limit(string text, int maxTokens)
    {
        var words = text.Split(' ');
        // Splits the text on single spaces and keeps the first maxTokens pieces. The real services
        // count tokens instead, which are often shorter than words, so a reply cut here runs
        // longer than a real one cut at the same max_tokens. A maxTokens of zero or below leaves
        // the text whole, and the flag reports whether anything was dropped.
        return maxTokens > 0 && words.Length > maxTokens ? (string.Join(' ', words[..maxTokens]), true) : (text, false);
    }

    // ── Reading the prompt ───────────────────────────────────────────────

    [GeneratedRegex(@"net worth: \$(-?[\d,.]+)", RegexOptions.IgnoreCase)] private static partial Regex NetWorthRx();
    [GeneratedRegex(@"^THIS MONTH \((.+)\):$")] private static partial Regex AdvisorMonthRx();
    [GeneratedRegex(@"^Income: \$(-?[\d,.]+) \| Spending: \$(-?[\d,.]+)")] private static partial Regex AdvisorFlowRx();
    [GeneratedRegex(@"^(\p{L}+ \d{4}): income \$(-?[\d,.]+), spent \$(-?[\d,.]+)")] private static partial Regex PlannerMonthRx();
    [GeneratedRegex(@"^(.+): \$([\d,.]+)$")] private static partial Regex CategoryRx();
    [GeneratedRegex(@"^(?:Debt — )?(.+?): \$(-?[\d,.]+)(?: @ ([\d.]+)% APR)?(?:, min \$([\d,.]*)/mo)?$")] private static partial Regex DebtRx();
    [GeneratedRegex(@"(?:BUDGET|Budget this month): \$([\d,.]+)")] private static partial Regex BudgetRx();
    [GeneratedRegex(@"([A-Za-z0-9]+): ([\d,.]+) units @ \$([\d,.]+) \(cost basis \$([\d,.]+), \+?\$(-?[\d,.]+)\)")] private static partial Regex HoldingRx();
    [GeneratedRegex(@"(?:^|, )([^,]+?) \$([\d,.]+) @ ([\d.]+)% APR")] private static partial Regex CryptoDebtRx();

    private static decimal Num(string s) => decimal.Parse(s.Replace(",", ""), NumberStyles.Number, Inv);

    private static Figures Read(string text)
    {
        var f = new Figures();
        if (NetWorthRx().Match(text) is { Success: true } nw) f.NetWorth = Num(nw.Groups[1].Value);
        if (BudgetRx().Match(text) is { Success: true } b) f.Budget = Num(b.Groups[1].Value);

        string section = "", monthLabel = "This month";
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            var t = line.Trim();
            if (t.Length == 0 || !char.IsWhiteSpace(line[0])) section = "";
            if (AdvisorMonthRx().Match(t) is { Success: true } am) { monthLabel = am.Groups[1].Value; continue; }
            if (AdvisorFlowRx().Match(t) is { Success: true } af)
            {
                f.Months.Add(new Month(monthLabel, Num(af.Groups[1].Value), Num(af.Groups[2].Value), []));
                continue;
            }
            if (PlannerMonthRx().Match(t) is { Success: true } pm)
            {
                f.Months.Add(new Month(pm.Groups[1].Value, Num(pm.Groups[2].Value), Num(pm.Groups[3].Value), []));
                section = "categories";
                continue;
            }
            if (t.StartsWith("Top spending categories")) { section = "categories"; continue; }
            if (t.StartsWith("DEBT SUMMARY")) { section = "debts"; continue; }
            if (t.StartsWith("Debt — ") || section == "debts")
            {
                if (DebtRx().Match(t) is { Success: true } d)
                    f.Debts.Add(new Debt(d.Groups[1].Value, Math.Abs(Num(d.Groups[2].Value)),
                        d.Groups[3].Success ? Num(d.Groups[3].Value) : 0, d.Groups[4].Length > 0 ? Num(d.Groups[4].Value) : 0));
                continue;
            }
            if (section == "categories" && f.Months.Count > 0 && CategoryRx().Match(t) is { Success: true } c)
                f.Months[^1].Categories.Add((c.Groups[1].Value, Num(c.Groups[2].Value)));
        }

        foreach (Match h in HoldingRx().Matches(text))
            f.Holdings.Add(new Holding(h.Groups[1].Value, Num(h.Groups[2].Value), Num(h.Groups[3].Value),
                Num(h.Groups[4].Value), Num(h.Groups[5].Value)));
        var debtsLine = text.Split('\n').FirstOrDefault(l => l.StartsWith("My high-interest debts:"));
        if (debtsLine != null)
            foreach (Match d in CryptoDebtRx().Matches(debtsLine["My high-interest debts:".Length..].Trim()))
                f.Debts.Add(new Debt(d.Groups[1].Value.Trim(), Num(d.Groups[2].Value), Num(d.Groups[3].Value), 0));
        return f;
    }

    private static string Money(decimal v) => v < 0 ? "-$" + (-v).ToString("N0", Inv) : "$" + v.ToString("N0", Inv);
    private static string Pct(decimal v) => v.ToString("N1", Inv) + "%";
    private static string Json(object o) => JsonSerializer.Serialize(o);

    // ── Chat ─────────────────────────────────────────────────────────────

    private static string Chat(Figures f, string question)
    {
        var m = f.CurrentMonth;
        if (m is null && f.NetWorth is null)
            return "Hello! I can't see any of your figures in this conversation yet, so I can't give advice on them.";

        var q = question.ToLowerInvariant();
        var parts = new List<string>();
        if (f.NetWorth is { } nw) parts.Add($"Your net worth is {Money(nw)}.");
        if (m is not null)
        {
            var net = m.Income - m.Spent;
            parts.Add($"In {m.Label} you have earned {Money(m.Income)} and spent {Money(m.Spent)}, " +
                      (net >= 0 ? $"leaving {Money(net)}." : $"which is {Money(-net)} more than came in."));
        }

        var said = 0;
        if (q.Contains("debt") || q.Contains("pay off") || q.Contains("priorit") || q.Contains("risk")) said += DebtAdvice(f, parts);
        if (q.Contains("spend") || q.Contains("overspend") || q.Contains("where")) said += CategoryAdvice(f, parts);
        if (q.Contains("sav") || q.Contains("retire") || q.Contains("pridavelnt")) said += SavingsAdvice(f, parts);
        if (said == 0) { DebtAdvice(f, parts); CategoryAdvice(f, parts); SavingsAdvice(f, parts); }
        return string.Join(" ", parts);
    }

    private static int DebtAdvice(Figures f, List<string> parts)
    {
        if (f.TopDebt is not { } d) { parts.Add("You carry no interest-bearing debt, so every spare dollar can go to savings."); return 1; }
        var interest = d.Balance * d.Apr / 1200;
        var s = $"Your costliest debt is {d.Name}: {Money(d.Balance)} at {Pct(d.Apr)} APR, about {Money(interest)} a month in interest, so pay it first.";
        var surplus = f.CurrentMonth is { } m ? m.Income - m.Spent : 0;
        if (surplus > 0) s += $" Putting your {Money(surplus)} monthly surplus on it clears it in about {Math.Ceiling(d.Balance / surplus)} months.";
        parts.Add(s);
        return 1;
    }

    private static int CategoryAdvice(Figures f, List<string> parts)
    {
        if (f.CurrentMonth is not { } m || m.Categories.Count == 0) return 0;
        var (name, total) = m.Categories[0];
        var share = m.Spent > 0 ? total / m.Spent * 100 : 0;
        parts.Add($"{name} is your largest spending category at {Money(total)} ({Pct(share)} of spending); cutting it by 10% frees {Money(total / 10)} a month.");
        return 1;
    }

    private static int SavingsAdvice(Figures f, List<string> parts)
    {
        if (f.CurrentMonth is not { } m || m.Income <= 0) return 0;
        var rate = (m.Income - m.Spent) / m.Income * 100;
        parts.Add($"You are saving {Pct(rate)} of your income; saving 20% would mean setting aside {Money(m.Income / 5)} a month.");
        return 1;
    }

    // ── Insights: [{title, body, type}] ──────────────────────────────────

    private static string Insights(Figures f)
    {
        var m = f.CurrentMonth ?? new Month("this month", 0, 0, []);
        var net = m.Income - m.Spent;
        var list = new List<object>
        {
            net >= 0
                ? new { title = "You spent less than you earned", body = $"Income of {Money(m.Income)} against spending of {Money(m.Spent)} leaves {Money(net)} this month. Move it to savings or debt before it drifts.", type = "positive" }
                : new { title = "Spending is above income", body = $"You spent {Money(m.Spent)} against {Money(m.Income)} of income, a gap of {Money(-net)}. Trim variable spending until the month balances.", type = "warning" },
        };
        if (m.Categories.Count > 0)
        {
            var (name, total) = m.Categories[0];
            list.Add(new { title = $"{name} leads your spending", body = $"{name} took {Money(total)} this month. A 10% cut would free {Money(total / 10)} every month.", type = "tip" });
        }
        else list.Add(new { title = "No categorized spending yet", body = "None of this month's spending is in a category. Categorize it to see where the money goes.", type = "tip" });
        if (f.TopDebt is { } d)
            list.Add(new { title = $"Pay down {d.Name} first", body = $"At {Pct(d.Apr)} APR its {Money(d.Balance)} balance costs about {Money(d.Balance * d.Apr / 1200)} a month in interest. Every extra dollar there earns that rate back.", type = "action" });
        else
            list.Add(new { title = "No interest-bearing debt", body = "None of your accounts charges interest. Direct your surplus to savings and investments.", type = "positive" });
        if (f.Budget is { } b && b > 0)
            list.Add(m.Spent <= b
                ? new { title = "Within budget", body = $"You have used {Money(m.Spent)} of your {Money(b)} budget, leaving {Money(b - m.Spent)}. Keep the pace to the month's end.", type = "positive" }
                : new { title = "Over budget", body = $"Spending of {Money(m.Spent)} is {Money(m.Spent - b)} over your {Money(b)} budget. Pause non-essential purchases this month.", type = "warning" });
        else
            list.Add(new { title = "Set a monthly budget", body = $"You have no budget for this month. A budget near {Money(m.Spent * 0.9m)} would keep spending 10% below today's level.", type = "action" });
        return Json(list);
    }

    // ── Crypto projection: {summary, risk, bestWindow, projections[]} ─────

    private static string Crypto(Figures f)
    {
        var debt = f.TopDebt;
        var apr = debt?.Apr ?? 0;
        string ActionFor(Holding h) => apr >= 20 ? (h.Gain > 0 ? "Sell" : "Partial sell") : apr >= 8 ? "Partial sell" : "Hold";
        var projections = f.Holdings.Select(h =>
        {
            var pct = h.Cost > 0 ? h.Gain / h.Cost * 100 : 0;
            return new
            {
                symbol = h.Symbol,
                outlook = h.Gain > 0 ? "bullish" : h.Gain < 0 ? "bearish" : "neutral",
                targetLow = Math.Round(h.Price * 0.85m),
                targetHigh = Math.Round(h.Price * 1.25m),
                timeframe = "3-6 months",
                action = ActionFor(h),
                reasoning = $"{h.Symbol} is {(pct >= 0 ? "up" : "down")} {Pct(Math.Abs(pct))} on a {Money(h.Cost)} cost basis" +
                            (debt is null ? "; with no high-interest debt there is no pressure to sell." : $"; {debt.Name} at {Pct(apr)} APR is a sure cost against an unsure gain."),
            };
        }).ToList();
        var value = f.Holdings.Sum(h => h.Qty * h.Price);
        var gain = f.Holdings.Sum(h => h.Gain);
        return Json(new
        {
            summary = $"Your crypto is worth {Money(value)}, {(gain >= 0 ? "up" : "down")} {Money(Math.Abs(gain))} on cost. " +
                      (debt is null ? "No high-interest debt competes with holding it." : $"Paying down {debt.Name} at {Pct(apr)} APR is a guaranteed return to weigh against it."),
            risk = apr >= 20 ? "High" : apr >= 8 ? "Medium" : "Low",
            bestWindow = projections.Any(p => p.action != "Hold") ? "Next 30-60 days" : "Wait 6+ months",
            projections,
        });
    }

    // ── Three-month plan ─────────────────────────────────────────────────

    private static string Plan(Figures f)
    {
        var m = f.CurrentMonth ?? new Month("This month", 0, 0, []);
        var last = f.Months.ElementAtOrDefault(1);
        var net = m.Income - m.Spent;
        var avgNet = f.Months.Count > 0 ? f.Months.Average(x => x.Income - x.Spent) : 0;
        var debt = f.TopDebt;
        var extra = Math.Max(50, Math.Round(Math.Max(avgNet, 0) / 2));
        var top = m.Categories.FirstOrDefault();

        var wins = new List<string>();
        if (last != null)
            foreach (var (name, total) in m.Categories)
                if (last.Categories.FirstOrDefault(c => c.Name == name) is { Name: not null } prev && prev.Total > total)
                    wins.Add($"Spent {Money(total)} on {name}, {Money(prev.Total - total)} less than in {last.Label}");
        if (wins.Count == 0 && net > 0) wins.Add($"Kept {Money(net)} of {Money(m.Income)} income");
        if (wins.Count == 0) wins.Add($"Tracked {Money(m.Spent)} of spending in {m.Label}");

        var problems = new List<string>();
        if (net < 0) problems.Add($"Spending ran {Money(-net)} over income");
        if (f.Budget is { } b && m.Spent > b) problems.Add($"Spent {Money(m.Spent)} against a {Money(b)} budget");
        if (top.Name != null) problems.Add($"{top.Name} took {Money(top.Total)}, the largest share of spending");
        if (problems.Count == 0) problems.Add("No spending recorded to review yet");

        var payStep = debt is null ? $"Move {Money(extra)} into savings" : $"Pay an extra {Money(extra)} toward {debt.Name} ({Pct(debt.Apr)} APR)";
        var targets = m.Categories.Take(3).Select(c =>
        {
            var totals = f.Months.Select(x => x.Categories.FirstOrDefault(y => y.Name == c.Name).Total).ToList();
            var avg = totals.Average();
            return new { category = c.Name, target = Money(avg * 0.9m), why = $"Averaged {Money(avg)} over {totals.Count} months; 10% less frees {Money(avg / 10)}" };
        }).ToList();
        var nextSpend = Math.Round(m.Spent * 0.95m);
        var milestone = debt is null
            ? $"Net worth of {Money((f.NetWorth ?? 0) + 3 * Math.Max(avgNet, extra))}"
            : $"{debt.Name} down to {Money(Math.Max(0, debt.Balance - 3 * (extra + debt.MinPayment)))}";

        return Json(new
        {
            this_month = new
            {
                status = net < 0 ? "action_needed" : f.Budget is { } bb && m.Spent > bb ? "watch" : "on_track",
                summary = $"In {m.Label} you earned {Money(m.Income)} and spent {Money(m.Spent)}, {(net >= 0 ? "keeping " + Money(net) : "overspending by " + Money(-net))}. " +
                          (f.Budget is { } b2 ? $"That is {Money(m.Spent)} of a {Money(b2)} budget." : $"Your net worth stands at {Money(f.NetWorth ?? 0)}."),
                wins,
                problems,
                actions = new[] { payStep, top.Name != null ? $"Hold {top.Name} to {Money(top.Total * 0.9m)} for the rest of the month" : "Categorize this month's spending" },
            },
            next_month = new
            {
                theme = debt is null ? "Build the cushion" : "Attack high-interest debt",
                goal = $"Keep spending under {Money(nextSpend)} and put {Money(extra)} toward {(debt is null ? "savings" : debt.Name)}",
                budget_targets = targets,
                actions = new[] { payStep, $"Cap total spending at {Money(nextSpend)}", targets.Count > 0 ? $"Hold {targets[0].category} to {targets[0].target}" : "Set a budget for each category" },
            },
            month3 = new
            {
                theme = "Lock in the habit",
                goal = $"Save or repay {Money(3 * extra)} over the three months",
                milestone,
                actions = new[] { payStep, $"Review spending against {Money(nextSpend)}", "Compare this plan with the month's results" },
            },
            overall_insight = $"At {Money(avgNet)} net a month, your net worth moves from {Money(f.NetWorth ?? 0)} to about {Money((f.NetWorth ?? 0) + 3 * avgNet)} in three months.",
        });
    }
}
