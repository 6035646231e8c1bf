using System.IO;
using Microsoft.EntityFrameworkCore;
using FinanceApp.Data;
using FinanceApp.Data.Models;
using FinanceApp.Data.Enums;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace FinanceApp.Services;

/// <summary>
/// Background service that watches the configured import folder for new OFX/QFX/CSV files.
/// When a file appears it waits 1.5s (so the downloader has time to finish writing),
/// matches the file to an account, imports it, then auto-categorizes.
/// </summary>
public class FolderWatcherService : BackgroundService
{
    private FileSystemWatcher? _watcher;
    private string             _watchPath = string.Empty;

    public static event Action<WatcherImportResult>? ImportCompleted;
    public static event Action<string>?              StatusChanged;   // "Watching C:\Users\..." etc.

    /// <summary>
    /// Override the watch folder at runtime
    /// </summary>
    public static string? OverrideWatchFolder { get; set; }

    /// <summary>Whether an import is followed by auto-categorization (the user's setting).</summary>
    public static bool CategorizeOnImport { get; set; } = true;

    private readonly IServiceProvider _services;
    private readonly ILogger<FolderWatcherService> _logger;

    public FolderWatcherService(IServiceProvider services, ILogger<FolderWatcherService> logger)
    {
        _services = services;
        _logger   = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Wait briefly for app to fully start before watching
        await Task.Delay(3000, ct);

        StartWatcher(ResolveWatchPath());

        // Re-check folder path every 60s in case the user changed it in settings
        while (!ct.IsCancellationRequested)
        {
            await Task.Delay(TimeSpan.FromSeconds(60), ct);
            var newPath = ResolveWatchPath();
            // Only rebuilds the watcher when the resolved path changes. An empty result never
            // replaces a working watcher, because StartWatcher ignores it.
            if (newPath != _watchPath)
                StartWatcher(newPath);
        }
    }

    // ── Path resolution ────────────────────────────────────────────────────────

    private static string ResolveWatchPath()
    {
        // The override wins only while the folder exists. If it is deleted, resolution falls back
        // to Downloads, and the next 60s check moves the watcher there.
        if (!string.IsNullOrEmpty(OverrideWatchFolder) && Directory.Exists(OverrideWatchFolder))
            return OverrideWatchFolder;

        // Default: ~/Downloads
        var downloads = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        // Empty means there is nothing to watch, and StartWatcher treats it as a no-op.
        return Directory.Exists(downloads) ? downloads : string.Empty;
    }

    // ── Watcher setup ──────────────────────────────────────────────────────────

    private void StartWatcher(string path)
    {
        if (string.IsNullOrEmpty(path)) return;

        // Record the path before disposing, so the 60s loop compares against the folder being
        // switched to.
        _watchPath = path;
        // The old watcher is disposed before the new one is created, so two watchers never raise
        // events for the same folder.
        _watcher?.Dispose();

        _watcher = new FileSystemWatcher(path)
        {
            NotifyFilter        = NotifyFilters.FileName | NotifyFilters.CreationTime,
            IncludeSubdirectories = false,
            EnableRaisingEvents  = true
        };

        _watcher.Created += OnFileCreated;
        // Renamed catches browsers that write to a temporary name and rename on completion. In
        // that case Created fires for the temporary name, which the extension filter drops.
        _watcher.Renamed += OnFileRenamed;

        StatusChanged?.Invoke($"Watching {path}");
        _logger.LogInformation("Folder watcher started on {Path}", path);
    }

    // ── File event handlers ────────────────────────────────────────────────────

    private void OnFileCreated(object sender, FileSystemEventArgs e)
        => TryImport(e.FullPath);

    private void OnFileRenamed(object sender, RenamedEventArgs e)
        => TryImport(e.FullPath);

    private void TryImport(string filePath)
    {
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        // The check is case-insensitive, so "STATEMENT.OFX" passes. Temporary download extensions
        // are ignored until the rename event.
        if (ext is not ".ofx" and not ".qfx" and not ".csv") return;

        // Wait for the writer (downloader/browser) to finish writing the file
        _ = Task.Delay(1500).ContinueWith(async _ => await ImportFileAsync(filePath));
    }

