/*
 * Builds, in code, one row of a cash-flow table: a four-column grid with a full-width bottom
 * separator, a name over a colored bar, and three right-aligned cells for the current, prior and
 * delta figures. The row's content comes from bindings to its data context, while theme colors
 * come from resource lookups. CreateValueCell supplies the styling and column placement the three
 * value cells share.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media;
using FinanceApp.Services;
using FinanceApp.UI.ViewModels;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.Painting.Effects;
using LiveChartsCore.SkiaSharpView.VisualElements;
using LiveChartsCore.VisualElements;
using SkiaSharp;

namespace FinanceApp.UI.Views;

public partial class CashFlowView : UserControl
{
    private static Control BuildCashFlowRow()
    {
        // The first column takes the remaining width, and the three fixed 90-pixel columns line up
        // the figures.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,90,90,90")
        };

        var separator = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        Grid.SetColumn(separator, 0);
        // Spanning all four columns with only a bottom border underlines the whole row; adding it
        // first keeps it beneath later children.
        Grid.SetColumnSpan(separator, 4);
        // The resource observable resolves the brush once the control joins a tree with that
        // resource and follows later theme changes.
        separator.Bind(Border.BorderBrushProperty, separator.GetResourceObservable("BorderDefault"));
        grid.Children.Add(separator);

        var nameStack = new StackPanel
        {
            Spacing = 4,
            Margin = new Thickness(16, 10, 16, 10)
        };
        Grid.SetColumn(nameStack, 0);

        var nameText = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            FontFamily = new FontFamily("Segoe UI")
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("PrimaryText"));
        nameStack.Children.Add(nameText);

        // Left alignment stops the bar from stretching across the column, so the bound BarWidth
        // alone sets its length.
        var bar = new Border
        {
            Height = 4,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            CornerRadius = new CornerRadius(2)
        };
        bar.Bind(Border.BackgroundProperty, new Binding("BarColor"));
        bar.Bind(Layoutable.WidthProperty, new Binding("BarWidth"));
        nameStack.Children.Add(bar);

        grid.Children.Add(nameStack);

        var currentCell = CreateValueCell(1, "CurrentDisp", true, 12);
        currentCell.Bind(TextBlock.ForegroundProperty, currentCell.GetResourceObservable("PrimaryText"));
        grid.Children.Add(currentCell);

        var priorCell = CreateValueCell(2, "PriorDisp", false, 12);
        priorCell.Bind(TextBlock.ForegroundProperty, priorCell.GetResourceObservable("MutedText"));
        grid.Children.Add(priorCell);

        // The delta cell gets 16 of right padding instead of 12, and its color follows the item's
        // DeltaColor rather than a theme brush.
        var deltaCell = CreateValueCell(3, "DeltaDisp", true, 16);
        deltaCell.Bind(TextBlock.ForegroundProperty, new Binding("DeltaColor"));
        grid.Children.Add(deltaCell);

        return grid;
    }

    /// <summary>
    /// Returns a detached TextBlock; the caller adds it to the grid and sets its foreground.
    /// </summary>
    private static TextBlock CreateValueCell(int column, string path, bool semiBold, double rightPadding)
    {
        var cell = new TextBlock
        {
            FontSize = 13,
            FontFamily = new FontFamily("Segoe UI"),
            TextAlignment = Avalonia.Media.TextAlignment.Right,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Padding = new Thickness(0, 0, rightPadding, 0)
        };
        if (semiBold)
            cell.FontWeight = FontWeight.SemiBold;

        Grid.SetColumn(cell, column);
        cell.Bind(TextBlock.TextProperty, new Binding(path));
        return cell;
    }
}
