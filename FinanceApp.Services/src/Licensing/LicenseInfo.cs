namespace FinanceApp.Services.Licensing;

/// <summary>Human-facing snapshot of the current license state, including optional snapshot for display.</summary>
public sealed class LicenseInfo
{
    public LicenseState State { get; init; }
    public LicenseSnapshot? Snapshot { get; init; }
    public TrialSnapshot? Trial { get; init; }
    public string? Message { get; init; }

    /// <summary>
    /// UpdatesExpired may launch but not update. TrialExpired, Revoked, Unlicensed and
    /// OfflineCacheStale can do neither.
    /// </summary>
    public bool CanLaunch =>
        State == LicenseState.Active ||
        State == LicenseState.TrialActive ||
        State == LicenseState.UpdatesExpired ||
        State == LicenseState.OfflineCacheValid;

    public bool CanUpdate =>
        State == LicenseState.Active ||
        State == LicenseState.TrialActive ||
        State == LicenseState.OfflineCacheValid;

    /// <summary>
    /// True when the user should be reminded about the license: trial running,
    /// updates expired, or offline cache past its grace window.
    /// </summary>
    public bool ShouldNudge =>
        State == LicenseState.TrialActive ||
        State == LicenseState.UpdatesExpired ||
        State == LicenseState.OfflineCacheStale;

    public bool CanStartTrial => State == LicenseState.Unlicensed;

    public bool IsOnTrial => State == LicenseState.TrialActive;

    /// <summary>Days remaining in the trial, rounded up. Null when not on trial.</summary>
    public int? TrialDaysRemaining
    {
        get
        {
            if (Trial is null || State != LicenseState.TrialActive) return null;
            // 2.1 days left shows as 3. Math.Max keeps the result at 0 if the clock passes
            // ExpiresAt after State was set.
            var days = (Trial.ExpiresAt - DateTime.UtcNow).TotalDays;
            return Math.Max(0, (int)Math.Ceiling(days));
        }
    }
}
