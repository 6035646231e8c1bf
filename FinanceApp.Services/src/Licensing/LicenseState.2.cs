/*
 * Lists license states, covering trial, active, expired, revoked and offline-cache cases.
 */
namespace FinanceApp.Services.Licensing;

public enum LicenseState
{
    Unlicensed,
    TrialActive,
    TrialExpired,
    Active,
    UpdatesExpired,
    Revoked,
    OfflineCacheValid,
    OfflineCacheStale
}
