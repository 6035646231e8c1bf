/*
 * Runs bank syncs on a timer inside the generic host: a first pass about 30 seconds after start,
 * then one pass per configured interval until the host stops. Each pass checks spending alerts,
 * syncs Plaid, then syncs each active SimpleFIN connection, collecting counts and error messages
 * into one SyncResult. Every step resolves its services from a fresh DI scope, and a failing step
 * is logged and recorded without stopping the next. Results and status text go out through static
 * events, so subscribers see passes from any instance.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace FinanceApp.Services
{
    public class BackgroundSyncService : BackgroundService
    {
        private readonly IServiceProvider _services;
        private readonly ILogger<BackgroundSyncService> _logger;
        private readonly TimeSpan _interval;

        /// <summary>
        /// Raised on whichever thread ran the pass, and not raised when a pass is cancelled.
        /// </summary>
        public static event Action<SyncResult>? SyncCompleted;
        public static event Action<string>? SyncStatusChanged;

        public BackgroundSyncService(
            IServiceProvider services,
            ILogger<BackgroundSyncService> logger,
            Microsoft.Extensions.Configuration.IConfiguration config)
        {
            _services = services;
            _logger = logger;
            // Reads whole hours, and a missing key gives 4, so passes run 4 hours apart.
            var hours = config.GetValue<int>("Sync:IntervalHours", 4);
            _interval = TimeSpan.FromHours(hours);
        }

        protected override async Task ExecuteAsync(CancellationToken ct)
        {
            _logger.LogInformation("Background sync started — interval: {Hours}h", _interval.TotalHours);

            // Run a sync shortly after startup so the dashboard has fresh data
            // without waiting the full interval.
            try { await Task.Delay(TimeSpan.FromSeconds(30), ct); }
            catch (OperationCanceledException) { return; }

            // A cancellation during the delay ends the loop. One during a sync is caught inside
            // RunSyncAsync, which returns early.
            while (!ct.IsCancellationRequested)
            {
                await RunSyncAsync(ct);
                try { await Task.Delay(_interval, ct); }
                catch (OperationCanceledException) { break; }
            }
        }

        /// <summary>
        /// Public, so a pass can also be started on demand, outside the timer loop.
        /// </summary>
        public async Task RunSyncAsync(CancellationToken ct = default)
        {
            SyncStatusChanged?.Invoke("Syncing...");
            _logger.LogInformation("Running scheduled bank sync");

            // Spending alerts run first so they fire even if a sync fails.
            try
            {
                using var alertScope = _services.CreateScope();
                await alertScope.ServiceProvider.GetRequiredService<SpendingAlertService>().CheckAlertsAsync();
            }
            catch (Exception ex)
            {
                // Logged at Debug level and never added to the sync result.
                _logger.LogDebug(ex, "Spending-alert check failed (non-critical)");
            }

            var merged = new SyncResult();

            // --- Plaid ---
            try
            {
                // A cancellation here returns before SyncCompleted fires, so the last status shown
                // stays "Syncing...".
                using var scope = _services.CreateScope();
                var plaid = scope.ServiceProvider.GetRequiredService<PlaidService>();
                if (plaid.IsConfigured)
                {
                    var r = await plaid.SyncAllAsync(ct);
                    Merge(merged, r);
                }
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Plaid sync failed");
                merged.Errors.Add($"Plaid: {ex.Message}");
            }

            // --- SimpleFIN ---
            try
            {
                using var scope = _services.CreateScope();
                var simplefin = scope.ServiceProvider.GetRequiredService<SimpleFINService>();
                var db = await scope.ServiceProvider
                    .GetRequiredService<Microsoft.EntityFrameworkCore.IDbContextFactory<Data.AppDbContext>>()
                    .CreateDbContextAsync(ct);
                await using (db)
                {
                    // Only ids are loaded. Connections are then synced one at a time, and a failed
                    // one adds its error and the loop moves on.
                    var ids = await db.BankConnections
                        .Where(c => c.IsActive && c.Provider == "simplefin")
                        .Select(c => c.Id)
                        .ToListAsync(ct);
                    foreach (var id in ids)
                    {
                        if (ct.IsCancellationRequested) break;
                        var r = await simplefin.SyncConnectionAsync(id, ct);
                        // Only the added count is taken from SimpleFIN results; modified and
                        // removed totals are not merged.
                        if (r.IsSuccess) merged.TotalAdded += r.TotalAdded;
                        else if (r.Error != null) merged.Errors.Add($"SimpleFIN: {r.Error}");
                    }
                }
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                _logger.LogError(ex, "SimpleFIN sync failed");
                merged.Errors.Add($"SimpleFIN: {ex.Message}");
            }

            SyncCompleted?.Invoke(merged);
            // Shows the time in local 12-hour format. Error text prefers the single Error,
            // otherwise the first collected message.
            SyncStatusChanged?.Invoke(merged.IsSuccess
                ? $"Last sync: {DateTime.Now:h:mm tt} — {merged.TotalAdded} new transactions"
                : $"Sync error: {merged.Error ?? merged.Errors.FirstOrDefault()}");
        }

        /// <summary>
        /// Sums the three counters, then appends from's single Error, if any, followed by its error
        /// list.
        /// </summary>
        private static void Merge(SyncResult into, SyncResult from)
        {
            into.TotalAdded    += from.TotalAdded;
            into.TotalModified += from.TotalModified;
            into.TotalRemoved  += from.TotalRemoved;
            if (!string.IsNullOrEmpty(from.Error)) into.Errors.Add(from.Error);
            into.Errors.AddRange(from.Errors);
        }
    }
}
