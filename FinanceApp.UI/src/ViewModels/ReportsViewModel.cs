/*
 * Builds a reports screen from stored transactions for the chosen period: headline totals and
 * savings rate, up to four alert cards, and monthly, category, merchant and year-over-year rows.
 * The constructor and every change of SelectedPeriodIndex start LoadAsync without awaiting it.
 * Each load holds a semaphore, queries the shared DbContext, computes everything in memory, and
 * rewrites the display strings and observable collections. Failures become LoadError text instead
 * of propagating.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using FinanceApp.Data;
using FinanceApp.Data.Models;
using Microsoft.EntityFrameworkCore;
using System.Collections.ObjectModel;
using FinanceApp.Services;

namespace FinanceApp.UI.ViewModels;

public partial class ReportsViewModel : ObservableObject
{
    private readonly AppDbContext _db;
    /// <summary>
    /// The order of these labels is the index that GetDateRange switches on, and LoadAsync tests
    /// index 3 for All Time, so reordering them changes which range each label loads.
    /// </summary>
    public List<string> Periods { get; } =
        new() { "This Year","Last Year","Last 12 Months","All Time" };
    /// <summary>
    /// Starts at index 2, Last 12 Months.
    /// </summary>
    [ObservableProperty] private int    _selectedPeriodIndex = 2;
    [ObservableProperty] private string _totalIncomeDisp  = "";
    [ObservableProperty] private string _totalExpenseDisp = "";
    [ObservableProperty] private string _netSavingsDisp   = "";
    [ObservableProperty] private string _netSavingsColor  = "#1A7A3C";
    [ObservableProperty] private string _savingsRateDisp  = "";
    [ObservableProperty] private string _savingsRateColor = "#1A7A3C";
    [ObservableProperty] private string _avgMonthlyDisp   = "";
    /// <summary>
    /// Starts true because the constructor begins a load at once.
    /// </summary>
    [ObservableProperty] private bool   _isLoading        = true;
    [ObservableProperty] private string _loadError        = string.Empty;
    /// <summary>
    /// Filled in the order the checks run, then padded with On Track cards. At most four real
    /// alerts can arise: the strong-rate card needs a rate of 20 or more, which excludes both the
    /// negative-net and the low-rate cards.
    /// </summary>
    public ObservableCollection<ActionAlert> Alerts { get; } = new();
    /// <summary>
    /// Alert1 to Alert4 mirror Alerts[0..3] after each successful load, for bindings that need
    /// fixed slots.
    /// </summary>
    [ObservableProperty] private ActionAlert _alert1 = new();
    [ObservableProperty] private ActionAlert _alert2 = new();
    [ObservableProperty] private ActionAlert _alert3 = new();
    [ObservableProperty] private ActionAlert _alert4 = new();

    public ObservableCollection<MonthlyReportRow>  MonthlyRows  { get; } = new();
    public ObservableCollection<CategoryReportRow> CategoryRows { get; } = new();
    public ObservableCollection<MerchantRow>       TopMerchants { get; } = new();
    public ObservableCollection<YoyRow>            YoyRows      { get; } = new();

    /// <summary>
    /// The returned task is discarded. LoadAsync catches its own exceptions, and the semaphore
    /// queues this load behind any running one.
    /// </summary>
    partial void OnSelectedPeriodIndexChanged(int value) => _ = LoadAsync();

    public ReportsViewModel(AppDbContext db) { _db = db; _ = LoadAsync(); }

    // A period change while a load runs waits for it: both use the one DbContext.
    private readonly SemaphoreSlim _loadLock = new(1, 1);

    public async Task LoadAsync()
    {
        // Taken before touching IsLoading, so a queued load cannot clear the spinner or the error
        // text of the running one.
        await _loadLock.WaitAsync();
        IsLoading = true;
        LoadError = string.Empty;
        try
        {
            var (start, end) = GetDateRange();
            var now = DateTime.Now;

            // Splits and their categories are loaded because the category breakdown reads split
            // category names. The date filter runs in the database with an exclusive end.
            // Ascending order makes txns[0] the earliest transaction for the All Time adjustment
            // below.
            var txns = await _db.Transactions
                .Include(t => t.Category)
                .Include(t => t.Splits).ThenInclude(s => s.Category)
                .Where(t => t.TransactionDate >= start && t.TransactionDate < end)
                .OrderBy(t => t.TransactionDate)
                .ToListAsync();

            // The headline totals use IncomeOnly and SpendingOnly, while the monthly and yearly
            // rows below sum by the sign of Amount alone.
            var income   = txns.IncomeOnly().Sum(t => t.Amount);
            var expenses = txns.SpendingOnly().Sum(t => Math.Abs(t.Amount));
            var net      = income - expenses;
            // All Time counts its months from the first transaction, not from GetDateRange's 2000.
            if (SelectedPeriodIndex == 3 && txns.Any()) start = txns[0].TransactionDate.Date;
            // Month count for averages, rounded to the nearest month and floored at 1 so division
            // never hits zero. It ends today, so This Year in March counts about 3 months, not 12.
            // Example: Last 12 Months spans about 366 days, 366 / 30.44 ≈ 12.02, giving 12.
            var months   = Math.Max(1, (int)Math.Round(((end > now ? now.Date.AddDays(1) : end) - start).TotalDays / 30.44));

            TotalIncomeDisp  = $"${income:N0}";
            TotalExpenseDisp = $"${expenses:N0}";
            NetSavingsDisp   = net >= 0 ? $"+${net:N0}" : $"-${Math.Abs(net):N0}";
            NetSavingsColor  = net >= 0 ? "#1A7A3C" : "#C0392B";
            // The rate is 0 when there is no income, which avoids dividing by zero. Example:
            // income 5000 and expenses 4000 give net 1000 and a rate of 20, shown as 20.0% in
            // green.
            var rate         = income > 0 ? net / income * 100 : 0;
            SavingsRateDisp  = $"{rate:N1}%";
            SavingsRateColor = rate >= 20 ? "#1A7A3C" : rate >= 10 ? "#B45309" : "#C0392B";
            // Example: a net of 1200 over 12 months shows $100/mo avg.
            AvgMonthlyDisp   = $"${net / months:N0}/mo avg";

            // ── Alerts ──
            Alerts.Clear();
            if (net < 0)
                Alerts.Add(new ActionAlert { Icon = "↑", Type = "critical",
                    Title = "Spending Exceeds Income",
                    Detail = $"You spent ${Math.Abs(net):N0} more than you earned. Cut ${Math.Abs(net/months):N0}/mo to break even.",
                    Action = "Review top categories below and identify cuts",
                    Background = "#FDECEA", Border = "#F5C6C2", TitleColor = "#C0392B" });

            // Also fires with no income, since the rate is then 0 and the title becomes No
            // Savings. The shortfall is the 20% target minus any positive net, spread per month.
            // Example: income 6000 and net 300 over 12 months give (1200 - 300) / 12 = $75/mo.
            if (rate < 10)
                Alerts.Add(new ActionAlert { Icon = "!", Type = "warning",
                    Title = rate <= 0 ? "No Savings" : "Low Savings Rate",
                    Detail = $"Saving {rate:N1}% of income. Target is 20%+ — that's ${(income * 0.20m - Math.Max(0, net)) / months:N0}/mo more.",
                    Action = "Automate transfers on payday before spending",
                    Background = "#FEF3C7", Border = "#F5D78A", TitleColor = "#B45309" });

            // Only outflows count. A transaction with splits contributes its negative splits in
            // place of its own amount, so Count counts split lines rather than transactions. A
            // missing category falls under Uncategorized.
            var categoryTotals = txns
                .Where(t => t.Amount < 0)
                .SelectMany(t => t.HasSplits
                    ? t.Splits.Where(s => s.Amount < 0).Select(s => (Name: s.Category?.Name ?? "Uncategorized", s.Amount))
                    : new[] { (Name: t.Category?.Name ?? "Uncategorized", t.Amount) })
                .GroupBy(s => s.Name)
                .Select(g => (
                    Name: g.Key,
                    Total: g.Sum(x => Math.Abs(x.Amount)),
                    Count: g.Count()))
                .OrderByDescending(x => x.Total)
                .ToList();

            // Because the list is sorted by total, this finds the largest category whose name
            // contains one of these case-sensitive substrings. When none match, the default tuple
            // has a null Name.
            var top = categoryTotals
                .FirstOrDefault(c => c.Name.Contains("Shop") || c.Name.Contains("Dining") ||
                                     c.Name.Contains("Entertainment") || c.Name.Contains("Subscription") ||
                                     c.Name.Contains("Travel") || c.Name.Contains("Personal"));
            // Needs both a match and a share above 8% of expenses. Example: 900 of 10000 is 9% and
            // adds the tip.
            if (top.Name != null && expenses > 0 && top.Total / expenses > 0.08m)
                Alerts.Add(new ActionAlert { Icon = "→", Type = "tip",
                    Title = $"High Discretionary: {top.Name}",
                    Detail = $"${top.Total:N0} spent ({top.Total/expenses*100:N0}% of total). That's ${top.Total/months:N0}/mo.",
                    Action = "Set a monthly budget cap for this category",
                    Background = "#EBF3FF", Border = "#BDD7F8", TitleColor = "#1E6EC8" });

            // These are the previous two calendar months relative to today. They are cut from
            // txns, so both must fall inside the selected period. Under This Year in January the
            // previous month belongs to last year, and no comparison is made.
            var lastMonthStart  = new DateTime(now.Year, now.Month, 1).AddMonths(-1);
            var priorMonthStart = lastMonthStart.AddMonths(-1);
            var lastMonth = txns.Where(t => t.TransactionDate >= lastMonthStart && t.TransactionDate < lastMonthStart.AddMonths(1)).ToList();
            var priorMonth = txns.Where(t => t.TransactionDate >= priorMonthStart && t.TransactionDate < lastMonthStart).ToList();
            if (lastMonth.Any() && priorMonth.Any())
            {
                // Sums whole transaction amounts, ignoring splits.
                var lastOut = lastMonth.Where(t => t.Amount < 0).Sum(t => Math.Abs(t.Amount));
                var priorOut = priorMonth.Where(t => t.Amount < 0).Sum(t => Math.Abs(t.Amount));
                var increase = lastOut - priorOut;
                // Fires only when last month's outflow exceeds the prior month's by more than 200.
                if (increase > 200)
                    Alerts.Add(new ActionAlert { Icon = "△", Type = "warning",
                        Title = $"Spending Rose ${increase:N0} vs Prior Month",
                        Detail = $"{lastMonthStart:MMMM}: ${lastOut:N0} vs {priorMonthStart:MMMM}: ${priorOut:N0}",
                        Action = "Identify what increased and whether it's recurring",
                        Background = "#FEF3C7", Border = "#F5D78A", TitleColor = "#B45309" });
            }
            if (rate >= 20)
                Alerts.Add(new ActionAlert { Icon = "✓", Type = "positive",
                    Title = "Strong Savings Rate",
                    Detail = $"Saving {rate:N1}% of income. You're building wealth — consider investing the surplus.",
                    Action = "Max out IRA/401k contributions before taxable accounts",
                    Background = "#F0FDF4", Border = "#A7D9B8", TitleColor = "#1A7A3C" });

            // ── Monthly rows ──
            MonthlyRows.Clear();
            // Groups by calendar month in chronological order. A month with no transactions gets
            // no row.
            var monthly = txns
                .GroupBy(t => new { t.TransactionDate.Year, t.TransactionDate.Month })
                .OrderBy(g => g.Key.Year).ThenBy(g => g.Key.Month)
                .Select(g => {
                    var inc = g.Where(t => t.Amount > 0).Sum(t => t.Amount);
                    var exp = g.Where(t => t.Amount < 0).Sum(t => Math.Abs(t.Amount));
                    return (Label: new DateTime(g.Key.Year, g.Key.Month, 1).ToString("MMM yy"), Income: inc, Expense: exp);
                }).ToList();

            // One maximum across income and expense, so every bar in the table shares a scale. It
            // is 1 when there are no months.
            var maxV = monthly.Any() ? Math.Max(monthly.Max(m => m.Income), monthly.Max(m => m.Expense)) : 1m;
            foreach (var m in monthly)
            {
                var n = m.Income - m.Expense;
                MonthlyRows.Add(new MonthlyReportRow {
                    Month = m.Label, Income = $"${m.Income:N0}", Expense = $"${m.Expense:N0}",
                    Net = n >= 0 ? $"+${n:N0}" : $"-${Math.Abs(n):N0}",
                    NetColor = n >= 0 ? "#1A7A3C" : "#C0392B",
                    SavRate = m.Income > 0 ? $"{(m.Income-m.Expense)/m.Income*100:N0}%" : "—",
                    SavRateColor = m.Income > 0 && (m.Income-m.Expense)/m.Income*100 >= 20 ? "#1A7A3C" : m.Income > 0 && (m.Income-m.Expense)/m.Income*100 >= 0 ? "#B45309" : "#C0392B",
                    IncomeBarW  = maxV > 0 ? Math.Max(4d, (double)(m.Income  / maxV) * 160) : 4,
                    ExpenseBarW = maxV > 0 ? Math.Max(4d, (double)(m.Expense / maxV) * 160) : 4
                });
            }

            // ── Category rows ──
            CategoryRows.Clear();
            // The first entry holds the largest total because the list is sorted descending. An
            // empty list yields 0, which is replaced by 1 so the bar division stays defined.
            var maxCat  = categoryTotals.FirstOrDefault().Total;
            if (maxCat == 0) maxCat = 1;
            int catRank = 1;
            // Only the twelve largest categories get rows.
            foreach (var cat in categoryTotals.Take(12))
            {
                var pct  = expenses > 0 ? cat.Total / expenses * 100 : 0;
                // Ranks 1 and 2 are always flagged: hot at 25% of expenses or more, otherwise
                // warn.
                var isTopTwo  = catRank <= 2;
                CategoryRows.Add(new CategoryReportRow {
                    Rank = catRank++, Name = cat.Name, Count = cat.Count,
                    Total = $"${cat.Total:N0}", Pct = $"{pct:N1}%",
                    MonthlyAvg = $"${cat.Total/months:N0}/mo",
                    BarWidth = Math.Max(4d, (double)(cat.Total / maxCat) * 200),
                    BarColor = pct >= 25 ? "#C0392B" : pct >= 12 ? "#B45309" : "#1E6EC8",
                    IsHotlight = isTopTwo && pct >= 25, IsWarnlight = isTopTwo && pct < 25
                });
            }

            // ── Top merchants ──
            TopMerchants.Clear();
            // Spending is grouped by the first 28 characters of the description, so longer
            // descriptions sharing that prefix merge. The eight largest groups are kept.
            var merch = txns.Where(t => t.Amount < 0 && !string.IsNullOrEmpty(t.Description))
                .GroupBy(t => t.Description.Length > 28 ? t.Description[..28] : t.Description)
                .Select(g => (Name: g.Key, Total: g.Sum(t => Math.Abs(t.Amount)), Count: g.Count()))
                .OrderByDescending(x => x.Total).Take(8).ToList();
            // Scales merchant bars to the biggest group. It is 1 when there are none.
            var maxM = merch.FirstOrDefault().Total; if (maxM == 0) maxM = 1;
            foreach (var mv in merch)
                TopMerchants.Add(new MerchantRow {
                    Name = mv.Name, Total = $"${mv.Total:N0}",
                    Count = $"{mv.Count}×", Avg = $"${mv.Total/mv.Count:N0}",
                    BarWidth = Math.Max(4d, (double)(mv.Total / maxM) * 120)
                });

            // ── YoY ──
            YoyRows.Clear();
            // Covers the current calendar year and the two before it, each queried separately and
            // independent of the selected period.
            var curYear = now.Year;
            for (int yr = curYear - 2; yr <= curYear; yr++)
            {
                var yrTxns = await _db.Transactions
                    .Where(t => t.TransactionDate >= new DateTime(yr,1,1) && t.TransactionDate < new DateTime(yr+1,1,1))
                    .ToListAsync();
                var yInc = yrTxns.Where(t => t.Amount > 0).Sum(t => t.Amount);
                var yExp = yrTxns.Where(t => t.Amount < 0).Sum(t => Math.Abs(t.Amount));
                var yNet = yInc - yExp;
                // A year without income shows a rate of 0.0% in amber.
                var yRate = yInc > 0 ? yNet / yInc * 100 : 0;
                YoyRows.Add(new YoyRow {
                    Year = yr.ToString(), Income = $"${yInc:N0}", Expense = $"${yExp:N0}",
                    Net = yNet >= 0 ? $"+${yNet:N0}" : $"-${Math.Abs(yNet):N0}",
                    NetColor = yNet >= 0 ? "#1A7A3C" : "#C0392B",
                    SavRate = $"{yRate:N1}%",
                    SavRateColor = yRate >= 20 ? "#1A7A3C" : yRate >= 0 ? "#B45309" : "#C0392B",
                    IsCurrent = yr == curYear
                });
            }

            // Guarantees exactly four entries so the slot assignments below never index past the
            // end.
            while (Alerts.Count < 4)
                Alerts.Add(new ActionAlert {
                    Icon = "✓", Type = "ok",
                    Title = "On Track", Detail = "No issues detected in this area for the selected period.",
                    Action = "Keep monitoring monthly",
                    Background = "#F5F8FF", Border = "#D9E2EE", TitleColor = "#718096"
                });
            Alert1 = Alerts[0];
            Alert2 = Alerts[1];
            Alert3 = Alerts[2];
            Alert4 = Alerts[3];
        }
        catch (Exception ex)
        {
            // Corruption errors are recorded with the health service, and the user sees its
            // recovery message instead of the raw error.
            if (FinanceApp.Services.DatabaseHealthService.IsCorruptionException(ex))
            {
                FinanceApp.Services.DatabaseHealthService.MarkCorrupted(ex.Message);
                LoadError = FinanceApp.Services.DatabaseHealthService.RecoveryMessage;
            }
            else
            {
                // Joins the whole inner-exception chain. Example: "Failed to load reports: A → B".
                var sb = new System.Text.StringBuilder();
                sb.Append("Failed to load reports: ").Append(ex.Message);
                for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
                    sb.Append(" → ").Append(inner.Message);
                LoadError = sb.ToString();
            }
        }
        finally { IsLoading = false; _loadLock.Release(); }
    }

    /// <summary>
    /// Returns a start and an exclusive end. The rolling and All Time ranges end at the start of
    /// tomorrow, so today's transactions are included.
    /// </summary>
    private (DateTime, DateTime) GetDateRange()
    {
        var now = DateTime.Now;
        // The cases follow the Periods order: 0 is the current calendar year, 1 the previous one,
        // 2 the twelve months up to today, and anything else from 2000 to today.
        return SelectedPeriodIndex switch
        {
            0 => (new DateTime(now.Year, 1, 1), new DateTime(now.Year + 1, 1, 1)),
            1 => (new DateTime(now.Year - 1, 1, 1), new DateTime(now.Year, 1, 1)),
            2 => (now.AddMonths(-12).Date, now.Date.AddDays(1)),
            _ => (new DateTime(2000, 1, 1), now.Date.AddDays(1))
        };
    }
}
