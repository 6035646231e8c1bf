/*
 * Builds the whole main window in code: it sets window properties, registers keyboard shortcuts,
 * and fills a single-cell root grid with a two-column shell (sidebar and main area), a toast and a
 * dimmed overlay. Most controls get their content through BindPath, which binds to the inherited
 * DataContext, and their colors through BindResource, so text follows the view model and colors
 * follow theme resources. The main area and the overlay each pick what to show with per-type
 * FuncDataTemplates, keyed on the runtime type of CurrentView or OverlayContent. Each Build helper
 * returns a detached control that has already been given its Grid row or column, and the caller
 * only adds it to the parent grid. BuildLayout is the entry point that calls all the other
 * builders.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using FinanceApp.Services;
using FinanceApp.UI.Services;
using FinanceApp.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace FinanceApp.UI.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Static and shared by every text element built here. Only text and icons that set FontFamily
    /// explicitly use it.
    /// </summary>
    private static readonly FontFamily UiFont = new("Segoe UI");
    /// <summary>
    /// The comma-separated value is a fallback list: the first family that resolves is used for the
    /// icon glyphs.
    /// </summary>
    private static readonly FontFamily IconFont = new("Segoe Fluent Icons,Segoe MDL2 Assets");

    /// <summary>
    /// Replaces the window's Content with a freshly built tree, so calling it again would discard
    /// the previous controls and their state. It would also add every key binding a second time.
    /// </summary>
    private void BuildLayout()
    {
        Title = "Vaultly";
        // The icon is opened from an embedded avares resource. If that asset is not packaged with
        // the assembly, opening it throws and the rest of the layout is never built.
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://FinanceApp.UI/Assets/Icons/Vaultly.ico")));
        Width = 1600;
        Height = 960;
        MinWidth = 1200;
        MinHeight = 750;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Bound as a dynamic resource rather than assigned, so the window background changes when
        // the theme's resource dictionaries change.
        BindResource(this, BackgroundProperty, "AppBackground");

        // The number keys follow the sidebar order, with Ctrl+0 as the tenth entry. A digit key is
        // named D1…D0: a bare "5" would parse as the Key enum's value 5 (Clear).
        AddKeyBinding("Ctrl+D1", "NavDashboardCommand");
        AddKeyBinding("Ctrl+D2", "NavAccountsCommand");
        AddKeyBinding("Ctrl+D3", "NavTransactionsCommand");
        AddKeyBinding("Ctrl+D4", "NavBudgetsCommand");
        AddKeyBinding("Ctrl+D5", "NavNetWorthCommand");
        AddKeyBinding("Ctrl+D6", "NavDebtCommand");
        AddKeyBinding("Ctrl+D7", "NavReportsCommand");
        AddKeyBinding("Ctrl+D8", "NavRecurringCommand");
        AddKeyBinding("Ctrl+D9", "NavCashFlowCommand");
        AddKeyBinding("Ctrl+D0", "NavBillsCommand");
        // OemComma is the comma key, so Ctrl+, opens settings.
        AddKeyBinding("Ctrl+OemComma", "NavSettingsCommand");
        AddKeyBinding("Ctrl+T", "QuickAddTransactionCommand");
        AddKeyBinding("F5", "QuickSyncCommand");
        // The Ctrl+Shift shortcuts reach pages outside the numbered sidebar order and do not clash
        // with the Ctrl+digit set above.
        AddKeyBinding("Ctrl+Shift+A", "NavAiAdvisorCommand");
        AddKeyBinding("Ctrl+Shift+G", "NavGoalsCommand");
        AddKeyBinding("Ctrl+Shift+R", "NavPridavelntCommand");
        AddKeyBinding("Ctrl+Shift+P", "NavAiPlannerCommand");
        AddKeyBinding("Ctrl+Shift+B", "NavBankSyncCommand");
        AddKeyBinding("Ctrl+K", "OpenPaletteCommand");

        // Every child of this grid shares its one cell, so the shell, toast and overlay all
        // overlap. Stacking between them is decided by ZIndex, not by the order they are added.
        var root = new Grid();
        Content = root;

        // The sidebar column is fixed at 210 pixels and the main area takes all remaining width.
        // BuildSidebar and BuildMainArea set columns 0 and 1 on their own roots.
        var shell = new Grid { ColumnDefinitions = new ColumnDefinitions("210,*") };
        root.Children.Add(shell);
        shell.Children.Add(BuildSidebar());
        shell.Children.Add(BuildMainArea());

        // The toast has ZIndex 200 and the overlay has ZIndex 100, so a toast still shows above an
        // open dialog even though it is added first.
        root.Children.Add(BuildToast());
        root.Children.Add(BuildOverlay());
    }

    /// <summary>
    /// Produces the left column as four rows: a 48 px brand strip, an auto-height net worth tile, a
    /// scrolling navigation list that takes the leftover height, and an auto-height footer. Only
    /// the navigation row scrolls, so the brand, tile and footer stay fixed when the list is taller
    /// than the window.
    /// </summary>
    private Control BuildSidebar()
    {
        var sidebar = new Border { BorderThickness = new Thickness(0, 0, 1, 0) };
        Grid.SetColumn(sidebar, 0);
        BindResource(sidebar, Border.BackgroundProperty, "CardBackground");
        BindResource(sidebar, Border.BorderBrushProperty, "BorderDefault");

        var layout = new Grid { RowDefinitions = new RowDefinitions("48,Auto,*,Auto") };
        sidebar.Child = layout;

        // These colors are fixed brushes, not theme resources, so the brand strip looks the same
        // in light and dark mode.
        var brand = new Border
        {
            Background = Solid("#FF1C3A5F"),
            BorderBrush = Solid("#FF26507F"),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        Grid.SetRow(brand, 0);
        var brandText = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 16, 0),
            Spacing = 0
        };
        brandText.Children.Add(new TextBlock
        {
            Text = "VAULTLY",
            FontSize = 14,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White,
            FontFamily = UiFont
        });
        brandText.Children.Add(new TextBlock
        {
            Text = "Personal & Business Finance",
            FontSize = 9,
            Foreground = Solid("#FF7BA8CF"),
            FontFamily = UiFont
        });
        brand.Child = brandText;
        layout.Children.Add(brand);

        var netWorthTile = new Border
        {
            Padding = new Thickness(16, 11, 16, 11),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        Grid.SetRow(netWorthTile, 1);
        BindResource(netWorthTile, Border.BackgroundProperty, "NetWorthTileBg");
        BindResource(netWorthTile, Border.BorderBrushProperty, "NetWorthTileBorder");
        var netWorthStack = new StackPanel { Spacing = 1 };
        var netWorthLabel = new TextBlock
        {
            Text = "NET WORTH",
            FontSize = 9,
            FontWeight = FontWeight.Bold,
            FontFamily = UiFont
        };
        BindResource(netWorthLabel, TextBlock.ForegroundProperty, "NetWorthTileLabel");
        netWorthStack.Children.Add(netWorthLabel);
        var netWorthValue = new TextBlock
        {
            FontSize = 18,
            FontWeight = FontWeight.Bold,
            FontFamily = UiFont
        };
        BindPath(netWorthValue, TextBlock.TextProperty, "NetWorthDisplay");
        // The foreground brush comes from the view model's NetWorthColor property, not from a
        // resource key, so the view model decides the color.
        BindPath(netWorthValue, TextBlock.ForegroundProperty, "NetWorthColor");
        netWorthStack.Children.Add(netWorthValue);
        netWorthTile.Child = netWorthStack;
        layout.Children.Add(netWorthTile);

        var navScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(navScroll, 2);
        var nav = new StackPanel();
        BindResource(nav, Panel.BackgroundProperty, "CardBackground");

        nav.Children.Add(SectionHeader("OVERVIEW"));
        // The template ignores its arguments and builds a new control for each NavItem. The
        // ItemsControl gives each generated control its item as DataContext, so bindings inside
        // resolve against that NavItem.
        var coreItems = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<NavItem>((_, _) => BuildCoreNavItem())
        };
        BindPath(coreItems, ItemsControl.ItemsSourceProperty, "CoreNavItems");
        nav.Children.Add(coreItems);

        nav.Children.Add(SectionHeader("PLANNING"));
        var planningItems = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<NavItem>((_, _) => BuildPlanningNavItem())
        };
        BindPath(planningItems, ItemsControl.ItemsSourceProperty, "PlanningNavItems");
        nav.Children.Add(planningItems);

        // One IsAiEnabled binding hides the AI header and both AI buttons together.
        var aiSection = new StackPanel();
        BindPath(aiSection, Visual.IsVisibleProperty, "IsAiEnabled");
        aiSection.Children.Add(SectionHeader("AI"));
        // Unlike the list sections, these two buttons bind through a property path on the window's
        // DataContext, given as the first argument, and pass the second argument to
        // NavigateToCommand.
        aiSection.Children.Add(AiNavButton("AiNavItem", "advisor"));
        aiSection.Children.Add(AiNavButton("AiPlannerNavItem", "planner"));
        nav.Children.Add(aiSection);

        nav.Children.Add(SectionHeader("SYSTEM"));
        var systemItems = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<NavItem>((_, _) => BuildSystemNavItem())
        };
        BindPath(systemItems, ItemsControl.ItemsSourceProperty, "SystemNavItems");
        nav.Children.Add(systemItems);

        navScroll.Content = nav;
        layout.Children.Add(navScroll);

        layout.Children.Add(BuildFooter());
        return sidebar;
    }

    /// <summary>
    /// Three columns hold the avatar and the dark-mode button at their natural widths, with the
    /// user text between them taking the rest. The text trims with an ellipsis instead of pushing
    /// the button out.
    /// </summary>
    private Control BuildFooter()
    {
        var footer = new Border
        {
            Padding = new Thickness(12, 10, 12, 10),
            BorderThickness = new Thickness(0, 1, 0, 0)
        };
        Grid.SetRow(footer, 3);
        BindResource(footer, Border.BackgroundProperty, "FooterBackground");
        BindResource(footer, Border.BorderBrushProperty, "BorderDefault");

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        footer.Child = grid;

        // A CornerRadius of 16 on a 32 by 32 box turns the avatar into a circle that holds the
        // initial.
        var avatar = new Border
        {
            Background = Solid("#FF1E6EC8"),
            Width = 32,
            Height = 32,
            CornerRadius = new CornerRadius(16),
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(avatar, 0);
        var initial = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White,
            FontFamily = UiFont,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindPath(initial, TextBlock.TextProperty, "UserInitial");
        avatar.Child = initial;
        grid.Children.Add(avatar);

        var user = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(user, 1);
        var userName = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            FontFamily = UiFont,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        BindPath(userName, TextBlock.TextProperty, "UserDisplayName");
        BindResource(userName, TextBlock.ForegroundProperty, "PrimaryText");
        user.Children.Add(userName);
        var userStatus = new TextBlock
        {
            FontSize = 10,
            FontFamily = UiFont,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        BindPath(userStatus, TextBlock.TextProperty, "UserStatusLine");
        BindResource(userStatus, TextBlock.ForegroundProperty, "SecondaryText");
        user.Children.Add(userStatus);
        grid.Children.Add(user);

        // The button starts transparent and only shows a fill while the pointer is over it,
        // through the NavItemHoverBg hover style. Its glyph and tooltip both come from the view
        // model, so they can change with the current mode.
        var darkMode = new Button
        {
            Background = Solid("#00FFFFFF"),
            BorderThickness = new Thickness(0),
            Width = 32,
            Height = 32,
            Padding = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(darkMode, 2);
        BindPath(darkMode, Button.CommandProperty, "ToggleDarkModeCommand");
        BindPath(darkMode, ToolTip.TipProperty, "DarkModeTooltip");
        darkMode.Styles.Add(HoverStyle("NavItemHoverBg"));
        var darkModeIcon = new TextBlock
        {
            FontFamily = IconFont,
            FontSize = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindPath(darkModeIcon, TextBlock.TextProperty, "DarkModeIcon");
        BindResource(darkModeIcon, TextBlock.ForegroundProperty, "SecondaryText");
        darkMode.Content = darkModeIcon;
        grid.Children.Add(darkMode);

        return footer;
    }

    /// <summary>
    /// Four rows hold a 48 px top bar, a 2 px accent line, the update banner, and the page area,
    /// which takes the remaining height. The banner row is Auto, so it collapses to zero height
    /// while the banner is hidden. ClipToBounds keeps page content from drawing outside this
    /// column.
    /// </summary>
    private Control BuildMainArea()
    {
        var main = new Grid
        {
            RowDefinitions = new RowDefinitions("48,2,Auto,*"),
            ClipToBounds = true
        };
        Grid.SetColumn(main, 1);

        var topBar = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(22, 0, 22, 0)
        };
        Grid.SetRow(topBar, 0);
        BindResource(topBar, Border.BackgroundProperty, "TopBarBackground");
        BindResource(topBar, Border.BorderBrushProperty, "BorderDefault");

        var topGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        topBar.Child = topGrid;

        var pageTitle = new TextBlock
        {
            FontFamily = UiFont,
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(pageTitle, 0);
        BindPath(pageTitle, TextBlock.TextProperty, "PageTitle");
        BindResource(pageTitle, TextBlock.ForegroundProperty, "PrimaryText");
        topGrid.Children.Add(pageTitle);

        var status = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(status, 1);

        // Shown only while IsDatabaseCorrupted is true. Clicking it runs
        // OpenSettingsForRecoveryCommand, and the hover tooltip shows DatabaseRecoveryMessage.
        var recovery = new Button
        {
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8, 3, 8, 3),
            CornerRadius = new CornerRadius(3),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        };
        BindPath(recovery, Visual.IsVisibleProperty, "IsDatabaseCorrupted");
        BindPath(recovery, Button.CommandProperty, "OpenSettingsForRecoveryCommand");
        BindResource(recovery, TemplatedControl.BackgroundProperty, "ErrorBg");
        BindResource(recovery, TemplatedControl.BorderBrushProperty, "ErrorText");
        BindPath(recovery, ToolTip.TipProperty, "DatabaseRecoveryMessage");
        var recoveryContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        var recoveryIcon = new TextBlock
        {
            Text = "\uE7BA",
            FontFamily = IconFont,
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(recoveryIcon, TextBlock.ForegroundProperty, "ErrorText");
        recoveryContent.Children.Add(recoveryIcon);
        var recoveryText = new TextBlock
        {
            Text = "Database needs recovery",
            FontFamily = UiFont,
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(recoveryText, TextBlock.ForegroundProperty, "ErrorText");
        recoveryContent.Children.Add(recoveryText);
        var recoveryArrow = new TextBlock
        {
            Text = "→",
            FontFamily = UiFont,
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(recoveryArrow, TextBlock.ForegroundProperty, "ErrorText");
        recoveryContent.Children.Add(recoveryArrow);
        recovery.Content = recoveryContent;
        status.Children.Add(recovery);

        // The status strip reads left to right as: recovery button (when visible), today's date
        // label, a dot separator, and the last-import label. LabelIcon and LabelText give the
        // icons and texts one shared style.
        status.Children.Add(LabelIcon("\uE787"));
        status.Children.Add(LabelText("TodayDisplay"));
        status.Children.Add(new TextBlock
        {
            Text = "·",
            FontFamily = UiFont,
            FontSize = 11,
            Foreground = Solid("#FFD9E2EE"),
            VerticalAlignment = VerticalAlignment.Center
        });
        status.Children.Add(LabelIcon("\uE8CE"));
        status.Children.Add(LabelText("LastImportDisplay"));

        topGrid.Children.Add(status);
        main.Children.Add(topBar);

        // A fixed-color 2 px strip that fills row 1 beneath the top bar.
        var accent = new Border { Background = Solid("#FF1E6EC8") };
        Grid.SetRow(accent, 1);
        main.Children.Add(accent);

        main.Children.Add(BuildUpdateBanner());

        // Disabling the horizontal scrollbar limits content to the viewport width, so pages
        // stretch and wrap instead of growing sideways. Only vertical scrolling is offered.
        var pageScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        Grid.SetRow(pageScroll, 3);
        BindResource(pageScroll, TemplatedControl.BackgroundProperty, "AppBackground");

        // Shows whatever CurrentView holds and picks a builder by its runtime type. Each time
        // CurrentView changes, the matching Build*View method builds a new view. NetWorthViewModel
        // and GoalsViewModel also have templates in the overlay host, but the two hosts keep
        // separate template lists, so the same type can appear as a page here and as a dialog
        // there.
        var page = new ContentControl
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Top,
            VerticalContentAlignment = VerticalAlignment.Top,
            Margin = new Thickness(20, 16, 20, 0)
        };
        BindPath(page, ContentControl.ContentProperty, "CurrentView");
        page.DataTemplates.Add(new FuncDataTemplate<DashboardViewModel>((_, _) => BuildDashboardView()));
        page.DataTemplates.Add(new FuncDataTemplate<NetWorthViewModel>((_, _) => BuildNetWorthView()));
        page.DataTemplates.Add(new FuncDataTemplate<AccountsViewModel>((_, _) => BuildAccountsView()));
        page.DataTemplates.Add(new FuncDataTemplate<TransactionsViewModel>((_, _) => BuildTransactionsView()));
        page.DataTemplates.Add(new FuncDataTemplate<BudgetsViewModel>((_, _) => BuildBudgetsView()));
        page.DataTemplates.Add(new FuncDataTemplate<DebtPayoffViewModel>((_, _) => BuildDebtPayoffView()));
        page.DataTemplates.Add(new FuncDataTemplate<PridavelntViewModel>((_, _) => BuildPridavelntView()));
        page.DataTemplates.Add(new FuncDataTemplate<RecurringViewModel>((_, _) => BuildRecurringView()));
        page.DataTemplates.Add(new FuncDataTemplate<RulesViewModel>((_, _) => BuildRulesView()));
        page.DataTemplates.Add(new FuncDataTemplate<AIAdvisorViewModel>((_, _) => BuildAiAdvisorView()));
        page.DataTemplates.Add(new FuncDataTemplate<AIPlannerViewModel>((_, _) => BuildAiPlannerView()));
        page.DataTemplates.Add(new FuncDataTemplate<ReportsViewModel>((_, _) => BuildReportsView()));
        page.DataTemplates.Add(new FuncDataTemplate<CashFlowViewModel>((_, _) => BuildCashFlowView()));
        page.DataTemplates.Add(new FuncDataTemplate<BillCalendarViewModel>((_, _) => BuildBillCalendarView()));
        page.DataTemplates.Add(new FuncDataTemplate<GoalsViewModel>((_, _) => BuildGoalsView()));
        page.DataTemplates.Add(new FuncDataTemplate<MerchantRulesViewModel>((_, _) => BuildMerchantRulesView()));
        page.DataTemplates.Add(new FuncDataTemplate<BankConnectionsViewModel>((_, _) => BuildBankConnectionsView()));
        page.DataTemplates.Add(new FuncDataTemplate<SettingsViewModel>((_, _) => BuildSettingsView()));
        pageScroll.Content = page;
        main.Children.Add(pageScroll);

        return main;
    }

    /// <summary>
    /// Sits in row 2 of the main area and is visible only while IsUpdateAvailable is true. Its four
    /// columns hold an icon, the message (which takes the free width), a Download button and a
    /// dismiss button.
    /// </summary>
    private Control BuildUpdateBanner()
    {
        // The background's leading alpha byte 22 makes it a faint tint of the accent color rather
        // than a solid fill.
        var banner = new Border
        {
            Background = Solid("#221E6EC8"),
            BorderBrush = Solid("#FFBDD7F8"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(22, 10, 22, 10)
        };
        Grid.SetRow(banner, 2);
        BindPath(banner, Visual.IsVisibleProperty, "IsUpdateAvailable");

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto") };
        banner.Child = grid;

        var icon = new TextBlock
        {
            Text = "\uE896",
            FontFamily = IconFont,
            FontSize = 14,
            Foreground = Solid("#FF1E6EC8"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        };
        Grid.SetColumn(icon, 0);
        grid.Children.Add(icon);

        var message = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(message, 1);
        var messageText = new TextBlock
        {
            Text = "A new version of Vaultly is available:",
            FontFamily = UiFont,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(messageText, TextBlock.ForegroundProperty, "PrimaryText");
        message.Children.Add(messageText);
        var version = new TextBlock
        {
            FontFamily = UiFont,
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Binds directly instead of through BindPath because it needs a StringFormat. The bound
        // version string is shown with a literal v in front of it.
        version.Bind(TextBlock.TextProperty, new Binding("UpdateAvailableVersion") { StringFormat = "v{0}" });
        BindResource(version, TextBlock.ForegroundProperty, "PrimaryText");
        message.Children.Add(version);
        grid.Children.Add(message);

        var download = new Button
        {
            Background = Solid("#FF1C3A5F"),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(14, 5, 14, 5),
            CornerRadius = new CornerRadius(3),
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = UiFont,
            FontSize = 11,
            FontWeight = FontWeight.SemiBold
        };
        Grid.SetColumn(download, 2);
        BindPath(download, Button.CommandProperty, "DownloadUpdateCommand");
        var downloadContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        downloadContent.Children.Add(new TextBlock { Text = "Download", Foreground = Brushes.White });
        downloadContent.Children.Add(new TextBlock
        {
            Text = "\uE896",
            FontFamily = IconFont,
            FontSize = 10,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center
        });
        download.Content = downloadContent;
        grid.Children.Add(download);

        // A transparent, borderless button that runs DismissUpdateCommand; only its muted glyph is
        // visible.
        var dismiss = new Button
        {
            Background = Solid("#00FFFFFF"),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6, 4, 6, 4),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(dismiss, 3);
        BindPath(dismiss, Button.CommandProperty, "DismissUpdateCommand");
        ToolTip.SetTip(dismiss, "Dismiss for this version");
        var dismissIcon = new TextBlock
        {
            Text = "\uE894",
            FontFamily = IconFont,
            FontSize = 11
        };
        BindResource(dismissIcon, TextBlock.ForegroundProperty, "MutedText");
        dismiss.Content = dismissIcon;
        grid.Children.Add(dismiss);

        return banner;
    }

    /// <summary>
    /// Anchored to the bottom-right corner with a 24 px inset. MaxWidth 400 together with text
    /// wrapping turns long messages into several lines instead of widening the toast. Its
    /// visibility, background brush and text all come from the view model, so the view model
    /// controls when it appears and what it looks like.
    /// </summary>
    private Control BuildToast()
    {
        var toast = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(16, 11, 16, 11),
            ZIndex = 200,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 24, 24),
            MaxWidth = 400,
            BoxShadow = BoxShadows.Parse("0 4 16 0 #40000000")
        };
        BindPath(toast, Visual.IsVisibleProperty, "IsToastVisible");
        BindPath(toast, Border.BackgroundProperty, "ToastBackground");

        var content = new StackPanel { Orientation = Orientation.Vertical, Spacing = 10 };
        var message = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brushes.White,
            FontFamily = UiFont,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindPath(message, TextBlock.TextProperty, "ToastMessage");
        content.Children.Add(message);
        toast.Child = content;
        return toast;
    }

    /// <summary>
    /// Covers the whole root grid with a half-transparent black backdrop at ZIndex 100, above the
    /// shell. The chosen dialog is centered inside it.
    /// </summary>
    private Control BuildOverlay()
    {
        var overlay = new Border
        {
            Background = Solid("#80000000"),
            ZIndex = 100
        };
        // Hit testing and visibility both follow IsOverlayVisible, so the backdrop blocks clicks
        // to the shell only while it is shown.
        BindPath(overlay, InputElement.IsHitTestVisibleProperty, "IsOverlayVisible");
        BindPath(overlay, Visual.IsVisibleProperty, "IsOverlayVisible");

        var host = new ContentControl
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Each overlay view model type maps to its own builder, and the chosen control appears at
        // the backdrop's center at its natural size.
        BindPath(host, ContentControl.ContentProperty, "OverlayContent");
        host.DataTemplates.Add(new FuncDataTemplate<CommandPaletteViewModel>((_, _) => BuildCommandPaletteView()));
        host.DataTemplates.Add(new FuncDataTemplate<TransactionDialogViewModel>((_, _) => BuildTransactionDialogView()));
        host.DataTemplates.Add(new FuncDataTemplate<ImportViewModel>((_, _) => BuildImportView()));
        host.DataTemplates.Add(new FuncDataTemplate<AccountDialogViewModel>((_, _) => BuildAccountDialogView()));
        host.DataTemplates.Add(new FuncDataTemplate<NetWorthViewModel>((_, _) => BuildNetWorthOverlay()));
        host.DataTemplates.Add(new FuncDataTemplate<GoalsViewModel>((_, _) => BuildGoalsOverlay()));
        overlay.Child = host;
        return overlay;
    }

    /// <summary>
    /// The first argument is a property path on the window's DataContext, and every binding below
    /// adds a sub-path to it. For example, "AiNavItem" binds the label to "AiNavItem.Label". The
    /// second argument becomes the CommandParameter for NavigateToCommand, so both buttons share
    /// one command and differ only by that string.
    /// </summary>
    private Button AiNavButton(string item, string target)
    {
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Margin = new Thickness(0),
            CommandParameter = target
        };
        BindPath(button, TemplatedControl.BackgroundProperty, item + ".NavBackground");
        BindPath(button, Button.CommandProperty, "NavigateToCommand");
        button.Styles.Add(HoverStyle("NavHoverBg"));

        // The three columns are a 3 px active indicator, a 22 px icon slot, and the label, which
        // fills the rest. The 16 px right margin keeps the label off the sidebar's edge.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("3,22,*"),
            Margin = new Thickness(0, 0, 16, 0)
        };

        var activeBar = new Border
        {
            Width = 3,
            CornerRadius = new CornerRadius(0, 2, 2, 0),
            Background = Solid("#FF1E6EC8"),
            VerticalAlignment = VerticalAlignment.Stretch
        };
        Grid.SetColumn(activeBar, 0);
        // The indicator is visible only when the bound item's ShowActiveBar is true. Background,
        // icon color, font weight and foreground are also bound to the item, so the view model
        // controls how the selected state looks.
        BindPath(activeBar, Visual.IsVisibleProperty, item + ".ShowActiveBar");
        grid.Children.Add(activeBar);

        var icon = new TextBlock
        {
            FontFamily = IconFont,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 7, 0, 7)
        };
        Grid.SetColumn(icon, 1);
        BindPath(icon, TextBlock.TextProperty, item + ".Icon");
        BindPath(icon, TextBlock.ForegroundProperty, item + ".NavIconColor");
        grid.Children.Add(icon);

        var label = new TextBlock
        {
            FontFamily = UiFont,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 7, 0, 7)
        };
        Grid.SetColumn(label, 2);
        BindPath(label, TextBlock.TextProperty, item + ".Label");
        BindPath(label, TextBlock.FontWeightProperty, item + ".NavFontWeight");
        BindPath(label, TextBlock.ForegroundProperty, item + ".NavForeground");
        grid.Children.Add(label);

        button.Content = grid;
        return button;
    }

    /// <summary>
    /// A fixed-color, small bold caption that separates the sidebar's navigation groups. The 14 px
    /// top margin adds space above each group.
    /// </summary>
    private static TextBlock SectionHeader(string text) => new()
    {
        Text = text,
        FontSize = 9,
        FontWeight = FontWeight.Bold,
        Foreground = Solid("#FF6B8EAF"),
        FontFamily = UiFont,
        Margin = new Thickness(16, 14, 0, 4)
    };

    /// <summary>
    /// Makes a small icon glyph in the top-bar status style. Its color comes from the LabelText
    /// resource, so it matches LabelText's output.
    /// </summary>
    private static TextBlock LabelIcon(string glyph)
    {
        var icon = new TextBlock
        {
            Text = glyph,
            FontFamily = IconFont,
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(icon, TextBlock.ForegroundProperty, "LabelText");
        return icon;
    }

    /// <summary>
    /// The text comes from a binding path on the DataContext, not from a literal, so the view model
    /// keeps it up to date.
    /// </summary>
    private static TextBlock LabelText(string path)
    {
        var text = new TextBlock
        {
            FontFamily = UiFont,
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindPath(text, TextBlock.TextProperty, path);
        BindResource(text, TextBlock.ForegroundProperty, "LabelText");
        return text;
    }

    /// <summary>
    /// The selector reaches into the button's template and sets its ContentPresenter's Background
    /// only while the pointer is over the button. Because each call's result is added to a single
    /// button's Styles, it affects only that button. The color is a dynamic resource, so it follows
    /// theme changes.
    /// </summary>
    private static Style HoverStyle(string resourceKey) =>
        new(x => x.OfType<Button>().Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension(resourceKey))
            }
        };

    /// <summary>
    /// The gesture string is parsed once here, and an unparseable string throws during layout.
    /// Bindings live on the window, so each shortcut works wherever focus is inside the window.
    /// </summary>
    private void AddKeyBinding(string gesture, string command)
    {
        var keyBinding = new KeyBinding { Gesture = KeyGesture.Parse(gesture) };
        // A KeyBinding is not part of the visual tree and has no DataContext. The window is the
        // binding's source, so the command path resolves against the window's DataContext. If the
        // path is missing there, the command stays null and the gesture does nothing.
        keyBinding.Bind(KeyBinding.CommandProperty, new Binding("DataContext." + command) { Source = this });
        KeyBindings.Add(keyBinding);
    }

    /// <summary>
    /// A Binding with no Source resolves its path against the target's DataContext. For most
    /// controls that is inherited from the window, and for controls built inside item templates it
    /// is the item.
    /// </summary>
    private static void BindPath(AvaloniaObject target, AvaloniaProperty property, string path) =>
        target.Bind(property, new Binding(path));

    /// <summary>
    /// The key is looked up through the control's resource scope. The value is applied once the
    /// control is attached and is refreshed whenever the resource changes, such as when the theme
    /// switches.
    /// </summary>
    private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key) =>
        target.Bind(property, new DynamicResourceExtension(key));

    /// <summary>
    /// Color.Parse reads #AARRGGBB strings, so the first byte is the alpha channel, for example
    /// #00FFFFFF is fully transparent. The immutable brush can be shared safely between controls.
    /// </summary>
    private static IBrush Solid(string color) => new ImmutableSolidColorBrush(Color.Parse(color));
}
