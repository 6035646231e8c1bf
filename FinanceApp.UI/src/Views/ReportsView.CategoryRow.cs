/*
 * Builds one row of the category breakdown in code rather than markup: a bordered six-column grid
 * holding a rank badge, name and transaction count, a share bar, a total, a monthly average and a
 * percentage. Every value comes from a binding with no explicit source, so it resolves against
 * whatever DataContext the returned row inherits. Theme colours come from dynamic resources, so
 * they follow theme changes. Style classes toggle with boolean properties.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using FinanceApp.UI.ViewModels;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace FinanceApp.UI.Views;

public partial class ReportsView : UserControl
{
    /// <summary>
    /// Each call creates a new control tree with no shared state, so the method can be called once
    /// per row.
    /// </summary>
    private static Control BuildCategoryRow()
    {
        var row = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(14, 10, 14, 10)
        };
        row.Classes.Add("catrow");
        // Each class is present only while its bound property is true, so styles that target these
        // classes can highlight the row.
        row.BindClass("hotlight", new Binding("IsHotlight"), null);
        row.BindClass("warnlight", new Binding("IsWarnlight"), null);
        // The brush is looked up from resources by key and re-read if the resource changes, unlike
        // a value set once.
        row.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderLight"));

        // The five fixed columns use 360 pixels and the star column for the bar takes the rest: a
        // 500-pixel row minus 28 of horizontal padding leaves 472, so the bar column gets 112.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("30,130,*,70,70,60")
        };
        row.Child = grid;

        // Rank badge
        var badge = new Border
        {
            Width = 22,
            Height = 22,
            CornerRadius = new CornerRadius(11),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(badge, 0);
        badge.Classes.Add("rankbadge");
        // Separate rank classes let the first two ranks be styled apart from the plain badge.
        badge.BindClass("rank1", new Binding("IsRank1"), null);
        badge.BindClass("rank2", new Binding("IsRank2"), null);

        var rankText = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily("Segoe UI")
        };
        rankText.Bind(TextBlock.TextProperty, new Binding("Rank"));
        badge.Child = rankText;
        grid.Children.Add(badge);

        // Name and transaction count
        var nameStack = new StackPanel
        {
            Margin = new Thickness(6, 0, 0, 0),
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(nameStack, 1);

        // A MaxWidth of 122 fits the 130-pixel column after the 6-pixel left margin on the stack,
        // so long names end in an ellipsis instead of spilling into the bar column.
        var nameText = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            FontFamily = new FontFamily("Segoe UI"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 122
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        nameText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryText"));
        nameStack.Children.Add(nameText);

        var countText = new TextBlock
        {
            FontSize = 9,
            FontFamily = new FontFamily("Segoe UI")
        };
        // The format wraps the number, so a Count of 12 shows as "12 transactions".
        countText.Bind(TextBlock.TextProperty, new Binding("Count") { StringFormat = "{0} transactions" });
        countText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("LabelText"));
        nameStack.Children.Add(countText);
        grid.Children.Add(nameStack);

        // Share bar
        var barHost = new Border
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 6, 0)
        };
        Grid.SetColumn(barHost, 2);

        // Both borders sit in the single cell of this inner grid, so the fill, added later, draws
        // on top of the track.
        var barGrid = new Grid();
        barHost.Child = barGrid;

        var track = new Border
        {
            Height = 8,
            CornerRadius = new CornerRadius(4)
        };
        track.Bind(Border.BackgroundProperty, new DynamicResourceExtension("TableHeaderBg"));
        barGrid.Children.Add(track);

        var fill = new Border
        {
            Height = 8,
            CornerRadius = new CornerRadius(4),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        fill.Bind(Border.BackgroundProperty, new Binding("BarColor"));
        // The fill is left-aligned and takes its width directly from BarWidth in pixels, so it
        // grows from the left edge of the track.
        fill.Bind(Layoutable.WidthProperty, new Binding("BarWidth"));
        barGrid.Children.Add(fill);
        grid.Children.Add(barHost);

        // Total
        var totalText = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily("Segoe UI")
        };
        Grid.SetColumn(totalText, 3);
        totalText.Bind(TextBlock.TextProperty, new Binding("Total"));
        totalText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryText"));
        grid.Children.Add(totalText);

        // Monthly average
        var avgText = new TextBlock
        {
            FontSize = 11,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily("Segoe UI")
        };
        Grid.SetColumn(avgText, 4);
        avgText.Bind(TextBlock.TextProperty, new Binding("MonthlyAvg"));
        avgText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedText"));
        grid.Children.Add(avgText);

        // Percentage
        var pctText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily("Segoe UI")
        };
        Grid.SetColumn(pctText, 5);
        pctText.Bind(TextBlock.TextProperty, new Binding("Pct"));
        // The percentage reuses the bar's brush, so its colour matches the bar in the same row.
        pctText.Bind(TextBlock.ForegroundProperty, new Binding("BarColor"));
        grid.Children.Add(pctText);

        return row;
    }
}
