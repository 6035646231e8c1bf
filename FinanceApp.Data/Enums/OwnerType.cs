/*
 * Who owns an account, category or goal; Personal is zero, the default.
 */
namespace FinanceApp.Data.Enums;

public enum OwnerType
{
    Personal = 0,
    Business,
    Shared
}
