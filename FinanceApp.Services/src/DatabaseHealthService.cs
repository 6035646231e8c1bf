using Microsoft.Data.Sqlite;

namespace FinanceApp.Services;

/// <summary>
/// Tracks whether the SQLite database is known to be damaged. The integrity check runs at start-up
/// and from Settings; the screens report a corruption error they catch through MarkCorrupted, and
/// while IsCorrupted is set they refuse to write and show RecoveryMessage instead.
/// </summary>
public static class DatabaseHealthService
{
    // SQLite result codes: SQLITE_CORRUPT and SQLITE_NOTADB.
    private const int SqliteCorrupt = 11;
    private const int SqliteNotADatabase = 26;

    public static bool IsCorrupted { get; private set; }

    /// <summary>The problems the last integrity check reported, one a line; null when it passed.</summary>
    public static string? LastIntegrityIssues { get; private set; }

    public static string RecoveryMessage =>
        "The database file appears to be damaged, so changes can't be saved. " +
        "Open Settings → Database to restore a backup.";

    /// <summary>
    /// Runs SQLite's PRAGMA integrity_check on the database. Returns true when it reports "ok";
    /// otherwise records the reported problems in LastIntegrityIssues and marks the database
    /// corrupted. A file SQLite can't read as a database counts as a failed check.
    /// </summary>
    public static async Task<bool> CheckIntegrityAsync(string connStr)
    {
        var issues = new List<string>();
        try
        {
            await using var conn = new SqliteConnection(connStr);
            await conn.OpenAsync();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "PRAGMA integrity_check;";
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                issues.Add(reader.GetString(0));
        }
        catch (Exception ex) when (IsCorruptionException(ex))
        {
            issues.Add(ex.Message);
        }

        if (issues.Count == 1 && string.Equals(issues[0], "ok", StringComparison.OrdinalIgnoreCase))
        {
            LastIntegrityIssues = null;
            IsCorrupted = false;
            return true;
        }

        LastIntegrityIssues = string.Join("\n", issues);
        MarkCorrupted(LastIntegrityIssues);
        return false;
    }

    /// <summary>True when the exception, or one it wraps, is SQLite reporting a damaged file.</summary>
    public static bool IsCorruptionException(Exception ex)
    {
        for (Exception? e = ex; e is not null; e = e.InnerException)
        {
            if (e is SqliteException se &&
                (se.SqliteErrorCode == SqliteCorrupt || se.SqliteErrorCode == SqliteNotADatabase))
                return true;
            if (e.Message.Contains("database disk image is malformed", StringComparison.OrdinalIgnoreCase) ||
                e.Message.Contains("file is not a database", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Records that the database is damaged. detail, the error that showed it, stands as the
    /// reported issue until the next integrity check.
    /// </summary>
    public static void MarkCorrupted(string detail)
    {
        IsCorrupted = true;
        LastIntegrityIssues ??= detail;
    }
}
