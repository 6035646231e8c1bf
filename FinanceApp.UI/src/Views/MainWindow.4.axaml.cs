/*
 * Connects the main window's content area to the navigation service held by its data context, and
 * builds sidebar navigation buttons in code. The constructor subscribes to CurrentViewModelChanged
 * so that each navigation swaps the view shown in ContentArea, then navigates to "Dashboard".
 * BuildNavItem returns a button whose bindings resolve against a nav item data context, while its
 * command reaches the window's data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using FinanceApp.UI.ViewModels;
using FinanceApp.Services;

namespace FinanceApp.UI.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();

        // Subscribe to navigation events via ViewModel
        if (DataContext is MainViewModel vm)
        {
            // This handler must be attached before NavigateTo("Dashboard") runs, or the first view
            // would never be shown. If DataContext is not a MainViewModel, neither step happens.
            vm.Navigation.CurrentViewModelChanged += viewModel =>
            {
                // NavigationService raises the event with null when a factory throws, so the
                // null-conditional call empties the content area instead of failing.
                ContentArea.Content = viewModel?.GetView();
            };
            
            // Navigate to dashboard on startup
            vm.Navigation.NavigateTo("Dashboard");
        }
    }

    /// <summary>
    /// Builds one navigation entry: active bar, icon glyph and label, bound to the nav item.
    /// </summary>
    private static Button BuildNavItem()
    {
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Margin = new Thickness(0)
        };
        button.Bind(Button.BackgroundProperty, new Binding("NavBackground"));
        // This binding walks up to the Window and uses its DataContext. The other bindings read
        // the button's inherited nav item, whose Route is passed as the command parameter.
        button.Bind(Button.CommandProperty, new Binding("$parent[Window].DataContext.NavigateToCommand"));
        button.Bind(Button.CommandParameterProperty, new Binding("Route"));

        // While the pointer is over the button, this sets the template's ContentPresenter
        // background from the NavHoverBg dynamic resource, so it follows changes to that resource.
        var hoverStyle = new Style(x => x.OfType<Button>().Class(":pointerover").Template().OfType<ContentPresenter>());
        hoverStyle.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("NavHoverBg")));
        button.Styles.Add(hoverStyle);

        // The columns hold a 3-unit active bar, a 22-unit icon and a label that fills the
        // remaining width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("3,22,*"),
            Margin = new Thickness(0, 0, 16, 0)
        };
        button.Content = grid;

        var activeBar = new Border
        {
            Width = 3,
            CornerRadius = new CornerRadius(0, 2, 2, 0),
            Background = new ImmutableSolidColorBrush(0xFF1E6EC8),
            VerticalAlignment = VerticalAlignment.Stretch
        };
        Grid.SetColumn(activeBar, 0);
        activeBar.Bind(Visual.IsVisibleProperty, new Binding("ShowActiveBar"));
        grid.Children.Add(activeBar);

        var icon = new TextBlock
        {
            FontFamily = new FontFamily("Segoe Fluent Icons,Segoe MDL2 Assets"),
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 7, 0, 7)
        };
        Grid.SetColumn(icon, 1);
        icon.Bind(TextBlock.TextProperty, new Binding("Icon"));
        icon.Bind(TextBlock.ForegroundProperty, new Binding("NavIconColor"));
        grid.Children.Add(icon);

        var label = new TextBlock
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 7, 0, 7)
        };
        Grid.SetColumn(label, 2);
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.Bind(TextBlock.FontWeightProperty, new Binding("NavFontWeight"));
        label.Bind(TextBlock.ForegroundProperty, new Binding("NavForeground"));
        grid.Children.Add(label);

        return button;
    }
}
