/*
 * Hosts the main window. Each navigation list selection swaps the content area to a newly built
 * page view. The constructor wires the statement import button and import navigation, but only if
 * the DataContext is already a MainViewModel and a DataImportService can be resolved at that
 * point. On close it saves the navigation width, then runs a backup and stops the link server in
 * parallel before the base close completes. A code-built template draws navigation items whose
 * visuals and command all come from bindings.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using FinanceApp.UI.ViewModels;
using FinanceApp.Services;

namespace FinanceApp.UI.Views;

public partial class MainWindow : Window
{
    private static readonly Func<Control>[] PageFactories =
    {
        () => new DashboardView(),
        () => new NetWorthView(),
        () => new AccountsView(),
        () => new TransactionsView(),
        () => new BudgetsView(),
        () => new DebtPayoffView(),
        () => new PridavelntView(),
        () => new RecurringView(),
        () => new RulesView(),
        () => new AIAdvisorView(),
        () => new AIPlannerView(),
        () => new ReportsView(),
        () => new CashFlowView()
    };

    public MainWindow()
    {
        InitializeComponent();

        // Each selection change constructs a fresh view, so page state is not kept when navigating
        // away and back. Any index outside 0 to 12, such as -1 when the selection is cleared,
        // falls back to the Dashboard.
        NavList.SelectionChanged += (_, _) =>
        {
            ContentArea.Content = NavList.SelectedIndex switch
            {
                0 => new DashboardView(),
                1 => new NetWorthView(),
                2 => new AccountsView(),
                3 => new TransactionsView(),
                4 => new BudgetsView(),
                5 => new DebtPayoffView(),
                6 => new PridavelntView(),
                7 => new RecurringView(),
                8 => new RulesView(),
                9 => new AIAdvisorView(),
                10 => new AIPlannerView(),
                11 => new ReportsView(),
                12 => new CashFlowView(),
                _ => new DashboardView()
            };
        };

        // Wire data import service and import button
        if (DataContext is MainViewModel mainVm
            && App.Services!.GetService(typeof(DataImportService)) is DataImportService importSvc)
        {
            // Hands the resolved service to the import view model before the button handler below
            // can call RunAsync.
            mainVm.Import.WireImportService(importSvc);

            ImportButton.Click += async (_, _) =>
            {
                // Single-file picker whose first filter limits choices to PDF, CSV and Excel
                // statements, with a second filter allowing any file.
                var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = "Select statement file (PDF / CSV / Excel)",
                    AllowMultiple = false,
                    FileTypeFilter = new[]
                    {
                        new FilePickerFileType("Statements") { Patterns = new[] { "*.pdf", "*.csv", "*.xls", "*.xlsx" } },
                        new FilePickerFileType("All Files") { Patterns = new[] { "*.*" } }
                    },
                });

                // A cancelled picker returns an empty list, so nothing runs. Otherwise only the
                // first file's local filesystem path is passed on.
                if (files.Count > 0)
                    await mainVm.Import.RunAsync(files[0].Path.LocalPath);
            };

            // Auto-navigate to Dashboard when Reload succeeds
            mainVm.Import.NavigateRequested += () => NavList.SelectedIndex = 0;
        }

        // Startup shows the Dashboard directly, without changing the list's selected index.
        ContentArea.Content = new DashboardView();
    }

    /// <summary>
    /// The data argument is ignored. Every visual property binds by path against the item's data
    /// context. The command is looked up on the DataContext of the nearest ancestor Window, with
    /// the item's Route as its parameter.
    /// </summary>
    private static IDataTemplate CreateNavItemTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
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
            button.Bind(Button.CommandProperty, new Binding("DataContext.NavigateToCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
            });
            button.Bind(Button.CommandParameterProperty, new Binding("Route"));

            // The style targets the ContentPresenter inside the button template while the pointer
            // is over it, so the NavHoverBg resource replaces the bound background. Because the
            // resource is dynamic, it follows later resource changes.
            button.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover").Template().OfType<ContentPresenter>())
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("NavHoverBg"))
                }
            });

            // Three columns: a 3-pixel active bar, a 22-pixel icon and the remaining width for the
            // label.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("3,22,*"),
                Margin = new Thickness(0, 0, 16, 0)
            };

            var activeBar = new Border
            {
                Width = 3,
                CornerRadius = new CornerRadius(0, 2, 2, 0),
                Background = new SolidColorBrush(Color.FromUInt32(0xFF1E6EC8)),
                VerticalAlignment = VerticalAlignment.Stretch
            };
            Grid.SetColumn(activeBar, 0);
            // Bound visibility lets only items whose ShowActiveBar is true show the bar.
            activeBar.Bind(Visual.IsVisibleProperty, new Binding("ShowActiveBar"));
            grid.Children.Add(activeBar);

            // The glyph text comes from the bound Icon string and is drawn with the listed icon
            // fonts, falling back to the second if the first is absent.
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

            button.Content = grid;
            return button;
        });

    private void OpenUpdate_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Shell execute opens the address with the system's default handler. Any failure is
        // ignored, so the click does nothing.
        try { Process.Start(new ProcessStartInfo("https://releases.example/finance-app/latest") { UseShellExecute = true }); }
        catch { }
    }

    protected override void OnClosed(EventArgs e)
    {
        // All shutdown work is skipped unless the DataContext is a MainViewModel.
        if (DataContext is MainViewModel vm)
        {
            // Persist nav width
            try
            {
                // A failed save is swallowed so the backup and shutdown below still run.
                SettingsService.Save(new SettingsService.AppUiSettings { NavWidth = vm.NavWidth });
            }
            catch { }

            try
            {
                var backup = App.Services!.GetService(typeof(BackupService)) as BackupService;
                var linkSvc = App.Services!.GetService(typeof(LinkServerService)) as LinkServerService;
                // The backup and the link server stop run on the thread pool at the same time. A
                // missing backup service becomes a no-op, and a missing link service becomes an
                // already completed task.
                var backupTask = Task.Run(() => backup?.CreateBackup());
                var stopTask = linkSvc != null ? Task.Run(() => linkSvc.StopAsync()) : Task.CompletedTask;
                // Blocks the closing thread until both tasks finish. Any exception they raise
                // surfaces here as an aggregate and is swallowed by the catch.
                Task.WaitAll(backupTask, stopTask);
            }
            catch { }
        }

        // Called after the backup and stop work has finished.
        base.OnClosed(e);
    }
}
