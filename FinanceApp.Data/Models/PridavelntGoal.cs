/*
 * Holds one target date and nest-egg amount, alongside current savings, a monthly contribution and
 * two rate fractions.
 */
namespace FinanceApp.Data.Models;

public class PridavelntGoal
{
    public int Id { get; set; }
    public DateTime TargetPridavelntDate { get; set; }
    public decimal TargetNestEgg { get; set; }
    public decimal CurrentSavings { get; set; }
    public decimal MonthlyContribution { get; set; }
    /// <summary>A fraction (0.07 for 7%).</summary>
    public decimal ExpectedAnnualReturn { get; set; }
    /// <summary>A fraction (0.05 for 5%).</summary>
    public decimal EmployerMatchPercent { get; set; }
}
