/*
 * A rule pairing an upper-case Pattern, indexed in the context, with its ReplaceWith text; new
 * rules start active.
 */
namespace FinanceApp.Data.Models;

public class MerchantRule
{
    public int Id { get; set; }
    /// <summary>Stored upper-case.</summary>
    public string Pattern { get; set; } = string.Empty;
    public string ReplaceWith { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}
