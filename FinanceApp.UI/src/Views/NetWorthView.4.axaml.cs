/*
 * Builds the net-worth screen: when the control joins the visual tree it asks its view model to
 * load, and BuildItemRow creates one list row entirely in code. The row's bindings resolve against
 * whatever item is its DataContext, reading Color, Name, TypeLabel and AmountDisplay. Colours come
 * from theme resources looked up dynamically, so rows restyle with the theme.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using FinanceApp.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace FinanceApp.UI.Views;

public partial class NetWorthView : UserControl
{
    public NetWorthView() => InitializeComponent();
    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // Loading runs on every attach, so detaching and re-attaching reloads; if DataContext is
        // not yet a NetWorthViewModel at that moment, nothing loads.
        if (DataContext is NetWorthViewModel vm) vm.LoadCommand.Execute(null);
    }

    private static Control BuildItemRow()
    {
        var row = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(14, 11, 14, 11)
        };
        // Dynamic resource bindings track resource changes at runtime instead of taking a one-time
        // value.
        row.Bind(Border.BackgroundProperty, new DynamicResourceExtension("CardBackground"));
        row.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderLight"));

        // Added to the row's own Styles, so the selector also reaches the inner colorBar Border,
        // but colorBar's local binding outranks style setters and keeps its colour.
        var hover = new Style(x => x.OfType<Border>().Class(":pointerover"));
        hover.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("TableHoverBg")));
        row.Styles.Add(hover);

        // A 6-pixel column fits the 4-pixel bar, and Auto keeps the amount at full width while the
        // star column shrinks and trims the name.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("6,*,Auto") };
        row.Child = grid;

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
