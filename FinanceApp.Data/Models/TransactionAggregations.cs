namespace FinanceApp.Data.Models;

/// <summary>
/// The one rule for what counts as income and as spending, shared by the screens: income is money
/// in (a positive amount), spending money out (a negative amount).
/// </summary>
public static class TransactionAggregations
{
    public static IEnumerable<Transaction> IncomeOnly(this IEnumerable<Transaction> source)
        => source.Where(t => t.Amount > 0);

    public static IEnumerable<Transaction> SpendingOnly(this IEnumerable<Transaction> source)
        => source.Where(t => t.Amount < 0);

    public static IQueryable<Transaction> IncomeOnly(this IQueryable<Transaction> source)
        => source.Where(t => t.Amount > 0);

    public static IQueryable<Transaction> SpendingOnly(this IQueryable<Transaction> source)
        => source.Where(t => t.Amount < 0);

    /// <summary>
    /// The category amounts of one transaction: its splits when it has them, otherwise its own
    /// category and amount. Splits must be loaded.
    /// </summary>
    public static IEnumerable<(int? categoryId, decimal amount)> CategorySlices(this Transaction t)
        => t.HasSplits
            ? t.Splits.Select(s => (s.CategoryId, s.Amount))
            : new[] { (t.CategoryId, t.Amount) };
}
