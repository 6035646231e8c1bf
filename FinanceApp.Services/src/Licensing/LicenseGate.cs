/*
 * Decides the launcher's license state from a cached paid-license snapshot, a local trial record
 * and the license server's replies. EnsureValidAsync checks a cached key first, re-validating it
 * online, then a trial, then reports no license. ActivateAsync and StartTrialAsync create the
 * cached records, and DeactivateThisMachineAsync removes the paid one. Every entry point replaces
 * Current with its result, and deactivation reads the key from Current, so a paid state must have
 * been resolved first.
 */
namespace FinanceApp.Services.Licensing;

/// <summary>
/// Central authority for whether the user may launch a given installed version.
/// Entry points:
///   EnsureValidAsync()           — at launcher startup, returns one of the states
///   StartTrialAsync()            — starts the local trial
///   ActivateAsync()              — invoked from the license dialog with the user-entered key
///   DeactivateThisMachineAsync() — frees this machine's seat (e.g. user is moving the license to a new laptop)
/// </summary>
public sealed class LicenseGate
{
    private readonly LicenseClient _client;
    private readonly LicenseCache _cache;
    private readonly TrialCache _trialCache;

    public LicenseInfo Current { get; private set; } = new();

    /// <summary>
    /// The license client is always built here with its own HttpClient; only the caches can be
    /// supplied.
    /// </summary>
    public LicenseGate(LicenseCache? cache = null, TrialCache? trialCache = null)
    {
        _client = new LicenseClient();
        _cache = cache ?? new LicenseCache(null);
        _trialCache = trialCache ?? new TrialCache(null);
    }

    /// <summary>For tests: lets the caller substitute the HTTP client + both caches.</summary>
    internal LicenseGate(LicenseClient client, LicenseCache cache, TrialCache trialCache)
    {
        _client = client;
        _cache = cache;
        _trialCache = trialCache;
    }

    /// <summary>
    /// Determines what state the user is in right now based on cached snapshots
    /// plus, for a paid license, a re-validate against the server.
    /// Order of precedence: paid license > trial > no license at all.
    /// </summary>
    public async Task<LicenseInfo> EnsureValidAsync(CancellationToken ct = default)
    {
        var snapshot = _cache.Load();
        // A snapshot with a blank key counts as absent, so the trial record decides instead.
        if (snapshot is not null && !string.IsNullOrWhiteSpace(snapshot.LicenseKey))
            return await ResolvePaidLicenseAsync(snapshot, ct).ConfigureAwait(false);

        var trial = _trialCache.Load();
        if (trial is not null)
        {
            // Strict comparison: at the exact ExpiresAt instant the trial already counts as
            // expired.
            if (DateTime.UtcNow < trial.ExpiresAt)
            {
                Current = new LicenseInfo
                {
                    State = LicenseState.TrialActive,
                    Trial = trial,
                    Message = "Trial active.",
                };
                return Current;
            }
            Current = new LicenseInfo
            {
                State = LicenseState.TrialExpired,
                Trial = trial,
                Message = $"Trial ended on {trial.ExpiresAt:yyyy-MM-dd}.",
            };
            return Current;
        }

        Current = new LicenseInfo { State = LicenseState.Unlicensed };
        return Current;
    }

