using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinanceApp.UI.Services;

namespace FinanceApp.UI.ViewModels;

/// <summary>
/// Group header row. If the group has a single line (no sub-categories and no
/// direct budget) the row behaves like a single line.
/// Otherwise the group header shows totals and children
/// are expandable rows underneath.
/// </summary>
public partial class BudgetGroupItem : ObservableObject
{
    public int                            CategoryId   { get; set; }
    public string                         GroupName    { get; set; } = string.Empty;
    public string                         GroupColor   { get; set; } = "#9E9E9E";
    public ObservableCollection<BudgetLineItem> Children { get; } = new();

    // When a category has both a direct budget and child budgets,
    // this holds the direct budget line. The group then shows it together
    // with the children as expandable rows. Null when the group has no direct budget.
    public BudgetLineItem? ParentDirectLine { get; set; }

    /// <summary>All lines including the direct budget (if any).</summary>
    public IEnumerable<BudgetLineItem> AllLines =>
        ParentDirectLine == null
            ? Children
            : Children.Prepend(ParentDirectLine);

    /// <summary>Whether to show the expand/collapse arrow.</summary>
    public bool IsExpandable =>
        Children.Count >= 1 && ParentDirectLine != null ||
        Children.Count > 1;

    public bool HasAnyData => Children.Any() || ParentDirectLine != null;
    public bool IsSingleLine => !IsExpandable;
    /// <summary>
    /// Children show only when the arrow is visible, so a single-line group ignores IsExpanded even
    /// though it starts true.
    /// </summary>
    public bool ShowChildren => IsExpandable && IsExpanded;
    public BudgetLineItem? FirstChild => Children.FirstOrDefault() ?? ParentDirectLine;
    /// <summary>
    /// Edit state is read from the first child alone; a direct budget line being edited does not
    /// change these flags.
    /// </summary>
    public bool IsSingleLineAndNotEditing => IsSingleLine && FirstChild?.IsEditing != true;
    public bool IsEditingSelf             => FirstChild?.IsEditing == true;
    public bool IsNotEditingSelf         => FirstChild?.IsEditing != true;

    /// <summary>
    /// These flags depend on a child's IsEditing, which this object cannot observe, so whoever
    /// toggles editing must call this afterwards.
    /// </summary>
    public void NotifyEditStateChanged()
    {
        OnPropertyChanged(nameof(IsSingleLineAndNotEditing));
        OnPropertyChanged(nameof(IsEditingSelf));
        OnPropertyChanged(nameof(IsNotEditingSelf));
    }

    [ObservableProperty]
    private bool _isExpanded = true;

    // Aggregate computed from children
    public decimal TotalBudgeted => AllLines.Sum(l => l.Budgeted);
    public decimal TotalActual   => AllLines.Sum(l => l.Actual);
    /// <summary>
    /// Unlike a line's Diff, the group total is always budget minus actual, so income lines reduce
    /// it as they earn more.
    /// </summary>
    public decimal TotalDiff     => TotalBudgeted - TotalActual;

    public string TotalBudgetedDisplay => TotalBudgeted > 0 ? $"${TotalBudgeted:N2}" : "—";
    public string TotalActualDisplay   => $"${TotalActual:N2}";
    /// <summary>
    /// Sign comes from the comparison and the magnitude from Math.Abs, giving "-$20.00" rather than
    /// "$-20.00"; with no budget it shows a dash.
    /// </summary>
    public string TotalDiffDisplay     => TotalBudgeted > 0
        ? $"{(TotalDiff < 0 ? "-" : "+")}${Math.Abs(TotalDiff):N2}" : "—";
    public string TotalDiffColor       => TotalDiff >= 0 ? "#107C10" : "#C42B1C";

    /// <summary>
    /// The ratio is capped at 1, so overspending fills the 160-pixel track but never exceeds it;
    /// e.g. 90 of 120 spent gives 0.75 × 160 = 120.
    /// </summary>
    public int BarWidth => TotalBudgeted > 0
        ? (int)(Math.Min(TotalActual / TotalBudgeted, 1.0m) * 160) : 0;

    public string BarColor
    {
        get
        {
            // Guards the division below; a group with no budget gets a grey bar.
            if (TotalBudgeted == 0) return "#BFBFBF";
            var pct = TotalActual / TotalBudgeted;
            // Red at 100% or more, orange from 80%, green below; e.g. 96 of 120 is 0.8 and turns
            // orange.
            return pct >= 1.0m ? "#C00000" : pct >= 0.8m ? "#ED7D31" : "#70AD47";
        }
    }

    public string ExpandIcon => IsExpanded ? "\uE70D" : "\uE76C";
    public string ChildCountLabel
    {
        get
        {
            // The direct budget line counts as an item alongside the children.
            var n = Children.Count + (ParentDirectLine != null ? 1 : 0);
            return $"{n} {(n == 1 ? "item" : "items")}";
        }
    }

