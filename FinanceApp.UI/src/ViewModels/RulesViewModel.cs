/*
 * Backs the rules screen. The rule list lives in TransactionRulesService's static Rules, and this
 * class copies it into an observable collection for display. Adding, toggling and deleting each
 * change the static list first, then call SaveRules, then rebuild the copy. Category names are
 * read from the database only to fill the picker. ApplyRulesNow runs the rules through the service
 * instance and reports the count or the error.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinanceApp.Data;
using FinanceApp.Services;
using Microsoft.EntityFrameworkCore;

namespace FinanceApp.UI.ViewModels;

/// <summary>
/// The auto-categorize rules screen: the rules themselves are the service's static list, saved to
/// rules.json after every change; the database gives only the category names to pick from.
/// </summary>
public partial class RulesViewModel : ObservableObject
{
    /// <summary>
    /// Used only for ApplyRulesAsync; the rule list and saving go through static members.
    /// </summary>
    private readonly TransactionRulesService _rulesService;
    private readonly AppDbContext _db;

    // The positions follow the enums, so a selected index casts straight to RuleField and
    // RuleCondition.
    public List<string> FieldOptions { get; } = Enum.GetNames<RuleField>().ToList();
    public List<string> ConditionOptions { get; } = new() { "contains", "starts with", "equals" };

    [ObservableProperty] private int _newFieldIdx;
    [ObservableProperty] private int _newConditionIdx;
    [ObservableProperty] private string _newValue = string.Empty;
    /// <summary>
    /// Null until a category is picked, and AddRule refuses to add a rule without one.
    /// </summary>
    [ObservableProperty] private string? _newCategoryName;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFormError))]
    private string _formError = string.Empty;
    public bool HasFormError => !string.IsNullOrEmpty(FormError);

    [ObservableProperty] private string _applyStatus = string.Empty;
    /// <summary>
    /// Green after a successful run and red after a failed one.
    /// </summary>
    [ObservableProperty] private string _applyStatusColor = "#1A7A3C";
    [ObservableProperty] private bool _isApplying;

    public ObservableCollection<string> CategoryNames { get; } = new();
    public ObservableCollection<TransactionRule> Rules { get; } = new();
    /// <summary>
    /// Computed from Rules and raised by hand in RefreshRules, because the collection's own changes
    /// do not notify this property.
    /// </summary>
    public bool HasRules => Rules.Count > 0;

    public RulesViewModel(TransactionRulesService rulesService, AppDbContext db)
    {
        _rulesService = rulesService;
        _db = db;
        // The rules are read at once; the category names arrive once their query completes.
        RefreshRules();
        _ = LoadCategoriesAsync();
    }

    private async Task LoadCategoriesAsync()
    {
        // Distinct runs after the query, so duplicate names in the table appear once, still in
        // name order.
        var names = await _db.Categories.OrderBy(c => c.Name).Select(c => c.Name).ToListAsync();
        // Clearing first keeps a repeated load from doubling the list.
        CategoryNames.Clear();
        foreach (var n in names.Distinct())
            CategoryNames.Add(n);
    }

    /// <summary>
    /// Rules carry no change notification, so the list is rebuilt after each change and the rows
    /// are drawn afresh.
    /// </summary>
    private void RefreshRules()
    {
        Rules.Clear();
        foreach (var r in TransactionRulesService.Rules)
            Rules.Add(r);
        OnPropertyChanged(nameof(HasRules));
    }

    [RelayCommand]
    private void AddRule()
    {
        // The old error is cleared before any check, so it disappears once the input is valid.
        FormError = string.Empty;
        // Whitespace-only text trims to empty and counts as missing.
        var value = NewValue?.Trim() ?? string.Empty;
        if (value.Length == 0)
        {
            FormError = "Enter the text to match.";
            return;
        }
        if (string.IsNullOrEmpty(NewCategoryName))
        {
            FormError = "Pick the category to assign.";
            return;
        }

        // The new rule is appended to the end of the shared list. Its field and condition come
        // from casting the picker indexes to the enums.
        TransactionRulesService.Rules.Add(new TransactionRule
        {
            Field = (RuleField)NewFieldIdx,
            Condition = (RuleCondition)NewConditionIdx,
            Value = value,
            CategoryName = NewCategoryName,
        });
        TransactionRulesService.SaveRules();
        // Only the match text is cleared; the field, condition and category picks stay selected.
        NewValue = string.Empty;
        RefreshRules();
    }

    [RelayCommand]
    private void ToggleRule(TransactionRule? rule)
    {
        if (rule == null) return;
        // The same object held in the static list is changed in place, so saving writes the new
        // state.
        rule.IsEnabled = !rule.IsEnabled;
        TransactionRulesService.SaveRules();
        RefreshRules();
    }

    [RelayCommand]
    private void DeleteRule(TransactionRule? rule)
    {
        if (rule == null) return;
        // Removal matches by reference, which works because Rules holds the same objects as the
        // static list.
        TransactionRulesService.Rules.Remove(rule);
        TransactionRulesService.SaveRules();
        RefreshRules();
    }

    [RelayCommand]
    private async Task ApplyRulesNowAsync()
    {
        // The finally block resets the busy flag whether the run succeeds or throws.
        IsApplying = true;
        ApplyStatus = string.Empty;
        try
        {
            var applied = await _rulesService.ApplyRulesAsync();
            // A count of 1 gives "1 transaction categorized.", and any other count, including 0,
            // takes the plural.
            ApplyStatus = $"{applied} transaction{(applied == 1 ? "" : "s")} categorized.";
            ApplyStatusColor = "#1A7A3C";
        }
        catch (Exception ex)
        {
            // Any exception is shown by its message in red, and the screen stays usable.
            ApplyStatus = $"Could not apply rules: {ex.Message}";
            ApplyStatusColor = "#C0392B";
        }
        finally
        {
            IsApplying = false;
        }
    }
}
