/*
 * Builds, in code, one row of an asset list. The row is a bordered four-column grid holding the
 * name and details, the gain or loss, the value and the Edit and delete buttons. Text and
 * visibility are bound to properties of the row's data context. Colours are looked up by theme
 * resource key, and both buttons send the row's own data context to commands found on the
 * enclosing UserControl.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;

namespace FinanceApp.UI.Views
{
    public partial class NetWorthView : UserControl
    {
        public NetWorthView()
        {
            // Loads the matching XAML markup into this instance. BuildAssetRow does not depend on
            // this and can be called without an instance.
            AvaloniaXamlLoader.Load(this);
        }

        /// <summary>
        /// Returns a new control tree on each call, with its root Border returned last. Its
        /// bindings have no source of their own, so it shows data only once it gets a data context,
        /// set directly or inherited from its parent.
        /// </summary>
        private static Control BuildAssetRow()
        {
            var font = new FontFamily("Segoe UI");

            var row = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(14, 10, 14, 10)
            };
            // Dynamic resource bindings look up the key through the control's resource and theme
            // scopes once it is attached. They update when that resource changes, so theme
            // switches recolour existing rows.
            row.Bind(Border.BackgroundProperty, new DynamicResourceExtension("CardBackground"));
            row.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderLight"));
            // While the pointer is over the row, its background switches from CardBackground to
            // TableHoverBg.
            row.Styles.Add(new Style(x => x.OfType<Border>().Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, new DynamicResourceExtension("TableHoverBg"))
                }
            });

            // The star column takes whatever width is left after the others. For example, on an
            // 800-pixel row the padding leaves 772, and if the gain/loss column needs 90 including
            // its margins, the name column gets 772 - 90 - 130 - 80 = 472.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                    new ColumnDefinition(new GridLength(130, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(80, GridUnitType.Pixel))
                }
            };
            row.Child = grid;

            // Name and details
            var infoPanel = new StackPanel
            {
                Spacing = 3,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Without an explicit column, a child defaults to column 0 and would overlap the name
            // panel.
            Grid.SetColumn(infoPanel, 0);
            grid.Children.Add(infoPanel);

            var name = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
                FontFamily = font
            };
            // A path with no source resolves against the TextBlock's inherited data context, which
            // is the item this row displays.
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            name.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryText"));
            infoPanel.Children.Add(name);

            var detailsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 14
            };
            infoPanel.Children.Add(detailsPanel);

            var cryptoQty = new TextBlock
            {
                FontSize = 10,
                FontFamily = font
            };
            cryptoQty.Bind(TextBlock.TextProperty, new Binding("CryptoQty"));
            cryptoQty.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedText"));
            // The quantity and live price are shown only when IsCrypto is true. Equity follows
            // HasEquity, and the updated time is always shown.
            cryptoQty.Bind(Visual.IsVisibleProperty, new Binding("IsCrypto"));
            detailsPanel.Children.Add(cryptoQty);

            var livePrice = new TextBlock
            {
                FontSize = 10,
                Foreground = Brush.Parse("#F7931A"),
                FontFamily = font
            };
            // StringFormat puts the bound value into the pattern, so a LivePrice that prints as
            // 123.45 appears as "@ 123.45".
            livePrice.Bind(TextBlock.TextProperty, new Binding("LivePrice") { StringFormat = "@ {0}" });
            livePrice.Bind(Visual.IsVisibleProperty, new Binding("IsCrypto"));
            detailsPanel.Children.Add(livePrice);

            var equity = new TextBlock
            {
                FontSize = 10,
                Foreground = Brush.Parse("#1A7A3C"),
                FontWeight = FontWeight.SemiBold,
                FontFamily = font
            };
            equity.Bind(TextBlock.TextProperty, new Binding("EquityDisplay"));
            equity.Bind(Visual.IsVisibleProperty, new Binding("HasEquity"));
            detailsPanel.Children.Add(equity);

            var updatedAt = new TextBlock
            {
                FontSize = 10,
                FontFamily = font
            };
            // Produces text such as "Updated " followed by the bound UpdatedAt value as formatted
            // for display.
            updatedAt.Bind(TextBlock.TextProperty, new Binding("UpdatedAt") { StringFormat = "Updated {0}" });
            updatedAt.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("LabelText"));
            detailsPanel.Children.Add(updatedAt);

            // Gain / loss
            var gainLossPanel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 12, 0),
                Spacing = 1
            };
            Grid.SetColumn(gainLossPanel, 1);
            grid.Children.Add(gainLossPanel);

            var gainLoss = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                FontFamily = font,
                TextAlignment = TextAlignment.Right
            };
            gainLoss.Bind(TextBlock.TextProperty, new Binding("GainLossDisplay"));
            // Unlike the other colours, this one comes from the data item rather than a theme key.
            // The bound value must be something Foreground accepts, such as a brush.
            gainLoss.Bind(TextBlock.ForegroundProperty, new Binding("GainLossColor"));
            gainLossPanel.Children.Add(gainLoss);

            var gainLossLabel = new TextBlock
            {
                Text = "gain/loss",
                FontSize = 9,
                FontFamily = font,
                TextAlignment = TextAlignment.Right
            };
            gainLossLabel.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("LabelText"));
            gainLossPanel.Children.Add(gainLossLabel);

            // Value
            var value = new TextBlock
            {
                FontSize = 15,
                FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = font,
                TextAlignment = TextAlignment.Right
            };
            // The value sits in the fixed 130-pixel column and is right-aligned, so amounts line
            // up across rows.
            Grid.SetColumn(value, 2);
            value.Bind(TextBlock.TextProperty, new Binding("ValueDisplay"));
            value.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryText"));
            grid.Children.Add(value);

            // Actions
            var actionsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            Grid.SetColumn(actionsPanel, 3);
            grid.Children.Add(actionsPanel);

            var editButton = new Button
            {
                Content = "Edit",
                BorderThickness = new Thickness(1),
                Padding = new Thickness(9, 4, 9, 4),
                FontSize = 11,
                FontFamily = font,
                CornerRadius = new CornerRadius(3)
            };
            // The row's data context is the asset item, so the command is read from the
            // DataContext of the nearest UserControl ancestor instead. This binding resolves only
            // after the row is placed inside such a control.
            editButton.Bind(Button.CommandProperty, new Binding("DataContext.EditAssetCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            });
            // An empty Binding targets the data context itself, so the command receives the whole
            // asset item of this row.
            editButton.Bind(Button.CommandParameterProperty, new Binding());
            editButton.Bind(Button.BackgroundProperty, new DynamicResourceExtension("InfoBg"));
            editButton.Bind(Button.ForegroundProperty, new DynamicResourceExtension("InfoText"));
            editButton.Bind(Button.BorderBrushProperty, new DynamicResourceExtension("BorderDefault"));
            actionsPanel.Children.Add(editButton);

            var deleteButton = new Button
            {
                Content = "✕",
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 4, 8, 4),
                FontSize = 11,
                CornerRadius = new CornerRadius(3)
            };
            // Works the same way as the Edit button's binding but targets DeleteAssetCommand. This
            // button sets no FontFamily, so its glyph uses the inherited font.
            deleteButton.Bind(Button.CommandProperty, new Binding("DataContext.DeleteAssetCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            });
            deleteButton.Bind(Button.CommandParameterProperty, new Binding());
            deleteButton.Bind(Button.BackgroundProperty, new DynamicResourceExtension("ErrorBg"));
            deleteButton.Bind(Button.ForegroundProperty, new DynamicResourceExtension("ErrorText"));
            deleteButton.Bind(Button.BorderBrushProperty, new DynamicResourceExtension("BorderDefault"));
            actionsPanel.Children.Add(deleteButton);

            // The Border is the root, so the caller puts the whole row in place through this
            // single control.
            return row;
        }
    }
}
