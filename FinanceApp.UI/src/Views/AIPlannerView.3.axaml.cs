/*
 * Builds per-item display templates in code for the planner view; each of the three static
 * templates calls BuildIconLine or BuildNumberedStep to make new controls for every item, and both
 * builders reuse CreateBodyText for the wrapped body. The bindings resolve against the item set as
 * DataContext, so items need a Text property, and steps also a Number. Badge and body colors come
 * from resource lookups, while icon colors are fixed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using FinanceApp.UI.ViewModels;

namespace FinanceApp.UI.Views;

public partial class AIPlannerView : UserControl
{
    /// <summary>
    /// The comma-separated list gives a fallback: the second family is used where the first is not
    /// installed.
    /// </summary>
    private static readonly FontFamily IconFont = new FontFamily("Segoe Fluent Icons,Segoe MDL2 Assets");
    private static readonly FontFamily BodyFont = new FontFamily("Segoe UI");

    // Line with a green check mark, bound to the item's Text.
    public static readonly FuncDataTemplate<object> PositiveLineTemplate =
        new FuncDataTemplate<object>((_, _) => BuildIconLine("\uE73E", 0xFF1A7A3Cu));

    // Line with a red warning sign, bound to the item's Text.
    public static readonly FuncDataTemplate<object> WarningLineTemplate =
        new FuncDataTemplate<object>((_, _) => BuildIconLine("\uE7BA", 0xFFC0392Bu));

    // Numbered step: round badge with the item's Number next to its Text.
    public static readonly FuncDataTemplate<object> NumberedStepTemplate =
        new FuncDataTemplate<object>((_, _) => BuildNumberedStep());

    public AIPlannerView()
    {
        // Loads the XAML half of this partial class.
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// The color is a packed ARGB value passed to the brush as is, so the icon ignores theme
    /// resources.
    /// </summary>
    private static Control BuildIconLine(string glyph, uint color)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 0, 0, 6)
        };

        // The one-pixel top margin with top alignment keeps the icon level with the first line
        // when the body wraps.
        panel.Children.Add(new TextBlock
        {
            Text = glyph,
            FontFamily = IconFont,
            FontSize = 11,
            Foreground = new ImmutableSolidColorBrush(color),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 1, 0, 0)
        });

        panel.Children.Add(CreateBodyText());
        return panel;
    }

    private static Control BuildNumberedStep()
    {
        // The fixed 24-pixel column holds the 18-pixel badge, and the rest goes to the text.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("24,*"),
            Margin = new Thickness(0, 0, 0, 8)
        };

        var number = new TextBlock
        {
            FontSize = 8,
            FontWeight = FontWeight.Bold,
            Foreground = new ImmutableSolidColorBrush(0xFF1E6EC8u),
            FontFamily = BodyFont,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        number.Bind(TextBlock.TextProperty, new Binding("Number"));

        // A corner radius of half the 9+9 size turns the square border into a circle.
        var badge = new Border
        {
            Width = 18,
            Height = 18,
            CornerRadius = new CornerRadius(9),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 1, 0, 0),
            Child = number
        };
        // A resource observable takes the InfoBg value once the badge can reach resources, and
        // follows later changes to it.
        badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable("InfoBg"));
        Grid.SetColumn(badge, 0);
        grid.Children.Add(badge);

        var text = CreateBodyText();
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        return grid;
    }

    private static TextBlock CreateBodyText()
    {
        var text = new TextBlock
        {
            FontSize = 11,
            FontFamily = BodyFont,
            TextWrapping = TextWrapping.Wrap
        };
        // With no source set, the binding reads Text from the DataContext, which is the templated
        // item.
        text.Bind(TextBlock.TextProperty, new Binding("Text"));
        text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("PrimaryText"));
        return text;
    }
}
