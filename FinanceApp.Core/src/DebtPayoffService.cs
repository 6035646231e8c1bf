using FinanceApp.Data;
using FinanceApp.Data.Enums;
using Microsoft.EntityFrameworkCore;

namespace FinanceApp.Core.Services;

public class DebtPayoffService
{
    private readonly AppDbContext _db;

    public DebtPayoffService(AppDbContext db) => _db = db;

    // Calculate payoff timeline for all debts with a chosen strategy and an extra monthly payment
    public async Task<List<DebtPayoffResult>> CalculatePayoffPlanAsync(
        DebtPayoffStrategy strategy, decimal extraMonthlyPayment = 0)
    {
        // Debts are stored as negative balances, so only accounts below zero that also have a
        // minimum payment and a rate are planned.
        var debts = await _db.Accounts
            .Where(a => a.IsActive && a.Balance < 0 && a.MinimumPayment.HasValue && a.InterestRate.HasValue)
            .ToListAsync();

        // Any strategy other than Avalanche falls back to ordering by smallest absolute balance.
        var ordered = strategy == DebtPayoffStrategy.Avalanche
            ? debts.OrderByDescending(a => a.InterestRate).ToList()
            : debts.OrderBy(a => Math.Abs(a.Balance)).ToList();

        var results = new List<DebtPayoffResult>();
        // Each later debt pays only its minimum until the debts ordered before it are paid off,
        // then adds the original extra plus their minimums. For example, an extra of 100 with
        // minimums of 50 and 75 gives 100, 150 and then 225.
        decimal extra = extraMonthlyPayment;
        int startMonth = 0;

        foreach (var debt in ordered)
        {
            var result = SimulatePayoff(debt, extra, startMonth);
            results.Add(result);
            // Once paid off, roll minimum payment into extra payment for next debt (snowball/avalanche)
            extra += debt.MinimumPayment!.Value;
            startMonth = Math.Max(startMonth, result.MonthsToPayoff);
        }

        return results;
    }

    // Pays only the minimum before startMonth, then the minimum plus the rolled-over extra.
    private static DebtPayoffResult SimulatePayoff(FinanceApp.Data.Models.Account account, decimal extraPayment, int startMonth)
    {
        decimal balance = Math.Abs(account.Balance);
        // InterestRate is treated as an annual fraction, so 0.18 gives 0.015 per month.
        decimal monthlyRate = account.InterestRate!.Value / 12;
        decimal minimum = account.MinimumPayment!.Value;
        decimal payment = minimum + extraPayment;

        // Guard against a payment that is zero or negative
        if (payment <= 0)
            payment = balance * 0.02m;

        int months = 0;
        decimal totalInterest = 0;
        // This caps the loop at 50 years. A payment that never covers the monthly interest stops
        // at 600 months instead of looping forever.
        const int maxMonths = 600;

        while (balance > 0 && months < maxMonths)
        {
            decimal interestCharge = balance * monthlyRate;
            totalInterest += interestCharge;
            balance = balance + interestCharge - (months < startMonth ? minimum : payment);
            // The last payment may overshoot, so the balance is clamped at zero.
            if (balance < 0) balance = 0;
            months++;
        }

        return new DebtPayoffResult
        {
            Account = account,
            MonthsToPayoff = months,
            PayoffDate = DateTime.Now.AddMonths(months),
            TotalInterestPaid = totalInterest,
            MonthlyPayment = payment
        };
    }

    // How much you save by making extra payments vs. minimum only
    public async Task<decimal> CalculateInterestSavingsAsync(
        DebtPayoffStrategy strategy, decimal extraMonthlyPayment)
    {
        // Both runs use the same strategy, so the difference comes only from the extra payment.
        var baseline = await CalculatePayoffPlanAsync(strategy, 0);
        var accelerated = await CalculatePayoffPlanAsync(strategy, extraMonthlyPayment);

        var baselineInterest = baseline.Sum(r => r.TotalInterestPaid);
        var acceleratedInterest = accelerated.Sum(r => r.TotalInterestPaid);

        return baselineInterest - acceleratedInterest;
    }
}

public class DebtPayoffResult
{
    public FinanceApp.Data.Models.Account Account { get; set; } = null!;
    public int MonthsToPayoff { get; set; }
    public DateTime PayoffDate { get; set; }
    public decimal TotalInterestPaid { get; set; }
    public decimal MonthlyPayment { get; set; }
}
