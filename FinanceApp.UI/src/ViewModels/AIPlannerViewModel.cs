/*
 * Builds a money snapshot of the current calendar month from the database and, on command, a
 * three-month plan from AIPlannerService. LoadSnapshotAsync runs once from the constructor and
 * again through ReloadSnapshotAsync. It sums this month's transactions, compares spending with the
 * month's budget envelopes and lists the five largest spending categories. GeneratePlanAsync
 * awaits the service and copies its result into the plan properties and collections for this
 * month, next month and month three. Every property comes from the ObservableProperty attribute,
 * so bound views refresh on each assignment.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinanceApp.Data;
using FinanceApp.Data.Models;
using FinanceApp.Services;
using Microsoft.EntityFrameworkCore;
using System.Collections.ObjectModel;

namespace FinanceApp.UI.ViewModels;

public partial class AIPlannerViewModel : ObservableObject
{
    private readonly AIPlannerService _service;
    private readonly AppDbContext     _db;

    // ── State ───────────────────────────────────────────────────────
    [ObservableProperty] private bool   _isGenerating;
    [ObservableProperty] private bool   _hasPlan;
    [ObservableProperty] private bool   _hasError;
    [ObservableProperty] private string _errorMessage    = string.Empty;
    [ObservableProperty] private string _generateLabel   = "Generate my 3-month plan";
    [ObservableProperty] private string _generatedAt     = string.Empty;
    [ObservableProperty] private string _overallInsight  = string.Empty;

    // ── Snapshot ────────────────────────────────────────────────────
    [ObservableProperty] private string _spentDisplay    = "$0";
    [ObservableProperty] private string _incomeDisplay   = "$0";
    [ObservableProperty] private string _netDisplay      = "$0";
    [ObservableProperty] private string _netColor        = "#1A7A3C";
    [ObservableProperty] private string _budgetDisplay   = "–";
    [ObservableProperty] private double _budgetPct       = 0;
    [ObservableProperty] private string _budgetBarColor  = "#1A7A3C";
    [ObservableProperty] private string _paceLabel       = "";
    [ObservableProperty] private bool   _hasBudget       = false;
    [ObservableProperty] private string _daysLeftLabel   = "";
    [ObservableProperty] private string _monthLabel      = DateTime.Now.ToString("MMMM yyyy");

    // ── This month ──────────────────────────────────────────────────
    [ObservableProperty] private string _thisMonthLabel    = DateTime.Now.ToString("MMMM yyyy");
    [ObservableProperty] private string _thisMonthStatus   = "watch";
    [ObservableProperty] private string _thisMonthSummary  = string.Empty;
    [ObservableProperty] private string _thisStatusBg      = "#FEF3C7";
    [ObservableProperty] private string _thisStatusColor   = "#B45309";
    [ObservableProperty] private string _thisStatusLabel   = "";
    [ObservableProperty] private string _thisHeaderColor   = "#1C3A5F";

    // ── Next month ──────────────────────────────────────────────────
    [ObservableProperty] private string _nextMonthLabel    = DateTime.Now.AddMonths(1).ToString("MMMM yyyy");
    [ObservableProperty] private string _nextTheme         = string.Empty;
    [ObservableProperty] private string _nextGoal          = string.Empty;

    // ── Month 3 ─────────────────────────────────────────────────────
    [ObservableProperty] private string _month3Label   = DateTime.Now.AddMonths(2).ToString("MMMM yyyy");
    [ObservableProperty] private string _month3Theme   = string.Empty;
    [ObservableProperty] private string _month3Goal    = string.Empty;
    [ObservableProperty] private string _month3Milestone = string.Empty;

    // ── Collections ─────────────────────────────────────────────────
    public ObservableCollection<CategoryBar>   TopCategories   { get; } = [];
    public ObservableCollection<ActionItem>    ThisMonthActions { get; } = [];
    public ObservableCollection<WinItem>       ThisMonthWins    { get; } = [];
    public ObservableCollection<ProblemItem>   ThisMonthProbs   { get; } = [];
    public ObservableCollection<ActionItem>    NextActions       { get; } = [];
    public ObservableCollection<BudgetTarget>  NextTargets       { get; } = [];
    public ObservableCollection<ActionItem>    Month3Actions     { get; } = [];

    public AIPlannerViewModel(AIPlannerService service, AppDbContext db)
    {
        _service = service;
        _db      = db;
        // The constructor returns before the queries finish, so the view first shows the field
        // defaults, such as "$0", until the snapshot arrives.
        _ = LoadSnapshotAsync();
    }

    /// <summary>The one planner of the run reads the month again each time its page is opened.</summary>
    public Task ReloadSnapshotAsync()
    {
        // Clearing the tracker drops entities cached by earlier queries on this context, so a
        // reload reads current rows rather than instances tracked on a previous visit.
        _db.ChangeTracker.Clear();
        return LoadSnapshotAsync();
    }

    private async Task LoadSnapshotAsync()
    {
        var now   = DateTime.Now;
        var first = new DateTime(now.Year, now.Month, 1);
        // Today counts as used: on day 10 of a 30-day month this shows "20 days left in ...".
        DaysLeftLabel = $"{DateTime.DaysInMonth(now.Year, now.Month) - now.Day} days left in {now:MMMM}";

        // The range is half-open, from midnight on the first up to the first of next month, so
        // transactions at any time on the last day are included.
        var txns = await _db.Transactions.Include(t => t.Category)
            .Where(t => t.TransactionDate >= first && t.TransactionDate < first.AddMonths(1))
            .ToListAsync();

        // Positive amounts count as income and negative amounts as spending, with spending kept as
        // a positive magnitude. A zero amount adds to neither.
        var income   = txns.Where(t => t.Amount > 0).Sum(t => t.Amount);
        var spent    = txns.Where(t => t.Amount < 0).Sum(t => Math.Abs(t.Amount));
        var net      = income - spent;

        IncomeDisplay = $"${income:N0}";
        SpentDisplay  = $"${spent:N0}";
        // The sign goes before the dollar sign, so a net of -250 shows as "-$250".
        NetDisplay    = net >= 0 ? $"+${net:N0}" : $"-${Math.Abs(net):N0}";
        NetColor      = net >= 0 ? "#1A7A3C" : "#C0392B";

        // Envelopes are loaded eagerly so they can be summed. If no budget exists for this month
        // and year, the budget properties keep their earlier values or their defaults.
        var budget = await _db.Budgets.Include(b => b.Envelopes)
            .FirstOrDefaultAsync(b => b.Month == now.Month && b.Year == now.Year);

        if (budget is not null)
        {
            var totalBudget = budget.Envelopes.Sum(e => e.AllocatedAmount);
            // A budget with no envelopes, or with all allocations at zero, hides the budget
            // display and gets a percentage of 0.
            HasBudget     = totalBudget > 0;
            BudgetDisplay = $"${totalBudget:N0}";
            // With 600 spent against a budget of 1000, pct is 60.
            var pct        = totalBudget > 0 ? (double)(spent / totalBudget) * 100 : 0;
            BudgetPct      = Math.Min(pct, 100);
            // The bar is clamped at 100, but its color uses the unclamped value. Past 100 it turns
            // red. Otherwise it turns amber when spending leads the share of the month elapsed by
            // more than 10 points: on day 15 of 30 the threshold is 60, so 60 stays green.
            BudgetBarColor = pct > 100 ? "#C0392B"
                           : pct > (double)now.Day / DateTime.DaysInMonth(now.Year, now.Month) * 100 + 10 ? "#B45309"
                           : "#1A7A3C";

            // This is a linear projection of spending to the end of the month, e.g. 600 spent by
            // day 15 of 30 projects to 1200, and against a budget of 1000 the label reads
            // "overspend by $200". Day is at least 1, so the division is always defined.
            var pace = spent / now.Day * DateTime.DaysInMonth(now.Year, now.Month);
            PaceLabel = pace > totalBudget
                ? $"On pace to overspend by ${pace - totalBudget:N0}"
                : $"On pace to spend ${pace:N0} / ${totalBudget:N0}";
        }

        // Transactions without a category are grouped together under "Uncategorized".
        var categoryTotals = txns.Where(t => t.Amount < 0)
            .GroupBy(t => t.Category?.Name ?? "Uncategorized")
            .Select(g => new { Name = g.Key, Total = g.Sum(t => Math.Abs(t.Amount)) })
            .OrderByDescending(x => x.Total).Take(5).ToList();

        // Bars are scaled against the largest total, which is first after the descending sort, so
        // the largest bar is 100%: totals of 400 and 100 give 100 and 25. The fallback of 1
        // applies only when the list is empty, in which case the loop adds nothing.
        var maxVal = categoryTotals.FirstOrDefault()?.Total ?? 1m;
        // The collection is cleared first so a reload replaces the category rows rather than
        // appending to them.
        TopCategories.Clear();
        foreach (var c in categoryTotals)
            TopCategories.Add(new CategoryBar { Name = c.Name, Amount = $"${c.Total:N0}", BarPct = (double)(c.Total / maxVal) * 100 });
    }

    /// <summary>
    /// The attribute generates a GeneratePlanCommand property that the view can bind to.
    /// </summary>
    [RelayCommand]
    private async Task GeneratePlanAsync()
    {
        // The busy state is set before the await so the view shows it during the call. A previous
        // error is hidden at the same time.
        IsGenerating  = true;
        HasError      = false;
        GenerateLabel = "Thinking...";

        var result = await _service.GenerateFullPlanAsync();

        IsGenerating  = false;
        GenerateLabel = "Regenerate plan";

        // On failure, the previous plan's properties and HasPlan are left as they were. The fixed
        // message is shown when there is no result or the result has no Error text.
        if (result is null || result.IsError)
        {
            HasError     = true;
            ErrorMessage = result?.Error ?? "Could not connect. Check your API key in Settings → API Keys.";
            return;
        }

        GeneratedAt   = $"Generated {DateTime.Now:h:mm tt · MMMM d}";
        OverallInsight = result.OverallInsight;

        // The service's labels replace the month names computed from DateTime when the fields were
        // initialized.
        ThisMonthLabel   = result.ThisMonthLabel;
        NextMonthLabel   = result.NextMonthLabel;
        Month3Label      = result.Month3Label;

        // This month
        var thisMonth = result.ThisMonth;
        ThisMonthSummary  = thisMonth.Summary;
        (ThisStatusLabel, ThisStatusBg, ThisStatusColor, ThisHeaderColor) = thisMonth.Status switch
        {
            "on_track"     => ("On track",      "#F0FDF4", "#1A7A3C", "#1A7A3C"),
            "action_needed"=> ("Action needed",  "#FEF2F2", "#C0392B", "#9B2335"),
            _              => ("Watch budget",   "#FEF3C7", "#B45309", "#B45309"),
        };

        ThisMonthWins.Clear();
        foreach (var w in thisMonth.Wins) ThisMonthWins.Add(new WinItem { Text = w });
        ThisMonthProbs.Clear();
        foreach (var p in thisMonth.Problems) ThisMonthProbs.Add(new ProblemItem { Text = p });
        ThisMonthActions.Clear();
        // Actions are numbered from 1 in the order the service returned them.
        for (int i = 0; i < thisMonth.Actions.Count; i++)
            ThisMonthActions.Add(new ActionItem { Number = i + 1, Text = thisMonth.Actions[i] });

        // Next month
        var nextMonth = result.NextMonth;
        NextTheme = nextMonth.Theme;
        NextGoal  = nextMonth.Goal;
        NextActions.Clear();
        for (int i = 0; i < nextMonth.Actions.Count; i++)
            NextActions.Add(new ActionItem { Number = i + 1, Text = nextMonth.Actions[i] });
        NextTargets.Clear();
        // Budget targets are added as the returned objects, whereas the text lists are wrapped in
        // item types.
        foreach (var t in nextMonth.BudgetTargets) NextTargets.Add(t);

        // Month 3
        var month3 = result.Month3;
        Month3Theme     = month3.Theme;
        Month3Goal      = month3.Goal;
        Month3Milestone = month3.Milestone;
        Month3Actions.Clear();
        for (int i = 0; i < month3.Actions.Count; i++)
            Month3Actions.Add(new ActionItem { Number = i + 1, Text = month3.Actions[i] });

        // This flag is set only after every section has been filled.
        HasPlan = true;
    }
}
