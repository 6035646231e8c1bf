/*
 * Builds in code the visual row for one recurring item: a card-like Border holding a six-column
 * grid with name and category, a frequency badge, the amount, a last-seen date, a "next" badge and
 * a Dismiss button. Text and badge colors bind to the row's data context, while theme brushes are
 * pulled in as live resource lookups through BindResource. The Dismiss button reaches up to the
 * enclosing UserControl for its command and hands over the row's own item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using FinanceApp.UI.ViewModels;

namespace FinanceApp.UI.Views;

public partial class RecurringView : UserControl
{
    public RecurringView()
    {
        // Loads the control's XAML markup; anything declared there only exists after this call.
        InitializeComponent();
    }

    /// <summary>
    /// Each call creates a new control tree, because an Avalonia control can have only one parent
    /// and cannot be shared between rows. The outer Border is returned.
    /// </summary>
    private static Control BuildRecurringRow()
    {
        var font = new FontFamily("Segoe UI");

        var row = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        // Bound at Style priority rather than the default local-value priority. Otherwise the
        // local value would outrank the :pointerover setter below, and the hover background would
        // never appear.
        row.Bind(Border.BackgroundProperty, row.GetResourceObservable("CardBackground"), BindingPriority.Style);
        BindResource(row, Border.BorderBrushProperty, "BorderLight");
        // The style lives in the row's own Styles, and its selector matches the row Border itself
        // while the pointer is over it.
        row.Styles.Add(new Style(x => x.OfType<Border>().Class(":pointerover"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("TableHoverBg"))
            }
        });

        // The star column takes whatever the fixed columns leave, and those total 460. At a row
        // width of 700, minus the 22 of horizontal margin, the name column gets 678 - 460 = 218.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,90,110,100,90,70"),
            Margin = new Thickness(14, 10, 8, 10)
        };
        row.Child = grid;

        var namePanel = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(namePanel, 0);

        // The ellipsis keeps a long name inside its column instead of overflowing into the fixed
        // columns beside it.
        var nameText = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            FontFamily = font,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        BindResource(nameText, TextBlock.ForegroundProperty, "PrimaryText");
        namePanel.Children.Add(nameText);

        var categoryText = new TextBlock
        {
            FontSize = 10,
            FontFamily = font
        };
        categoryText.Bind(TextBlock.TextProperty, new Binding("CategoryName"));
        BindResource(categoryText, TextBlock.ForegroundProperty, "MutedText");
        namePanel.Children.Add(categoryText);

        grid.Children.Add(namePanel);

        var frequencyBadge = new Border
        {
            Padding = new Thickness(6, 2, 6, 2),
            CornerRadius = new CornerRadius(4),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(frequencyBadge, 1);
        BindResource(frequencyBadge, Border.BackgroundProperty, "InfoBg");

        var frequencyText = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.SemiBold,
            FontFamily = font
        };
        frequencyText.Bind(TextBlock.TextProperty, new Binding("FrequencyLabel"));
        BindResource(frequencyText, TextBlock.ForegroundProperty, "InfoText");
        frequencyBadge.Child = frequencyText;

        grid.Children.Add(frequencyBadge);

        // The foreground is a fixed ARGB brush rather than a resource, so unlike the other texts
        // it does not change when resources change.
        var amountText = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.Bold,
            Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFC0392B)),
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = font
        };
        Grid.SetColumn(amountText, 2);
        amountText.Bind(TextBlock.TextProperty, new Binding("AmountDisplay"));
        grid.Children.Add(amountText);

        var lastSeenText = new TextBlock
        {
            FontSize = 12,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = font
        };
        Grid.SetColumn(lastSeenText, 3);
        // Formats a date as an abbreviated month and the day, e.g. "Mar 5" under an English
        // culture.
        lastSeenText.Bind(TextBlock.TextProperty, new Binding("LastSeen") { StringFormat = "{0:MMM d}" });
        BindResource(lastSeenText, TextBlock.ForegroundProperty, "SecondaryText");
        grid.Children.Add(lastSeenText);

        var nextBadge = new Border
        {
            Padding = new Thickness(6, 2, 6, 2),
            CornerRadius = new CornerRadius(4),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(nextBadge, 4);
        // The badge's background and text color come from the item itself, not from theme
        // resources, so they can differ from row to row.
        nextBadge.Bind(Border.BackgroundProperty, new Binding("NextBg"));

        var nextText = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.SemiBold,
            FontFamily = font
        };
        nextText.Bind(TextBlock.TextProperty, new Binding("NextLabel"));
        nextText.Bind(TextBlock.ForegroundProperty, new Binding("NextColor"));
        nextBadge.Child = nextText;

        grid.Children.Add(nextBadge);

        var dismissButton = new Button
        {
            Content = "Dismiss",
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8, 4, 8, 4),
            FontSize = 10,
            CornerRadius = new CornerRadius(3),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = font
        };
        Grid.SetColumn(dismissButton, 5);
        // The row's DataContext is the recurring item, so the command is reached through the
        // enclosing UserControl's DataContext, the page's view model.
        dismissButton.Bind(Button.CommandProperty, new Binding("DataContext.DismissCommand") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) } });
        // A path-less Binding yields the DataContext itself, so the recurring item is passed to
        // DismissCommand.
        dismissButton.Bind(Button.CommandParameterProperty, new Binding());
        BindResource(dismissButton, Button.BackgroundProperty, "ErrorBg");
        BindResource(dismissButton, Button.ForegroundProperty, "ErrorText");
        BindResource(dismissButton, Button.BorderBrushProperty, "BorderDefault");
        grid.Children.Add(dismissButton);

        return row;
    }

    /// <summary>
    /// GetResourceObservable yields the resource's current value and yields again whenever it
    /// changes, for example on a theme switch. The target property therefore tracks the resource
    /// the way a dynamic resource does.
    /// </summary>
    private static void BindResource(Control control, AvaloniaProperty property, string key)
    {
        control.Bind(property, control.GetResourceObservable(key));
    }
}
