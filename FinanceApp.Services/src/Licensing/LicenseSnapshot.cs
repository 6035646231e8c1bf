namespace FinanceApp.Services.Licensing;

/// <summary>
/// What FinanceApp keeps locally about its license. The actual identity of the license
/// lives on the server; this is just the launcher's last-known view of it.
/// </summary>
public sealed class LicenseSnapshot
{
    public string LicenseKey { get; set; } = string.Empty;
    public string MachineId { get; set; } = string.Empty;

    public string Status { get; set; } = string.Empty;
    public DateTime? ExpiresAt { get; set; }
    public DateTime? IssuedAt { get; set; }
    /// <summary>
    /// These take 0 when the server reply omits them, because StatusResponse declares them as plain
    /// ints.
    /// </summary>
    public int MaxSeats { get; set; }
    public int ActivationCount { get; set; }
    public string? LicensedToName { get; set; }
    public string? LicensedToEmail { get; set; }

    /// <summary>
    /// MinValue marks a snapshot that was never validated. It is older than any grace window.
    /// </summary>
    public DateTime LastValidatedAt { get; set; } = DateTime.MinValue;

    public List<MachineSnapshot> Machines { get; set; } = new();
}

public sealed class MachineSnapshot
{
    public string Id { get; set; } = string.Empty;
    public string? Name { get; set; }
    public DateTime ActivatedAt { get; set; }
}
