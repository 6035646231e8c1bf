/*
 * Builds, in code rather than markup, the visual for one archived recurring entry. It is a row
 * with a bottom border, and its grid holds the name over the category, a frequency badge, a
 * right-aligned amount and a Restore button. Every text and the button's parameter bind to the
 * row's data context, so the control shows data only once that context is an item with
 * DisplayName, CategoryName, FrequencyLabel and AmountDisplay. Brushes come from dynamic
 * resources, so colours follow resource changes at runtime.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using FinanceApp.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace FinanceApp.UI.Views;

public partial class RecurringView : UserControl
{
    /// <summary>
    /// Static, with no shared state, and builds a fresh control tree on each call, so one call is
    /// needed per displayed row.
    /// </summary>
    private static Control BuildArchivedItem()
    {
        // Only the bottom edge has thickness, so stacked rows read as a list split by single
        // divider lines.
        var root = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(14, 10, 14, 10)
        };
        root.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderLight"));

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,120,80")
        };
        root.Child = grid;

        var info = new StackPanel
        {
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(info, 0);
        grid.Children.Add(info);

        var name = new TextBlock
        {
            FontSize = 12,
            FontFamily = new FontFamily("Segoe UI"),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        name.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedText"));
        info.Children.Add(name);

        var category = new TextBlock
        {
            FontSize = 10,
            FontFamily = new FontFamily("Segoe UI")
        };
        category.Bind(TextBlock.TextProperty, new Binding("CategoryName"));
        category.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("LabelText"));
        info.Children.Add(category);

        var frequencyBadge = new Border
        {
            Padding = new Thickness(6, 2, 6, 2),
            CornerRadius = new CornerRadius(4),
            Margin = new Thickness(8, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(frequencyBadge, 1);
        frequencyBadge.Bind(Border.BackgroundProperty, new DynamicResourceExtension("TableHeaderBg"));
        grid.Children.Add(frequencyBadge);

        var frequency = new TextBlock
        {
            FontSize = 10,
            FontFamily = new FontFamily("Segoe UI")
        };
        frequency.Bind(TextBlock.TextProperty, new Binding("FrequencyLabel"));
        frequency.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedText"));
        frequencyBadge.Child = frequency;

        var amount = new TextBlock
        {
            FontSize = 12,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily("Segoe UI")
        };
        Grid.SetColumn(amount, 2);
        amount.Bind(TextBlock.TextProperty, new Binding("AmountDisplay"));
        amount.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedText"));
        grid.Children.Add(amount);

        var restore = new Button
        {
            Content = "Restore",
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8, 4, 8, 4),
            FontSize = 10,
            FontFamily = new FontFamily("Segoe UI"),
            CornerRadius = new CornerRadius(3),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(restore, 3);
        // The command comes from the nearest UserControl ancestor's DataContext, because the row's
        // own context is the archived item. Without such an ancestor exposing RestoreCommand, the
        // button has no command.
        restore.Bind(Button.CommandProperty, new Binding("DataContext.RestoreCommand") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) } });
        // An empty Binding passes the row's whole data context, the archived item itself, as the
        // parameter, so the command knows which entry to restore.
        restore.Bind(Button.CommandParameterProperty, new Binding());
        restore.Bind(Button.BackgroundProperty, new DynamicResourceExtension("InfoBg"));
        restore.Bind(Button.BorderBrushProperty, new DynamicResourceExtension("BorderDefault"));
        restore.Bind(Button.ForegroundProperty, new DynamicResourceExtension("InfoText"));
        grid.Children.Add(restore);

        // The Border is returned rather than the grid, so each row keeps its divider and padding.
        return root;
    }
}
