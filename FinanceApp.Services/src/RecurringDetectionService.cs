/*
 * Finds recurring outgoing payments in the last six months of transactions. It groups them by a
 * normalised description and keeps groups of three or more whose date gaps are regular. Each kept
 * group gets a frequency class from its average gap. Dismissed keys live in a static set shared by
 * every instance: InitAsync loads it from the database, and DismissAsync and RestoreAsync keep it
 * in step. The static Dismiss and Restore change only that in-memory set. DetectAsync hides
 * dismissed items and GetDismissedAsync returns only them, both sorted by typical amount, largest
 * first.
 */
using FinanceApp.Data;
using Microsoft.EntityFrameworkCore;
using System.Text.RegularExpressions;

namespace FinanceApp.Services;

/// <summary>
/// A recurring item enriched for display. Carries the
/// derived label/colour properties the dashboard tiles need.
/// </summary>
public class RecurringItem
{
    public string NormalisedName  { get; set; } = string.Empty;
    public string DisplayName  { get; set; } = string.Empty;
    public string CategoryName { get; set; } = string.Empty;
    public string CategoryColor { get; set; } = "#A0AEBF";
    public RecurringFrequency Frequency { get; set; }
    public decimal TypicalAmount { get; set; }
    public DateTime LastSeen { get; set; }
    public DateTime NextExpected { get; set; }
    public int OccurrenceCount { get; set; }
    public bool IsDue { get; set; }

    // ── Display helpers (used by the tile template) ────────────────────

    public string FrequencyLabel => Frequency switch
    {
        RecurringFrequency.Weekly => "Weekly",
        RecurringFrequency.BiWeekly => "Every 2 weeks",
        RecurringFrequency.Monthly => "Monthly",
        RecurringFrequency.Quarterly => "Quarterly",
        RecurringFrequency.Annual => "Annual",
        _ => "Recurring",
    };

    /// <summary>
    /// The dollar sign is fixed, while the N2 group and decimal separators follow the current
    /// culture.
    /// </summary>
    public string AmountDisplay => $"${TypicalAmount:N2}";

    public string NextLabel => IsDue ? "Due soon" : NextExpected.ToString("MMM d");

    public string NextColor => IsDue ? "#C0392B" : "#718096";
    public string NextBg => IsDue ? "#FEF2F2" : "#F5F8FF";
}

public class RecurringDetectionService
{
    /// <summary>
    /// Static, so it is shared across all instances, and it stays empty until InitAsync runs, so
    /// detection before that hides nothing.
    /// </summary>
    static HashSet<string> _dismissed = new();
    private readonly IDbContextFactory<AppDbContext> _dbFactory;

    public RecurringDetectionService(IDbContextFactory<AppDbContext> dbFactory)
            => _dbFactory = dbFactory;

    public static void LoadDismissed() { }

