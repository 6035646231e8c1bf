/*
 * Copies a SQLite database file into a backup folder under a shared file-name prefix and prunes
 * older copies that carry that prefix. RunIfDueAsync checks an enabled flag, the database mode and
 * the age of the newest prefixed file before copying on a worker thread. ForceBackupNow skips
 * those checks and copies at once on the caller's thread. Both flush the write-ahead log, copy
 * through the SQLite backup API, delete all but the newest keepCount prefixed files, and return
 * the new file's path or null.
 */
using FinanceApp.Data.Enums;

namespace FinanceApp.Services;

/// <summary>
/// Creates a background SQLite backup if the last backup is older than
/// IntervalDays. Non-blocking (uses Backup API — no file locks). Keeps the most
/// recent KeepCount auto-backups; older ones are deleted.
/// </summary>
public static class AutoBackupService
{
    /// <summary>
    /// Only files that start with this prefix and end in .db count toward the age check and can be
    /// deleted, so other files in the folder are left alone.
    /// </summary>
    private const string AutoBackupPrefix = "auto_Vaultly_";

    /// <summary>
    /// Returns null when disabled, when the mode is not SQLite, when the source file is missing,
    /// when the newest backup is too recent, or when any step of the copy throws.
    /// </summary>
    public static async Task<string?> RunIfDueAsync(
        DatabaseMode mode,
        string sqliteDbPath,
        string backupFolder,
        bool enabled,
        int intervalDays,
        int keepCount)
    {
        if (!enabled) return null;
        if (mode != DatabaseMode.SQLite) return null; // only SQLite gets auto-backups
        if (string.IsNullOrWhiteSpace(sqliteDbPath) || !File.Exists(sqliteDbPath)) return null;

        try
        {
            // Creating the folder first means the listing below works on a first run, when no
            // folder exists yet.
            Directory.CreateDirectory(backupFolder);

            // Check age of existing auto backups
            var existing = new DirectoryInfo(backupFolder)
                .GetFiles($"{AutoBackupPrefix}*.db")
                .OrderByDescending(f => f.LastWriteTime)
                .ToList();

            if (existing.Count > 0)
            {
                // The list is sorted newest first, so index 0 holds the most recent last-write
                // time and sets the age in hours.
                var latestAge = (DateTime.Now - existing[0].LastWriteTime).TotalHours;
                // An intervalDays value below 1 is clamped, so 0 or a negative value still means
                // 24 hours, while 3 gives 72.
                var intervalHours = Math.Max(1, intervalDays) * 24;
                if (latestAge < intervalHours)
                    return null; // too soon
            }

            // The name is the prefix plus the local time to the second, so the names sort in the
            // same order as the times.
            var stamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            var dest = Path.Combine(backupFolder, $"{AutoBackupPrefix}{stamp}.db");

            // Opening the connections and copying happen on a thread-pool thread, so the awaiting
            // caller is not held during the copy.
            await Task.Run(() =>
            {
                using var source = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={sqliteDbPath}");
                source.Open();
                using (var walCmd = source.CreateCommand())
                {
                    // The TRUNCATE checkpoint writes pending WAL pages into the main file and
                    // empties the log. A failure here is swallowed and the backup still goes
                    // ahead.
                    walCmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
                    try { walCmd.ExecuteNonQuery(); } catch { }
                }
                using var destConnection = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={dest}");
                destConnection.Open();
                // Copies the whole database into the destination connection, which creates the
                // file at dest.
                source.BackupDatabase(destConnection);
            });

            // Cleanup — keep most recent keepCount
            try
            {
                var allBackups = new DirectoryInfo(backupFolder)
                    .GetFiles($"{AutoBackupPrefix}*.db")
                    .OrderByDescending(f => f.LastWriteTime)
                    .ToList();

                // Files beyond the newest keepCount are deleted, and a keepCount below 1 becomes
                // 1, so the backup just made survives as the newest file. With keepCount 5 and 7
                // files, the two oldest are removed.
                var toRemove = allBackups.Skip(Math.Max(1, keepCount)).ToList();
                foreach (var f in toRemove)
                {
                    // A failure on one file is ignored, so the remaining old files are still
                    // attempted.
                    try { f.Delete(); } catch { /* ignore */ }
                }
            }
            catch { /* ignore */ }

            // Errors during cleanup are caught above, so a finished backup still reports its path.
            return dest;
        }
        catch
        {
            // Any failure in creating the folder, listing files or copying yields null instead of
            // an exception.
            return null;
        }
    }

    /// <summary>
    /// Uses the same copy and pruning rules as RunIfDueAsync, with no enabled flag or age check.
    /// </summary>
    public static string? ForceBackupNow(
        DatabaseMode mode,
        string sqliteDbPath,
        string backupFolder,
        int keepCount)
    {
        if (mode != DatabaseMode.SQLite) return null;
        if (string.IsNullOrWhiteSpace(sqliteDbPath) || !File.Exists(sqliteDbPath)) return null;

        try
        {
            Directory.CreateDirectory(backupFolder);
            var stamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            var dest = Path.Combine(backupFolder, $"{AutoBackupPrefix}{stamp}.db");

            using (var source = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={sqliteDbPath}"))
            {
                source.Open();
                using (var walCmd = source.CreateCommand())
                {
                    walCmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
                    try { walCmd.ExecuteNonQuery(); } catch { }
                }
                using var destConnection = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={dest}");
                destConnection.Open();
                source.BackupDatabase(destConnection);
            }

            try
            {
                var allBackups = new DirectoryInfo(backupFolder)
                    .GetFiles($"{AutoBackupPrefix}*.db")
                    .OrderByDescending(f => f.LastWriteTime)
                    .ToList();
                // Same retention rule as the scheduled path: keep the newest max(1, keepCount)
                // prefixed files.
                var toRemove = allBackups.Skip(Math.Max(1, keepCount)).ToList();
                foreach (var f in toRemove)
                {
                    try { f.Delete(); } catch { }
                }
            }
            catch { }

            return dest;
        }
        catch
        {
            return null;
        }
    }
}
