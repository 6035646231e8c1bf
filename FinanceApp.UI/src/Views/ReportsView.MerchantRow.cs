/*
 * Builds the control for one merchant line of the reports view: a border holding a four-column
 * grid with the name, a bar stacked over the total, the count and the average. Colours taken from
 * dynamic resources follow resource changes, while the bar and total use fixed brushes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace FinanceApp.UI.Views;

public partial class ReportsView : UserControl
{
    /// <summary>
    /// Each call creates a new, independent control tree with no shared state, so it can be called
    /// once per item.
    /// </summary>
    private static Control BuildMerchantRow()
    {
        // Builds one merchant row; every text and the bar bind to the row's DataContext by path
        // (Name, BarWidth, Total, Count, Avg), so the item must expose those members.
        var row = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(14, 10, 14, 10)
        };
        // Binding at Style priority rather than as a local value lets the hover setter below
        // replace the background.
        row.Bind(Border.BackgroundProperty, row.GetResourceObservable("CardBackground"), BindingPriority.Style);
        // Only the bottom edge has thickness, so stacked rows are separated by a single line.
        row.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderLight"));
        // The style lives in the row's own Styles and matches Border in pointer-over state. It
        // outranks the row's style-priority background; the bar keeps its own local brush.
        row.Styles.Add(new Style(x => x.OfType<Border>().Class(":pointerover"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("TableHoverBg"))
            }
        });

        // The name column takes what is left after 230 fixed pixels; a 400-pixel row minus 28 of
        // padding leaves 142 for the name.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,120,50,60")
        };
        row.Child = grid;

        // Ellipsis trimming keeps a long name inside its star column instead of spilling into the
        // bar column.
        var nameText = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily("Segoe UI"),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(nameText, 0);
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        nameText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryText"));
        grid.Children.Add(nameText);

        // Clipping cuts off a BarWidth wider than the 112 pixels left after the margin, so the bar
        // cannot overlap the count column.
        var barPanel = new StackPanel
        {
            Margin = new Thickness(8, 0, 0, 0),
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
            ClipToBounds = true
        };
        Grid.SetColumn(barPanel, 1);
        grid.Children.Add(barPanel);

        // Left alignment makes the bound Width show as a length growing from the left edge.
        var bar = new Border
        {
            Height = 6,
            Background = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFF5C6C2)),
            CornerRadius = new CornerRadius(3),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // BarWidth is used directly as pixels; no scaling happens here.
        bar.Bind(Layoutable.WidthProperty, new Binding("BarWidth"));
        barPanel.Children.Add(bar);

        var totalText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFC0392B)),
            FontFamily = new FontFamily("Segoe UI")
        };
        // No column is set because the total sits inside the bar panel, under the bar.
        totalText.Bind(TextBlock.TextProperty, new Binding("Total"));
        barPanel.Children.Add(totalText);

        var countText = new TextBlock
        {
            FontSize = 12,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily("Segoe UI")
        };
        Grid.SetColumn(countText, 2);
        countText.Bind(TextBlock.TextProperty, new Binding("Count"));
        countText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedText"));
        grid.Children.Add(countText);

        var avgText = new TextBlock
        {
            FontSize = 11,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily("Segoe UI")
        };
        Grid.SetColumn(avgText, 3);
        avgText.Bind(TextBlock.TextProperty, new Binding("Avg"));
        avgText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("LabelText"));
        grid.Children.Add(avgText);

        // The bindings resolve once the row receives a DataContext.
        return row;
    }
}
