/*
 * An amount allocated to one category within a budget, linked by BudgetId.
 */
namespace FinanceApp.Data.Models;

public class BudgetEnvelope
{
    public int Id { get; set; }
    public int BudgetId { get; set; }
    public int CategoryId { get; set; }
    public Category? Category { get; set; }
    public decimal AllocatedAmount { get; set; }
}
