/*
 * These types hold month-by-month budget comparison cells for display. Column items and category
 * rows turn a single flag into fixed colour, weight and indentation values. Each category row
 * holds a list of MonthValue entries. Each entry sorts spending against its budget into status
 * bands and a matching text colour.
 */
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinanceApp.Data.Enums;
using FinanceApp.UI.Services;
using Microsoft.EntityFrameworkCore;

namespace FinanceApp.UI.ViewModels;

// ---- Column item ----------------------------------------------------------
public class CompareColumnItem
{
    public string Label          { get; }
    public bool   IsCurrent      { get; }
    public string HeaderBackground => IsCurrent ? "#2E5090" : "Transparent";
    public string Background       => IsCurrent ? "#EFF6FF"  : "White";
    public string FontWeight       => IsCurrent ? "Bold" : "Normal";
    /// <summary>
    /// This text is the same for every column and does not depend on IsCurrent.
    /// </summary>
    public string CurrentTag       => "← current";

    public CompareColumnItem(string label, bool isCurrent)
    { Label = label; IsCurrent = isCurrent; }
}

// ---- Category row ---------------------------------------------------------
public class CompareCategoryRow
{
    public string                  CategoryName    { get; set; } = string.Empty;
    public string                  CategoryColor   { get; set; } = "#9E9E9E";
    public bool                    IsSubCategory   { get; set; }
    /// <summary>
    /// The list can't be replaced and starts empty, so entries are added to it in place.
    /// </summary>
    public List<MonthValue>        MonthValues     { get; } = new();

    public double    DotSize      => IsSubCategory ? 7 : 9;
    public string    NameFontWeight => IsSubCategory ? "Normal" : "SemiBold";
    public string    RowBackground => "Transparent";
    /// <summary>
    /// Sub-category names are indented 36 on the left instead of 14 and use a smaller dot (7
    /// instead of 9), which shows them nested under their parent.
    /// </summary>
    public Thickness NameMargin   => IsSubCategory ? new Thickness(36, 0, 6, 0) : new Thickness(14, 0, 6, 0);
}

// ---- Month value bucket ---------------------------------------------------
public record MonthValue(decimal Spent, decimal Budgeted)
{
    /// <summary>
    /// Zero or negative amounts show a dash; N0 rounds to whole units with group separators under
    /// the current culture.
    /// </summary>
    public string SpentDisplay    => Spent    > 0 ? $"${Spent:N0}"    : "—";
    public string BudgetedDisplay => Budgeted > 0 ? $"${Budgeted:N0}" : "—";
    public bool   IsOver          => Budgeted > 0 && Spent > Budgeted;
    /// <summary>
    /// The bands split at 80% of budget. With Budgeted 100, spending 85 counts as Watch, 80 as
    /// Under and 101 as Over. Under also needs spending above zero, so an untouched budget falls in
    /// none of the bands.
    /// </summary>
    public bool   IsWatch         => Budgeted > 0 && Spent > Budgeted * 0.8m && Spent <= Budgeted;
    public bool   IsUnder         => Budgeted > 0 && Spent <= Budgeted * 0.8m && Spent > 0;
    public bool   IsOverflow      => Budgeted == 0 && Spent > 0; // no budget: orange/highlighted

    /// <summary>
    /// This uses the same 100% and 80% thresholds as the flags, with a grey for no budget and no
    /// spending.
    /// </summary>
    public string Color => Budgeted > 0
        ? (Spent > Budgeted ? "#C00000" : Spent > Budgeted * 0.8m ? "#833C00" : "#375623")
        : (Spent > 0 ? "#843C0C" : "#A19F9D"); // orange if spent w/o budget

    public string CellBackground => "Transparent";
}
