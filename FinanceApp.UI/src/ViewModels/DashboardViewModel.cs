/*
 * Loads the dashboard in one pass: the current calendar month's spending grouped by category,
 * three insight cards derived from those totals, the ten newest transactions, and the active
 * accounts. Each LoadAsync opens its own context from the factory, then clears and refills every
 * collection. The insight cards read the category rows, so the rows are built first. When the
 * health service judges a failure to be corruption, loading stops there, the service is marked,
 * and LoadError carries its recovery message.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinanceApp.Data;
using FinanceApp.Data.Models;
using FinanceApp.Services;
using Microsoft.EntityFrameworkCore;

namespace FinanceApp.UI.ViewModels;

/// <summary>One category's share of this month's spending, as the dashboard rows show it.</summary>
public record DashboardCategoryRow(string Name, string Color, string AmountDisplay, double Percentage);

/// <summary>
/// The dashboard: this month's insights and spending by category, the latest transactions and the
/// active accounts.
/// </summary>
public partial class DashboardViewModel : ObservableObject
{
    /// <summary>
    /// Each load creates and disposes its own context rather than holding one.
    /// </summary>
    private readonly IDbContextFactory<AppDbContext> _dbFactory;

    public ObservableCollection<InsightCard> Insights { get; } = new();
    public ObservableCollection<DashboardCategoryRow> SpendingByCategory { get; } = new();
    public ObservableCollection<TransactionRowItem> RecentTransactions { get; } = new();
    public ObservableCollection<AccountSummaryItem> Accounts { get; } = new();

    /// <summary>The insight cards sit side by side in one row.</summary>
    public int InsightColumns => Math.Max(1, Insights.Count);

    /// <summary>
    /// Set once when the view model is built, from the date at that moment.
    /// </summary>
    [ObservableProperty] private string _monthLabel = DateTime.Today.ToString("MMMM yyyy");
    /// <summary>
    /// Empty after a load that gets through; holds the recovery message after a corruption failure.
    /// </summary>
    [ObservableProperty] private string _loadError = string.Empty;

    public DashboardViewModel(IDbContextFactory<AppDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
        _ = LoadAsync();
    }

    /// <summary>
    /// Public and a command, so the page can reload on demand; the constructor starts the first
    /// run.
    /// </summary>
    [RelayCommand]
    public async Task LoadAsync()
    {
        // Cleared first, so a retry that gets through hides an earlier error.
        LoadError = string.Empty;
        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            var first = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            // The month's first and last day; for April, 1 April and 30 April.
            var last  = first.AddMonths(1).AddDays(-1);

            var month = await db.Transactions
                .Include(t => t.Splits)
                .Where(t => t.TransactionDate >= first && t.TransactionDate <= last)
                .ToListAsync();
            var categories = await db.Categories.ToDictionaryAsync(c => c.Id);

            // Spending by category, splits counted under their own categories.
            var slices = month.SpendingOnly()
                .SelectMany(t => t.CategorySlices())
                .GroupBy(s => s.categoryId)
                .Select(g => (categoryId: g.Key, amount: -g.Sum(s => s.amount)))
                .Where(g => g.amount > 0)
                .OrderByDescending(g => g.amount)
                .ToList();
            // The sum of the kept groups only, so it can differ from the month's total spending
            // amount.
            decimal spent  = slices.Sum(s => s.amount);
            decimal income = month.IncomeOnly().Sum(t => t.Amount);

            SpendingByCategory.Clear();
            // Only the eight largest groups get rows, but each percentage is against all kept
            // spending, so the shown percentages can add up to less than 100. For example, 250 of
            // 1,000 gives 25.
            foreach (var (categoryId, amount) in slices.Take(8))
            {
                // A null category, or an id not in the table, shows as Uncategorized with a
                // fallback colour.
                var cat = categoryId is int id && categories.TryGetValue(id, out var c) ? c : null;
                SpendingByCategory.Add(new DashboardCategoryRow(
                    cat?.Name ?? "Uncategorized",
                    cat?.Color ?? "#9E9E9E",
                    $"${amount:N2}",
                    spent > 0 ? (double)(amount / spent * 100) : 0));
            }

            Insights.Clear();
            // Counts spending transactions, not category slices, so a split transaction counts
            // once.
            int spendingCount = month.SpendingOnly().Count();
            Insights.Add(new InsightCard("\uE8C7", "SPENT THIS MONTH",
                $"${spent:N2} across {spendingCount} transaction{(spendingCount == 1 ? "" : "s")}", "#C0392B"));
            // The sign goes before the dollar sign: income of 2,000 and spending of 2,500 read
            // "leaving -$500.00".
            Insights.Add(new InsightCard("\uE9D2", "INCOME THIS MONTH",
                $"${income:N2}, leaving {(income - spent < 0 ? "-" : "")}${Math.Abs(income - spent):N2}", "#1A7A3C"));
            // The first row is the largest group, since the groups were sorted by amount.
            Insights.Add(SpendingByCategory.Count > 0
                ? new InsightCard("\uE8EC", "TOP CATEGORY",
                    $"{SpendingByCategory[0].Name}: {SpendingByCategory[0].AmountDisplay} ({SpendingByCategory[0].Percentage:N0}% of spending)", "#1E6EC8")
                : new InsightCard("\uE8EC", "TOP CATEGORY", "No spending recorded this month yet.", "#1E6EC8"));
            // InsightColumns is computed from Insights, so its change has to be raised by hand.
            OnPropertyChanged(nameof(InsightColumns));

            RecentTransactions.Clear();
            // Id breaks ties among transactions with the same date, so the order stays fixed from
            // one load to the next.
            var recent = await db.Transactions
                .Include(t => t.Account)
                .Include(t => t.Category)
                .Include(t => t.Splits)
                .OrderByDescending(t => t.TransactionDate)
                .ThenByDescending(t => t.Id)
                .Take(10)
                .ToListAsync();
            foreach (var t in recent) RecentTransactions.Add(new TransactionRowItem(t));

            Accounts.Clear();
            // Only active accounts, grouped by type and then by name.
            foreach (var a in await db.Accounts.Where(a => a.IsActive).OrderBy(a => a.AccountType).ThenBy(a => a.Name).ToListAsync())
            {
                Accounts.Add(new AccountSummaryItem
                {
                    Name           = a.Name,
                    Institution    = a.InstitutionName ?? "",
                    Balance        = a.Balance,
                    BalanceDisplay = $"{(a.Balance < 0 ? "-" : "")}${Math.Abs(a.Balance):N2}",
                    IsDebt         = a.Balance < 0,
                    TypeLabel      = a.AccountType.ToString(),
                    OwnerLabel     = a.OwnerType.ToString(),
                });
            }
        }
        catch (Exception ex) when (DatabaseHealthService.IsCorruptionException(ex))
        {
            // Failures that the service does not judge as corruption are not caught here and leave
            // LoadAsync.
            DatabaseHealthService.MarkCorrupted(ex.Message);
            LoadError = DatabaseHealthService.RecoveryMessage;
        }
    }
}
