/*
 * Builds one breakdown row as a four-column grid whose text, bar colour and bar width all come
 * from bindings to Category, Amount, Pct, BarColor and BarWidth on the row's inherited
 * DataContext. Text and track colours instead follow the PrimaryText, LabelText and TableHeaderBg
 * resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace FinanceApp.UI.Views;

public partial class AIAdvisorView : UserControl
{
    /// <summary>
    /// Builds one spending-breakdown row: category name, proportional bar,
    /// amount and percentage share.
    /// </summary>
    private static Control BuildCategoryRow()
    {
        // Name and the two number columns have fixed widths of 120, 65 and 44, so the star column
        // gives the bar whatever width is left.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("120,*,65,44"),
            Margin = new Thickness(0, 5, 0, 5)
        };

        var categoryText = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily("Segoe UI"),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(categoryText, 0);
        // No source is given, so the path resolves against the DataContext the row inherits when
        // it is placed.
        categoryText[!TextBlock.TextProperty] = new Binding("Category");
        // The resource observable pushes a new brush whenever the PrimaryText resource changes, so
        // the colour is not fixed when the row is built.
        categoryText.Bind(TextBlock.ForegroundProperty, categoryText.GetResourceObservable("PrimaryText"));
        row.Children.Add(categoryText);

        var barHost = new Border
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 6, 0)
        };
        Grid.SetColumn(barHost, 1);

        var barGrid = new Grid();

        // Track and bar share one grid cell; the track stretches full width and the later-added
        // bar draws on top of it.
        var track = new Border
        {
            Height = 10,
            CornerRadius = new CornerRadius(5),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        track.Bind(Border.BackgroundProperty, track.GetResourceObservable("TableHeaderBg"));
        barGrid.Children.Add(track);

        var bar = new Border
        {
            Height = 10,
            CornerRadius = new CornerRadius(5),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        bar[!Border.BackgroundProperty] = new Binding("BarColor");
        // BarWidth is used directly as a width with no scaling here, so the data item must supply
        // it already sized.
        bar[!Layoutable.WidthProperty] = new Binding("BarWidth");
        barGrid.Children.Add(bar);

        barHost.Child = barGrid;
        row.Children.Add(barHost);

        var amountText = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily("Segoe UI")
        };
        Grid.SetColumn(amountText, 2);
        amountText[!TextBlock.TextProperty] = new Binding("Amount");
        amountText.Bind(TextBlock.ForegroundProperty, amountText.GetResourceObservable("PrimaryText"));
        row.Children.Add(amountText);

        var pctText = new TextBlock
        {
            FontSize = 11,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily("Segoe UI")
        };
        Grid.SetColumn(pctText, 3);
        pctText[!TextBlock.TextProperty] = new Binding("Pct");
        pctText.Bind(TextBlock.ForegroundProperty, pctText.GetResourceObservable("LabelText"));
        row.Children.Add(pctText);

        return row;
    }
}
