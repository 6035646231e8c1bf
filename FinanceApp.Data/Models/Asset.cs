/*
 * A valued asset with purchase details, an optional crypto holding and an optional link to an
 * account.
 */
using FinanceApp.Data.Enums;

namespace FinanceApp.Data.Models;

public class Asset
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public AssetType AssetType { get; set; }
    public decimal CurrentValue { get; set; }
    public decimal PurchasePrice { get; set; }
    /// <summary>
    /// Defaults to 1 January 2000 rather than DateTime.MinValue, so an unset purchase date is still
    /// an ordinary date.
    /// </summary>
    public DateTime PurchaseDate { get; set; } = new(2000, 1, 1);
    public bool IsActive { get; set; } = true;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
    public string? Notes { get; set; }
    public string? CryptoSymbol { get; set; }
    public decimal? CryptoQty { get; set; }
    public decimal? LivePrice { get; set; }
    public string? Address { get; set; }
    public int? LinkedAccountId { get; set; }
    /// <summary>
    /// Cleared to null, not cascaded, when the linked account is deleted.
    /// </summary>
    public Account? LinkedAccount { get; set; }
}
