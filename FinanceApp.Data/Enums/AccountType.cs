/*
 * Kinds of account, stored as integers, so reordering members remaps saved rows.
 */
namespace FinanceApp.Data.Enums;

public enum AccountType
{
    Checking,
    Savings,
    CreditCard,
    Mortgage,
    AutoLoan,
    StudentLoan,
    Loan,
    LineOfCredit,
    Investment,
    Other
}
