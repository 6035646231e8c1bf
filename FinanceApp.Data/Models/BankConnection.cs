/*
 * One connection to a bank through an outside provider, with its encrypted credentials and sync
 * progress.
 */
namespace FinanceApp.Data.Models;

public class BankConnection
{
    public int Id { get; set; }
    public string? InstitutionId { get; set; }
    public string InstitutionName { get; set; } = string.Empty;
    /// <summary>"plaid" or "simplefin".</summary>
    public string Provider { get; set; } = string.Empty;
    /// <summary>Stored encrypted.</summary>
    public string? AccessToken { get; set; }
    public string? ItemId { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime ConnectedAt { get; set; } = DateTime.Now;
    public string? LastSyncCursor { get; set; }
    public DateTime? LastSyncedAt { get; set; }
    public string? LastSyncError { get; set; }
    /// <summary>Stored encrypted.</summary>
    public string? SimpleFINAccessUrl { get; set; }

    /// <summary>
    /// The comparison is exact and case-sensitive, so "SimpleFIN" or an empty Provider counts as
    /// not SimpleFIN.
    /// </summary>
    public bool IsSimpleFin => Provider == "simplefin";
    /// <summary>
    /// Derived only from IsSimpleFin, so every other Provider value, even an empty one, shows the
    /// second name.
    /// </summary>
    public string ProviderName => IsSimpleFin ? "SimpleFIN" : "Plaid";
}
