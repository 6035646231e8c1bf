/*
 * An entity with only an Id key, exposed as a set in the context.
 */
namespace FinanceApp.Data.Models;

public class DebtPayoffPlan
{
    public int Id { get; set; }
}
