/*
 * Builds a monthly budget screen from the database. It loads the categories, the chosen month's
 * transactions with their splits, and that month's saved budget envelopes. It then sorts them into
 * income lines and per-parent expense groups, and derives totals, savings text, a progress bar and
 * chart bars. Inline edits, removals and copies from last month write envelopes back and then
 * refresh the totals in memory or reload. A separate compare view collects several months of
 * spending and allocations per category. LoadAsync and LoadComparisonAsync both wait on one
 * single-slot semaphore, so their queries on the one shared context never overlap.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinanceApp.Data;
using FinanceApp.Data.Models;
using FinanceApp.Services;
using Microsoft.EntityFrameworkCore;

namespace FinanceApp.UI.ViewModels;

public partial class BudgetsViewModel : ObservableObject
{
    /// <summary>
    /// Context shared by every load and write in this view model, which is why the loads are
    /// serialised through _loadGate.
    /// </summary>
    private readonly AppDbContext _db;

    // Serialises loads so only one query runs on the shared context at a time.
    private readonly SemaphoreSlim _loadGate = new(1, 1);

    /// <summary>
    /// Set by UpdateTotals when actual savings for the month exceed 50.
    /// </summary>
    [ObservableProperty]
    private bool _showDebtSuggestion;

    [ObservableProperty]
    private bool _isLoading;

    /// <summary>
    /// Pixel width of the budget-used bar, from 0 to 260, set in UpdateTotals.
    /// </summary>
    [ObservableProperty]
    private int _budgetUsedWidth;

    [ObservableProperty]
    private bool _addToIncome;

    // Month/year picker
    [ObservableProperty]
    private int _selectedMonth = DateTime.Now.Month;

    /// <summary>
    /// Together with SelectedMonth, this picks both the transaction date range and the Budget row
    /// (Month, Year) that every query and write targets.
    /// </summary>
    [ObservableProperty]
    private int _selectedYear = DateTime.Now.Year;

    // View switcher: "Budget" | "Compare"
    [ObservableProperty]
    private string _viewMode = "Budget";

    /// <summary>
    /// Both flags are computed from ViewMode, so OnViewModeChanged must raise their change
    /// notifications by hand.
    /// </summary>
    public bool ShowBudgetView => ViewMode == "Budget";
    public bool ShowCompareView => ViewMode == "Compare";

    /// <summary>All leaf expense lines across all groups (DIRECT + child rows).</summary>
    private IEnumerable<BudgetLineItem> AllExpenseLines =>
        ExpenseGroups.SelectMany(g => g.AllLines);

    // Compare month count
    [ObservableProperty]
    private int _compareMonths = 3;

    // Compare data items
    public ObservableCollection<CompareColumnItem> CompareColumns { get; } = new();
    /// <summary>
    /// Each row holds one MonthValue per entry in CompareColumns, in the same oldest-to-newest
    /// order.
    /// </summary>
    public ObservableCollection<CompareCategoryRow> CompareRows    { get; } = new();

    // Summary totals
    [ObservableProperty]
    private string _totalIncomeBudget = "$0.00";

    [ObservableProperty]
    private string _totalIncomeActual = "$0.00";

    [ObservableProperty]
    private string _totalExpBudget = "$0.00";

    [ObservableProperty]
    private string _totalExpActual = "$0.00";

    [ObservableProperty]
    private string _monthlySavings = "$0.00";

    /// <summary>
    /// UpdateTotals replaces this with green or red depending on the sign of actual savings.
    /// </summary>
    [ObservableProperty]
    private string _savingsColor = "#107C10";

    [ObservableProperty]
    private string _budgetedSavings = "$0.00";

    /// <summary>
    /// Actual savings rounded to whole dollars, shown alongside ShowDebtSuggestion.
    /// </summary>
    [ObservableProperty]
    private string _suggestedExtra = string.Empty;

    /// <summary>
    /// An empty string means no error banner; failed loads and refused writes fill it.
    /// </summary>
    [ObservableProperty]
    private string _loadError = string.Empty;

    // Data collections
    public ObservableCollection<BudgetLineItem> IncomeLines { get; } = new();
    /// <summary>
    /// One group per top-level expense category, holding an optional ParentDirectLine plus Children
    /// rows.
    /// </summary>
    public ObservableCollection<BudgetGroupItem> ExpenseGroups { get; } = new();
    /// <summary>
    /// Categories not yet shown on screen, offered by the Add Category dropdown; AddCategoryIndex
    /// points into this list.
    /// </summary>
    public ObservableCollection<CategoryOption> AvailableCategories { get; } = new();
    public ObservableCollection<BudgetChartBar> ChartBars { get; } = new();

    // Month/year dropdowns
    public ObservableCollection<string> MonthNames { get; } =
        new(CultureInfo.CurrentCulture.DateTimeFormat.MonthNames
            .Where(m => !string.IsNullOrEmpty(m)));

    /// <summary>
    /// Bridges the zero-based dropdown to the one-based month, for example index 2 gives month 3,
    /// and the setter reloads the budget. The Where above drops the empty thirteenth entry of
    /// MonthNames so the list has exactly twelve items.
    /// </summary>
    public int MonthIndex
    {
        get => SelectedMonth - 1;
        set { SelectedMonth = value + 1; _ = LoadAsync(); }
    }

    /// <summary>
    /// Five years centred on the current one: for current year Y, Y-2 through Y+2.
    /// </summary>
    public ObservableCollection<int> Years { get; } =
        new(Enumerable.Range(DateTime.Now.Year - 2, 5));

    public int YearIndex
    {
        // The getter returns -1 when SelectedYear is outside Years. The setter ignores negative
        // indices, which a dropdown reports when nothing is selected.
        get => Years.IndexOf(SelectedYear);
        set { if (value >= 0) { SelectedYear = Years[value]; _ = LoadAsync(); } }
    }

    // Chart bar properties
    [ObservableProperty]
    private string _budgetUsedPct = "0%";

    /// <summary>
    /// Green below 80% of the expense budget, orange below 100%, red at or above; set in
    /// UpdateTotals.
    /// </summary>
    [ObservableProperty]
    private string _budgetUsedColor = "#70AD47";

    // Add category dropdown index
    [ObservableProperty]
    private int _addCategoryIndex = -1;

    /// <summary>
    /// Receives the shared context and starts the first load straight away; the screen fills in
    /// once the query finishes.
    /// </summary>
    public BudgetsViewModel(AppDbContext db)
    {
        _db = db;
        // Fire-and-forget is intentional here: the constructor cannot await.
        _ = LoadAsync();
    }

    // ------------------------------------------------------------------ //
    //  Load
    // ------------------------------------------------------------------ //

    [RelayCommand]
    public async Task LoadAsync()
    {
        // A second call, for example from a quick month change, waits here until the first one has
        // finished. Without this, two rebuilds of the same collections could interleave.
        await _loadGate.WaitAsync();
        IsLoading = true;
        LoadError = string.Empty;
        try
        {
            await LoadCoreAsync();
        }
        catch (Exception ex)
        {
            // Detect corruption first and show the recovery message instead
            // of the raw exception text.
            if (DatabaseHealthService.IsCorruptionException(ex))
            {
                // This returns from inside the catch, but the finally block still clears IsLoading
                // and releases the gate.
                DatabaseHealthService.MarkCorrupted(ex.Message);
                LoadError = DatabaseHealthService.RecoveryMessage;
                return;
            }

            // Include the inner exception chain so the error banner shows
            // more than one opaque ex.Message.
            var sb = new System.Text.StringBuilder();
            sb.Append("Failed to load budgets: ").Append(ex.Message);
            // Walks the whole inner-exception chain, producing for example "Failed to load
            // budgets: A → B → C".
            for (Exception? inner = ex.InnerException; inner is not null; inner = inner.InnerException)
            {
                sb.Append(" → ").Append(inner.Message);
            }
            LoadError = sb.ToString();
        }
        finally
        {
            IsLoading = false;
            _loadGate.Release();
        }
    }

    /// <summary>
    /// Rebuilds every budget collection for the selected month. It loads all categories, the
    /// month's transactions and the saved envelopes, then places each category as an income line,
    /// an expense group or a group child. A second pass adds envelope categories the first pass
    /// skipped. It finishes by refreshing totals and filling the Add Category dropdown with the
    /// categories still unused.
    /// </summary>
    private async Task LoadCoreAsync()
    {
        // The range is half-open: for March 2024, first is 1 March and nextMonthStart is 1 April,
        // and the query keeps dates >= first and < nextMonthStart, so every time on the month's
        // last day is included.
        var first = new DateTime(SelectedYear, SelectedMonth, 1);
        var nextMonthStart = first.AddMonths(1);

        // Load all categories once; parents and children are split in memory
        var allCategories = await _db.Categories
            .OrderBy(c => c.Name)
            .ToListAsync();

        // Splits are loaded together with each transaction, and CategorySlices then turns the
        // transaction into (categoryId, amount) pairs.
        var transactions = await _db.Transactions
            .Include(t => t.Splits)
            .Where(t => t.TransactionDate >= first
                     && t.TransactionDate < nextMonthStart)
            .ToListAsync();

        // Slice amounts are summed signed per category, with null categories under key 0, and
        // Math.Abs is applied later. So -120 of spending plus a +20 refund gives -100, which is
        // shown as 100.
        var actualByCategory = transactions
            .SelectMany(t => t.CategorySlices())
            .GroupBy(s => s.categoryId ?? 0)
            .ToDictionary(g => g.Key, g => g.Sum(s => s.amount));

        // Check for saved budget envelopes to override auto-calculated values
        var savedBudget = await _db.Budgets
            .Include(b => b.Envelopes)
            .FirstOrDefaultAsync(b => b.Month == SelectedMonth && b.Year == SelectedYear);

        // An empty dictionary when the month has no saved budget, so every budgeted value falls
        // back to 0. Two envelopes with the same CategoryId would make ToDictionary throw, and
        // LoadAsync would report that as an error.
        var savedBudgetAmounts = savedBudget?.Envelopes
            .ToDictionary(e => e.CategoryId, e => e.AllocatedAmount)
            ?? new Dictionary<int, decimal>();

        // Matched as case-insensitive substrings of a top-level category name, so a category such
        // as "Side Income" counts as income.
        var incomeKeywords = new[] { "income", "salary", "paycheck", "payroll", "revenue" };

        // Cleared before rebuilding so that switching months never leaves rows from the previous
        // month.
        IncomeLines.Clear();
        ExpenseGroups.Clear();
        AvailableCategories.Clear();

        // "Uncategorized" is left out by exact name, so its spending, and any slice keyed 0, gets
        // no row in this pass.
        var parents = allCategories
            .Where(c => c.ParentCategoryId == null && c.Name != "Uncategorized")
            .ToList();

        // Build a lookup: parentId → list of children
        var childrenByParent = allCategories
            .Where(c => c.ParentCategoryId != null)
            .GroupBy(c => c.ParentCategoryId!.Value)
            .ToDictionary(g => g.Key, g => g.ToList());

        foreach (var cat in parents)
        {
            // A category missing from either dictionary keeps the default of 0.
            actualByCategory.TryGetValue(cat.Id, out var actual);
            savedBudgetAmounts.TryGetValue(cat.Id, out var budgeted);

            var isIncome = incomeKeywords.Any(k => cat.Name.Contains(k, StringComparison.OrdinalIgnoreCase));

            // Only top-level categories are checked here. Children of income categories reach
            // IncomeLines only through the saved-envelope pass below.
            if (isIncome)
            {
                // A row appears only if it has a positive saved budget or any nonzero spending
                // this month.
                if (budgeted > 0 || actual != 0)
                {
                    IncomeLines.Add(new BudgetLineItem
                    {
                        CategoryId = cat.Id,
                        CategoryName = cat.Name,
                        CategoryColor = cat.Color ?? "#9E9E9E",
                        Budgeted = Math.Abs(budgeted),
                        Actual = Math.Abs(actual),
                        IsIncome = true
                    });
                }
            }
            else
            {
                var group = new BudgetGroupItem
                {
                    CategoryId = cat.Id,
                    GroupName = cat.Name,
                    GroupColor = cat.Color ?? "#9E9E9E"
                };

                // A parent with sub-categories gets a "(other)" line for transactions posted
                // directly to the parent, plus one row per child that has data. The group is added
                // only if at least one of those lines exists.
                if (childrenByParent.TryGetValue(cat.Id, out var catChildren))
                {
                    // Parent transactions → direct line (editable + shown)
                    if (budgeted > 0 || actual != 0)
                    {
                        group.ParentDirectLine = new BudgetLineItem
                        {
                            CategoryId = cat.Id,
                            CategoryName = cat.Name + " (other)",
                            CategoryColor = cat.Color ?? "#9E9E9E",
                            Budgeted = Math.Abs(budgeted),
                            Actual = Math.Abs(actual),
                            IsIncome = false
                        };
                    }

                    // Add child rows
                    foreach (var child in catChildren.OrderBy(c => c.Name))
                    {
                        actualByCategory.TryGetValue(child.Id, out var childActual);
                        savedBudgetAmounts.TryGetValue(child.Id, out var childBudgeted);
                        if (childBudgeted > 0 || childActual != 0)
                        {
                            group.Children.Add(new BudgetLineItem
                            {
                                CategoryId = child.Id,
                                CategoryName = child.Name,
                                CategoryColor = child.Color ?? cat.Color ?? "#9E9E9E",
                                Budgeted = Math.Abs(childBudgeted),
                                Actual = Math.Abs(childActual),
                                IsIncome = false
                            });
                        }
                    }

                    if (group.HasAnyData)
                        ExpenseGroups.Add(group);
                }
                else if (budgeted > 0 || actual != 0)
                {
                    group.Children.Add(new BudgetLineItem
                    {
                        CategoryId = cat.Id,
                        CategoryName = cat.Name,
                        CategoryColor = cat.Color ?? "#9E9E9E",
                        Budgeted = Math.Abs(budgeted),
                        Actual = Math.Abs(actual),
                        IsIncome = false
                    });
                    ExpenseGroups.Add(group);
                }
            }
        }

        // Also add categories that had saved budget amounts but were not
        // matched above via parent groups
        foreach (var (catId, amount) in savedBudgetAmounts)
        {
            // Second pass over the saved envelopes. It picks up categories the first pass never
            // placed, such as children of income categories, "Uncategorized", or envelopes whose
            // amount is not positive.
            var alreadyAdded = IncomeLines.Any(l => l.CategoryId == catId) ||
                               ExpenseGroups.Any(g => g.AllLines.Any(l => l.CategoryId == catId));

            if (!alreadyAdded)
            {
                var cat = allCategories.FirstOrDefault(c => c.Id == catId);
                if (cat != null)
                {
                    // Sub-category of an income category — add to the income lines
                    var parentCat = cat.ParentCategoryId != null
                        ? allCategories.FirstOrDefault(c => c.Id == cat.ParentCategoryId)
                        : null;
                    // A child whose parent name matches an income keyword goes to IncomeLines with
                    // its real actual; continue skips the expense handling.
                    if (parentCat != null &&
                        incomeKeywords.Any(k => parentCat.Name.Contains(k, StringComparison.OrdinalIgnoreCase)))
                    {
                        actualByCategory.TryGetValue(catId, out var incomeActual);
                        IncomeLines.Add(new BudgetLineItem
                        {
                            CategoryId = catId,
                            CategoryName = cat.Name,
                            CategoryColor = cat.Color ?? parentCat.Color ?? "#9E9E9E",
                            Budgeted = Math.Abs(amount),
                            Actual = Math.Abs(incomeActual),
                            IsIncome = true
                        });
                        continue;
                    }

                    // Sub-category with saved budget — add to its parent group
                    var parentGroup = cat.ParentCategoryId != null
                        ? ExpenseGroups.FirstOrDefault(g => g.CategoryId == cat.ParentCategoryId)
                        : null;

                    if (parentGroup != null)
                    {
                        parentGroup.Children.Add(new BudgetLineItem
                        {
                            CategoryId = catId,
                            CategoryName = cat.Name,
                            CategoryColor = cat.Color ?? "#9E9E9E",
                            Budgeted = Math.Abs(amount),
                            Actual = 0,
                            IsIncome = false
                        });
                    }
                    else
                    {
                        // No matching group — add to its own group
                        var group = new BudgetGroupItem
                        {
                            CategoryId = catId,
                            GroupName = cat.Name,
                            GroupColor = cat.Color ?? "#9E9E9E"
                        };
                        group.Children.Add(new BudgetLineItem
                        {
                            CategoryId = catId,
                            CategoryName = cat.Name,
                            CategoryColor = cat.Color ?? "#9E9E9E",
                            Budgeted = Math.Abs(amount),
                            Actual = 0,
                            IsIncome = false
                        });
                        ExpenseGroups.Add(group);
                    }
                }
            }
        }

        // Group totals are refreshed once after every row is in place, then the summary totals are
        // recomputed from the same lines.
        foreach (var group in ExpenseGroups)
            group.NotifyTotalsChanged();
        UpdateTotals();

        // Populate available categories for the "Add Category" dropdown
        AvailableCategories.Clear();
        // The IDs already on screen, so the dropdown offers only categories that are not yet
        // listed.
        var usedIds = new HashSet<int>(
            IncomeLines.Select(l => l.CategoryId).Concat(
            AllExpenseLines.Select(l => l.CategoryId)));

        // A parent with sub-categories offers only its children, labelled "Parent › Child"; a
        // childless parent offers itself. The income flag always comes from the parent's name.
        foreach (var parent in parents)
        {
            var isIncome = incomeKeywords.Any(k => parent.Name.Contains(k, StringComparison.OrdinalIgnoreCase));

            // Parents with children offer their sub-categories instead
            if (childrenByParent.TryGetValue(parent.Id, out var catChildren))
            {
                foreach (var child in catChildren.OrderBy(c => c.Name))
                {
                    if (!usedIds.Contains(child.Id))
                    {
                        AvailableCategories.Add(new CategoryOption(
                            child.Id,
                            parent.Name + " › " + child.Name,
                            child.Color ?? "#9E9E9E",
                            isIncome));
                    }
                }
            }
            else if (!usedIds.Contains(parent.Id))
            {
                AvailableCategories.Add(new CategoryOption(
                    parent.Id, parent.Name, parent.Color ?? "#9E9E9E", isIncome));
            }
        }

        // Preselects the first option, or -1 when there is nothing left to add, which makes
        // AddLine return early.
        AddCategoryIndex = AvailableCategories.Count > 0 ? 0 : -1;
    }

    /// <summary>
    /// Recomputes every summary string, the savings colour, the debt suggestion and the progress
    /// bar from the current lines, then rebuilds the chart. It is called after loads and after each
    /// in-memory edit.
    /// </summary>
    private void UpdateTotals()
    {
        var incBudgeted  = IncomeLines.Sum(l => l.Budgeted);
        var incActual    = IncomeLines.Sum(l => l.Actual);
        var expBudgeted  = AllExpenseLines.Sum(l => l.Budgeted);
        var expActual    = AllExpenseLines.Sum(l => l.Actual);

        TotalIncomeBudget  = $"${incBudgeted:N2}";
        TotalIncomeActual  = $"${incActual:N2}";
        TotalExpBudget     = $"${expBudgeted:N2}";
        TotalExpActual     = $"${expActual:N2}";

        // Savings are income minus expenses. For example, an actual income of 3000 against actual
        // expenses of 3200 gives -200, shown as "-$200.00" in red with no debt suggestion.
        var budgetSavings = incBudgeted - expBudgeted;
        var actualSavings = incActual - expActual;

        // Budgeted savings
        BudgetedSavings = $"{(budgetSavings < 0 ? "-" : "")}${Math.Abs(budgetSavings):N2}";

        // Actual savings (remaining after spending)
        MonthlySavings      = $"{(actualSavings < 0 ? "-" : "")}${Math.Abs(actualSavings):N2}";
        SavingsColor        = actualSavings >= 0 ? "#538135" : "#C00000";

        ShowDebtSuggestion = actualSavings > 50;  // suggest moving extra to debt when saving
        SuggestedExtra     = $"${actualSavings:N0}";

        // Budget-used progress: actual / budget × 100, bar width capped at 100%
        if (expBudgeted > 0)
        {
            // The ratio is capped at 1.5 for the colour and at 1.0 for the width, while the
            // percentage text is not capped. For 450 spent of 600, the result is "75%", a width of
            // 195 and green; for 900 of 600, it is "150%", a width of 260 and red.
            var ratio = Math.Min(expActual / expBudgeted, 1.5m);
            BudgetUsedPct    = $"{(expActual / expBudgeted * 100):N0}%";
            BudgetUsedWidth  = (int)(Math.Min(ratio, 1.0m) * 260);
            BudgetUsedColor  = ratio < 0.80m ? "#70AD47" : ratio < 1.0m ? "#ED7D31" : "#C00000";
        }
        else
        {
            // A month with no expense budget shows an empty bar, not the previous month's.
            BudgetUsedPct = "0%";
            // BudgetUsedColor is left unchanged here; only the text and width reset.
            BudgetUsedWidth = 0;
        }

        // Update chart bars — top 7 expense groups by actual spending
        UpdateChartBars();
    }

    /// <summary>
    /// Rebuilds up to seven chart bars from the expense groups with the largest actual spending,
    /// scaling every bar against the single largest budgeted or actual value among them.
    /// </summary>
    private void UpdateChartBars()
    {
        ChartBars.Clear();

        // Groups with neither spending nor budget are skipped, so they can never take one of the
        // seven slots.
        var top = ExpenseGroups
            .Where(g => g.TotalActual > 0 || g.TotalBudgeted > 0)
            .OrderByDescending(g => g.TotalActual)
            .Take(7)
            .ToList();

        if (!top.Any()) return;

        // Normalize to the largest value across all bars
        var maxVal = top.Max(g => Math.Max(g.TotalBudgeted, g.TotalActual));
        if (maxVal == 0) return;

        const int barMaxWidth = 160; // pixels at max normalization
        foreach (var grp in top)
        {
            // For example, with maxVal at 800, a 400 budget draws 80 pixels and 800 of spending
            // draws the full 160.
            var budgetedW = (int)(grp.TotalBudgeted / maxVal * barMaxWidth);
            var actualW   = (int)(grp.TotalActual   / maxVal * barMaxWidth);

            // A group with spending but no budget gets ratio 1.5, so its actual bar is red.
            var ratio = grp.TotalBudgeted > 0
                ? (grp.TotalActual / grp.TotalBudgeted)
                : 1.5m;

            var actualColor = ratio >= 1.0m ? "#C00000"
                            : ratio >= 0.80m ? "#ED7D31"
                            :               "#70AD47";

            ChartBars.Add(new BudgetChartBar
            {
                Name = grp.GroupName,
                Color = grp.GroupColor,
                BudgetedW  = budgetedW,
                ActualW    = actualW,
                ActualColor = actualColor,
                BudgetedText = grp.TotalBudgeted > 0 ? $"${grp.TotalBudgeted:N0}" : "—",
                ActualText   = $"${grp.TotalActual:N0}"
            });
        }
    }

    // ------------------------------------------------------------------ //
    //  Inline edit
    // ------------------------------------------------------------------ //

    [RelayCommand]
    private void StartEdit(BudgetLineItem? row)
    {
        // Closes any other open editor so that only one row is edited at a time, then seeds the
        // editor with the current budgeted amount.
        if (row == null) return;
        foreach (var r in IncomeLines.Concat(AllExpenseLines))
            r.IsEditing = false;
        row.EditAmount = row.Budgeted;
        row.IsEditing = true;
        NotifyGroupEditStateChanged();
    }

    [RelayCommand]
    private void CancelEdit(BudgetLineItem? row)
    {
        // Only the editing flag is cleared; Budgeted keeps its value, so nothing typed is kept.
        if (row != null) row.IsEditing = false;
        NotifyGroupEditStateChanged();
    }

    /// <summary>Re-evaluate header visibility on all expense groups after an edit state change.</summary>
    private void NotifyGroupEditStateChanged()
    {
        // Group header visibility depends on the edit state of the rows, so every group
        // re-evaluates it after each change.
        foreach (var group in ExpenseGroups)
            group.NotifyEditStateChanged();
    }

    [RelayCommand]
    private async Task SaveLineAsync(BudgetLineItem? row)
    {
        // Saves the edited amount as this month's envelope for the row's category. It first
        // creates the month's Budget if none exists, then updates the row and totals in memory
        // without a reload.
        if (row == null) return;

        // Refuse to write when the DB connection is already known corrupt;
        // the user sees the recovery message in the error banner instead.
        if (DatabaseHealthService.IsCorrupted)
        {
            LoadError = DatabaseHealthService.RecoveryMessage;
            return;
        }

        var budget = await _db.Budgets
            .Include(b => b.Envelopes)
            .FirstOrDefaultAsync(b => b.Month == SelectedMonth && b.Year == SelectedYear);

        if (budget == null)
        {
            // The new budget is saved on its own first so that budget.Id is populated before the
            // envelope refers to it. Its name uses MonthNames, whose index is month minus one.
            budget = new Budget
            {
                Month = SelectedMonth,
                Year  = SelectedYear,
                Name  = $"{MonthNames[SelectedMonth - 1]} {SelectedYear}"
            };
            _db.Budgets.Add(budget);
            await _db.SaveChangesAsync();
        }

        // Looks for an existing envelope for this budget and category; updating it avoids creating
        // a second envelope for the same category.
        var env = await _db.BudgetEnvelopes
            .FirstOrDefaultAsync(e => e.BudgetId == budget.Id && e.CategoryId == row.CategoryId);

        if (env == null)
        {
            env = new BudgetEnvelope { BudgetId = budget.Id, CategoryId = row.CategoryId };
            _db.BudgetEnvelopes.Add(env);
        }

        env.AllocatedAmount = row.EditAmount;
        await _db.SaveChangesAsync();

        // The row is updated only after the save succeeds, so the screen matches what was stored.
        row.Budgeted = row.EditAmount;
        row.IsEditing = false;

        // Notify the group that owns this row so it can update its total
        var group = ExpenseGroups.FirstOrDefault(g => g.AllLines.Contains(row));
        // Income rows belong to no group, so group is null for them and only UpdateTotals below
        // reflects the change.
        group?.NotifyTotalsChanged();

        // Clear edit state for all expense groups
        NotifyGroupEditStateChanged();

        UpdateTotals();
    }

    // ------------------------------------------------------------------ //
    //  Category Comparison
    // ------------------------------------------------------------------ //

    [RelayCommand]
    private void SwitchToBudget() => ViewMode = "Budget";

    [RelayCommand]
    private void SwitchToCompare() => ViewMode = "Compare";

    [RelayCommand]
    private void ToggleGroup(BudgetGroupItem? group)
    {
        if (group == null) return;
        group.IsExpanded = !group.IsExpanded;
    }

    /// <summary>
    /// Runs whenever ViewMode changes. It raises the computed flags and reloads the comparison each
    /// time the compare view is chosen.
    /// </summary>
    partial void OnViewModeChanged(string value)
    {
        OnPropertyChanged(nameof(ShowBudgetView));
        OnPropertyChanged(nameof(ShowCompareView));
        if (value == "Compare") _ = LoadComparisonAsync();
    }

    /// <summary>
    /// Loads N months of actuals and budget allocations for the comparison table.
    /// Rows: categories with any spend, flagged when they are sub-categories.
    /// Columns: oldest month → newest month (left to right).
    /// </summary>
    [RelayCommand]
    public async Task LoadComparisonAsync()
    {
        // Shares the gate with LoadAsync, so a comparison never queries the context while a budget
        // load is running.
        await _loadGate.WaitAsync();
        try
        {
            CompareColumns.Clear();
            CompareRows.Clear();

            var months = new List<(int Year, int Month)>();
            var anchor = new DateTime(SelectedYear, SelectedMonth, 1);
            // Builds the months oldest first and ending at the selected month. With CompareMonths
            // at 3 and February selected, the list is December of the prior year, January,
            // February, because AddMonths rolls over the year.
            for (var i = CompareMonths - 1; i >= 0; i--)
            {
                var dt = anchor.AddMonths(-i);
                months.Add((dt.Year, dt.Month));
            }

            foreach (var (y, m) in months)
            {
                CompareColumns.Add(new CompareColumnItem(
                    CultureInfo.CurrentCulture.DateTimeFormat.AbbreviatedMonthNames[m - 1] + " " + y,
                    isCurrent: m == anchor.Month && y == anchor.Year));
            }

            // Load ALL transactions in one query (no per-month loop)
            var rangeStart = new DateTime(months.First().Year, months.First().Month, 1);
            // A half-open range from the first day of the oldest month up to the first day after
            // the selected month, so every compared day is included.
            var rangeEnd = anchor.AddMonths(1);

            var allTxns = await _db.Transactions
                .Include(t => t.Category)
                .Include(t => t.Splits)
                .Where(t => t.TransactionDate >= rangeStart
                         && t.TransactionDate < rangeEnd
                         && t.Amount < 0)
                .ToListAsync();

            // Load saved budgets from the first compared month onwards in one query
            var budgets = await _db.Budgets
                .Include(b => b.Envelopes)
                .Where(b => b.Year > months.First().Year
                         || (b.Year == months.First().Year && b.Month >= months.First().Month))
                .ToListAsync();

            // Flatten: (year, month, categoryId) → actual spend
            var actualSpend = allTxns
                .SelectMany(t => t.CategorySlices().Select(s => new
                    { t.TransactionDate.Year, t.TransactionDate.Month, CategoryId = s.categoryId ?? 0, Amount = s.amount }))
                .ToList();

            // Slices without a category (key 0) are dropped here, so they get no comparison row.
            var catIds = actualSpend
                .Select(x => x.CategoryId)
                .Where(id => id != 0)
                .Distinct()
                .ToList();

            // Load the categories that had spend in one query
            var allCategories = await _db.Categories
                .Where(c => catIds.Contains(c.Id))
                .OrderBy(c => c.Name)
                .ToListAsync();

            // Categories appear in name order as a flat list; sub-categories are flagged but not
            // nested under their parents.
            foreach (var cat in allCategories)
            {
                var row = new CompareCategoryRow
                {
                    CategoryName = cat.Name,
                    CategoryColor = cat.Color ?? "#9E9E9E",
                    IsSubCategory = cat.ParentCategoryId != null
                };

                foreach (var (y, m) in months)
                {
                    // The absolute value of each matching slice is summed for this category and
                    // month.
                    var spend = actualSpend
                        .Where(x => x.CategoryId == cat.Id && x.Year == y && x.Month == m)
                        .Sum(x => Math.Abs(x.Amount));
                    // Falls back to 0 when that month has no saved budget or no envelope for this
                    // category.
                    decimal budget = budgets
                        .FirstOrDefault(b => b.Year == y && b.Month == m)?
                        .Envelopes.FirstOrDefault(e => e.CategoryId == cat.Id)?
                        .AllocatedAmount ?? 0;
                    row.MonthValues.Add(new MonthValue(spend, budget));
                }

                CompareRows.Add(row);
            }
        }
        finally
        {
            _loadGate.Release();
        }
    }

    [RelayCommand]
    private async Task RemoveLineAsync(BudgetLineItem? row)
    {
        // Deletes this month's envelope for the row's category, if there is one, then removes the
        // row from the screen. A category that still has spending this month reappears on the next
        // load, because only its allocation was deleted.
        if (row == null) return;

        // Refuse to write when the DB connection is already known corrupt;
        // the user sees the recovery message instead of an exception.
        if (DatabaseHealthService.IsCorrupted)
        {
            LoadError = DatabaseHealthService.RecoveryMessage;
            return;
        }

        var budget = await _db.Budgets
            .Include(b => b.Envelopes)
            .FirstOrDefaultAsync(b => b.Month == SelectedMonth && b.Year == SelectedYear);

        if (budget != null)
        {
            var env = budget.Envelopes.FirstOrDefault(e => e.CategoryId == row.CategoryId);
            if (env != null)
            {
                _db.BudgetEnvelopes.Remove(env);
                await _db.SaveChangesAsync();
            }
        }

        // Remove from all collections
        IncomeLines.Remove(row);
        // The owning group is not tracked, so the row is removed from every group; Remove on a
        // group that does not hold the row simply does nothing.
        foreach (var group in ExpenseGroups)
        {
            group.Children.Remove(row);
            if (row == group.ParentDirectLine)
                group.ParentDirectLine = null;
            group.NotifyTotalsChanged();
        }
        // Dissolve empty groups
        var emptyGroups = ExpenseGroups.Where(g => !g.HasAnyData).ToList();
        foreach (var group in emptyGroups)
            ExpenseGroups.Remove(group);

        UpdateTotals();
    }

    [RelayCommand]
    private void AddIncomeCategory()
    {
        AddLine(isIncome: true);
    }

    [RelayCommand]
    private void AddExpenseCategory()
    {
        AddLine(isIncome: false);
    }

    /// <summary>
    /// Adds the selected dropdown category as a new row with zero budget, already in edit mode.
    /// Nothing reaches the database until SaveLineAsync runs.
    /// </summary>
    private void AddLine(bool isIncome)
    {
        if (AddCategoryIndex < 0 || AddCategoryIndex >= AvailableCategories.Count)
            return;

        var opt = AvailableCategories[AddCategoryIndex];

        var alreadyListed = IncomeLines.Concat(AllExpenseLines)
            .Any(l => l.CategoryId == opt.Id);
        if (alreadyListed) return; // already in use

        var line = new BudgetLineItem
        {
            CategoryId = opt.Id,
            CategoryName = opt.Name.TrimStart(), // strip leading space for flat items
            CategoryColor = opt.Color,
            Budgeted = 0,
            Actual = 0,
            IsIncome = isIncome
        };

        line.EditAmount = 0;
        line.IsEditing = true;

        if (isIncome)
        {
            IncomeLines.Add(line);
        }
        else
        {
            // If this category is a child (sub-category), add it to its parent's group.
            // Otherwise, create a new group.
            var parentGroup = ExpenseGroups.FirstOrDefault(g =>
                g.CategoryId == opt.Id // this category is a parent
                || g.Children.Any(c => c.CategoryId == opt.Id)); // this is already a child

            if (parentGroup == null)
            {
                // Create a new group for this category
                parentGroup = new BudgetGroupItem
                {
                    CategoryId = opt.Id,
                    GroupName = opt.Name.TrimStart(),
                    GroupColor = opt.Color
                };
                ExpenseGroups.Add(parentGroup);
            }

            parentGroup.Children.Add(line);
            parentGroup.NotifyTotalsChanged();
        }

        // The option is removed from the dropdown so it cannot be added twice, and the selection
        // moves to the first remaining option.
        AvailableCategories.Remove(opt);
        AddCategoryIndex = AvailableCategories.Count > 0 ? 0 : -1;
    }

    [RelayCommand]
    private async Task CopyFromLastMonthAsync()
    {
        // Refuse to write when the DB connection is already known corrupt.
        if (DatabaseHealthService.IsCorrupted)
        {
            LoadError = DatabaseHealthService.RecoveryMessage;
            return;
        }

        // January wraps to December of the previous year; every other month steps back by one
        // within the same year.
        var prevMonth = SelectedMonth == 1 ? 12 : SelectedMonth - 1;
        var prevYear  = SelectedMonth == 1 ? SelectedYear - 1 : SelectedYear;

        var prev = await _db.Budgets.Include(b => b.Envelopes)
            .FirstOrDefaultAsync(b => b.Month == prevMonth && b.Year == prevYear);
        // Returns without changes or a reload when the previous month has no saved budget.
        if (prev == null) return;

        var curr = await _db.Budgets.Include(b => b.Envelopes)
            .FirstOrDefaultAsync(b => b.Month == SelectedMonth && b.Year == SelectedYear);
        if (curr == null)
        {
            curr = new Budget { Month = SelectedMonth, Year = SelectedYear, Name = $"{MonthNames[SelectedMonth-1]} {SelectedYear}" };
            _db.Budgets.Add(curr);
            await _db.SaveChangesAsync();
        }

        // Only categories with no envelope yet in the current month are copied, so any allocations
        // already set this month are kept.
        foreach (var env in prev.Envelopes)
        {
            if (!curr.Envelopes.Any(e => e.CategoryId == env.CategoryId))
                _db.BudgetEnvelopes.Add(new BudgetEnvelope { BudgetId = curr.Id, CategoryId = env.CategoryId, AllocatedAmount = env.AllocatedAmount });
        }
        await _db.SaveChangesAsync();
        // Reloads so the copied envelopes show up as rows with their actuals.
        await LoadAsync();
    }
}

// ------------------------------------------------------------------ //
//  Chart bar view-model card
// ------------------------------------------------------------------ //

public class BudgetChartBar
{
    public string Name { get; set; } = "";
    public string Color { get; set; } = "#9E9E9E";
    /// <summary>
    /// Pixel widths from 0 to 160, scaled by UpdateChartBars against the largest value in the
    /// chart.
    /// </summary>
    public int    BudgetedW    { get; set; }
    public int    ActualW      { get; set; }
    public string ActualColor  { get; set; } = "#70AD47";
    /// <summary>
    /// Shows "—" when the group has no budget.
    /// </summary>
    public string BudgetedText { get; set; } = "—";
    public string ActualText   { get; set; } = "$0";
}
