using Microsoft.EntityFrameworkCore;
using FinanceApp.Data;
using FinanceApp.Data.Models;
using FinanceApp.Data.Enums;

namespace FinanceApp.Services;

public class GoalsService
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;

    public GoalsService(IDbContextFactory<AppDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    // ── CRUD ─────────────────────────────────────────────────────────────────

    public async Task<List<Goal>> GetAllAsync()
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        return await db.Goals
            .Include(g => g.LinkedAccount)
            .OrderBy(g => g.Priority)
            .ThenBy(g => g.CreatedAt)
            .ToListAsync();
    }

    public async Task<Goal?> GetByIdAsync(int id)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        return await db.Goals
            .Include(g => g.LinkedAccount)
            .FirstOrDefaultAsync(g => g.Id == id);
    }

    public async Task<Goal> AddAsync(Goal goal)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        // Null out navigation props
        goal.LinkedAccount = null;
        db.Goals.Add(goal);
        await db.SaveChangesAsync();
        return goal;
    }

    public async Task UpdateAsync(Goal goal)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        // Null out navigation props to avoid EF trying to persist them as FK values
        goal.LinkedAccount = null;
        db.Goals.Update(goal);
        await db.SaveChangesAsync();
    }

    public async Task DeleteAsync(int id)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        // Deleting an unknown id is a no-op and does not throw.
        var goal = await db.Goals.FindAsync(id);
        if (goal == null) return;
        db.Goals.Remove(goal);
        await db.SaveChangesAsync();
    }

    // ── Progress helpers ──────────────────────────────────────────────────────

    /// <summary>
    /// Returns the live current amount for a goal.
    /// - LinkedAccount goal: uses live account balance.
    ///   For loans, CurrentAmount is derived as OriginalLoanAmount - abs(remaining balance).
    /// - Manual goal: uses the stored CurrentAmount field directly.
    /// </summary>
    public static decimal ResolveCurrentAmount(Goal goal)
    {
        if (goal.LinkedAccount == null)
            return goal.CurrentAmount;

        if (goal.GoalType == GoalType.Loan)
        {
            // Principal paid down: use frozen original loan amount (falls back to TargetAmount for legacy goals)
            var loanBase   = goal.LinkedAccount.OriginalLoanAmount ?? goal.TargetAmount;
            var principalPaid = loanBase - Math.Abs(goal.LinkedAccount.Balance);
            // The result is clamped to the range 0 to loanBase, so overpaying or a balance above
            // the original amount cannot push progress out of range.
            return Math.Max(0m, Math.Min(loanBase, principalPaid));
        }

        // Savings goal: balance IS the progress toward the savings target
        return goal.LinkedAccount.Balance;
    }

    // ── Seed defaults ─────────────────────────────────────────────────────────

    /// <summary>
    /// Called on startup to seed Emergency Fund and Vacation Fund goals if no goals exist yet.
    /// Safe to call multiple times — no-ops if goals already exist.
    /// </summary>
    public async Task SeedDefaultsIfEmptyAsync()
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        var hasGoals = await db.Goals.AnyAsync();
        // Any existing goal, even a single user-created one, prevents seeding. Deleting both seeds
        // after that never brings them back.
        if (hasGoals) return;

        // The Priority values 0 and 1 set the order returned by GetAllAsync.
        db.Goals.AddRange(
            new Goal
            {
                Name          = "Emergency Fund",
                GoalType      = GoalType.Savings,
                TargetAmount  = 10_000m,
                CurrentAmount = 0m,
                Color         = "#1A7A3C",
                Icon          = "\uE730",
                Priority      = 0
            },
            new Goal
            {
                Name          = "Vacation Fund",
                GoalType      = GoalType.Vacation,
                TargetAmount  = 3_000m,
                CurrentAmount = 0m,
                Color         = "#E89F4A",
                Icon          = "\uE709",
                Priority      = 1
            }
        );

        await db.SaveChangesAsync();
    }
}
