/*
 * Builds in code one row of a per-year table: a bordered five-column grid of text cells. Each
 * cell's text, plus some weights and colours, binds by property name to the DataContext the row
 * inherits. BuildYearRow lays out the row and calls CreateCell once per column. CreateCell places
 * a cell in its column and binds its text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using FinanceApp.UI.ViewModels;

namespace FinanceApp.UI.Views;

public partial class ReportsView : UserControl
{
    /// <summary>
    /// Nothing here sets a DataContext, so every binding resolves against the one the row inherits
    /// wherever it is placed.
    /// </summary>
    private static Border BuildYearRow()
    {
        var row = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(14, 12, 14, 12)
        };
        row.Classes.Add("yoyrow");
        // The "current" style class is present only while IsCurrent is true, so styles can
        // highlight that row.
        row.BindClass("current", new Binding("IsCurrent"), null);
        // Tracks the BorderLight resource instead of reading it once, so the bottom divider
        // follows changes to that resource.
        row.Bind(Border.BorderBrushProperty, row.GetResourceObservable("BorderLight"));

        // Year gets 52 pixels, Net 80 and SavRate 60, while Income and Expense split the remaining
        // width equally.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("52,*,*,80,60")
        };
        row.Child = grid;

        var year = CreateCell(0, "Year", 13);
        year.Bind(TextBlock.FontWeightProperty, new Binding("YearWeight"));
        year.Bind(TextBlock.ForegroundProperty, year.GetResourceObservable("PrimaryText"));
        grid.Children.Add(year);

        var income = CreateCell(1, "Income", 12);
        income.FontWeight = FontWeight.SemiBold;
        // Income and Expense use fixed brushes, whereas Net and SavRate take their colours from
        // the bound item.
        income.Foreground = new ImmutableSolidColorBrush(0xFF1A7A3C);
        income.TextAlignment = TextAlignment.Right;
        grid.Children.Add(income);

        var expense = CreateCell(2, "Expense", 12);
        expense.FontWeight = FontWeight.SemiBold;
        expense.Foreground = new ImmutableSolidColorBrush(0xFFC0392B);
        expense.TextAlignment = TextAlignment.Right;
        grid.Children.Add(expense);

        var net = CreateCell(3, "Net", 12);
        net.FontWeight = FontWeight.Bold;
        net.Bind(TextBlock.ForegroundProperty, new Binding("NetColor"));
        net.TextAlignment = TextAlignment.Right;
        grid.Children.Add(net);

        var savingsRate = CreateCell(4, "SavRate", 12);
        savingsRate.FontWeight = FontWeight.Bold;
        savingsRate.Bind(TextBlock.ForegroundProperty, new Binding("SavRateColor"));
        savingsRate.TextAlignment = TextAlignment.Right;
        grid.Children.Add(savingsRate);

        return row;
    }

    private static TextBlock CreateCell(int column, string path, double fontSize)
    {
        var cell = new TextBlock
        {
            FontSize = fontSize,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily("Segoe UI")
        };
        Grid.SetColumn(cell, column);
        // The text updates whenever the named property on the inherited DataContext raises a
        // change notification.
        cell.Bind(TextBlock.TextProperty, new Binding(path));
        return cell;
    }
}
