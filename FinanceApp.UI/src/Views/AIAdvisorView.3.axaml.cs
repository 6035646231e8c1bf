/*
 * Builds, in code, one row of a holdings table: a symbol badge, a name with a quantity and live
 * price line, a current value, and a gain or loss with its percentage. All text comes from
 * bindings on the row's inherited DataContext, and most colours come from theme resources looked
 * up by key, so the row follows theme changes. The row's background switches to a hover brush
 * while the pointer is over it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace FinanceApp.UI.Views
{
    public partial class AIAdvisorView : UserControl
    {
        public AIAdvisorView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The returned row holds no data of its own; the bound properties resolve against whatever
        /// DataContext the row inherits once it is placed in the tree.
        /// </summary>
        private static Control BuildHoldingRow()
        {
            var font = new FontFamily("Segoe UI");

            var row = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(14, 11, 14, 11)
            };
            // The background is bound at Style priority rather than as a local value, because a
            // local value would always outrank the :pointerover setter below and the hover brush
            // would never show.
            row.Bind(Border.BackgroundProperty, row.GetResourceObservable("CardBackground"), BindingPriority.Style);
            row.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderLight"));
            // This style lives in the row's own Styles, so it also matches the symbol badge
            // Border; the badge keeps its colour because its locally set Background outranks any
            // style setter.
            row.Styles.Add(new Style(x => x.OfType<Border>().Class(":pointerover"))
            {
                Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("TableHoverBg")) }
            });

            // White text on a fixed dark badge uses literal brushes, not theme keys, so the badge
            // looks the same in every theme.
            var symbolText = new TextBlock
            {
                FontSize = 10,
                FontWeight = FontWeight.Bold,
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                TextAlignment = TextAlignment.Center,
                FontFamily = font
            };
            symbolText.Bind(TextBlock.TextProperty, new Binding("Symbol"));

            // A fixed width of 46 inside the 52-pixel first column keeps every badge the same size
            // regardless of symbol length, leaving 6 pixels of gap before the info column's own
            // 10-pixel margin.
            var symbolBadge = new Border
            {
                Background = new ImmutableSolidColorBrush(0xFF1C3A5F),
                Padding = new Thickness(0, 5, 0, 5),
                CornerRadius = new CornerRadius(4),
                Width = 46,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Child = symbolText
            };
            Grid.SetColumn(symbolBadge, 0);

            var nameText = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                FontFamily = font
            };
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            nameText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryText"));

            var quantityText = new TextBlock
            {
                FontSize = 10,
                FontFamily = font
            };
            quantityText.Bind(TextBlock.TextProperty, new Binding("Quantity"));
            quantityText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedText"));

            var separatorText = new TextBlock
            {
                Text = "·",
                FontSize = 10,
                FontFamily = font
            };
            separatorText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedText"));

            var livePriceText = new TextBlock
            {
                FontSize = 10,
                Foreground = new ImmutableSolidColorBrush(0xFF1E6EC8),
                FontFamily = font,
                FontWeight = FontWeight.SemiBold
            };
            livePriceText.Bind(TextBlock.TextProperty, new Binding("LivePriceLabel"));

            // Renders the secondary line as quantity, a dot, then the live price label, with 5
            // pixels between each.
            var detailsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5,
                Children = { quantityText, separatorText, livePriceText }
            };

            var infoPanel = new StackPanel
            {
                Margin = new Thickness(10, 0, 0, 0),
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { nameText, detailsPanel }
            };
            Grid.SetColumn(infoPanel, 1);

            var valueText = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = font
            };
            valueText.Bind(TextBlock.TextProperty, new Binding("CurrentValue"));
            valueText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryText"));
            Grid.SetColumn(valueText, 2);

            var gainLossText = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeight.Bold,
                TextAlignment = TextAlignment.Right,
                FontFamily = font
            };
            gainLossText.Bind(TextBlock.TextProperty, new Binding("GainLoss"));
            // Both gain and loss texts bind to the same GainLossColor property, so the amount and
            // the percentage always share one colour; the bound value must be usable as a
            // Foreground brush.
            gainLossText.Bind(TextBlock.ForegroundProperty, new Binding("GainLossColor"));

            var gainLossPctText = new TextBlock
            {
                FontSize = 10,
                TextAlignment = TextAlignment.Right,
                FontFamily = font
            };
            gainLossPctText.Bind(TextBlock.TextProperty, new Binding("GainLossPct"));
            gainLossPctText.Bind(TextBlock.ForegroundProperty, new Binding("GainLossColor"));

            var gainLossPanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 1,
                Children = { gainLossText, gainLossPctText }
            };
            Grid.SetColumn(gainLossPanel, 3);

            // Three columns have fixed widths and the name column takes the rest; for a 428-pixel
            // row, minus 28 pixels of horizontal padding, the name column gets 400 - 52 - 80 - 88
            // = 180 pixels.
            row.Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("52,*,80,88"),
                Children = { symbolBadge, infoPanel, valueText, gainLossPanel }
            };

            return row;
        }
    }
}
