/*
 * Lets the user list, add, delete and enable or disable merchant cleaning rules stored in the
 * database. Each command opens its own short-lived context from the factory and saves its change.
 * It then asks the cleaning service to reload its rules and rebuilds the Rules list, so the
 * cleaner and the screen match the table. Rows are snapshots made by FromEntity, so any change
 * shows up only through a fresh LoadAsync. Status messages appear in a banner that the command
 * hides after a delay.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinanceApp.Data;
using FinanceApp.Services;
using Microsoft.EntityFrameworkCore;

namespace FinanceApp.UI.ViewModels;

public partial class MerchantRulesViewModel : ObservableObject
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly MerchantCleaningService _cleaner;

    // ── State ─────────────────────────────────────────────────────────────────

    [ObservableProperty] private bool _isLoading = true;
    [ObservableProperty] private string _newPattern = string.Empty;
    [ObservableProperty] private string _newReplaceWith = string.Empty;
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private bool _showStatus;
    [ObservableProperty] private bool _hasRules;

    // ── Collections ───────────────────────────────────────────────────────────

    public ObservableCollection<MerchantRuleRow> Rules { get; } = new();

    // ── Constructor ───────────────────────────────────────────────────────────

    public MerchantRulesViewModel(
        IDbContextFactory<AppDbContext> dbFactory,
        MerchantCleaningService cleaner)
    {
        _dbFactory = dbFactory;
        _cleaner = cleaner;
        // The first load starts without being awaited; _isLoading starts true, so the view shows
        // loading until it finishes.
        _ = LoadAsync();
    }

    // ── Commands ──────────────────────────────────────────────────────────────

    [RelayCommand]
    private async Task LoadAsync()
    {
        try
        {
            IsLoading = true;
            await using var db = await _dbFactory.CreateDbContextAsync();
            var rules = await db.MerchantRules
                .OrderBy(r => r.Pattern)
                .ToListAsync();

            // The whole list is replaced rather than merged, and HasRules is computed afterwards,
            // so an empty table sets it false.
            Rules.Clear();
            foreach (var r in rules)
                Rules.Add(MerchantRuleRow.FromEntity(r));

            HasRules = Rules.Count > 0;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task AddRuleAsync()
    {
        // The null-conditional and ?? turn a null bound value into "" before the blank check.
        var pattern = NewPattern?.Trim() ?? "";
        var replace = NewReplaceWith?.Trim() ?? "";

        if (string.IsNullOrWhiteSpace(pattern) || string.IsNullOrWhiteSpace(replace))
        {
            StatusMessage = "Both pattern and clean name are required.";
            ShowStatus = true;
            // Awaiting the delay keeps the command running until the banner hides, and an async
            // relay command counts as running for that whole time.
            await HideStatusAfter(4000);
            return;
        }

        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            // The pattern is stored upper-cased with the invariant culture, so " starbucks "
            // becomes "STARBUCKS"; the clean name keeps its case after trimming.
            db.MerchantRules.Add(new Data.Models.MerchantRule
            {
                Pattern = pattern.ToUpperInvariant(),
                ReplaceWith = replace,
                IsActive = true,
            });
            await db.SaveChangesAsync();

            // Clear inputs
            NewPattern = "";
            NewReplaceWith = "";

            // Reload rules in the cleaning service so the new rule takes
            // effect without requiring an app restart
            await _cleaner.ReloadRulesAsync();
            // Reloading from the database shows the new row in pattern order with its generated
            // Id.
            await LoadAsync();

            StatusMessage = "Rule added. Click 'Clean merchants' on Transactions to apply to existing rows.";
            ShowStatus = true;
            await HideStatusAfter(6000);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not save rule: {ex.Message}";
            ShowStatus = true;
            await HideStatusAfter(5000);
        }
    }

    [RelayCommand]
    private async Task DeleteRuleAsync(MerchantRuleRow row)
    {
        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            // Looks the rule up by key; if it no longer exists the method returns without a
            // message or reload.
            var rule = await db.MerchantRules.FindAsync(row.Id);
            if (rule is null) return;

            db.MerchantRules.Remove(rule);
            await db.SaveChangesAsync();

            await _cleaner.ReloadRulesAsync();
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Delete failed: {ex.Message}";
            ShowStatus = true;
            await HideStatusAfter(4000);
        }
    }

    [RelayCommand]
    private async Task ToggleActiveAsync(MerchantRuleRow row)
    {
        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            var rule = await db.MerchantRules.FindAsync(row.Id);
            if (rule is null) return;

            // The stored flag is flipped rather than the row's, because row properties are
            // init-only; LoadAsync then rebuilds the row with new labels.
            rule.IsActive = !rule.IsActive;
            await db.SaveChangesAsync();

            await _cleaner.ReloadRulesAsync();
            await LoadAsync();
        }
        catch { }
    }

    /// <summary>
    /// Waits the given milliseconds and then hides the banner. It does not touch StatusMessage.
    /// </summary>
    private async Task HideStatusAfter(int ms)
    {
        await Task.Delay(ms);
        ShowStatus = false;
    }
}

// ── View model row ────────────────────────────────────────────────────────────

public class MerchantRuleRow
{
    /// <summary>
    /// All properties are init-only, so a row never changes after it is built; the derived labels
    /// and colour follow IsActive.
    /// </summary>
    public int Id { get; init; }
    public string Pattern { get; init; } = "";
    public string ReplaceWith { get; init; } = "";
    public bool IsActive { get; init; }

    /// <summary>Human-readable label for the Active column.</summary>
    public string ActiveLabel => IsActive ? "Active" : "Disabled";

    /// <summary>Colour for the Active column text.</summary>
    public string ActiveColor => IsActive ? "#1A7A3C" : "#718096";

    /// <summary>Label for the toggle button — opposite of current state.</summary>
    public string ToggleLabel => IsActive ? "Disable" : "Enable";

    /// <summary>
    /// Copies the entity's four fields one to one.
    /// </summary>
    public static MerchantRuleRow FromEntity(Data.Models.MerchantRule r) => new()
    {
        Id = r.Id,
        Pattern = r.Pattern,
        ReplaceWith = r.ReplaceWith,
        IsActive = r.IsActive,
    };
}
