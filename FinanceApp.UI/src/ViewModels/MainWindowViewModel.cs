/*
 * Runs the main window: the sidebar routes, the page in view, and the tiles, footer, update
 * banner, toasts and overlay around it. NavigateTo is the centre: it resolves each page's view
 * model in a fresh service scope, hands the overlay callbacks to pages that open dialogs, and
 * refreshes the footer and tiles. The tiles read the database through short-lived contexts from
 * the factory, apart from any page scope. A static constructor hooks service events once and sends
 * them to the newest instance through _current, posting most of them to the UI thread. Toasts run
 * one after another through a chained Task.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinanceApp.Data;
using FinanceApp.Data.Enums;
using FinanceApp.Services;
using FinanceApp.Services.Licensing;
using FinanceApp.Services.Updates;
using FinanceApp.UI.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace FinanceApp.UI.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    /// <summary>Raised by NotifyAiEnabledChanged; every main window view model re-reads the setting.</summary>
    private static event Action? AiEnabledChanged;

    /// <summary>
    /// Read when the palette is built, to leave the AI pages out while AI is off.
    /// </summary>
    [ObservableProperty] private bool _isAiEnabled;

    /// <summary>Settings calls this after saving IsAiEnabled, so the sidebar's AI section follows it.</summary>
    public static void NotifyAiEnabledChanged() => AiEnabledChanged?.Invoke();

    /// <summary>
    /// The root provider: page scopes are created from it, and the sync service is resolved from
    /// it.
    /// </summary>
    private readonly IServiceProvider _services;
    /// <summary>
    /// The tiles and the palette open their own short-lived contexts from this factory, apart from
    /// the page scope.
    /// </summary>
    private readonly IDbContextFactory<AppDbContext> _dbFactory;

    // ── Sidebar ──────────────────────────────────────────────────────────────
    // The first ten entries follow Ctrl+1 … Ctrl+0 in order.
    public ObservableCollection<NavItem> CoreNavItems { get; } = new()
    {
        new("Dashboard",    "\uE80F", "dashboard"),
        new("Accounts",     "\uE825", "accounts"),
        new("Transactions", "\uE8C7", "transactions"),
        new("Budgets",      "\uE9D2", "budgets"),
        new("Net Worth",    "\uE9D9", "networth"),
    };
    /// <summary>
    /// Every route key in Pages also has a NavItem in one of these lists or the two AI items.
    /// NavigateTo looks up the title with First, which throws when a route has no NavItem.
    /// </summary>
    public ObservableCollection<NavItem> PlanningNavItems { get; } = new()
    {
        new("Debt Payoff",   "\uE8C8", "debt"),
        new("Reports",       "\uE9F9", "reports"),
        new("Recurring",     "\uE8EE", "recurring"),
        new("Cash Flow",     "\uE81C", "cashflow"),
        new("Bill Calendar", "\uE787", "bills"),
        new("Goals",         "\uE734", "goals"),
        new("Pridavelnt",    "\uE8EF", "pridavelnt"),
    };
    /// <summary>
    /// Kept apart from the lists so the palette can drop them while AI is off.
    /// </summary>
    public NavItem AiNavItem        { get; } = new("Finance Advisor", "\uE99A", "advisor");
    public NavItem AiPlannerNavItem { get; } = new("Finance Planner", "\uE8F4", "planner");
    public ObservableCollection<NavItem> SystemNavItems { get; } = new()
    {
        new("Bank Connections", "\uE71B", "bankconnections"),
        new("Rules",            "\uE71C", "rules"),
        new("Merchant Rules",   "\uE8EC", "merchantrules"),
        new("Settings",         "\uE713", "settings"),
    };

    /// <summary>
    /// Used for the active highlight, the page title lookup and the palette's page entries.
    /// </summary>
    private IEnumerable<NavItem> AllNavItems =>
        CoreNavItems.Concat(PlanningNavItems).Append(AiNavItem).Append(AiPlannerNavItem).Concat(SystemNavItems);

    /// <summary>Each route's page view model, resolved fresh from the page's own scope.</summary>
    private static readonly Dictionary<string, Func<IServiceProvider, object>> Pages = new()
    {
        ["dashboard"]       = sp => sp.GetRequiredService<DashboardViewModel>(),
        ["accounts"]        = sp => sp.GetRequiredService<AccountsViewModel>(),
        ["transactions"]    = sp => sp.GetRequiredService<TransactionsViewModel>(),
        ["budgets"]         = sp => sp.GetRequiredService<BudgetsViewModel>(),
        ["networth"]        = sp => sp.GetRequiredService<NetWorthViewModel>(),
        ["debt"]            = sp => sp.GetRequiredService<DebtPayoffViewModel>(),
        ["reports"]         = sp => sp.GetRequiredService<ReportsViewModel>(),
        ["recurring"]       = sp => sp.GetRequiredService<RecurringViewModel>(),
        ["cashflow"]        = sp => sp.GetRequiredService<CashFlowViewModel>(),
        ["bills"]           = sp => sp.GetRequiredService<BillCalendarViewModel>(),
        ["goals"]           = sp => sp.GetRequiredService<GoalsViewModel>(),
        ["pridavelnt"]      = sp => sp.GetRequiredService<PridavelntViewModel>(),
        ["advisor"]         = sp => sp.GetRequiredService<AIAdvisorViewModel>(),
        ["planner"]         = sp => sp.GetRequiredService<AIPlannerViewModel>(),
        ["bankconnections"] = sp => sp.GetRequiredService<BankConnectionsViewModel>(),
        ["rules"]           = sp => sp.GetRequiredService<RulesViewModel>(),
        ["merchantrules"]   = sp => sp.GetRequiredService<MerchantRulesViewModel>(),
        ["settings"]        = sp => sp.GetRequiredService<SettingsViewModel>(),
    };

    // ── Page ─────────────────────────────────────────────────────────────────
    /// <summary>The shown page's scope: its view model, dialogs and services share its AppDbContext.</summary>
    private IServiceScope? _pageScope;
    /// <summary>
    /// The page view model the window shows; replaced on each navigation.
    /// </summary>
    [ObservableProperty] private object? _currentView;
    [ObservableProperty] private string _pageTitle = string.Empty;
    public string TodayDisplay => DateTime.Today.ToString("dddd, MMMM d, yyyy");
    /// <summary>
    /// Set by RefreshLastImportAsync.
    /// </summary>
    [ObservableProperty] private string _lastImportDisplay = "No imports yet";

    // ── Net worth tile ───────────────────────────────────────────────────────
    [ObservableProperty] private string _netWorthDisplay = "$0";
    /// <summary>
    /// Follows the sign of the net worth, set in RefreshNetWorthAsync.
    /// </summary>
    [ObservableProperty] private string _netWorthColor = "#2D6A4F";

    // ── Footer ───────────────────────────────────────────────────────────────
    [ObservableProperty] private string _userInitial = "?";
    /// <summary>
    /// Set by RefreshUser on each navigation.
    /// </summary>
    [ObservableProperty] private string _userDisplayName = string.Empty;
    [ObservableProperty] private string _userStatusLine = string.Empty;
    /// <summary>
    /// Computed properties; the constructor raises their change when the theme changes.
    /// </summary>
    public string DarkModeIcon    => App.IsDarkModeActive ? "\uE706" : "\uE708";
    public string DarkModeTooltip => App.IsDarkModeActive ? "Switch to light mode" : "Switch to dark mode";

    // ── Database recovery ────────────────────────────────────────────────────
    [ObservableProperty] private bool _isDatabaseCorrupted;
    /// <summary>
    /// Copied from the health service on each navigation and after a corruption failure in the
    /// tile.
    /// </summary>
    [ObservableProperty] private string _databaseRecoveryMessage = string.Empty;

    // ── Update banner ────────────────────────────────────────────────────────
    [ObservableProperty] private bool _isUpdateAvailable;
    /// <summary>
    /// The version and its download link are set together by CheckForUpdateAsync.
    /// </summary>
    [ObservableProperty] private string _updateAvailableVersion = string.Empty;
    private string? _updateDownloadUrl;

    // ── Toast ────────────────────────────────────────────────────────────────
    [ObservableProperty] private bool _isToastVisible;
    [ObservableProperty] private string _toastMessage = string.Empty;
    [ObservableProperty] private string _toastBackground = "#1A7A3C";
    /// <summary>
    /// The latest toast in the chain; each new toast waits for this Task.
    /// </summary>
    private Task _toasts = Task.CompletedTask;

    // ── Overlay ──────────────────────────────────────────────────────────────
    [ObservableProperty] private bool _isOverlayVisible;
    [ObservableProperty] private object? _overlayContent;

    /// <summary>
    /// Order matters: the settings and events are hooked up, then _current is set, and only then
    /// does the first navigation run. This means events raised during that navigation already reach
    /// this instance.
    /// </summary>
    public MainWindowViewModel(IServiceProvider services, IDbContextFactory<AppDbContext> dbFactory)
    {
        _services  = services;
        _dbFactory = dbFactory;

        IsAiEnabled = UserSettingsService.Load().IsAiEnabled;
        // Re-reads the stored settings rather than taking a value from the event.
        AiEnabledChanged += () => IsAiEnabled = UserSettingsService.Load().IsAiEnabled;
        App.ThemeChanged += () =>
        {
            OnPropertyChanged(nameof(DarkModeIcon));
            OnPropertyChanged(nameof(DarkModeTooltip));
        };
        _current = this;

        // The window opens on the dashboard.
        NavigateTo("dashboard");
    }

    /// <summary>The newest main window view model (the program makes one), which the static events below reach.</summary>
    private static MainWindowViewModel? _current;

    /// <summary>
    /// Runs once per process, before the first instance exists, so each event has exactly one
    /// handler from here. Handlers reach the newest instance through _current and do nothing while
    /// it is null. Every handler except the accounts request posts to the UI thread; that one
    /// navigates on the thread that raised it.
    /// </summary>
    static MainWindowViewModel()
    {
        NetWorthViewModel.AssetsChanged += () => Dispatcher.UIThread.Post(() => _current?.RefreshTiles());
        BackgroundSyncService.SyncCompleted += r => Dispatcher.UIThread.Post(() => _current?.OnSyncCompleted(r));
        FolderWatcherService.ImportCompleted += r => Dispatcher.UIThread.Post(() => _current?.OnImportCompleted(r));
        // Over-budget alerts show as an error toast; other alerts show normally.
        SpendingAlertService.AlertFired += a => Dispatcher.UIThread.Post(() => _current?.ShowToast(a.Message, a.Type == AlertType.OverBudget));
        BankConnectionsViewModel.NavigateToAccountsRequested += () => _current?.NavigateTo("accounts");
    }

    // ── Navigation ───────────────────────────────────────────────────────────
    [RelayCommand]
    private void NavigateTo(string? route)
    {
        // A null or unknown route changes nothing: the overlay, the scope and the page stay as
        // they were.
        if (route is null || !Pages.TryGetValue(route, out var create)) return;
        // A dialog left open belongs to the page left, and closes with it.
        if (IsOverlayVisible) HideOverlay();
        // A scope per page, so its AppDbContext reads the database as it is now. The page left
        // keeps its scope until its loads are over (the longest waits on a request, at most 100 s).
        var left = _pageScope;
        // The new scope is made before the old one is dropped, so the new page never shares the
        // old page's context.
        _pageScope = _services.CreateScope();
        var vm = create(_pageScope.ServiceProvider);
        // The old scope is disposed two minutes later on the UI thread, longer than the 100 s that
        // its slowest load waits.
        if (left is not null)
            _ = Task.Delay(TimeSpan.FromMinutes(2)).ContinueWith(_ => Dispatcher.UIThread.Post(left.Dispose));

        // Pages that open dialogs do so in this window's overlay host.
        switch (vm)
        {
            // Only these four pages get the overlay callbacks; any other page's dialogs have no
            // host in this window.
            case TransactionsViewModel tx: tx.ShowOverlay = ShowOverlay; tx.HideOverlay = HideOverlay; break;
            case AccountsViewModel acc:    acc.ShowOverlay = ShowOverlay; acc.HideOverlay = HideOverlay; break;
            case NetWorthViewModel nw:     nw.ShowOverlay = ShowOverlay; nw.HideOverlay = HideOverlay; break;
            case GoalsViewModel goals:     goals.ShowOverlay = ShowOverlay; goals.HideOverlay = HideOverlay; break;
            // The planner reloads its snapshot on every visit, without being awaited.
            case AIPlannerViewModel planner: _ = planner.ReloadSnapshotAsync(); break;
        }

        foreach (var item in AllNavItems) item.IsActive = item.Route == route;
        // Looked up after the highlight and before CurrentView changes, so the title and the page
        // switch together.
        PageTitle   = AllNavItems.First(i => i.Route == route).Label;
        CurrentView = vm;

        // The tiles follow what the last page changed.
        RefreshUser();
        // The health state is copied on each navigation, so a corruption seen by a page shows at
        // the next page change.
        IsDatabaseCorrupted     = DatabaseHealthService.IsCorrupted;
        DatabaseRecoveryMessage = DatabaseHealthService.RecoveryMessage;
        RefreshTiles();
    }

    /// <summary>
    /// One command per sidebar entry, each a fixed route.
    /// </summary>
    [RelayCommand] private void NavDashboard()    => NavigateTo("dashboard");
    [RelayCommand] private void NavAccounts()     => NavigateTo("accounts");
    [RelayCommand] private void NavTransactions() => NavigateTo("transactions");
    [RelayCommand] private void NavBudgets()      => NavigateTo("budgets");
    [RelayCommand] private void NavNetWorth()     => NavigateTo("networth");
    [RelayCommand] private void NavDebt()         => NavigateTo("debt");
    [RelayCommand] private void NavReports()      => NavigateTo("reports");
    [RelayCommand] private void NavRecurring()    => NavigateTo("recurring");
    [RelayCommand] private void NavCashFlow()     => NavigateTo("cashflow");
    [RelayCommand] private void NavBills()        => NavigateTo("bills");
    [RelayCommand] private void NavGoals()        => NavigateTo("goals");
    [RelayCommand] private void NavPridavelnt()   => NavigateTo("pridavelnt");
    [RelayCommand] private void NavBankSync()     => NavigateTo("bankconnections");
    [RelayCommand] private void NavSettings()     => NavigateTo("settings");
    [RelayCommand] private void NavAiAdvisor()    => NavigateTo("advisor");
    [RelayCommand] private void NavAiPlanner()    => NavigateTo("planner");

    /// <summary>
    /// A new SettingsViewModel is created on each navigation, so the section can only be set after
    /// NavigateTo has returned it.
    /// </summary>
    [RelayCommand]
    private void OpenSettingsForRecovery()
    {
        NavigateTo("settings");
        if (CurrentView is SettingsViewModel settings) settings.ActiveSection = "Database";
    }

    // ── Net worth tile ───────────────────────────────────────────────────────
    /// <summary>
    /// The Net Worth page's total: active assets (crypto at its stored live price) plus positive
    /// account balances, less the negative ones.
    /// </summary>
    public async Task RefreshNetWorthAsync()
    {
        try
        {
            // A context of its own, so the tile is independent of the page scope.
            await using var db = await _dbFactory.CreateDbContextAsync();
            var assets   = await db.Assets.Where(a => a.IsActive).ToListAsync();
            var balances = await db.Accounts.Where(a => a.IsActive).Select(a => a.Balance).ToListAsync();

            // Crypto with both a quantity and a live price counts as quantity times price; every
            // other asset counts at CurrentValue. Positive balances add, and negative ones
            // subtract by size, while zero balances add nothing. For example, assets of 10,000
            // plus 2 coins at 500, with balances of 3,000 and -1,200, give 12,800.
            decimal net = assets.Sum(a => a.AssetType == AssetType.Crypto && a.CryptoQty.HasValue && a.LivePrice.HasValue
                              ? a.CryptoQty.Value * a.LivePrice.Value
                              : a.CurrentValue)
                        + balances.Where(b => b > 0).Sum()
                        - balances.Where(b => b < 0).Sum(Math.Abs);

            // The sign goes before the dollar sign, and the amount is rounded to whole dollars.
            NetWorthDisplay = $"{(net < 0 ? "-" : "")}${Math.Abs(net):N0}";
            NetWorthColor   = net >= 0 ? "#2D6A4F" : "#C00000";
        }
        catch (Exception ex) when (DatabaseHealthService.IsCorruptionException(ex))
        {
            DatabaseHealthService.MarkCorrupted(ex.Message);
            // Only corruption failures are caught; the banner shows at once instead of waiting for
            // the next navigation.
            IsDatabaseCorrupted     = true;
            DatabaseRecoveryMessage = DatabaseHealthService.RecoveryMessage;
        }
    }

    /// <summary>The net worth tile and the last import line, read again from the database.</summary>
    private void RefreshTiles()
    {
        // Both start without being awaited, and each runs on its own context.
        _ = RefreshNetWorthAsync();
        _ = RefreshLastImportAsync();
    }

    /// <summary>The date of the newest imported transaction.</summary>
    private async Task RefreshLastImportAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Projected to DateTime? so an empty result gives null rather than a default date, which
        // yields "No imports yet".
        var last = await db.Transactions.Where(t => t.IsImported)
            .OrderByDescending(t => t.TransactionDate)
            .Select(t => (DateTime?)t.TransactionDate)
            .FirstOrDefaultAsync();
        LastImportDisplay = last is DateTime d ? $"Last import {d:MMM d, yyyy}" : "No imports yet";
    }

    // ── Footer ───────────────────────────────────────────────────────────────
    private void RefreshUser()
    {
        // Trimmed, so a name of only spaces counts as no name.
        var name = UserSettingsService.Load().ProfileName.Trim();
        UserDisplayName = name.Length > 0 ? name : "Vaultly user";
        // Takes only the first character of the name, in upper case.
        UserInitial     = name.Length > 0 ? name[..1].ToUpperInvariant() : "V";
        var licence     = Program.LicenseInfo;
        // A trial shows its days left when the count is known, as "1 day left" or "5 days left".
        // Any state not listed reads "Not licensed".
        UserStatusLine  = licence.State switch
        {
            LicenseState.TrialActive       => licence.TrialDaysRemaining is int d
                                                  ? $"Free trial · {d} day{(d == 1 ? "" : "s")} left"
                                                  : "Free trial",
            LicenseState.Active            => "Licensed",
            LicenseState.UpdatesExpired    => "Licensed · updates expired",
            LicenseState.OfflineCacheValid => "Licensed · offline",
            _                              => "Not licensed",
        };
    }

    [RelayCommand]
    private void ToggleDarkMode()
    {
        // Applies the theme, then writes it back through load, change and save, so the other
        // settings are kept.
        var dark = !App.IsDarkModeActive;
        App.SetDarkMode(dark);
        var s = UserSettingsService.Load();
        s.IsDarkMode = dark;
        UserSettingsService.Save(s);
    }

    // ── Update banner ────────────────────────────────────────────────────────
    /// <summary>Asks the update server once; the banner shows a newer version not dismissed.</summary>
    public async Task CheckForUpdateAsync()
    {
        // A null result, a version that is not newer, or the version the user dismissed all leave
        // the banner hidden.
        var info = await new UpdateChecker().GetLatestAsync();
        // An assembly without a version compares as 0.0.0.0.
        var current = typeof(MainWindowViewModel).Assembly.GetName().Version ?? new Version(0, 0, 0, 0);
        if (info is null || !info.IsNewerThan(current) || info.LatestVersion == UserSettingsService.Load().DismissedUpdateVersion) return;
        // The version and link are set before the flag, so the banner never shows empty.
        UpdateAvailableVersion = info.LatestVersion;
        _updateDownloadUrl     = info.DownloadUrl;
        IsUpdateAvailable      = true;
    }

    [RelayCommand]
    private void DownloadUpdate()
    {
        // With no link there is nothing to open.
        if (string.IsNullOrWhiteSpace(_updateDownloadUrl)) return;
        try
        {
            // UseShellExecute lets the system open the link with its default handler.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(_updateDownloadUrl) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // A failure to open is logged and not thrown, so the command never ends with an error.
            Program.LogCrash($"MainWindowViewModel.DownloadUpdate threw:\n{ex}");
        }
    }

    [RelayCommand]
    private void DismissUpdate()
    {
        // Only this exact version is suppressed; a later check finding a different version shows
        // the banner again.
        var s = UserSettingsService.Load();
        s.DismissedUpdateVersion = UpdateAvailableVersion;
        UserSettingsService.Save(s);
        IsUpdateAvailable = false;
    }

    // ── Toast ────────────────────────────────────────────────────────────────
    /// <summary>Shows a message for four seconds; a newer toast waits for the older one, so each is read.</summary>
    public void ShowToast(string message, bool isError = false) => _toasts = ShowToastAfterAsync(_toasts, message, isError);

    /// <summary>
    /// Waits for the toast before it, so three toasts in a row show one after another over about
    /// twelve seconds.
    /// </summary>
    private async Task ShowToastAfterAsync(Task older, string message, bool isError)
    {
        await older;
        ToastMessage    = message;
        ToastBackground = isError ? "#C0392B" : "#1A7A3C";
        IsToastVisible  = true;
        await Task.Delay(4000);
        IsToastVisible  = false;
    }

    private void OnSyncCompleted(SyncResult result)
    {
        // On failure it shows the main error, or the first of the list when there is none.
        if (result.IsSuccess)
            ShowToast($"Bank sync finished: {result.TotalAdded} new transaction{(result.TotalAdded == 1 ? "" : "s")}.");
        else
            ShowToast($"Bank sync failed: {result.Error ?? result.Errors.FirstOrDefault()}", isError: true);
        // New transactions can move balances and the last import, so both tiles are read again.
        RefreshTiles();
    }

    private void OnImportCompleted(WatcherImportResult result)
    {
        // The toast is an error whenever the import did not succeed.
        ShowToast($"{result.FileName}: {result.Message}", isError: !result.Success);
        RefreshTiles();
    }

    // ── Overlay ──────────────────────────────────────────────────────────────
    /// <summary>The host is shown before its content arrives, so the content can take focus.</summary>
    public void ShowOverlay(object content)
    {
        // The host is made visible before its content is set.
        IsOverlayVisible = true;
        OverlayContent   = content;
    }

    /// <summary>A dialog closes after its save (or import), so the net worth tile and the last import line follow it.</summary>
    public void HideOverlay()
    {
        // Runs on every close, including a cancel and the palette closing, so the tiles are read
        // again each time.
        IsOverlayVisible = false;
        OverlayContent   = null;
        RefreshTiles();
    }

    // ── Quick actions ────────────────────────────────────────────────────────
    [RelayCommand]
    private async Task QuickAddTransactionAsync()
    {
        // NavigateTo has already wired the overlay callbacks, so the add dialog opens in this
        // window.
        NavigateTo("transactions");
        if (CurrentView is TransactionsViewModel tx)
            await tx.AddTransactionCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private async Task QuickSyncAsync()
    {
        ShowToast("Syncing banks…");
        // The outcome arrives later through SyncCompleted, which shows its own toast.
        await _services.GetRequiredService<BackgroundSyncService>().RunSyncAsync();
    }

    [RelayCommand]
    private async Task OpenPaletteAsync()
    {
        // One page entry per sidebar item, with the AI pages left out while AI is off.
        var entries = AllNavItems
            .Where(i => IsAiEnabled || (i != AiNavItem && i != AiPlannerNavItem))
            .Select(i => new PaletteResult("PAGE", i.Label, "", i.Icon, () => NavigateTo(i.Route)))
            .ToList();

        // The context is disposed before the palette shows.
        await using (var db = await _dbFactory.CreateDbContextAsync())
        {
            // Active accounts by name; choosing one opens the accounts page.
            foreach (var a in await db.Accounts.Where(a => a.IsActive).OrderBy(a => a.Name).ToListAsync())
                entries.Add(new PaletteResult("ACCOUNT", a.Name,
                    $"{(a.Balance < 0 ? "-" : "")}${Math.Abs(a.Balance):N2}", "\uE825", () => NavigateTo("accounts")));
        }

        entries.Add(new PaletteResult("ACTION", "New transaction", "Ctrl+T", "\uE710",
            () => QuickAddTransactionCommand.Execute(null)));
        entries.Add(new PaletteResult("ACTION", "Add account", "", "\uE710", () =>
        {
            // The flag is set before NavigateTo, so the new AccountsViewModel is created with it
            // already set.
            AccountsViewModel.PendingOpenAddDialog = true;
            NavigateTo("accounts");
        }));
        entries.Add(new PaletteResult("ACTION", "Sync banks now", "F5", "\uE895",
            () => QuickSyncCommand.Execute(null)));
        entries.Add(new PaletteResult("ACTION", "Toggle dark mode", "", "\uE708", ToggleDarkMode));

        // The palette closes through HideOverlay before it runs an entry, so an entry that opens
        // its own dialog is not hidden by that close.
        ShowOverlay(new CommandPaletteViewModel(entries, HideOverlay));
    }
}
