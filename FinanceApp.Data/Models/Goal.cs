/*
 * A financial goal comparing CurrentAmount against TargetAmount, with an optional target date. It
 * can be tied to an account whose balance backs it. OwnerType starts at Personal.
 */
using FinanceApp.Data.Enums;

namespace FinanceApp.Data.Models;

public class Goal
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public GoalType GoalType { get; set; }
    public decimal TargetAmount { get; set; }
    public decimal CurrentAmount { get; set; }
    /// <summary>The part of the linked account's balance set aside for this goal.</summary>
    public decimal? AllocatedAmount { get; set; }
    public DateTime? TargetDate { get; set; }
    public int? LinkedAccountId { get; set; }
    public Account? LinkedAccount { get; set; }
    public string Color { get; set; } = "#1E6EC8";
    public string Icon { get; set; } = string.Empty;
    public int Priority { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Set to local time when the object is built; for rows read from the database, the stored
    /// value replaces it.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime? CompletedAt { get; set; }
    public OwnerType OwnerType { get; set; }
}
