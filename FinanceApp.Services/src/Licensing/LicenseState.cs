namespace FinanceApp.Services.Licensing;

/// <summary>
/// Only Active, TrialActive, UpdatesExpired and OfflineCacheValid allow launching, as set by
/// LicenseInfo.CanLaunch.
/// </summary>
public enum LicenseState
{
    Active,             // licensed, can launch and update
    TrialActive,        // no paid license yet, but inside the 30-day trial window
    TrialExpired,       // no paid license, trial has run out — Launch disabled until they buy/activate
    UpdatesExpired,     // can launch the locally installed build but cannot download newer ones
    Revoked,            // revoked or suspended — cannot launch
    Unlicensed,         // no license key entered on this machine, no trial running
    OfflineCacheValid,  // can't reach server but cache says license is fine and within grace
    OfflineCacheStale,  // can't reach server and grace expired
}
