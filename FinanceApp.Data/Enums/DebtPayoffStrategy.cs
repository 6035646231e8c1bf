/*
 * Names the two debt payoff strategies a plan can choose between.
 */
namespace FinanceApp.Data.Enums;

public enum DebtPayoffStrategy
{
    Avalanche,
    Snowball
}
