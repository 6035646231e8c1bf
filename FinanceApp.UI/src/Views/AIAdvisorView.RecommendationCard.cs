/*
 * Builds one card control whose text and colours come from bindings to properties on whatever
 * object is its data context, with theme colours taken from named resources through BindResource.
 * A four-column header row (symbol badge, action badge, outlook text, target panel) sits above a
 * wrapped reasoning box, and both are stacked inside a bordered card. Every call returns a new,
 * independent control tree, so one card can be built for each item shown.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace FinanceApp.UI.Views;

public partial class AIAdvisorView : UserControl
{
    private static Control BuildRecommendationCard()
    {
        var symbolText = new TextBlock
        {
            FontSize = 10.0,
            FontWeight = FontWeight.Bold,
            Foreground = new ImmutableSolidColorBrush(Colors.White),
            FontFamily = new FontFamily("Segoe UI")
        };
        // Bindings with only a path and no source resolve against the DataContext the card
        // inherits, so the text stays empty until a context with a Symbol property is set.
        symbolText.Bind(TextBlock.TextProperty, new Binding("Symbol"));

        var symbolBadge = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFF1C3A5F),
            Padding = new Thickness(7.0, 4.0, 7.0, 4.0),
            CornerRadius = new CornerRadius(3.0),
            Margin = new Thickness(0.0, 0.0, 8.0, 0.0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = symbolText
        };
        // Column indexes must match the four definitions in headerGrid; a child without a column
        // setting falls into column 0.
        Grid.SetColumn(symbolBadge, 0);

        var actionText = new TextBlock
        {
            FontSize = 10.0,
            FontWeight = FontWeight.Bold,
            FontFamily = new FontFamily("Segoe UI")
        };
        actionText.Bind(TextBlock.TextProperty, new Binding("Action"));
        // Unlike the symbol badge's fixed colours, both the text colour and the badge fill come
        // from the bound item, so the view model must supply brush-compatible ActionColor and
        // ActionBg values.
        actionText.Bind(TextBlock.ForegroundProperty, new Binding("ActionColor"));

        var actionBadge = new Border
        {
            Padding = new Thickness(8.0, 4.0, 8.0, 4.0),
            CornerRadius = new CornerRadius(3.0),
            Margin = new Thickness(0.0, 0.0, 8.0, 0.0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = actionText
        };
        Grid.SetColumn(actionBadge, 1);
        actionBadge.Bind(Border.BackgroundProperty, new Binding("ActionBg"));

        var outlookText = new TextBlock
        {
            FontSize = 12.0,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily("Segoe UI")
        };
        // Column 2 is the star column, so the outlook text takes whatever width the three Auto
        // columns leave: in a 400-wide header with 50, 60 and 80 used, it gets 210.
        Grid.SetColumn(outlookText, 2);
        outlookText.Bind(TextBlock.TextProperty, new Binding("Outlook"));
        outlookText.Bind(TextBlock.ForegroundProperty, new Binding("OutlookColor"));

        var targetRangeText = new TextBlock
        {
            FontSize = 11.0,
            FontWeight = FontWeight.Bold,
            TextAlignment = TextAlignment.Right,
            FontFamily = new FontFamily("Segoe UI")
        };
        targetRangeText.Bind(TextBlock.TextProperty, new Binding("TargetRange"));
        // Theme-dependent colours are bound to resources rather than set once, so they follow
        // resource changes after the card is created.
        BindResource(targetRangeText, TextBlock.ForegroundProperty, "PrimaryText");

        var timeframeText = new TextBlock
        {
            FontSize = 9.0,
            TextAlignment = TextAlignment.Right,
            FontFamily = new FontFamily("Segoe UI")
        };
        timeframeText.Bind(TextBlock.TextProperty, new Binding("Timeframe"));
        BindResource(timeframeText, TextBlock.ForegroundProperty, "LabelText");

        var targetPanel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 1.0
        };
        Grid.SetColumn(targetPanel, 3);
        targetPanel.Children.Add(targetRangeText);
        targetPanel.Children.Add(timeframeText);

        // The star column between the badges and targetPanel pushes targetPanel against the right
        // edge, which is why its texts use right alignment.
        var headerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto")
        };
        headerGrid.Children.Add(symbolBadge);
        headerGrid.Children.Add(actionBadge);
        headerGrid.Children.Add(outlookText);
        headerGrid.Children.Add(targetPanel);

        var reasoningText = new TextBlock
        {
            FontSize = 11.0,
            FontFamily = new FontFamily("Segoe UI"),
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 16.0
        };
        reasoningText.Bind(TextBlock.TextProperty, new Binding("Reasoning"));
        BindResource(reasoningText, TextBlock.ForegroundProperty, "SecondaryText");

        var reasoningBox = new Border
        {
            Padding = new Thickness(9.0, 6.0, 9.0, 6.0),
            CornerRadius = new CornerRadius(3.0),
            Child = reasoningText
        };
        BindResource(reasoningBox, Border.BackgroundProperty, "TableHeaderBg");

        var content = new StackPanel
        {
            Spacing = 7.0
        };
        content.Children.Add(headerGrid);
        content.Children.Add(reasoningBox);

        // The bottom margin spaces cards apart when several are stacked vertically.
        var card = new Border
        {
            BorderThickness = new Thickness(1.0),
            CornerRadius = new CornerRadius(4.0),
            Margin = new Thickness(0.0, 0.0, 0.0, 8.0),
            Padding = new Thickness(12.0, 10.0, 12.0, 10.0),
            Child = content
        };
        BindResource(card, Border.BackgroundProperty, "CardBackground");
        BindResource(card, Border.BorderBrushProperty, "BorderLight");

        return card;
    }

    /// <summary>
    /// Binds the property to an observable of the resource named by key, found by lookup from the
    /// control, so the value updates when that resource changes instead of being read once.
    /// </summary>
    private static void BindResource(Control control, AvaloniaProperty property, string key)
    {
        control.Bind(property, control.GetResourceObservable(key));
    }
}
