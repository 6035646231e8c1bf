/*
 * Keeps a static, process-wide list of categorization rules, saved as indented JSON in rules.json
 * under the user's application data folder, and applies them to uncategorized transactions.
 * LoadRules should run before ApplyRulesAsync, because the list starts empty and ApplyRulesAsync
 * then returns 0 without opening the database. For each transaction without a category, the first
 * enabled matching rule names a category, looked up case-insensitively. A rule naming no existing
 * category leaves the transaction alone. All changes are saved in one batch.
 */
using System.IO;
using System.Text.Json;
using FinanceApp.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace FinanceApp.Services;

public class TransactionRulesService
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    /// <summary>
    /// Shared across instances; SaveRules writes whatever this list currently holds.
    /// </summary>
    public static List<TransactionRule> Rules { get; private set; } = new();

    public TransactionRulesService(IDbContextFactory<AppDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public static void LoadRules()
    {
        try
        {
            var path = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Vaultly", "rules.json");
            if (System.IO.File.Exists(path))
            {
                var json = System.IO.File.ReadAllText(path);
                // A read or parse failure resets Rules to empty through the catch; a missing file
                // leaves the current list unchanged.
                Rules = JsonSerializer.Deserialize<List<TransactionRule>>(json) ?? new();
            }
        }
        catch { Rules = new(); }
    }

    public static void SaveRules()
    {
        try
        {
            var dir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Vaultly");
            // Creates the folder on first save; any error in this block is swallowed, so a failed
            // save goes unreported.
            System.IO.Directory.CreateDirectory(dir);
            var json = JsonSerializer.Serialize(Rules,
                new JsonSerializerOptions { WriteIndented = true });
            System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "rules.json"), json);
        }
        catch { }
    }

    public async Task<int> ApplyRulesAsync()
    {
        if (Rules.Count == 0) return 0;

        await using var db = await _dbFactory.CreateDbContextAsync();
        var txns = await db.Transactions.Where(t => t.CategoryId == null).ToListAsync();
        var cats = await db.Categories.ToListAsync();
        int applied = 0;

        foreach (var txn in txns)
        {
            // List order sets priority: with "contains AMZN" before "starts with AMAZON", the
            // description "AMZN Mktp" takes the first rule's category.
            var matched = Rules.FirstOrDefault(r => r.IsEnabled && Matches(txn, r));
            if (matched == null) continue;
            var cat = cats.FirstOrDefault(c =>
                c.Name.Equals(matched.CategoryName, StringComparison.OrdinalIgnoreCase));
            if (cat == null) continue;
            txn.CategoryId = cat.Id;
            applied++;
        }

        if (applied > 0) await db.SaveChangesAsync();
        return applied;
    }

    private static bool Matches(FinanceApp.Data.Models.Transaction txn, TransactionRule rule)
    {
        var field = rule.Field switch
        {
            RuleField.Description => txn.Description,
            RuleField.MerchantName => txn.MerchantName ?? txn.Description,
            _ => txn.Description
        };
        return rule.Condition switch
        {
            RuleCondition.Contains => field.Contains(rule.Value, StringComparison.OrdinalIgnoreCase),
            RuleCondition.StartsWith => field.StartsWith(rule.Value, StringComparison.OrdinalIgnoreCase),
            RuleCondition.Equals => field.Equals(rule.Value, StringComparison.OrdinalIgnoreCase),
            _ => field.Contains(rule.Value, StringComparison.OrdinalIgnoreCase)
        };
    }
}

public class TransactionRule
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public RuleField Field { get; set; }
    public RuleCondition Condition { get; set; }
    public string Value { get; set; } = string.Empty;
    public string CategoryName { get; set; } = string.Empty;
    public bool IsEnabled { get; set; } = true;
    /// <summary>
    /// Display text for the condition; unknown values read as "contains", matching how Matches
    /// treats them.
    /// </summary>
    public string ConditionLabel => Condition switch
    { RuleCondition.Contains => "contains", RuleCondition.StartsWith => "starts with",
      RuleCondition.Equals => "equals", _ => "contains" };
}
