/*
 * Holds one bar of the budget-versus-actual chart as plain settable values: a name, two colour
 * strings, two preformatted amount texts and two integer widths, with no logic linking them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace FinanceApp.UI.ViewModels;

/// <summary>Bar item for the budget vs actual horizontal bar chart.</summary>
public class BudgetChartBar
{
    public string  Name         { get; set; } = string.Empty;
    public string  Color        { get; set; } = "#9E9E9E";
    public string  ActualColor  { get; set; } = "#70AD47";
    public string  BudgetedText { get; set; } = string.Empty;
    public string  ActualText   { get; set; } = string.Empty;
    /// <summary>
    /// Widths are whole numbers used exactly as set; nothing here scales, clamps or derives them
    /// from the amounts.
    /// </summary>
    public int     BudgetedW    { get; set; }
    public int     ActualW      { get; set; }
}
