namespace FinanceApp.Services.Licensing;

/// <summary>
/// What the launcher keeps locally when the user clicks "Start free trial".
/// No server involvement; the clock begins at StartedAt and runs for
/// <see cref="LicenseConstants.TrialDuration"/>.
/// </summary>
public sealed class TrialSnapshot
{
    public DateTime StartedAt { get; set; }
    public DateTime ExpiresAt { get; set; }
    /// <summary>
    /// Recorded when the trial starts. LicenseGate never compares it with the current machine.
    /// </summary>
    public string MachineId { get; set; } = string.Empty;
}
