/*
 * Builds the row shown for each bank connection in code: a status dot, the institution name with a
 * provider badge, connect and sync dates, a sync-error badge, and Sync now, Test and Disconnect
 * buttons. Each row binds to its connection item as data context. The buttons instead reach
 * commands on the enclosing UserControl's data context and pass the row item as their parameter.
 * Brushes are bound to dynamic resource keys so they are resolved from the surrounding resources
 * rather than fixed here.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace FinanceApp.UI.Views;

public partial class BankConnectionsView : UserControl
{
    public BankConnectionsView() => InitializeComponent();

    /// <summary>Row template for a single bank connection.</summary>
    public static FuncDataTemplate<object> ConnectionRowTemplate { get; } =
        new((_, _) => BuildConnectionRow());

    /// <summary>
    /// Builds a new control tree on each call, so every rendered item gets its own row. The
    /// nine-column grid puts the dot in column 0, the details in the star-sized column 1 and the
    /// error badge in 2. Buttons go in 4, 6 and 8, with fixed 12, 8 and 12 pixel gaps in columns 3,
    /// 5 and 7.
    /// </summary>
    private static Control BuildConnectionRow()
    {
        var row = new Border
        {
            Padding = new Thickness(20, 14),
            Background = Brushes.Transparent,
        };

        // While the pointer is over the row, its transparent background is replaced by the
        // TableHoverBg resource.
        var hover = new Style(x => x.OfType<Border>().Class(":pointerover"));
        hover.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("TableHoverBg")));
        row.Styles.Add(hover);

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,12,Auto,8,Auto,12,Auto"),
        };
        row.Child = grid;

        // Status dot
        var dot = new Ellipse
        {
            Width = 10,
            Height = 10,
            Fill = new ImmutableSolidColorBrush(0xFF10B981),
            Margin = new Thickness(0, 0, 14, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(dot, 0);
        grid.Children.Add(dot);

        // Institution details
        var details = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(details, 1);
        grid.Children.Add(details);

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        details.Children.Add(header);

        var name = new TextBlock { FontSize = 14, FontWeight = FontWeight.SemiBold };
        name.Bind(TextBlock.TextProperty, new Binding("InstitutionName"));
        Resource(name, TextBlock.ForegroundProperty, "PrimaryText");
        header.Children.Add(name);

        var providerBadge = new Border
        {
            Padding = new Thickness(6, 2),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Resource(providerBadge, Border.BackgroundProperty, "InfoBg");
        // The badge is hidden when Provider is null or empty, leaving just the institution name in
        // the header.
        providerBadge.Bind(Visual.IsVisibleProperty,
            new Binding("Provider") { Converter = StringConverters.IsNotNullOrEmpty });
        var providerText = new TextBlock { FontSize = 10, FontWeight = FontWeight.SemiBold };
        providerText.Bind(TextBlock.TextProperty, new Binding("Provider"));
        Resource(providerText, TextBlock.ForegroundProperty, "SecondaryText");
        providerBadge.Child = providerText;
        header.Children.Add(providerBadge);

        var meta = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        details.Children.Add(meta);

        var connectedAt = MutedText();
        // The format gives an abbreviated month name, the day without a leading zero and a
        // four-digit year.
        connectedAt.Bind(TextBlock.TextProperty,
            new Binding("ConnectedAt") { StringFormat = "Connected {0:MMM d, yyyy}" });
        meta.Children.Add(connectedAt);

        var separator = MutedText();
        separator.Text = "·";
        meta.Children.Add(separator);

        var lastSynced = MutedText();
        // Uses a 12-hour clock with an AM/PM marker and omits the year.
        lastSynced.Bind(TextBlock.TextProperty,
            new Binding("LastSyncedAt") { StringFormat = "Last sync {0:MMM d h:mm tt}" });
        meta.Children.Add(lastSynced);

        // Sync error badge
        var errorBadge = new Border { Padding = new Thickness(8, 4) };
        Grid.SetColumn(errorBadge, 2);
        // Visibility depends only on whether LastSyncError has text; the badge always reads Sync
        // error rather than showing the message.
        errorBadge.Bind(Visual.IsVisibleProperty,
            new Binding("LastSyncError") { Converter = StringConverters.IsNotNullOrEmpty });
        Resource(errorBadge, Border.BackgroundProperty, "ErrorBg");
        var errorText = new TextBlock { Text = "Sync error", FontSize = 11 };
        Resource(errorText, TextBlock.ForegroundProperty, "PrimaryText");
        errorBadge.Child = errorText;
        grid.Children.Add(errorBadge);

        // Actions
        grid.Children.Add(ActionButton(4, "Sync now", "SyncConnectionCommand", "InfoBg", "InfoText"));

        var test = ActionButton(6, "Test", "TestConnectionCommand", "InfoBg", "InfoText");
        // Shown only for rows whose IsSimpleFin is true; the other two buttons are always visible.
        test.Bind(Visual.IsVisibleProperty, new Binding("IsSimpleFin"));
        ToolTip.SetTip(test, "Verify the stored access URL still authenticates with SimpleFIN");
        grid.Children.Add(test);

        grid.Children.Add(ActionButton(8, "Disconnect", "DisconnectCommand", "ErrorBg", "ErrorText"));

        return row;
    }

    private static TextBlock MutedText()
    {
        var text = new TextBlock { FontSize = 12 };
        Resource(text, TextBlock.ForegroundProperty, "MutedText");
        return text;
    }

    private static Button ActionButton(int column, string content, string command, string background, string foreground)
    {
        var button = new Button
        {
            Content = content,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14, 7),
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
        };
        Grid.SetColumn(button, column);
        // Commands live on the view's view model, not on the row item, so the binding walks up to
        // the nearest UserControl ancestor and reads DataContext plus the command name, such as
        // DataContext.DisconnectCommand.
        button.Bind(Button.CommandProperty, new Binding("DataContext." + command)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
        });
        // An empty binding passes the row's own data context, the connection item, so the command
        // knows which connection to act on.
        button.Bind(Button.CommandParameterProperty, new Binding());
        Resource(button, TemplatedControl.BackgroundProperty, background);
        Resource(button, TemplatedControl.ForegroundProperty, foreground);
        Resource(button, TemplatedControl.BorderBrushProperty, "BorderDefault");
        return button;
    }

    /// <summary>
    /// Binds the property to the resource key rather than reading it once, so the value follows
    /// later changes to that resource.
    /// </summary>
    private static void Resource(AvaloniaObject target, AvaloniaProperty property, string key) =>
        target.Bind(property, new DynamicResourceExtension(key));
}
