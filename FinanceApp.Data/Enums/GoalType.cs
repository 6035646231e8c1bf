/*
 * Kinds of goal, stored as integers, so keep the member order.
 */
namespace FinanceApp.Data.Enums;

public enum GoalType
{
    Savings,
    EmergencyFund,
    DebtPayoff,
    Vacation,
    Loan,
    Custom
}
