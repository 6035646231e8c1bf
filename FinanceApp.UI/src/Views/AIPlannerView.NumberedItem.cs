/*
 * Builds, in code, the visual for one numbered row: a small round badge showing a number beside
 * wrapping text, with both values taken from bindings to Number and Text on the row's data
 * context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace FinanceApp.UI.Views
{
    public partial class AIPlannerView : UserControl
    {
        private static Control BuildNumberedItem()
        {
            // The 24-pixel first column holds the 18-pixel badge with 6 pixels to spare, and the
            // star column gives the text all remaining width so that wrapping works.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(24d, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1d, GridUnitType.Star))
                },
                Margin = new Thickness(0d, 0d, 0d, 8d)
            };

            var badge = new Border
            {
                Width = 18d,
                Height = 18d,
                CornerRadius = new CornerRadius(9d),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0d, 1d, 0d, 0d)
            };
            Grid.SetColumn(badge, 0);
            // Dynamic resource lookups follow theme changes at run time, unlike the fixed green
            // brush on the number below.
            badge.Bind(Border.BackgroundProperty, new DynamicResourceExtension("SuccessBg"));

            var number = new TextBlock
            {
                FontSize = 8d,
                FontWeight = FontWeight.Bold,
                Foreground = new ImmutableSolidColorBrush(0xFF1A7A3Cu),
                FontFamily = new FontFamily("Segoe UI"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Binding paths resolve against the inherited data context, so the row shows no number
            // or text until one is set.
            number.Bind(TextBlock.TextProperty, new Binding("Number"));
            badge.Child = number;
            grid.Children.Add(badge);

            var text = new TextBlock
            {
                FontSize = 11d,
                FontFamily = new FontFamily("Segoe UI"),
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetColumn(text, 1);
            text.Bind(TextBlock.TextProperty, new Binding("Text"));
            text.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryText"));
            grid.Children.Add(text);

            return grid;
        }
    }
}
