/*
 * A dated, signed movement of money in one account. It has an optional category and may be divided
 * into splits, which are deleted along with it.
 */
using FinanceApp.Data.Enums;

namespace FinanceApp.Data.Models;

public class Transaction
{
    public int Id { get; set; }
    public int AccountId { get; set; }
    /// <summary>
    /// Non-nullable with a null! default, so Account is only filled when loaded or assigned.
    /// </summary>
    public Account Account { get; set; } = null!;
    public int? CategoryId { get; set; }
    public Category? Category { get; set; }
    /// <summary>Signed: spending is negative.</summary>
    public decimal Amount { get; set; }
    public string Description { get; set; } = string.Empty;
    public string? MerchantName { get; set; }
    public string? Notes { get; set; }
    public DateTime TransactionDate { get; set; }
    public DateTime? PostedDate { get; set; }
    public TransactionType TransactionType { get; set; }
    public bool IsCleared { get; set; }
    public bool IsImported { get; set; }
    public bool NeedsReview { get; set; }
    public string? PlaidTransactionId { get; set; }
    public string? ExternalSource { get; set; }
    public ICollection<TransactionSplit> Splits { get; set; } = new List<TransactionSplit>();

    /// <summary>
    /// A null Splits collection makes the comparison false, so HasSplits is then false, not an
    /// exception.
    /// </summary>
    public bool HasSplits => Splits?.Count > 0;
}
