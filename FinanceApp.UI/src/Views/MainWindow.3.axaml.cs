/*
 * Centres the main window on the primary screen once it opens, and builds navigation buttons in
 * code. Each button binds to a navigation item's view model for its colours, icon, label and
 * route. Clicking a button runs the window view model's navigate command with that item's route.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace FinanceApp.UI.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // The handler runs only after the window is shown, when the size from the markup loaded
        // below is already applied.
        Opened += OnWindowOpened;
        InitializeComponent();
    }

    private void OnWindowOpened(object? sender, EventArgs e)
    {
        try
        {
            // With no primary screen, a 1920x1080 area at scale 1.0 is assumed.
            double logicalW  = Screens.Primary?.WorkingArea.Width  ?? 1920;
            double logicalH = Screens.Primary?.WorkingArea.Height ?? 1080;
            double scale    = Screens.Primary?.Scaling ?? 1.0;

            // WorkingArea returns PHYSICAL pixels — convert to logical.
            // Subtracting scale compensates for macOS menu bar + Dock.
            logicalW /= scale;
            // Example: a 2880x1800 area at scale 2 gives 1440x900, and an 800x600 window then
            // lands at x = (1440-2)/2 - 400 = 319 and y = (900-2)/2 - 300 = 149.
            logicalH /= scale;

            // Slightly compensate for DPI scale reference issues.
            // Value (logicalW - scale) moves right, addional subtracment moves left.
            Position = new Avalonia.PixelPoint(
                (int)Math.Max(0, (logicalW - scale) / 2 - Width / 2),
                (int)Math.Max(0, (logicalH - scale) / 2 - Height / 2));
        }
        catch { /* non-fatal */ }
    }

    // Navigation entry: active bar, icon and label, bound to the item's view model.
    private static Button BuildNavItem()
    {
        // Zero padding, border and margin let the grid fill the whole button, so the active bar
        // sits flush on the left edge.
        var button = new Button
        {
            HorizontalAlignment        = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            BorderThickness            = new Thickness(0),
            Padding                    = new Thickness(0),
            Margin                     = new Thickness(0)
        };
        button.Bind(Button.BackgroundProperty, new Binding("NavBackground"));
        // The command is looked up on the enclosing Window's data context rather than on the item,
        // and the item's Route is passed as its parameter.
        button.Bind(Button.CommandProperty, new Binding("DataContext.NavigateToCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
        });
        button.Bind(Button.CommandParameterProperty, new Binding("Route"));

        // The hover background goes on the template's ContentPresenter, which is what actually
        // paints the button. It uses a dynamic resource, so a theme change updates it.
        var hoverStyle = new Style(x => x.OfType<Button>().Class(":pointerover").Template().OfType<ContentPresenter>());
        hoverStyle.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("NavHoverBg")));
        button.Styles.Add(hoverStyle);

        // Columns are 3 pixels for the active bar, 22 for the icon, and the rest for the label.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("3,22,*"),
            Margin            = new Thickness(0, 0, 16, 0)
        };

        var activeBar = new Border
        {
            Width             = 3,
            CornerRadius      = new CornerRadius(0, 2, 2, 0),
            Background        = new ImmutableSolidColorBrush(Color.FromRgb(0x1E, 0x6E, 0xC8)),
            VerticalAlignment = VerticalAlignment.Stretch
        };
        Grid.SetColumn(activeBar, 0);
        activeBar.Bind(Visual.IsVisibleProperty, new Binding("ShowActiveBar"));
        grid.Children.Add(activeBar);

        // Segoe MDL2 Assets is the fallback when Segoe Fluent Icons is not installed.
        var icon = new TextBlock
        {
            FontFamily        = new FontFamily("Segoe Fluent Icons,Segoe MDL2 Assets"),
            FontSize          = 13,
            VerticalAlignment = VerticalAlignment.Center,
            Margin            = new Thickness(16, 7, 0, 7)
        };
        Grid.SetColumn(icon, 1);
        icon.Bind(TextBlock.TextProperty, new Binding("Icon"));
        icon.Bind(TextBlock.ForegroundProperty, new Binding("NavIconColor"));
        grid.Children.Add(icon);

        var label = new TextBlock
        {
            FontFamily        = new FontFamily("Segoe UI"),
            FontSize          = 13,
            VerticalAlignment = VerticalAlignment.Center,
            Margin            = new Thickness(10, 7, 0, 7)
        };
        Grid.SetColumn(label, 2);
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.Bind(TextBlock.FontWeightProperty, new Binding("NavFontWeight"));
        label.Bind(TextBlock.ForegroundProperty, new Binding("NavForeground"));
        grid.Children.Add(label);

        button.Content = grid;
        return button;
    }
     
    /// <summary>
    /// Loads the markup paired with this class into this instance.
    /// </summary>
    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