    public async Task InitAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Replaces the whole set instead of merging, so keys added earlier through the static
        // Dismiss are dropped unless they are also stored in the database.
        _dismissed = new HashSet<string>(
            await db.DismissedRecurrings.Select(d => d.NormalisedName).ToListAsync());
    }

    public async Task DismissAsync(string normalisedName)
    {
        // The in-memory set changes before the database write, so the item is hidden at once even
        // if saving throws.
        _dismissed.Add(normalisedName);
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Checking first means dismissing the same name twice stores only one row.
        if (!await db.DismissedRecurrings.AnyAsync(d => d.NormalisedName == normalisedName))
        {
            db.DismissedRecurrings.Add(new() { NormalisedName = normalisedName });
            await db.SaveChangesAsync();
        }
    }

    public async Task RestoreAsync(string normalisedName)
    {
        _dismissed.Remove(normalisedName);
        await using var db = await _dbFactory.CreateDbContextAsync();
        var row = await db.DismissedRecurrings.FirstOrDefaultAsync(d => d.NormalisedName == normalisedName);
        // Restoring a name with no stored row only updates the in-memory set.
        if (row is not null) { db.DismissedRecurrings.Remove(row); await db.SaveChangesAsync(); }
    }

    public static void Dismiss(string normalisedName) => _dismissed.Add(normalisedName);
    public static void Restore(string normalisedName) => _dismissed.Remove(normalisedName);

    public async Task<List<RecurringItem>> GetDismissedAsync()
    {
        // Runs full detection with dismissed items included and then filters, so a dismissed name
        // that no longer forms a pattern is not returned.
        var all = await DetectCoreAsync(true);
        return all.Where(r => _dismissed.Contains(r.NormalisedName))
            .OrderByDescending(r => r.TypicalAmount)
            .ToList();
    }

    public Task<List<RecurringItem>> DetectAsync() => DetectCoreAsync(false);

    private async Task<List<RecurringItem>> DetectCoreAsync(bool includeDismissed)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var cutoff = DateTime.Now.AddMonths(-6);

        var txs = await db.Transactions
            .Include(t => t.Category)
            .Where(t => t.Amount < 0 && t.TransactionDate >= cutoff)
            .OrderBy(t => t.TransactionDate)
            .ToListAsync();

        var groups = txs
            .GroupBy(t => Normalise(t.Description))
            .Where(g => g.Count() >= 3)          // need 3+ to call it a pattern
            .ToList();

        var items = new List<RecurringItem>();

        foreach (var group in groups)
        {
            var rows = group.OrderBy(t => t.TransactionDate).ToList();

            var gaps = new List<double>();
            for (int i = 1; i < rows.Count; i++)
                gaps.Add((rows[i].TransactionDate - rows[i - 1].TransactionDate).TotalDays);

            if (gaps.Count == 0) continue;

            var avgGap = gaps.Average();
            // This is the population standard deviation of the gaps in days. Gaps of 30, 31 and 29
            // average 30 with deviation about 0.82, under the 10.5 limit, so the group is kept.
            // Gaps of 7 and 28 average 17.5 with deviation 10.5, above 6.125, so the group is
            // rejected.
            var gapDeviation = Math.Sqrt(gaps.Select(x => Math.Pow(x - avgGap, 2)).Average());
            if (gapDeviation > avgGap * 0.35) continue;

            // The bounds are average gaps in days: for example 30.4 becomes Monthly, 91 becomes
            // Quarterly and anything over 100 becomes Annual.
            var freq = avgGap switch
            {
                <= 8 => RecurringFrequency.Weekly,
                <= 16 => RecurringFrequency.BiWeekly,
                <= 35 => RecurringFrequency.Monthly,
                <= 100 => RecurringFrequency.Quarterly,
                _ => RecurringFrequency.Annual,
            };

            var last = rows.Last();
            // Adds the average gap, fractional days included, to the latest transaction date.
            var nextExp = last.TransactionDate.AddDays(avgGap);

            items.Add(new RecurringItem
            {
                NormalisedName = group.Key,
                DisplayName = rows.Last().Description,
                CategoryName = last.Category?.Name ?? "Uncategorized",
                CategoryColor = last.Category?.Color ?? "#A0AEBF",
                Frequency = freq,
                TypicalAmount = Math.Abs(rows.Average(t => t.Amount)),
                LastSeen = last.TransactionDate,
                NextExpected = nextExp,
                OccurrenceCount = rows.Count,
                IsDue = nextExp <= DateTime.Now.AddDays(7),
            });
        }

        return items.Where(r => includeDismissed || !_dismissed.Contains(r.NormalisedName))
            .OrderByDescending(r => r.TypicalAmount)
            .ToList();
    }

    private static string Normalise(string desc)
    {
        var upper = desc.ToUpperInvariant();
        // Digits and the characters #, *, -, / and \ become spaces. For example, "SPOTIFY
        // P1234*AB" becomes "SPOTIFY P     AB", collapses to "SPOTIFY P AB", and then keeps only
        // "SPOTIFY".
        var stripped = Regex.Replace(upper, @"[0-9#*\-/\\]", " ");
        var collapsed = Regex.Replace(stripped, @"\s+", " ").Trim();
        // Only the first four words longer than two characters form the key, so descriptions with
        // no such words all fall into one group.
        var words = collapsed.Split(' ')
                                      .Where(w => w.Length > 2)
                                      .Take(4);
        return string.Join(" ", words);
    }
}
