/*
 * Builds in code a bordered card for one net-worth section: a dark header strip holding a round
 * colored badge, a label and a total, above a list of item rows. All displayed values come from
 * bindings against the DataContext the card inherits. That object must therefore expose Color,
 * Icon, Label, TotalDisplay and Items, and each AssetRowItem in Items is rendered by
 * BuildAssetRow.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using FinanceApp.UI.ViewModels;

namespace FinanceApp.UI.Views;

public partial class NetWorthView : UserControl
{
    public NetWorthView()
    {
        // Loads the view's paired XAML markup into this control.
        InitializeComponent();
    }

    private static Control BuildSectionCard()
    {
        var card = new Border();
        // Dynamic resources are looked up again when theme resources change, so the card body
        // follows theme switches while the header's fixed hex colors do not.
        card.Bind(Border.BackgroundProperty, new DynamicResourceExtension("CardBackground"));
        card.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderDefault"));
        card.BorderThickness = new Thickness(1);
        card.CornerRadius = new CornerRadius(4);
        card.Margin = new Thickness(0, 0, 0, 8);

        var stack = new StackPanel();
        card.Child = stack;

        // Only the top corners are rounded, matching the card's 4-pixel radius so the header sits
        // flush inside the outer border.
        var header = new Border
        {
            Padding = new Thickness(14, 10, 14, 10),
            CornerRadius = new CornerRadius(4, 4, 0, 0),
            Background = new SolidColorBrush(Color.Parse("#1C3A5F")),
        };
        stack.Children.Add(header);

        // Badge and total take their natural widths and the label fills whatever width remains
        // between them.
        var headerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
        };
        header.Child = headerGrid;

        // A 28 by 28 size with corner radius 14 makes the badge a circle.
        var iconBadge = new Border
        {
            Width = 28,
            Height = 28,
            CornerRadius = new CornerRadius(14),
        };
        Grid.SetColumn(iconBadge, 0);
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

        var rows = new ItemsControl();
        rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Items"));
        // The template ignores both of its arguments; each row binds against the item that the
        // ItemsControl sets as that row's DataContext.
        rows.ItemTemplate = new FuncDataTemplate<AssetRowItem>((_, _) => BuildAssetRow());
        stack.Children.Add(rows);

        return card;
    }
}
