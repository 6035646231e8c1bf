/*
 * Builds, in code, the item templates the advisor view uses for its insight list and its
 * suggestion buttons. Each template creates a fresh control tree per item and binds it by property
 * name to whatever item becomes its data context, so item objects must expose those names. Brushes
 * that come from resources are fetched as observables on the created controls, so they follow
 * resource changes. The static templates are shared by every instance of the view.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;

namespace FinanceApp.UI.Views;

public partial class AIAdvisorView : UserControl
{
    /// <summary>
    /// The factory ignores both arguments, so item data reaches the controls only through the
    /// bindings set up in BuildInsightItem.
    /// </summary>
    internal static readonly FuncDataTemplate<object> InsightItemTemplate =
        new((_, _) => BuildInsightItem());

    /// <summary>
    /// Each suggestion cell gets the same width of 200, and the panel starts a new row when the
    /// next cell would not fit.
    /// </summary>
    internal static readonly FuncTemplate<Panel?> SuggestionsPanelTemplate =
        new(() => new WrapPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            ItemWidth = 200
        });

    internal static readonly FuncDataTemplate<object> SuggestionItemTemplate =
        new((_, _) => BuildSuggestionButton());

    public AIAdvisorView()
    {
        InitializeComponent();
    }

    private static Control BuildInsightItem()
    {
        var border = new Border
        {
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12, 10, 12, 10),
            CornerRadius = new CornerRadius(4),
            Margin = new Thickness(0, 0, 0, 8)
        };
        border.Classes.Add("insight");
        // Each binding adds or removes its style class as the item's flag turns true or false, so
        // a border with several flags set carries several classes.
        border.BindClass("warning", new Binding("IsWarning"), null);
        border.BindClass("positive", new Binding("IsPositive"), null);
        border.BindClass("action", new Binding("IsAction"), null);

        // A fixed 28-unit icon column keeps icons aligned, and the text column takes the remaining
        // width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("28,*")
        };
        border.Child = grid;

        var icon = new TextBlock
        {
            FontSize = 16,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 1, 0, 0)
        };
        Grid.SetColumn(icon, 0);
        icon.Bind(TextBlock.TextProperty, new Binding("IconText"));
        icon.Bind(TextBlock.ForegroundProperty, new Binding("IconColor"));
        grid.Children.Add(icon);

        var content = new StackPanel
        {
            Spacing = 3
        };
        Grid.SetColumn(content, 1);
        grid.Children.Add(content);

        var title = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.Bold,
            FontFamily = new FontFamily("Segoe UI")
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Bind(TextBlock.ForegroundProperty, new Binding("TitleColor"));
        content.Children.Add(title);

        var body = new TextBlock
        {
            FontSize = 11,
            FontFamily = new FontFamily("Segoe UI"),
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 17
        };
        body.Bind(TextBlock.TextProperty, new Binding("Body"));
        // Body text color comes from a resource rather than from the item, unlike the icon and
        // title colors.
        body.Bind(TextBlock.ForegroundProperty, body.GetResourceObservable("SecondaryText"));
        content.Children.Add(body);

        return border;
    }

    private static Control BuildSuggestionButton()
    {
        var button = new Button
        {
            Margin = new Thickness(4),
            Padding = new Thickness(11, 8, 11, 8),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left
        };
        // The command lives on the enclosing view's data context, not on the item, so the binding
        // walks up to the nearest UserControl ancestor; the item's Text becomes the command
        // parameter.
        button.Bind(Button.CommandProperty, new Binding("DataContext.UseSuggestionCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        button.Bind(Button.CommandParameterProperty, new Binding("Text"));
        button.Bind(Button.BackgroundProperty, button.GetResourceObservable("CardBackground"));
        button.Bind(Button.BorderBrushProperty, button.GetResourceObservable("BorderDefault"));

        // The style targets the ContentPresenter inside the button's template, so on hover the
        // presenter's background is replaced rather than the Background bound just above.
        var hoverStyle = new Style(x => x.OfType<Button>().Class(":pointerover").Template().OfType<ContentPresenter>());
        hoverStyle.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("TableHoverBg")));
        button.Styles.Add(hoverStyle);

        var text = new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = new FontFamily("Segoe UI")
        };
        text.Bind(TextBlock.TextProperty, new Binding("Text"));
        text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("SecondaryText"));
        button.Content = text;

        return button;
    }
}
