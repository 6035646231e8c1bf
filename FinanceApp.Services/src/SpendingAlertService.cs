/*
 * Checks the current calendar month's budget and raises the static AlertFired event for each
 * envelope whose spending reaches 90% or more of its allocation. For each envelope with a positive
 * allocation, it loads that category's negative transactions dated from the first of the month. It
 * sums their absolute values and turns the ratio into a percentage. Nothing fires when no budget
 * row exists for this month and year.
 */
using FinanceApp.Data;
using FinanceApp.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace FinanceApp.Services;

public class SpendingAlertService
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    /// <summary>
    /// Static, so subscribers hear alerts from every instance; handlers run synchronously inside
    /// the CheckAlertsAsync loop, one envelope at a time.
    /// </summary>
    public static event Action<SpendingAlert>? AlertFired;

    public SpendingAlertService(IDbContextFactory<AppDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task CheckAlertsAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var now   = DateTime.Now;
        // Local midnight on day 1 of the month; transactions dated on or after it count toward
        // this month's spending.
        var first = new DateTime(now.Year, now.Month, 1);

        var budget = await db.Budgets
            .Include(b => b.Envelopes).ThenInclude(e => e.Category)
            .FirstOrDefaultAsync(b => b.Month == now.Month && b.Year == now.Year);
        if (budget == null) return;

        // Envelopes with zero allocation are skipped, which also keeps the percentage division
        // below from dividing by zero.
        foreach (var env in budget.Envelopes.Where(e => e.AllocatedAmount > 0))
        {
            // Outgoing money is stored as negative amounts, so only negatives count and their
            // absolute values are summed (in memory: SQLite can't sum Math.Abs of a decimal).
            var spent = (await db.Transactions
                .Where(t => t.CategoryId == env.CategoryId
                         && t.TransactionDate >= first
                         && t.Amount < 0)
                .Select(t => t.Amount)
                .ToListAsync())
                .Sum(a => Math.Abs(a));

            // Example: 450 spent of a 500 allocation gives 0.9 × 100 = 90, a near-limit alert; 500
            // or more spent gives over-budget.
            var pct = (double)(spent / env.AllocatedAmount) * 100;

            if (pct >= 100)
                AlertFired?.Invoke(new SpendingAlert
                {
                    CategoryName = env.Category?.Name ?? "Unknown",
                    Type = AlertType.OverBudget,
                    Spent = spent,
                    Budget = env.AllocatedAmount,
                    Pct = pct,
                    Message = $"{env.Category?.Name} is over budget — ${spent:N0} of ${env.AllocatedAmount:N0} spent."
                });
            else if (pct >= 90)
                AlertFired?.Invoke(new SpendingAlert
                {
                    CategoryName = env.Category?.Name ?? "Unknown",
                    Type = AlertType.NearLimit,
                    Spent = spent,
                    Budget = env.AllocatedAmount,
                    Pct = pct,
                    Message = $"{env.Category?.Name} at {pct:N0}% — ${env.AllocatedAmount - spent:N0} remaining."
                });
        }
    }
}

/// <summary>
/// Payload passed to AlertFired; Pct is spending as a percentage of Budget and can exceed 100.
/// </summary>
public class SpendingAlert
{
    public AlertType Type { get; set; }
    public string CategoryName { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public decimal Spent { get; set; }
    public decimal Budget { get; set; }
    public double Pct { get; set; }
}