    private async Task ImportFileAsync(string filePath)
    {
        // Retry up to 3 times if file is locked (still being written by the browser)
        for (int attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                // The file may already have been moved or deleted by an earlier event for the same
                // path, so this returns quietly instead of throwing.
                if (!File.Exists(filePath)) break;     // file was deleted; skip

                var ext     = Path.GetExtension(filePath).ToLowerInvariant();
                var content = await File.ReadAllTextAsync(filePath);

                // A new scope is needed for each attempt because the hosted service is a singleton
                // and the DbContext is scoped. The scope is disposed at the end of the iteration.
                using var scope = _services.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
                var importSvc = scope.ServiceProvider.GetRequiredService<OFXImportService>();
                var autoCat = scope.ServiceProvider.GetRequiredService<AutoCategorizationService>();

                // Match account by OFX ACCTID field or by filename hint
                var accountId = await MatchAccountAsync(db, content, ext);
                if (accountId is null)
                {
                    // Can't match — surface to the UI so user can pick
                    ImportCompleted?.Invoke(new WatcherImportResult
                    {
                        FileName = Path.GetFileName(filePath),
                        FilePath = filePath,
                        Success  = false,
                        NeedsAccountSelection = true,
                        Message  = "Could not match to an account — please select one manually."
                    });
                    // Unmatched files are left in place and never archived, so the UI can import
                    // them later from FilePath.
                    break;
                }

                // The extension decides the parser. The same lowercased value that passed the
                // filter is used here, so ".QFX" goes to the OFX path.
                ImportResult result = (ext == ".ofx" || ext == ".qfx")
                    ? await importSvc.ImportOFXAsync(accountId.Value, filePath)
                    : await importSvc.ImportCSVAsync(accountId.Value, filePath);

                // Auto-categorize after import
                if (result.Imported > 0 && CategorizeOnImport)
                {
                    // Categorization runs only when new rows were added and the setting is on. A
                    // file made entirely of duplicates triggers no work.
                    await autoCat.CategorizeAllAsync();
                }

                // Move file to "Imported" subfolder so we don't re-import it
                await ArchiveFileAsync(filePath);

                ImportCompleted?.Invoke(new WatcherImportResult
                {
                    FileName  = Path.GetFileName(filePath),
                    FilePath  = filePath,
                    AccountId = accountId.Value,
                    Imported  = result.Imported,
                    Skipped   = result.Skipped,
                    Success   = result.Imported > 0 || result.Skipped > 0,
                    Message   = result.Error ?? $"{result.Imported} new transactions imported."
                });
                break;
            }
            catch (System.IO.IOException)
            {
                // File still locked — wait and retry
                await Task.Delay(1000 * (attempt + 1));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Folder watcher import failed for {File}", filePath);
                ImportCompleted?.Invoke(new WatcherImportResult
                {
                    FileName = Path.GetFileName(filePath),
                    FilePath = filePath,
                    Success  = false,
                    Message  = $"Import error: {ex.Message}"
                });
                break;
            }
        }
    }

    // ── Account matching ───────────────────────────────────────────────────────

    private static async Task<int?> MatchAccountAsync(AppDbContext db, string content, string ext)
    {
        // Only active accounts are candidates. With a single active account, any file goes to it.
        var accounts = await db.Accounts.Where(a => a.IsActive).ToListAsync();

        // For OFX: look for ACCTID ending in last-4 of a known account
        if (ext is ".ofx" or ".qfx")
        {
            var acctId = ExtractOFXField(content, "ACCTID");
            if (!string.IsNullOrEmpty(acctId))
            {
                // Match by full or last-4 digits of account number stored in Account.LastFourDigits
                var last4 = acctId.Length >= 4 ? acctId[^4..] : acctId;
                // The first match wins, so two accounts sharing the same last four digits always
                // resolve to the earlier one in the list.
                var match = accounts.FirstOrDefault(a =>
                    !string.IsNullOrEmpty(a.LastFourDigits) &&
                    (a.LastFourDigits == last4 || a.LastFourDigits == acctId));
                if (match != null) return match.Id;

                // Fallback: partial name match
                var byName = accounts.FirstOrDefault(a =>
                    a.Name.Contains(last4, StringComparison.OrdinalIgnoreCase));
                if (byName != null) return byName.Id;
            }
        }

        // If only one account exists, use it — no ambiguity
        if (accounts.Count == 1) return accounts[0].Id;

        return null; // caller must prompt user
    }

    private static string ExtractOFXField(string content, string tag)
    {
        // SGML-style OFX has no closing tags, so the value ends at the next '<' or line break.
        // Only the first occurrence is read.
        var m = System.Text.RegularExpressions.Regex.Match(
            content, $@"<{tag}>([^<\r\n]+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value.Trim() : string.Empty;
    }

    // ── Archive processed file ─────────────────────────────────────────────────

    private static async Task ArchiveFileAsync(string filePath)
    {
        try
        {
            var dir     = Path.GetDirectoryName(filePath)!;
            var archDir = Path.Combine(dir, "Imported by Prilenia");
            Directory.CreateDirectory(archDir);
            var dest = Path.Combine(archDir, Path.GetFileName(filePath));
            // Avoid collision — append timestamp if file exists
            if (File.Exists(dest))
                dest = Path.Combine(archDir,
                    Path.GetFileNameWithoutExtension(filePath) + $"_{DateTime.Now:yyyyMMdd_HHmmss}" + Path.GetExtension(filePath));
            // Moving the file out of the watched folder keeps it from raising another event here,
            // since subfolders are not watched.
            await Task.Run(() => File.Move(filePath, dest));
        }
        catch { /* non-fatal — file stays in watch folder */ }
    }

    /// <summary>Stops the loop, then the file watcher, so nothing is imported until a restart.</summary>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        await base.StopAsync(cancellationToken);
        _watcher?.Dispose();
        _watcher = null;
    }

    public override void Dispose()
    {
        _watcher?.Dispose();
        base.Dispose();
        GC.SuppressFinalize(this);
    }
}

// ── Result record ──────────────────────────────────────────────────────────────

public class WatcherImportResult
{
    public string FileName              { get; set; } = string.Empty;
    public string FilePath              { get; set; } = string.Empty;
    public int    AccountId             { get; set; }
    public int    Imported              { get; set; }
    public int    Skipped               { get; set; }
    public bool   Success               { get; set; }
    public bool   NeedsAccountSelection { get; set; }
    public string Message               { get; set; } = string.Empty;
}