    private async Task<LicenseInfo> ResolvePaidLicenseAsync(LicenseSnapshot snapshot, CancellationToken ct)
    {
        var machineId = MachineIdProvider.GetMachineId();
        var response = await _client.ValidateAsync(snapshot.LicenseKey, machineId, ct).ConfigureAwait(false);

        // Synthetic failures from LicenseClient fail both tests and drop to the offline handling
        // below; any reply that succeeded or names a status becomes the new cached truth,
        // including a refusal such as revoked.
        if (response.Success || response.Status is not null)
        {
            UpdateSnapshotFromResponse(snapshot, response);
            // Only a server answer moves LastValidatedAt, which is what restarts the offline grace
            // window.
            snapshot.LastValidatedAt = DateTime.UtcNow;
            _cache.Save(snapshot);

            var state = MapServerStateToClientState(response.Status);
            Current = new LicenseInfo { State = state, Snapshot = snapshot, Message = response.Message };
            return Current;
        }

        // With the 30-day window, last validated 29 days ago gives OfflineCacheValid and 31 days
        // ago gives OfflineCacheStale; exactly 30 days still counts as within grace because of <=.
        var withinGrace = DateTime.UtcNow - snapshot.LastValidatedAt <= LicenseConstants.OfflineGraceWindow;
        // A cached revoked or suspended status blocks launch offline whatever the grace window
        // says; the match ignores case.
        if (string.Equals(snapshot.Status, "Revoked", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(snapshot.Status, "Suspended", StringComparison.OrdinalIgnoreCase))
        {
            Current = new LicenseInfo
            {
                State = LicenseState.Revoked,
                Snapshot = snapshot,
                Message = "License is " + snapshot.Status + " (cached).",
            };
            return Current;
        }

        // The message is the synthetic one, so it describes the timeout or network error rather
        // than the license.
        Current = new LicenseInfo
        {
            State = withinGrace ? LicenseState.OfflineCacheValid : LicenseState.OfflineCacheStale,
            Snapshot = snapshot,
            Message = response.Message,
        };
        return Current;
    }

    /// <summary>
    /// Start a 30-day local trial on this machine. Idempotent: if a trial (or even an
    /// expired trial) already exists, just return its current state without restarting the clock.
    /// </summary>
    public Task<LicenseInfo> StartTrialAsync()
    {
        var existing = _trialCache.Load();
        if (existing is not null)
        {
            Current = new LicenseInfo
            {
                State = DateTime.UtcNow < existing.ExpiresAt ? LicenseState.TrialActive : LicenseState.TrialExpired,
                Trial = existing,
                Message = DateTime.UtcNow < existing.ExpiresAt ? "Trial already active." : "Your trial has already ended. Enter a license key to continue.",
            };
            return Task.FromResult(Current);
        }

        // One timestamp feeds both fields, so ExpiresAt is exactly TrialDuration after StartedAt.
        var now = DateTime.UtcNow;
        var snapshot = new TrialSnapshot
        {
            StartedAt = now,
            ExpiresAt = now + LicenseConstants.TrialDuration,
            MachineId = MachineIdProvider.GetMachineId(),
        };
        _trialCache.Save(snapshot);

        Current = new LicenseInfo
        {
            State = LicenseState.TrialActive,
            Trial = snapshot,
            Message = "30-day trial started. Welcome to Vaultly.",
        };
        return Task.FromResult(Current);
    }

    /// <summary>
    /// Called by the license dialog when the user submits a key.
    /// </summary>
    public async Task<LicenseInfo> ActivateAsync(string licenseKey, CancellationToken ct = default)
    {
        var machineId = MachineIdProvider.GetMachineId();
        var machineName = MachineIdProvider.GetMachineName();
        // The key is trimmed for both the server call and the cached snapshot, so whitespace from
        // the dialog cannot make them differ.
        var response = await _client.ActivateAsync(licenseKey.Trim(), machineId, machineName, ct).ConfigureAwait(false);

        // A failed activation, network failures included, replaces only Current and leaves any
        // earlier cached snapshot untouched.
        if (!response.Success)
        {
            Current = new LicenseInfo
            {
                State = LicenseState.Unlicensed,
                Message = response.Message,
            };
            return Current;
        }

        // A successful activation counts as a validation, so LastValidatedAt starts the grace
        // window now.
        var snapshot = new LicenseSnapshot
        {
            LicenseKey = licenseKey.Trim(),
            MachineId = machineId,
            LastValidatedAt = DateTime.UtcNow,
        };
        UpdateSnapshotFromResponse(snapshot, response);
        _cache.Save(snapshot);

        // Success does not imply Active: "expired" maps to UpdatesExpired, and a missing or
        // unknown status maps to Unlicensed.
        var state = MapServerStateToClientState(response.Status);
        Current = new LicenseInfo { State = state, Snapshot = snapshot, Message = response.Message };
        return Current;
    }

    public async Task<bool> DeactivateThisMachineAsync(CancellationToken ct = default)
    {
        // In a trial or unlicensed state Current holds no snapshot, so nothing is sent and false
        // is returned.
        if (Current.Snapshot is null) return false;
        var key = Current.Snapshot.LicenseKey;
        var machineId = MachineIdProvider.GetMachineId();
        var response = await _client.DeactivateAsync(key, machineId, ct).ConfigureAwait(false);
        // The local snapshot is deleted and the state reset even when the server call fails; only
        // the return value reports the server's result.
        _cache.Delete();
        Current = new LicenseInfo { State = LicenseState.Unlicensed, Message = response.Message };
        return response.Success;
    }

    private static LicenseState MapServerStateToClientState(string? serverStatus) =>
        serverStatus?.ToLowerInvariant() switch
        {
            "active" => LicenseState.Active,
            "expired" => LicenseState.UpdatesExpired,
            "revoked" => LicenseState.Revoked,
            "suspended" => LicenseState.Revoked,
            _ => LicenseState.Unlicensed,
        };

    /// <summary>
    /// Every server-supplied field is overwritten, so values absent from the reply become null,
    /// zero or empty; a missing status is stored as an empty string.
    /// </summary>
    private static void UpdateSnapshotFromResponse(LicenseSnapshot snapshot, StatusResponse r)
    {
        snapshot.Status = r.Status ?? string.Empty;
        snapshot.ExpiresAt = r.ExpiresAt;
        snapshot.IssuedAt = r.IssuedAt;
        snapshot.MaxSeats = r.MaxSeats;
        snapshot.ActivationCount = r.ActivationCount;
        snapshot.LicensedToName = r.LicensedToName;
        snapshot.LicensedToEmail = r.LicensedToEmail;
        snapshot.Machines = r.Machines?.Select(m => new MachineSnapshot
        {
            Id = m.Id,
            Name = m.Name,
            ActivatedAt = m.ActivatedAt,
        }).ToList() ?? new List<MachineSnapshot>();
    }
}
