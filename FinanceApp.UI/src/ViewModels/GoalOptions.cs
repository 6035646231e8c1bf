/*
 * Two records pair a goal type or nullable account id with display values.
 */
using FinanceApp.Data.Enums;

namespace FinanceApp.UI.ViewModels;

public record GoalTypeOption(GoalType Type, string DisplayName);
/// <summary>
/// Balance is zero unless given.
/// </summary>
public record GoalAccountOption(int? Id, string Name, decimal Balance = 0m);