    /// <summary>
    /// Totals read from lines that raise no events here, so this must be called after any child's
    /// Budgeted or Actual changes, or after lines are added or removed.
    /// </summary>
    public void NotifyTotalsChanged()
    {
        OnPropertyChanged(nameof(TotalBudgeted));
        OnPropertyChanged(nameof(TotalActual));
        OnPropertyChanged(nameof(TotalDiff));
        OnPropertyChanged(nameof(TotalBudgetedDisplay));
        OnPropertyChanged(nameof(TotalActualDisplay));
        OnPropertyChanged(nameof(TotalDiffDisplay));
        OnPropertyChanged(nameof(TotalDiffColor));
        OnPropertyChanged(nameof(BarWidth));
        OnPropertyChanged(nameof(BarColor));
        OnPropertyChanged(nameof(HasAnyData));
        OnPropertyChanged(nameof(IsExpandable));
        OnPropertyChanged(nameof(IsSingleLine));
        OnPropertyChanged(nameof(IsSingleLineAndNotEditing));
        OnPropertyChanged(nameof(ShowChildren));
        OnPropertyChanged(nameof(FirstChild));
        OnPropertyChanged(nameof(ParentDirectLine));
    }

    partial void OnIsExpandedChanged(bool value)
    {
        OnPropertyChanged(nameof(ExpandIcon));
        OnPropertyChanged(nameof(ShowChildren));
    }
}

/// <summary>
/// A leaf row — single category line within a group, or the only row for single-category groups.
/// Supports inline editing of Budgeted amount; shows Spent/Diff/Progress.
/// </summary>
public partial class BudgetLineItem : ObservableObject
{
    public int     CategoryId    { get; set; }
    public string  CategoryName  { get; set; } = string.Empty;
    public string  CategoryColor { get; set; } = "#9E9E9E";
    public bool    IsIncome      { get; set; }

    [ObservableProperty]
    private decimal _budgeted;
    /// <summary>
    /// Returns the budgeted amount formatted as currency, or "—" if zero.
    /// Shows "—" for zero to avoid showing "$0.00" in unused budget rows.
    /// </summary>
    public string BudgetedDisplay => Budgeted > 0 ? $"${Budgeted:N2}" : "—";

    [ObservableProperty]
    private decimal _actual;
    /// <summary>Always shows full amount — never "—" so unbudgeted spending is visible.</summary>
    public string ActualDisplay => $"${Actual:N2}";

    /// <summary>
    /// Positive means favourable either way: income above budget, or expense below budget.
    /// </summary>
    public decimal Diff => IsIncome ? Actual - Budgeted : Budgeted - Actual;
    public string  DiffDisplay => Budgeted > 0
        ? $"{(Diff < 0 ? "-" : "+")}${Math.Abs(Diff):N2}" : "—";
    public string DiffColor => Diff >= 0 ? "#107C10" : "#C42B1C";

    /// <summary>
    /// Same 160-pixel scale and cap at 1 as the group bar.
    /// </summary>
    public int BarWidth => Budgeted > 0
        ? (int)(Math.Min(Actual / Budgeted, 1.0m) * 160) : 0;

    public string BarColor
    {
        get
        {
            // Avoids division by zero when no budget is set.
            if (Budgeted == 0) return "#BFBFBF";
            var pct = Actual / Budgeted;
            return pct >= 1.0m ? "#C00000" : pct >= 0.8m ? "#ED7D31" : "#70AD47";
        }
    }

    // Edit mode fields
    [ObservableProperty]
    private decimal _editAmount;

    [ObservableProperty]
    private bool _isEditing;

    /// <summary>
    /// Derived display values are computed properties, so each must be re-announced when Budgeted
    /// changes.
    /// </summary>
    partial void OnBudgetedChanged(decimal value)
    {
        OnPropertyChanged(nameof(BudgetedDisplay));
        OnPropertyChanged(nameof(Diff));
        OnPropertyChanged(nameof(DiffDisplay));
        OnPropertyChanged(nameof(DiffColor));
        OnPropertyChanged(nameof(BarWidth));
        OnPropertyChanged(nameof(BarColor));
    }

    partial void OnActualChanged(decimal value)
    {
        OnPropertyChanged(nameof(ActualDisplay));
        OnPropertyChanged(nameof(Diff));
        OnPropertyChanged(nameof(DiffDisplay));
        OnPropertyChanged(nameof(DiffColor));
        OnPropertyChanged(nameof(BarWidth));
        OnPropertyChanged(nameof(BarColor));
    }
}

/// <summary>Available category for the Add dialog — includes color for tag display.</summary>
public record CategoryOption(int Id, string Name, string Color, bool IsIncome);
