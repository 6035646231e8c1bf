/*
 * Builds the pieces that MainWindow's code-built layout calls for: sidebar entries, pages and
 * dialog overlays, along with start-up work. InitializeComponent builds the layout and waits for
 * the window to open. On the first open, it starts the registered hosted services once for the
 * whole process, configuring the folder watcher from the settings, and then checks for an update.
 * Each sidebar button binds to its nav item's properties for looks and to the window's
 * NavigateToCommand for action. Each overlay wraps a dialog panel in a fixed-width, height-capped
 * bordered host.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using FinanceApp.Services;
using FinanceApp.UI.Services;
using FinanceApp.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace FinanceApp.UI.Views;

/// <summary>
/// Joins MainWindow.axaml.cs (size, backup on exit) with the code-built layout of
/// MainWindow.Layout.cs: the nav-item, page and overlay builders the layout calls.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Static, so the flag is shared by every MainWindow; a second window does not start the
    /// services again.
    /// </summary>
    private static bool _hostedServicesStarted;

    /// <summary>
    /// The layout is built right away, while background work waits until the window has been shown.
    /// </summary>
    private void InitializeComponent()
    {
        BuildLayout();
        Opened += OnOpenedStartBackgroundWork;
    }

    /// <summary>
    /// The hosted services Program registers start once, with the first main window; the folder
    /// watcher only while auto-import is on, watching the folder the settings name. Then the
    /// update server is asked once.
    /// </summary>
    private async void OnOpenedStartBackgroundWork(object? sender, EventArgs e)
    {
        // Without a service provider nothing starts and the flag stays false, so a later window
        // can still try.
        if (!_hostedServicesStarted && Program.Services is not null)
        {
            // The flag is set before the first await, so a second Opened event during the awaits
            // cannot start the services twice.
            _hostedServicesStarted = true;
            var settings = UserSettingsService.Load();
            // The watcher is given a folder only when auto-import is on and a folder is named;
            // otherwise it gets null.
            FolderWatcherService.OverrideWatchFolder =
                settings.AutoImportEnabled && !string.IsNullOrEmpty(settings.WatchFolder) ? settings.WatchFolder : null;
            FolderWatcherService.CategorizeOnImport = settings.AutoCategorizeOnImport;
            foreach (var service in Program.Services.GetServices<IHostedService>())
            {
                // The watcher is skipped entirely while auto-import is off. The other services
                // start one at a time, in the order they are returned, each awaited before the
                // next.
                if (service is FolderWatcherService && !settings.AutoImportEnabled) continue;
                await service.StartAsync(CancellationToken.None);
            }
        }
        // This runs on each open of a window whose DataContext is the main view model, even when
        // the services were already started.
        if (DataContext is MainWindowViewModel vm)
            await vm.CheckForUpdateAsync();
    }

    // ── Sidebar entries (the nav-item builder of MainWindow.3) ──────────────
    private static Button BuildCoreNavItem()     => BuildNavItem();
    /// <summary>
    /// All three sidebar sections use the same entry builder.
    /// </summary>
    private static Button BuildPlanningNavItem() => BuildNavItem();
    private static Button BuildSystemNavItem()   => BuildNavItem();

    // Navigation entry: active bar, icon and label, bound to the item's view model.
    private static Button BuildNavItem()
    {
        // Stretched, with no border, padding or margin, so the inner grid and its highlight fill
        // the whole entry.
        var button = new Button
        {
            HorizontalAlignment        = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            BorderThickness            = new Thickness(0),
            Padding                    = new Thickness(0),
            Margin                     = new Thickness(0)
        };
        button.Bind(Button.BackgroundProperty, new Binding("NavBackground"));
        // The button's DataContext is the nav item, so the command binding climbs to the Window
        // and reads NavigateToCommand from its DataContext. The item's Route is passed as the
        // parameter.
        button.Bind(Button.CommandProperty, new Binding("DataContext.NavigateToCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
        });
        button.Bind(Button.CommandParameterProperty, new Binding("Route"));

        // The hover background is set on the template's ContentPresenter, where the button's own
        // background is drawn. As a dynamic resource, it follows theme changes.
        var hoverStyle = new Style(x => x.OfType<Button>().Class(":pointerover").Template().OfType<ContentPresenter>());
        hoverStyle.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("NavHoverBg")));
        button.Styles.Add(hoverStyle);

        // The columns hold a 3-wide active bar, a 22-wide icon and then the label in the remaining
        // space.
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
        // Shown only while the item's ShowActiveBar is true.
        activeBar.Bind(Visual.IsVisibleProperty, new Binding("ShowActiveBar"));
        grid.Children.Add(activeBar);

        // An icon font is used so the bound Icon text draws as a glyph, with a second font named
        // as a fallback.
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
        // Weight and colour come from the item, so the active entry can be styled differently
        // without extra styles.
        label.Bind(TextBlock.FontWeightProperty, new Binding("NavFontWeight"));
        label.Bind(TextBlock.ForegroundProperty, new Binding("NavForeground"));
        grid.Children.Add(label);

        button.Content = grid;
        return button;
    }

    // ── Pages ────────────────────────────────────────────────────────────────
    private static Control BuildDashboardView()       => new DashboardView();
    /// <summary>
    /// Each page builder returns a new view on every call; nothing is cached here.
    /// </summary>
    private static Control BuildNetWorthView()        => new NetWorthView();
    private static Control BuildAccountsView()        => new AccountsView();
    private static Control BuildTransactionsView()    => new TransactionsView();
    private static Control BuildBudgetsView()         => new BudgetsView();
    private static Control BuildDebtPayoffView()      => new DebtPayoffView();
    private static Control BuildPridavelntView()      => new PridavelntView();
    private static Control BuildRecurringView()       => new RecurringView();
    private static Control BuildRulesView()           => new RulesView();
    private static Control BuildAiAdvisorView()       => new AIAdvisorView();
    private static Control BuildAiPlannerView()       => new AIPlannerView();
    private static Control BuildReportsView()         => new ReportsView();
    private static Control BuildCashFlowView()        => new CashFlowView();
    private static Control BuildBillCalendarView()    => new BillCalendarView();
    private static Control BuildGoalsView()           => new GoalsView();
    private static Control BuildMerchantRulesView()   => new MerchantRulesView();
    private static Control BuildBankConnectionsView() => new BankConnectionsView();
    private static Control BuildSettingsView()        => new SettingsView();

    // ── Overlays (the dialog hosts of MainWindow.6) ─────────────────────────
    private static Control BuildCommandPaletteView()    => new CommandPaletteView();
    /// <summary>
    /// Each overlay is wrapped at a fixed width with a height cap: 520 by 700 for the transaction,
    /// import and account dialogs, and wider and taller for the asset and goal dialogs.
    /// </summary>
    private static Control BuildTransactionDialogView() => CreateDialogHost(new TransactionDialog(), 520, 700);
    private static Control BuildImportView()            => CreateDialogHost(new ImportPanel(), 520, 700);
    private static Control BuildAccountDialogView()     => CreateDialogHost(new AccountDialogPanel(), 520, 700);
    private static Control BuildNetWorthOverlay()       => CreateDialogHost(new NetWorthAssetDialog(), 560, 860);
    private static Control BuildGoalsOverlay()          => CreateDialogHost(new GoalsDialogPanel(), 540, 860);

    /// <summary>
    /// Builds the rounded frame around a dialog. ClipToBounds cuts the content at the rounded
    /// corners, and the width is fixed while the height can shrink down to fit the content.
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
        // The brushes are bound to resource observables rather than read once, so they update when
        // the theme resources change.
        host.Bind(Border.BorderBrushProperty, host.GetResourceObservable("BorderDefault"));
        host.Bind(Border.BackgroundProperty, host.GetResourceObservable("CardBackground"));
        return host;
    }
}
