/*
 * Builds in code the visual for one projection row: a card-like border holding a grid with a
 * label, a right-aligned balance and a status badge. Every text and state flag is bound by
 * property name (Label, LabelWeight, Balance, StatusText, IsCurrent, IsOnTrack) to the row's
 * DataContext. Those two flags toggle style classes that swap the row and badge colors. All
 * brushes come from dynamic resources, so they follow theme changes at runtime.
 */
namespace FinanceApp.UI.Views
{
    using global::Avalonia;
    using global::Avalonia.Controls;
    using global::Avalonia.Data;
    using global::Avalonia.Layout;
    using global::Avalonia.Markup.Xaml.MarkupExtensions;
    using global::Avalonia.Media;
    using global::Avalonia.Styling;

    /// <summary>
    /// PridavelntView
    /// </summary>
    public partial class PridavelntView : global::Avalonia.Controls.UserControl
    {
        /// <summary>
        /// Creates a fresh, unattached control tree on each call; nothing is shared between
        /// returned rows.
        /// </summary>
        private static Control BuildProjectionRow()
        {
            var row = new Border();
            // The "current" class is present only while IsCurrent is true; the second row style
            // below matches on it.
            row.BindClass("current", new Binding("IsCurrent"), null);
            row.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderLight"));
            row.BorderThickness = new Thickness(0, 0, 0, 1);
            row.Padding = new Thickness(14, 11, 14, 11);
            // In Avalonia, a later style in the same collection overrides an earlier matching one,
            // so this base background is added first and replaced by the current and hover styles.
            row.Styles.Add(new Style(x => x.OfType<Border>())
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, new DynamicResourceExtension("CardBackground")),
                },
            });
            row.Styles.Add(new Style(x => x.OfType<Border>().Class("current"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, new DynamicResourceExtension("TableAltBg")),
                },
            });
            // Added last, so while the pointer is over a current row, the hover background wins
            // over the current highlight.
            row.Styles.Add(new Style(x => x.OfType<Border>().Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, new DynamicResourceExtension("TableHoverBg")),
                },
            });

            var grid = new Grid();
            row.Child = grid;
            // Example: a 500px row minus 28px horizontal padding leaves 472px; if the badge plus
            // its 12px margin needs 100px, the remaining 372px splits 1:1.5 into 148.8px for the
            // label and 223.2px for the balance.
            grid.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(1.5, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
            };

            var label = new TextBlock();
            grid.Children.Add(label);
            Grid.SetColumn(label, 0);
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            label.FontSize = 12;
            // LabelWeight must produce a value that converts to FontWeight.
            label.Bind(TextBlock.FontWeightProperty, new Binding("LabelWeight"));
            label.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryText"));
            label.VerticalAlignment = VerticalAlignment.Center;
            label.FontFamily = new FontFamily("Segoe UI");

            var balance = new TextBlock();
            grid.Children.Add(balance);
            Grid.SetColumn(balance, 1);
            balance.Bind(TextBlock.TextProperty, new Binding("Balance"));
            balance.FontSize = 13;
            balance.FontWeight = FontWeight.Bold;
            balance.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryText"));
            // Right alignment inside the wide column lines balances up against the badge across
            // rows.
            balance.TextAlignment = TextAlignment.Right;
            balance.VerticalAlignment = VerticalAlignment.Center;
            balance.FontFamily = new FontFamily("Segoe UI");

            var badge = new Border();
            grid.Children.Add(badge);
            Grid.SetColumn(badge, 2);
            badge.Margin = new Thickness(12, 0, 0, 0);
            badge.VerticalAlignment = VerticalAlignment.Center;
            // Without the "ontrack" class the badge keeps the error colors from the base style.
            badge.BindClass("ontrack", new Binding("IsOnTrack"), null);
            badge.BorderThickness = new Thickness(1, 1, 1, 1);
            badge.Padding = new Thickness(8, 4, 8, 4);
            badge.CornerRadius = new CornerRadius(3, 3, 3, 3);
            badge.Styles.Add(new Style(x => x.OfType<Border>())
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, new DynamicResourceExtension("ErrorBg")),
                    new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("BorderDefault")),
                },
            });
            badge.Styles.Add(new Style(x => x.OfType<Border>().Class("ontrack"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SuccessBg")),
                    new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("BorderDefault")),
                },
            });
            // Child() matches only a TextBlock directly inside the badge, so the status text turns
            // red-themed or green-themed along with the badge background.
            badge.Styles.Add(new Style(x => x.OfType<Border>().Child().OfType<TextBlock>())
            {
                Setters =
                {
                    new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("ErrorText")),
                },
            });
            badge.Styles.Add(new Style(x => x.OfType<Border>().Class("ontrack").Child().OfType<TextBlock>())
            {
                Setters =
                {
                    new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("SuccessText")),
                },
            });

            var status = new TextBlock();
            // Status must stay the badge's direct child, or the Child() selectors above stop
            // matching it.
            badge.Child = status;
            status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            status.FontSize = 11;
            status.FontWeight = FontWeight.SemiBold;
            status.FontFamily = new FontFamily("Segoe UI");

            return row;
        }
    }
}
