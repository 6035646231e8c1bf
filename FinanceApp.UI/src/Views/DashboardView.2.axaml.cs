/*
 * Defines, in code, three static templates shared by every DashboardView: a one-row panel for the
 * insight cards, a data template for each card, and a data template for each category row. Each
 * data template builds a new control tree per item and binds by property name against the item's
 * DataContext, so items must expose Icon, TintColor, Heading, Body, or Color, Name, AmountDisplay.
 * Theme brushes are looked up as dynamic resources. The constructor only loads the markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace FinanceApp.UI.Views;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
    }

    // Single-row panel whose column count follows the view model's InsightColumns.
    private static readonly ITemplate<Panel?> InsightsPanelTemplate = new FuncTemplate<Panel?>(() =>
    {
        var grid = new UniformGrid();
        grid.Bind(UniformGrid.ColumnsProperty, new Binding("InsightColumns"));
        // Fixing one row makes the column count alone decide the layout; with InsightColumns at 3,
        // each card gets a third of the width.
        grid.Rows = 1;
        return grid;
    });

    // Card with an icon, a heading and wrapped body text.
    private static readonly IDataTemplate InsightCardTemplate = new FuncDataTemplate<object>((_, _) =>
    {
        var card = new Border
        {
            Margin = new Thickness(4, 0, 4, 0),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(14, 12, 14, 12)
        };
        // A dynamic resource binding re-reads the brush whenever the resource under that key is
        // replaced, so cards follow theme changes without being rebuilt.
        card.Bind(Border.BackgroundProperty, new DynamicResourceExtension("CardBackground"));
        card.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderDefault"));

        // The icon column sizes to its glyph, a fixed 10-pixel gap follows, and the star column
        // gives the text a bounded width, which the body's wrapping needs.
        var grid = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("Auto,10,*") };
        card.Child = grid;

        var icon = new TextBlock
        {
            FontFamily = new FontFamily("Segoe Fluent Icons,Segoe MDL2 Assets"),
            FontSize = 20,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0)
        };
        Grid.SetColumn(icon, 0);
        icon.Bind(TextBlock.TextProperty, new Binding("Icon"));
        // Foreground takes a brush, so TintColor must supply a brush or a value that Avalonia can
        // convert to one.
        icon.Bind(TextBlock.ForegroundProperty, new Binding("TintColor"));
        grid.Children.Add(icon);

        var texts = new StackPanel { Spacing = 4 };
        Grid.SetColumn(texts, 2);
        grid.Children.Add(texts);

        var heading = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            FontFamily = new FontFamily("Segoe UI")
        };
        heading.Bind(TextBlock.TextProperty, new Binding("Heading"));
        heading.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("LabelText"));
        texts.Children.Add(heading);

        var body = new TextBlock
        {
            FontSize = 13,
            FontFamily = new FontFamily("Segoe UI"),
            TextWrapping = TextWrapping.Wrap
        };
        body.Bind(TextBlock.TextProperty, new Binding("Body"));
        body.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryText"));
        texts.Children.Add(body);

        return card;
    });

    // Row with a colour dot, a trimmed name and a bold amount.
    private static readonly IDataTemplate CategoryRowTemplate = new FuncDataTemplate<object>((_, _) =>
    {
        // The first column matches the 10-pixel dot. The Auto amount column always gets its full
        // width, so only the name in the star column is shortened when space runs out.
        var row = new Grid
        {
            ColumnDefinitions = ColumnDefinitions.Parse("10,*,Auto"),
            Margin = new Thickness(8, 5, 8, 5)
        };

        var dot = new Border
        {
            Width = 10,
            Height = 10,
            CornerRadius = new CornerRadius(5),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(dot, 0);
        dot.Bind(Border.BackgroundProperty, new Binding("Color"));
        row.Children.Add(dot);

        var name = new TextBlock
        {
            FontSize = 12,
            FontFamily = new FontFamily("Segoe UI"),
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(name, 1);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryText"));
        row.Children.Add(name);

        var amount = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.Bold,
            Foreground = new ImmutableSolidColorBrush(Color.Parse("#C0392B")),
            FontFamily = new FontFamily("Segoe UI"),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(amount, 2);
        amount.Bind(TextBlock.TextProperty, new Binding("AmountDisplay"));
        row.Children.Add(amount);

        return row;
    });
}
