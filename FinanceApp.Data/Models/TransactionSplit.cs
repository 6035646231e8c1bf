/*
 * One categorised part of a transaction; its category becomes null if that category is deleted.
 */
namespace FinanceApp.Data.Models;

public class TransactionSplit
{
    public int Id { get; set; }
    public int TransactionId { get; set; }
    public int? CategoryId { get; set; }
    public Category? Category { get; set; }
    public decimal Amount { get; set; }
    public string? Notes { get; set; }
}
