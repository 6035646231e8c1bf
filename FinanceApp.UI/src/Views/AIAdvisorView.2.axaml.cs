/*
 * Builds in code the visual row for one debt entry: a bordered five-column grid of text cells,
 * each bound to a property of the row's data context, with risk style classes toggled by boolean
 * properties. BuildDebtRow assembles the row and calls CreateCell for each cell.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using FinanceApp.UI.ViewModels;

namespace FinanceApp.UI.Views;

public partial class AIAdvisorView : UserControl
{
    public AIAdvisorView()
    {
        InitializeComponent();
    }

    // Row template for a single debt entry.
    private static Control BuildDebtRow()
    {
        var row = new Border();
        row.Classes.Add("debtrow");
        // Each class is added or removed as its bound boolean changes.
        row.BindClass("highrisk", new Binding("IsHighRisk"), null);
        row.BindClass("medrisk", new Binding("IsMedRisk"), null);
        row.BindClass("lowrisk", new Binding("IsLowRisk"), null);
        // An observable resource lookup lets the border brush follow later resource or theme
        // changes instead of reading once.
        row.Bind(Border.BorderBrushProperty, row.GetResourceObservable("BorderLight"));
        // A bottom-only border draws a divider between stacked rows.
        row.BorderThickness = new Thickness(0, 0, 0, 1);
        row.Padding = new Thickness(14, 10, 14, 10);

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,80,65,85,110")
        };
        row.Child = grid;

        var name = CreateCell(0, "Name", 12);
        name.FontWeight = FontWeight.SemiBold;
        name.Bind(TextBlock.ForegroundProperty, name.GetResourceObservable("PrimaryText"));
        grid.Children.Add(name);

        var balance = CreateCell(1, "Balance", 12);
        // This brush is fixed, so unlike the other cells it ignores theme resources.
        balance.Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFC0392B));
        balance.FontWeight = FontWeight.SemiBold;
        balance.TextAlignment = TextAlignment.Right;
        grid.Children.Add(balance);

        var apr = CreateCell(2, "Apr", 12);
        apr.FontWeight = FontWeight.Bold;
        // The colour comes from the item's own AprColor property, not from a resource.
        apr.Bind(TextBlock.ForegroundProperty, new Binding("AprColor"));
        apr.TextAlignment = TextAlignment.Center;
        grid.Children.Add(apr);

        var minPayment = CreateCell(3, "MinPayment", 12);
        minPayment.Bind(TextBlock.ForegroundProperty, minPayment.GetResourceObservable("SecondaryText"));
        minPayment.TextAlignment = TextAlignment.Right;
        grid.Children.Add(minPayment);

        var payoff = CreateCell(4, "Payoff", 11);
        payoff.Bind(TextBlock.ForegroundProperty, payoff.GetResourceObservable("MutedText"));
        payoff.TextAlignment = TextAlignment.Right;
        grid.Children.Add(payoff);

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
        // The path resolves against the DataContext the cell inherits from the row.
        cell.Bind(TextBlock.TextProperty, new Binding(path));
        return cell;
    }
}
