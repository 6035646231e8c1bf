/*
 * Builds the cash-flow page for one month: money in and out with their change against the month
 * before, income and spending tables by category, and a six-month trend. LoadAsync reads every
 * transaction of the six months ending with the shown month in one query, then slices that list in
 * memory by month. FillRows turns two months of those transactions into category rows. The month
 * commands move _month and call LoadAsync again, which replaces every display property and
 * collection. The raw totals and FlowRevision are set last, after the tables are filled.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinanceApp.Data;
using FinanceApp.Data.Models;
using Microsoft.EntityFrameworkCore;
using System.Collections.ObjectModel;

namespace FinanceApp.UI.ViewModels;

public partial class CashFlowViewModel : ObservableObject
{
    /// <summary>
    /// One injected context for the whole life of this view model; every load queries through it.
    /// </summary>
    private readonly AppDbContext _db;

    // First day of the month shown
    private DateTime _month = new(DateTime.Now.Year, DateTime.Now.Month, 1);

    /// <summary>
    /// Colour strings passed straight to the view; each delta picks one of these three, with Muted
    /// meaning no change.
    /// </summary>
    private const string Green = "#1A7A3C";
    private const string Red   = "#C0392B";
    private const string Muted = "#718096";

    // Colours for categories that have none of their own
    private static readonly string[] Palette =
        { "#1E6EC8", "#B45309", "#7030A0", "#0891B2", "#059669", "#C0392B", "#D87A9C", "#607D8B" };

    [ObservableProperty] private string _monthLabel = "";
    [ObservableProperty] private string _priorMonthLabel = "";

    /// <summary>
    /// Until the first load finishes, the page shows these starting values: "$0" amounts and empty
    /// deltas.
    /// </summary>
    [ObservableProperty] private string _moneyInDisp = "$0";
    [ObservableProperty] private string _moneyInDelta = "";
    [ObservableProperty] private string _moneyInDeltaColor = Muted;
    [ObservableProperty] private string _moneyOutDisp = "$0";
    [ObservableProperty] private string _moneyOutDelta = "";
    [ObservableProperty] private string _moneyOutDeltaColor = Muted;
    [ObservableProperty] private string _netFlowDisp = "$0";
    [ObservableProperty] private string _netFlowColor = Green;
    [ObservableProperty] private string _netFlowDelta = "";
    [ObservableProperty] private string _netFlowDeltaColor = Muted;

    /// <summary>
    /// True when the matching table got at least one row in the latest load.
    /// </summary>
    [ObservableProperty] private bool _hasIncome;
    [ObservableProperty] private bool _hasExpense;

    // Read by the view's money-flow drawing, which redraws when FlowRevision changes
    [ObservableProperty] private decimal _totalIncomeRaw;
    [ObservableProperty] private decimal _totalExpenseRaw;
    [ObservableProperty] private int _flowRevision;

    public ObservableCollection<CashFlowCategoryRow> IncomeRows  { get; } = new();
    public ObservableCollection<CashFlowCategoryRow> ExpenseRows { get; } = new();
    public ObservableCollection<CashFlowTrendRow>    TrendRows   { get; } = new();

    public CashFlowViewModel(AppDbContext db)
    {
        _db = db;
        // The first load starts here without being awaited, so the constructor returns before any
        // data arrives.
        _ = LoadAsync();
    }

    /// <summary>
    /// Each month command moves _month and returns the load's Task, so the generated async command
    /// stays busy until the reload ends. Because _month is always the first of a month, AddMonths
    /// never has to clamp the day, as it would going from Jan 31 to February.
    /// </summary>
    [RelayCommand]
    private Task PrevMonth() { _month = _month.AddMonths(-1); return LoadAsync(); }

    [RelayCommand]
    private Task NextMonth() { _month = _month.AddMonths(1); return LoadAsync(); }

    [RelayCommand]
    private Task ThisMonth() { _month = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1); return LoadAsync(); }

    public async Task LoadAsync()
    {
        // All three stay first-of-month dates. For a shown month of 1 June: prior is 1 May,
        // trendStart is 1 January, and monthEnd is 1 July, which the query excludes.
        var prior      = _month.AddMonths(-1);
        var trendStart = _month.AddMonths(-5);
        var monthEnd   = _month.AddMonths(1);

        // The six months of the trend, which include this month and the one before
        var txns = await _db.Transactions
            .Include(t => t.Splits)
            .Where(t => t.TransactionDate >= trendStart && t.TransactionDate < monthEnd)
            .ToListAsync();
        // Every category keyed by Id, so FillRows can look up names and colours without a query
        // per row.
        var categories = await _db.Categories.ToDictionaryAsync(c => c.Id);

        // Filters the loaded list in memory over the half-open range [start, start + 1 month). A
        // transaction dated on the first of the next month counts in that next month only.
        List<Transaction> InMonth(DateTime start) =>
            txns.Where(t => t.TransactionDate >= start && t.TransactionDate < start.AddMonths(1)).ToList();
        var current = InMonth(_month);
        var last    = InMonth(prior);

        MonthLabel      = _month.ToString("MMMM yyyy");
        PriorMonthLabel = prior.ToString("MMMM yyyy");

        // Spending is summed with Amount negated, so outNow comes out positive when spending
        // transactions carry negative amounts. Net is income less that positive figure.
        decimal inNow   = current.IncomeOnly().Sum(t => t.Amount);
        decimal outNow  = current.SpendingOnly().Sum(t => -t.Amount);
        decimal inLast  = last.IncomeOnly().Sum(t => t.Amount);
        decimal outLast = last.SpendingOnly().Sum(t => -t.Amount);
        decimal netNow  = inNow - outNow, netLast = inLast - outLast;

        MoneyInDisp        = $"${inNow:N0}";
        // Delta gives text such as "+$200 vs Mar" for 3,200 now against 3,000 in March.
        MoneyInDelta       = Delta(inNow, inLast, prior);
        // More income than last month is Green. For money out the test is reversed, so spending
        // less than last month is Green. Equal amounts are Muted.
        MoneyInDeltaColor  = inNow == inLast ? Muted : inNow > inLast ? Green : Red;
        MoneyOutDisp       = $"${outNow:N0}";
        MoneyOutDelta      = Delta(outNow, outLast, prior);
        MoneyOutDeltaColor = outNow == outLast ? Muted : outNow < outLast ? Green : Red;
        NetFlowDisp        = Signed(netNow);
        // A net flow of exactly zero counts as Green.
        NetFlowColor       = netNow >= 0 ? Green : Red;
        NetFlowDelta       = Delta(netNow, netLast, prior);
        NetFlowDeltaColor  = netNow == netLast ? Muted : netNow > netLast ? Green : Red;

        // Income rows count a rise as good; spending rows count a fall as good.
        FillRows(IncomeRows,  current.IncomeOnly(),   last.IncomeOnly(),   categories, risingIsGood: true);
        FillRows(ExpenseRows, current.SpendingOnly(), last.SpendingOnly(), categories, risingIsGood: false);
        HasIncome  = IncomeRows.Count > 0;
        HasExpense = ExpenseRows.Count > 0;

        // Six rows, from trendStart up to and including _month. Only the shown month gets its own
        // background.
        TrendRows.Clear();
        for (var m = trendStart; m <= _month; m = m.AddMonths(1))
        {
            var monthTxns = InMonth(m);
            decimal mIn  = monthTxns.IncomeOnly().Sum(t => t.Amount);
            decimal mOut = monthTxns.SpendingOnly().Sum(t => -t.Amount);
            TrendRows.Add(new CashFlowTrendRow
            {
                Label        = m.ToString("MMM yy"),
                MoneyInDisp  = $"${mIn:N0}",
                MoneyOutDisp = $"${mOut:N0}",
                NetFlowDisp  = Signed(mIn - mOut),
                NetFlowColor = mIn - mOut >= 0 ? Green : Red,
                RowBg        = m == _month ? "#FFEEF4FB" : "Transparent"
            });
        }

        // Set only after every table is filled, with FlowRevision bumped last. The drawing redraws
        // on that bump, so it reads this load's totals and rows together.
        TotalIncomeRaw  = inNow;
        TotalExpenseRaw = outNow;
        FlowRevision++;
    }

    /// <summary>
    /// One row per category with money this month or last, by the category amounts of each
    /// transaction (its splits when it has them), largest this month first.
    /// </summary>
    private static void FillRows(
        ObservableCollection<CashFlowCategoryRow> rows,
        IEnumerable<Transaction> current, IEnumerable<Transaction> last,
        Dictionary<int, Category> categories, bool risingIsGood)
    {
        // Sums each transaction's category slices by category. A null category groups under key 0.
        // Math.Abs is taken per slice, so slices of -40 and -60 in category 5 give 100.
        Dictionary<int, decimal> ByCategory(IEnumerable<Transaction> source) => source
            .SelectMany(t => t.CategorySlices())
            .GroupBy(s => s.categoryId ?? 0)
            .ToDictionary(g => g.Key, g => g.Sum(s => Math.Abs(s.amount)));

        var now  = ByCategory(current);
        var then = ByCategory(last);
        // Only this month's total; it is the base for every row's bar height.
        decimal total = now.Values.Sum();

        // The union gives a row to a category that had money only last month, with cur 0. Rows
        // sort by this month's amount, and ties by last month's: two categories at 0 now with 80
        // and 20 last month come 80 first.
        var ordered = now.Keys.Union(then.Keys)
            .Select(id => (id, cur: now.GetValueOrDefault(id), prev: then.GetValueOrDefault(id)))
            .OrderByDescending(x => x.cur).ThenByDescending(x => x.prev)
            .ToList();

        rows.Clear();
        foreach (var (id, cur, prev) in ordered)
        {
            // Key 0, and any id not found in the table, leave cat null. Such a row has no
            // Category, so its Name reads Uncategorized, and it takes a palette colour.
            categories.TryGetValue(id, out var cat);
            // The palette colour depends on the row's position: the fourth row (rows.Count 3)
            // without a colour of its own gets Palette[3], and the index wraps after eight.
            string color = cat?.Color ?? Palette[rows.Count % Palette.Length];
            decimal change = cur - prev;
            // With nothing last month, LastMonthStr is a dash and DeltaStr is "new". For spending,
            // risingIsGood is false, so a fall (change < 0) compares false == false and is Green.
            // Height is the row's share of this month scaled to 30, floored at 3: 250 of 1,000
            // gives 7.5, and a row with nothing now, or a zero total, gives 3. Only the first row
            // is SemiBold, and only when it has money now. Backgrounds alternate by position.
            rows.Add(new CashFlowCategoryRow
            {
                Category      = cat?.Name,
                CurrentAmount = cur,
                TotalStr      = $"${cur:N0}",
                LastMonthStr  = prev == 0 ? "—" : $"${prev:N0}",
                DeltaStr      = prev == 0 ? "new" : Signed(change),
                DeltaColor    = change == 0 ? Muted : (change > 0) == risingIsGood ? Green : Red,
                CatColor      = color,
                Height        = Math.Max(3, total > 0 ? (double)(cur / total) * 30 : 0),
                AmtWeight     = rows.Count == 0 && cur > 0 ? "SemiBold" : "Normal",
                RowBg         = rows.Count % 2 == 0 ? "Transparent" : "#08000000"
            });
        }
    }

    /// <summary>
    /// Zero takes the plus sign: 0 gives "+$0", and -45 gives "-$45".
    /// </summary>
    private static string Signed(decimal v) => v >= 0 ? $"+${v:N0}" : $"-${Math.Abs(v):N0}";

    private static string Delta(decimal now, decimal before, DateTime prior) =>
        $"{Signed(now - before)} vs {prior:MMM}";
}

/// <summary>A category's money this month and last, as the cash-flow tables and drawing read it.</summary>
public class CashFlowCategoryRow
{
    /// <summary>The category name; null when uncategorised.</summary>
    public string? Category      { get; set; }
    /// <summary>
    /// The unformatted amount behind TotalStr.
    /// </summary>
    public decimal CurrentAmount { get; set; }
    public string  TotalStr      { get; set; } = "";
    public string  LastMonthStr  { get; set; } = "";
    public string  DeltaStr      { get; set; } = "";
    public string  DeltaColor    { get; set; } = "#718096";
    public string  CatColor      { get; set; } = "#1E6EC8";
    public double  Height        { get; set; }
    public string  AmtWeight     { get; set; } = "Normal";
    public string  RowBg         { get; set; } = "Transparent";

    // The names the money-flow drawing uses
    public string Name        => Category ?? "Uncategorized";
    /// <summary>
    /// Aliases of CatColor and TotalStr under the names the drawing reads.
    /// </summary>
    public string BarColor    => CatColor;
    public string CurrentDisp => TotalStr;
}

/// <summary>One month of the six-month trend.</summary>
public class CashFlowTrendRow
{
    public string Label        { get; set; } = "";
    public string MoneyInDisp  { get; set; } = "";
    public string MoneyOutDisp { get; set; } = "";
    public string NetFlowDisp  { get; set; } = "";
    public string NetFlowColor { get; set; } = "#1A7A3C";
    public string RowBg        { get; set; } = "Transparent";
}
