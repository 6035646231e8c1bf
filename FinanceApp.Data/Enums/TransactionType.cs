/*
 * Whether a transaction is spending or income; Expense is zero, the default.
 */
namespace FinanceApp.Data.Enums;

public enum TransactionType
{
    Expense,
    Income
}
