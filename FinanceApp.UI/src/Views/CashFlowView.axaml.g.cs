using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace FinanceApp.UI.Views;

public partial class CashFlowView : UserControl
{
    private record GroupInfo(string Name, string Amount, string PctLabel, Color Color);

    private static Control BuildGroupRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(90, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(90, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(90, GridUnitType.Pixel))
            }
        };

        var separator = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        Grid.SetColumn(separator, 0);
        Grid.SetColumnSpan(separator, 4);
        separator.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderDefault"));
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
        nameText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryText"));
        nameStack.Children.Add(nameText);

        var bar = new Border
        {
            Height = 4,
            HorizontalAlignment = HorizontalAlignment.Left,
            CornerRadius = new CornerRadius(2)
        };
        bar.Bind(Border.BackgroundProperty, new Binding("BarColor"));
        bar.Bind(Layoutable.WidthProperty, new Binding("BarWidth"));
        nameStack.Children.Add(bar);

        grid.Children.Add(nameStack);

        grid.Children.Add(BuildValueCell(1, "CurrentDisp", new DynamicResourceExtension("PrimaryText"), true, 12));
        grid.Children.Add(BuildValueCell(2, "PriorDisp", new DynamicResourceExtension("MutedText"), false, 12));
        grid.Children.Add(BuildValueCell(3, "DeltaDisp", new Binding("DeltaColor"), true, 16));

        return grid;
    }

    private static TextBlock BuildValueCell(int column, string textPath, IBinding foreground, bool semiBold, double rightPadding)
    {
        var cell = new TextBlock
        {
            FontSize = 13,
            FontFamily = new FontFamily("Segoe UI"),
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(0, 0, rightPadding, 0)
        };
        if (semiBold)
        {
            cell.FontWeight = FontWeight.SemiBold;
        }
        Grid.SetColumn(cell, column);
        cell.Bind(TextBlock.TextProperty, new Binding(textPath));
        cell.Bind(TextBlock.ForegroundProperty, foreground);
        return cell;
    }
}
