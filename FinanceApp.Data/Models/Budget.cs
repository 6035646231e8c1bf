/*
 * A monthly budget identified by month and year, holding envelopes that allocate amounts to
 * categories.
 */
namespace FinanceApp.Data.Models;

public class Budget
{
    public int Id { get; set; }
    /// <summary>For example "March 2025".</summary>
    public string Name { get; set; } = string.Empty;
    public int Month { get; set; }
    public int Year { get; set; }
    public ICollection<BudgetEnvelope> Envelopes { get; set; } = new List<BudgetEnvelope>();
}
