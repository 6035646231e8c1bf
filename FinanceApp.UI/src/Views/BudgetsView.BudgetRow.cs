/*
 * Builds in code the Avalonia controls for the budgets screen: a name template, a budget-row
 * template and a horizontal items panel. Both data templates ignore their arguments and build
 * fresh controls on each call, and every binding resolves against the inherited DataContext. A row
 * is a bordered three-column grid: a color dot with the name, a pair of bars, and the two amounts
 * stacked on the right. Theme colors come from dynamic resources, while per-item colors and widths
 * come from the bound item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace FinanceApp.UI.Views;

public partial class BudgetsView : UserControl
{
    private const string UiFont = "Segoe UI";

    /// <summary>
    /// The lambda's item and scope arguments are discarded; the returned TextBlock gets its Name
    /// through the DataContext that the presenter assigns.
    /// </summary>
    internal static readonly IDataTemplate NameTemplate =
        new FuncDataTemplate<object>((_, _) => BuildNameText());

    internal static readonly IDataTemplate BudgetRowTemplate =
        new FuncDataTemplate<object>((_, _) => BuildBudgetRow());

    internal static readonly ITemplate<Panel?> HorizontalItemsPanel =
        new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal });

    /// <summary>
    /// A non-null binding is attached, so the parameter follows the item. A null binding sets the
    /// parameter to null instead of leaving whatever value the button already held.
    /// </summary>
    internal static void SetCommandParameter(Button button, Binding? binding)
    {
        if (binding != null)
        {
            button.Bind(Button.CommandParameterProperty, binding);
            return;
        }
        button.CommandParameter = null;
    }

    private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // A dynamic resource binding looks the key up again whenever the resource changes, so
        // borders and text follow theme switches without rebuilding the row.
        target.Bind(property, new DynamicResourceExtension(key));
    }

    private static TextBlock BuildNameText()
    {
        var text = new TextBlock { FontFamily = new FontFamily(UiFont) };
        text.Bind(TextBlock.TextProperty, new Binding("Name"));
        return text;
    }

    private static Control BuildBudgetRow()
    {
        var row = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(14, 9, 14, 9)
        };
        BindResource(row, Border.BorderBrushProperty, "BorderLight");

        // The name column is fixed at 90 and the amounts column at 54, so the bars column takes
        // all remaining width.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("90,*,54") };
        row.Child = grid;

        // Category marker and name
        var nameColumn = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(nameColumn, 0);

        var dot = new Ellipse { Width = 7, Height = 7 };
        dot.Bind(Shape.FillProperty, new Binding("Color"));
        nameColumn.Children.Add(dot);

        // MaxWidth combined with CharacterEllipsis cuts a long name to an ellipsis instead of
        // pushing the dot and text past their column.
        var name = new TextBlock
        {
            FontSize = 11,
            FontFamily = new FontFamily(UiFont),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 78
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        BindResource(name, TextBlock.ForegroundProperty, "PrimaryText");
        nameColumn.Children.Add(name);
        grid.Children.Add(nameColumn);

        // Budgeted and actual bars
        var barsColumn = new StackPanel { Spacing = 3 };
        Grid.SetColumn(barsColumn, 1);

        var budgetedBar = new Grid();
        // The track is added before the fill in the same Grid cell, so the fill is drawn on top of
        // it, and both are left-aligned from the same origin.
        budgetedBar.Children.Add(BuildTrack());
        var budgetedFill = new Border
        {
            Height = 6,
            Background = new ImmutableSolidColorBrush(0xFFB0C4D8),
            CornerRadius = new CornerRadius(3),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // The width is taken directly from BudgetedW, with no converter, so the item must supply
        // it already scaled to the track.
        budgetedFill.Bind(Layoutable.WidthProperty, new Binding("BudgetedW"));
        budgetedBar.Children.Add(budgetedFill);
        barsColumn.Children.Add(budgetedBar);

        var actualBar = new Grid();
        actualBar.Children.Add(BuildTrack());
        var actualFill = new Border
        {
            Height = 6,
            CornerRadius = new CornerRadius(3),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // ActualColor also colors the actual amount text below, so the bar and its number always
        // share one color.
        actualFill.Bind(Border.BackgroundProperty, new Binding("ActualColor"));
        actualFill.Bind(Layoutable.WidthProperty, new Binding("ActualW"));
        actualBar.Children.Add(actualFill);
        barsColumn.Children.Add(actualBar);
        grid.Children.Add(barsColumn);

        // Amounts
        var amountsColumn = new StackPanel
        {
            Spacing = 1,
            Margin = new Thickness(8, 0, 0, 0)
        };
        Grid.SetColumn(amountsColumn, 2);

        // The budgeted amount is smaller and uses the theme label color, while the actual amount
        // below is bolder and item-colored.
        var budgetedText = new TextBlock
        {
            FontSize = 9,
            FontFamily = new FontFamily(UiFont),
            TextAlignment = TextAlignment.Right
        };
        budgetedText.Bind(TextBlock.TextProperty, new Binding("BudgetedText"));
        BindResource(budgetedText, TextBlock.ForegroundProperty, "LabelText");
        amountsColumn.Children.Add(budgetedText);

        var actualText = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.SemiBold,
            FontFamily = new FontFamily(UiFont),
            TextAlignment = TextAlignment.Right
        };
        actualText.Bind(TextBlock.TextProperty, new Binding("ActualText"));
        actualText.Bind(TextBlock.ForegroundProperty, new Binding("ActualColor"));
        amountsColumn.Children.Add(actualText);
        grid.Children.Add(amountsColumn);

        return row;
    }

    /// <summary>
    /// Each track is fixed at 160 wide and left-aligned, so a fill whose BudgetedW or ActualW stays
    /// within 0..160 reads as a share of the track; a larger width draws past its end.
    /// </summary>
    private static Border BuildTrack()
    {
        var track = new Border
        {
            Height = 6,
            CornerRadius = new CornerRadius(3),
            HorizontalAlignment = HorizontalAlignment.Left,
            Width = 160
        };
        // Like the row border, the track color follows the theme resource.
        BindResource(track, Border.BackgroundProperty, "TableHeaderBg");
        return track;
    }
}
