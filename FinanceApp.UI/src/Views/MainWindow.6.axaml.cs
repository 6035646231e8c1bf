/*
 * Supplies the main window with static templates, each building a fresh view or dialog control
 * whenever the template is used. Dialog panels are wrapped by CreateDialogHost in a rounded,
 * clipped border whose width and height cap come from the template's arguments, and whose colours
 * follow the window's theme resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using FinanceApp.UI.ViewModels;

namespace FinanceApp.UI.Views;

public partial class MainWindow : Window
{
    private static readonly FuncTemplate<Control> BillCalendarTemplate = new(() => new BillCalendarView());
    private static readonly FuncTemplate<Control> GoalsTemplate = new(() => new GoalsView());
    private static readonly FuncTemplate<Control> MerchantRulesTemplate = new(() => new MerchantRulesView());
    private static readonly FuncTemplate<Control> BankConnectionsTemplate = new(() => new BankConnectionsView());
    private static readonly FuncTemplate<Control> SettingsTemplate = new(() => new SettingsView());
    private static readonly FuncTemplate<Control> CommandPaletteTemplate = new(() => new CommandPaletteView());

    /// <summary>
    /// Dialog panels get a fixed width and a maximum height. For example, TransactionDialog is 520
    /// wide and grows to at most 700 tall before the host clips it.
    /// </summary>
    private static readonly FuncTemplate<Control> TransactionDialogTemplate =
        new(() => CreateDialogHost(new TransactionDialog(), 520, 700));
    private static readonly FuncTemplate<Control> ImportPanelTemplate =
        new(() => CreateDialogHost(new ImportPanel(), 520, 700));
    private static readonly FuncTemplate<Control> AccountDialogTemplate =
        new(() => CreateDialogHost(new AccountDialogPanel(), 520, 700));
    private static readonly FuncTemplate<Control> NetWorthAssetDialogTemplate =
        new(() => CreateDialogHost(new NetWorthAssetDialog(), 560, 860));
    private static readonly FuncTemplate<Control> GoalsDialogTemplate =
        new(() => CreateDialogHost(new GoalsDialogPanel(), 540, 860));

    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// ClipToBounds keeps the content inside the rounded corners when the content is taller than
    /// maxHeight.
    /// </summary>
    private static Border CreateDialogHost(Control content, double width, double maxHeight)
    {
        var host = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Width = width,
            MaxHeight = maxHeight,
            ClipToBounds = true,
            Child = content
        };
        // Binding to a resource observable lets the brushes resolve once the host joins the tree
        // and update when the theme's resources change.
        host.Bind(Border.BorderBrushProperty, host.GetResourceObservable("BorderDefault"));
        host.Bind(Border.BackgroundProperty, host.GetResourceObservable("CardBackground"));
        return host;
    }
}
