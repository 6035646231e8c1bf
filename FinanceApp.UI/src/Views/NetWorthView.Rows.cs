/*
 * Builds in code the visual trees for the net-worth page's lists, and starts the page's load. Each
 * builder returns a new control that is not yet in a tree, and its bindings name properties of
 * whatever item becomes its DataContext, so the trees keep no state of their own. The asset group
 * card nests an ItemsControl whose item template calls the asset row builder, which gives one card
 * per group with one row per asset inside it. Theme colors come through dynamic resources, which
 * resolve once the control is in a tree and follow later resource changes, while a few accent
 * colors are fixed hex values.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using FinanceApp.UI.ViewModels;

namespace FinanceApp.UI.Views;

/// <summary>
/// The pieces NetWorthView.axaml.cs calls but does not hold: the asset group card (from
/// NetWorthView.2, with NetWorthView.3's asset row as its item template), the liability row (from
/// NetWorthView.4) and the load when the page is shown (NetWorthView.4).
/// </summary>
public partial class NetWorthView
{
    /// <summary>
    /// Runs on every attach, not only the first, so a view that is removed and added again loads
    /// once more. The DataContext must already be a NetWorthViewModel at this point; a view model
    /// set after attaching does not start a load from here.
    /// </summary>
    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        if (DataContext is NetWorthViewModel vm) vm.LoadCommand.Execute(null);
    }

    /// <summary>
    /// The card's DataContext is the group item, and its Color, Icon, Label, TotalDisplay and Items
    /// are looked up by name when bound, so a renamed property leaves the matching part blank
    /// instead of failing the build.
    /// </summary>
    private static Control BuildAssetGroupTemplate()
    {
        var card = new Border();
        // Bound as dynamic resources, so a theme change that replaces CardBackground or
        // BorderDefault repaints cards that are already shown.
        card.Bind(Border.BackgroundProperty, new DynamicResourceExtension("CardBackground"));
        card.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderDefault"));
        card.BorderThickness = new Thickness(1);
        card.CornerRadius = new CornerRadius(4);
        card.Margin = new Thickness(0, 0, 0, 8);

        var stack = new StackPanel();
        card.Child = stack;

        // The header color is a fixed brush, the same in every theme. Only its top corners are
        // rounded, to match the card's corners above it, and its bottom meets the rows square.
        var header = new Border
        {
            Padding = new Thickness(14, 10, 14, 10),
            CornerRadius = new CornerRadius(4, 4, 0, 0),
            Background = new SolidColorBrush(Color.Parse("#1C3A5F")),
        };
        stack.Children.Add(header);

        // The badge and the total take only the width they need and the label gets the rest, so
        // the total stays pressed against the right edge.
        var headerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
        };
        header.Child = headerGrid;

        // A 28 by 28 box with a corner radius of 14, half its side, draws as a circle.
        var iconBadge = new Border
        {
            Width = 28,
            Height = 28,
            CornerRadius = new CornerRadius(14),
        };
        Grid.SetColumn(iconBadge, 0);
        // The group's Color fills the badge. The 0.9 opacity also dims the icon text inside it,
        // since opacity applies to a control's children.
        iconBadge.Bind(Border.BackgroundProperty, new Binding("Color"));
        iconBadge.Margin = new Thickness(0, 0, 10, 0);
        iconBadge.Opacity = 0.9;
        headerGrid.Children.Add(iconBadge);

        var iconText = new TextBlock();
        iconText.Bind(TextBlock.TextProperty, new Binding("Icon"));
        iconText.FontSize = 11;
        iconText.Foreground = Brushes.White;
        iconText.FontWeight = FontWeight.Bold;
        iconText.FontFamily = new FontFamily("Segoe UI");
        iconText.HorizontalAlignment = HorizontalAlignment.Center;
        iconText.VerticalAlignment = VerticalAlignment.Center;
        iconBadge.Child = iconText;

        var labelText = new TextBlock();
        Grid.SetColumn(labelText, 1);
        labelText.Bind(TextBlock.TextProperty, new Binding("Label"));
        labelText.FontSize = 12;
        labelText.FontWeight = FontWeight.Bold;
        labelText.Foreground = Brushes.White;
        labelText.FontFamily = new FontFamily("Segoe UI");
        labelText.VerticalAlignment = VerticalAlignment.Center;
        headerGrid.Children.Add(labelText);

        var totalText = new TextBlock();
        Grid.SetColumn(totalText, 2);
        totalText.Bind(TextBlock.TextProperty, new Binding("TotalDisplay"));
        totalText.FontSize = 14;
        totalText.FontWeight = FontWeight.Bold;
        totalText.Foreground = new SolidColorBrush(Color.Parse("#7BE8A8"));
        totalText.FontFamily = new FontFamily("Segoe UI");
        totalText.VerticalAlignment = VerticalAlignment.Center;
        headerGrid.Children.Add(totalText);

        // Makes one row for each entry of the group's Items. The template ignores its arguments
        // and calls BuildAssetRow each time. As a FuncDataTemplate<AssetRowItem> it matches only
        // items of that type, so it builds nothing for an entry of any other type.
        var rows = new ItemsControl();
        rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Items"));
        rows.ItemTemplate = new FuncDataTemplate<AssetRowItem>((_, _) => BuildAssetRow());
        stack.Children.Add(rows);

        return card;
    }

    /// <summary>
    /// The row's DataContext is one AssetRowItem; only the Edit and Delete commands come from
    /// outside it.
    /// </summary>
    private static Control BuildAssetRow()
    {
        var font = new FontFamily("Segoe UI");

        var row = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(14, 10, 14, 10)
        };
        // The background is held at Style priority rather than as a local value. A local value
        // would outrank the :pointerover setter below, and the row would never show its hover
        // color.
        row.Bind(Border.BackgroundProperty, row.GetResourceObservable("CardBackground"), BindingPriority.Style);
        row.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderLight"));
        // Added to the row's own Styles, so each row carries its hover rule with it and changes to
        // TableHoverBg on its own.
        row.Styles.Add(new Style(x => x.OfType<Border>().Class(":pointerover"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("TableHoverBg"))
            }
        });

        // Each row is its own Grid. The fixed 130 and 80 pixel columns are therefore what keep
        // values and buttons lined up from row to row and card to card. The name column takes
        // whatever width is left after the gain/loss column sizes to its text.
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
        Grid.SetColumn(infoPanel, 0);
        grid.Children.Add(infoPanel);

        var name = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            FontFamily = font
        };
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
        // Quantity and live price show only for crypto items and equity only when HasEquity is
        // true, while the update time always shows; hidden items take no space in the row.
        cryptoQty.Bind(Visual.IsVisibleProperty, new Binding("IsCrypto"));
        detailsPanel.Children.Add(cryptoQty);

        // A fixed orange, not a theme resource, so it is the same in every theme.
        var livePrice = new TextBlock
        {
            FontSize = 10,
            Foreground = Brush.Parse("#F7931A"),
            FontFamily = font
        };
        // The format wraps the bound text, so a LivePrice of "42,000" reads "@ 42,000".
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
        // Column 1 sizes to this panel, so its 12-pixel side margins keep the gain/loss text apart
        // from the name and the value.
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
        // The color comes from the item, so the choice between a gain color and a loss color is
        // made there, not in this template.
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
        // Right-aligned inside its fixed 130-pixel column, so amounts line up along their right
        // edges across rows.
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
        // The row's DataContext is the asset, not the view model. The binding therefore walks up
        // to the nearest UserControl ancestor and reads the command from that control's
        // DataContext. The lookup only resolves once the row is inside such a control.
        editButton.Bind(Button.CommandProperty, new Binding("DataContext.EditAssetCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        // A binding with no path yields the DataContext itself, so the command receives this row's
        // AssetRowItem.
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
        // Delete uses the same lookup as Edit, and its parameter below is again the row's item.
        deleteButton.Bind(Button.CommandProperty, new Binding("DataContext.DeleteAssetCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        deleteButton.Bind(Button.CommandParameterProperty, new Binding());
        deleteButton.Bind(Button.BackgroundProperty, new DynamicResourceExtension("ErrorBg"));
        deleteButton.Bind(Button.ForegroundProperty, new DynamicResourceExtension("ErrorText"));
        deleteButton.Bind(Button.BorderBrushProperty, new DynamicResourceExtension("BorderDefault"));
        actionsPanel.Children.Add(deleteButton);

        return row;
    }

    /// <summary>
    /// Built like the asset row, with its background at Style priority so that the hover style can
    /// override it. Its DataContext is a liability item, read through Color, Name, TypeLabel and
    /// AmountDisplay.
    /// </summary>
    private static Control BuildLiabilityRowTemplate()
    {
        var row = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(14, 11, 14, 11)
        };
        row.Bind(Border.BackgroundProperty, row.GetResourceObservable("CardBackground"), BindingPriority.Style);
        row.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderLight"));

        var hover = new Style(x => x.OfType<Border>().Class(":pointerover"));
        hover.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("TableHoverBg")));
        row.Styles.Add(hover);

        // Six pixels hold the 4-pixel color bar, the name column takes the rest, and the amount
        // sizes to its text. The name's ellipsis trimming lets a long name shorten rather than
        // crowd the amount.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("6,*,Auto") };
        row.Child = grid;

        // No height is set, so the bar stretches to the row's height, less 2 pixels at the top and
        // bottom.
        var colorBar = new Border
        {
            Width = 4,
            CornerRadius = new CornerRadius(2),
            Margin = new Thickness(0, 2, 0, 2)
        };
        Grid.SetColumn(colorBar, 0);
        colorBar.Bind(Border.BackgroundProperty, new Binding("Color"));
        grid.Children.Add(colorBar);

        var details = new StackPanel
        {
            Margin = new Thickness(10, 0, 0, 0),
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(details, 1);
        grid.Children.Add(details);

        var name = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            FontFamily = new FontFamily("Segoe UI"),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryText"));
        details.Children.Add(name);

        var typeLabel = new TextBlock
        {
            FontSize = 10,
            FontFamily = new FontFamily("Segoe UI")
        };
        typeLabel.Bind(TextBlock.TextProperty, new Binding("TypeLabel"));
        typeLabel.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedText"));
        details.Children.Add(typeLabel);

        // A fixed red brush, the same for every liability and every theme.
        var amount = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.Bold,
            Foreground = Brush.Parse("#C0392B"),
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily("Segoe UI")
        };
        Grid.SetColumn(amount, 2);
        amount.Bind(TextBlock.TextProperty, new Binding("AmountDisplay"));
        grid.Children.Add(amount);

        return row;
    }
}
