/*
 * Declares plain enums naming rule match fields and conditions, recurring payment frequencies and
 * budget alert kinds; they carry no behavior.
 */
namespace FinanceApp.Services;

public enum RuleField
{
    Description,
    MerchantName
}

public enum RuleCondition
{
    Contains,
    StartsWith,
    Equals
}

public enum RecurringFrequency
{
    Weekly,
    BiWeekly,
    Monthly,
    Quarterly,
    Annual
}

public enum AlertType
{
    NearLimit,
    OverBudget
}
