/*
 * Checks the application's start and main shell end to end: the licence window and trial,
 * first-run setup, main-window navigation, overlays and palette, theme, update banner, sync toast
 * and dashboard. Each test builds its own TestApp, fills the database through Seed or a fresh
 * context from NewDb, then resolves view models with Get and drives their commands, checking the
 * strings they expose. Tests marked AvaloniaFact run on the headless platform, so windows can be
 * shown and their visual trees searched. UPDATE_METADATA_URL is process-wide state, so it is set
 * before any update check and cleared afterwards.
 */
using System.Net;
using System.Text;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using FinanceApp.Data.Enums;
using FinanceApp.Data.Models;
using FinanceApp.Services;
using FinanceApp.Services.Licensing;
using FinanceApp.UI;
using FinanceApp.UI.Services;
using FinanceApp.UI.ViewModels;
using FinanceApp.UI.Views;
using FinanceApp.UI.Views.Dialogs;

namespace FinanceApp.Tests;

/// <summary>The start and the shell: licence gate, trial, setup, the main window and its dashboard.</summary>
public sealed class ShellTests
{
    /// <summary>A licence server answering every call with the given status (the real one is never reached).</summary>
    private sealed class AnswerHandler(string status, string message) : HttpMessageHandler
    {
        /// <summary>
        /// The request is ignored and every reply is a 200 with success true, so a refusal can only
        /// come from the status value. The double-brace raw string keeps single braces as literal
        /// JSON while status and message are inserted unescaped.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent($$"""{"success":true,"status":"{{status}}","message":"{{message}}"}""", Encoding.UTF8, "application/json"),
            });
    }

    /// <summary>
    /// Figures the tests rely on: accounts 1500 and -500, a car worth 8000, and this month's
    /// spending of 120 on groceries plus 40 uncategorized. The 2000 payroll is income.
    /// </summary>
    private static void Seed(TestApp app)
    {
        using var db = app.NewDb();
        // First throws if the database lacks a Groceries category, so the TestApp database must
        // already hold one.
        var groceries = db.Categories.First(c => c.Name == "Groceries");
        var checking = new Account { Name = "Everyday Checking", Balance = 1500, AccountType = AccountType.Checking };
        db.Accounts.AddRange(checking, new Account { Name = "Visa Card", Balance = -500, AccountType = AccountType.CreditCard });
        db.Assets.Add(new Asset { Name = "Car", AssetType = AssetType.Vehicle, CurrentValue = 8000 });
        // The transactions point at the checking entity rather than an id, so the context links
        // them when it saves.
        db.Transactions.AddRange(
            new Transaction { Account = checking, Amount = -120, Description = "FRESH MARKET", CategoryId = groceries.Id, TransactionDate = DateTime.Today },
            new Transaction { Account = checking, Amount = -40, Description = "BUS PASS", TransactionDate = DateTime.Today },
            new Transaction { Account = checking, Amount = 2000, Description = "PAYROLL", TransactionDate = DateTime.Today, IsImported = true });
        db.SaveChanges();
    }

    [AvaloniaFact]
    public async Task Start_FreshProfile_TrialThenSetupThenMainWindow_AndEveryPageOpens()
    {
        using var app = TestApp.Create();
        Assert.True(UserSettingsService.IsFirstRun());

        // As App does: the gate is checked, and with no licence the licence window opens on it.
        var gate = new LicenseGate();
        // A fresh profile has no licence, so the gate refuses to launch.
        Assert.False((await gate.EnsureValidAsync()).CanLaunch);
        var entry = new LicenseEntryWindow(gate);
        entry.Show();
        var licence = (LicenseEntryViewModel)entry.DataContext!;
        Assert.True(licence.CanStartTrial);
        await licence.StartTrialCommand.ExecuteAsync(null);
        Assert.Equal(ActivationResult.Activated, licence.Result);
        Assert.Equal(LicenseState.TrialActive, gate.Current.State);
        // After a successful trial the licence window hides itself.
        Assert.False(entry.IsVisible);

        // Still a first run, so setup comes next; it saves the profile and hands over.
        Assert.True(UserSettingsService.IsFirstRun());
        var setup = app.Get<SetupViewModel>();
        var handedOver = false;
        setup.Completed = () => handedOver = true;
        // The padding checks that setup trims the name before saving it.
        setup.ProfileName = " Alex Morgan ";
        setup.SetAppModeCommand.Execute("Personal");
        setup.FinishCommand.Execute(null);
        Assert.True(handedOver);
        Assert.False(UserSettingsService.IsFirstRun());
        Assert.Equal(("Alex Morgan", "Personal"), (UserSettingsService.Load().ProfileName, UserSettingsService.Load().AppMode));

        // A restart reads the trial back and may launch straight into the main window.
        Assert.True((await new LicenseGate().EnsureValidAsync()).CanLaunch);

        // The main window opens on the dashboard; every sidebar entry opens its page view, and the
        // number keys follow the sidebar order. (The update check it makes on opening goes to a
        // closed loopback port.)
        Environment.SetEnvironmentVariable("UPDATE_METADATA_URL", "http://127.0.0.1:9/api/version/vaultly");
        // The variable is set before the window is shown, so the update check made on opening uses
        // it.
        var main = app.Get<MainWindowViewModel>();
        var window = new MainWindow { DataContext = main };
        window.Show();
        // Finds the presenter showing the current view model whose child is a UserControl, which
        // is the page view produced for it. First throws if no page is shown.
        Control Page() => window.GetVisualDescendants().OfType<ContentPresenter>()
            .First(p => p.Content == main.CurrentView && p.Child is UserControl).Child!;
        Assert.IsType<DashboardView>(Page());
        // The initial is the first letter of the saved display name.
        Assert.Equal(("A", "Alex Morgan"), (main.UserInitial, main.UserDisplayName));

        // Lists the entries in sidebar order. The first ten match Ctrl+1 to Ctrl+0, so Digit5
        // gives the fifth entry (Net Worth) and Digit0 gives the tenth (Bill Calendar).
        var entries = main.CoreNavItems.Concat(main.PlanningNavItems).Append(main.AiNavItem).Append(main.AiPlannerNavItem).Concat(main.SystemNavItems).ToList();
        Assert.Equal(new[] { "Dashboard", "Accounts", "Transactions", "Budgets", "Net Worth", "Debt Payoff", "Reports", "Recurring", "Cash Flow", "Bill Calendar" },
            entries.Take(10).Select(e => e.Label));
        foreach (var item in entries)
        {
            main.NavigateToCommand.Execute(item.Route);
            Assert.Equal(item.Label, main.PageTitle);
            // Exactly one entry, the one just opened, is marked active.
            Assert.Equal(new[] { item }, entries.Where(e => e.IsActive));
            // The view's DataContext is the same view model instance, not a copy.
            Assert.Same(main.CurrentView, Page().DataContext);
        }

        window.KeyPressQwerty(PhysicalKey.Digit5, RawInputModifiers.Control);
        Assert.IsType<NetWorthView>(Page());
        window.KeyPressQwerty(PhysicalKey.Digit0, RawInputModifiers.Control);
        Assert.IsType<BillCalendarView>(Page());
        window.KeyPressQwerty(PhysicalKey.G, RawInputModifiers.Control | RawInputModifiers.Shift);
        Assert.IsType<GoalsView>(Page());
        window.Close();
        Environment.SetEnvironmentVariable("UPDATE_METADATA_URL", null);
    }

    [AvaloniaFact]
    public async Task LicenceWindow_RefusesARevokedKeyAndAnUnreachableServer_AndStaysOpen()
    {
        using var app = TestApp.Create();
        // Two refusals are tested: the stub server answering revoked, and a plain client aimed at
        // a closed port, which fails with a network error within the five-second timeout.
        foreach (var (http, expected) in new[]
        {
            (new HttpClient(new AnswerHandler("revoked", "This license has been revoked.")) { BaseAddress = new Uri("http://127.0.0.1:9") }, "This license has been revoked."),
            (new HttpClient { BaseAddress = new Uri("http://127.0.0.1:9"), Timeout = TimeSpan.FromSeconds(5) }, "Network error"),
        })
        {
            // The gate is built from an explicit client and caches, so activation calls the
            // HttpClient given here.
            var window = new LicenseEntryWindow(new LicenseGate(new LicenseClient(http), new LicenseCache(null), new TrialCache(null)));
            window.Show();
            var vm = (LicenseEntryViewModel)window.DataContext!;
            vm.LicenseKey = "ABCDE-FGHIJ-KLMNO-PQRST";
            await vm.ActivateCommand.ExecuteAsync(null);

            // On a failed activation the result stays Quit and the window stays open to show the
            // error.
            Assert.Equal(ActivationResult.Quit, vm.Result);
            Assert.True(vm.IsError);
            Assert.StartsWith(expected, vm.StatusMessage);
            Assert.True(window.IsVisible);
            window.Close();
        }
    }

    [AvaloniaFact]
    public async Task MainWindow_NetWorthTile_Overlays_Palette_AndDarkMode()
    {
        using var app = TestApp.Create(s => s.ProfileName = "alex");
        Seed(app);
        var main = app.Get<MainWindowViewModel>();

        await main.RefreshNetWorthAsync();
        // 1500 - 500 + 8000 = 9000, shown without cents.
        Assert.Equal("$9,000", main.NetWorthDisplay);

        // Ctrl+T: the Transactions page with a new transaction in the overlay; Cancel closes it.
        await main.QuickAddTransactionCommand.ExecuteAsync(null);
        Assert.IsType<TransactionsViewModel>(main.CurrentView);
        var dialog = Assert.IsType<TransactionDialogViewModel>(main.OverlayContent);
        Assert.True(main.IsOverlayVisible);
        dialog.CancelCommand.Execute(null);
        Assert.False(main.IsOverlayVisible);

        // The other pages that open dialogs open them in the same overlay.
        main.NavAccountsCommand.Execute(null);
        ((AccountsViewModel)main.CurrentView!).AddAccountCommand.Execute(null);
        Assert.IsType<AccountDialogViewModel>(main.OverlayContent);
        main.NavNetWorthCommand.Execute(null);
        // Leaving a page closes any dialog it had open.
        Assert.False(main.IsOverlayVisible); // the page's dialog closes with its page
        ((NetWorthViewModel)main.CurrentView!).AddAssetCommand.Execute(null);
        // The Net Worth and Goals view models act as their own overlay content.
        Assert.IsType<NetWorthViewModel>(main.OverlayContent);
        ((NetWorthViewModel)main.CurrentView!).CancelDialogCommand.Execute(null);
        Assert.False(main.IsOverlayVisible);
        main.NavGoalsCommand.Execute(null);
        await ((GoalsViewModel)main.CurrentView!).AddGoalCommand.ExecuteAsync(null);
        Assert.IsType<GoalsViewModel>(main.OverlayContent);

        // Ctrl+K: the palette finds a page and an account; Enter opens it, Escape closes.
        await main.OpenPaletteCommand.ExecuteAsync(null);
        var palette = Assert.IsType<CommandPaletteViewModel>(main.OverlayContent);
        palette.Query = "net w";
        // A partial query ranks the Net Worth page first.
        Assert.Equal("Net Worth", palette.Results[0].Label);
        palette.Query = "visa";
        // Only the Visa account matches, and its balance is shown with cents.
        Assert.Equal(("ACCOUNT", "Visa Card", "-$500.00"), (palette.Results.Single().Kind, palette.Results[0].Label, palette.Results[0].Detail));
        palette.MoveDownCommand.Execute(null);
        palette.MoveUpCommand.Execute(null);
        // Down then up returns the selection to the first result.
        Assert.Equal(0, palette.SelectedIndex);
        palette.ExecuteSelectedCommand.Execute(null);
        Assert.False(main.IsOverlayVisible);
        Assert.IsType<AccountsViewModel>(main.CurrentView);
        await main.OpenPaletteCommand.ExecuteAsync(null);
        ((CommandPaletteViewModel)main.OverlayContent!).CloseCommand.Execute(null);
        Assert.False(main.IsOverlayVisible);

        // The AI section follows the setting Settings saves.
        Assert.False(main.IsAiEnabled);
        // Saves a new settings object, then the static notifier makes the existing main view model
        // read the flag again.
        UserSettingsService.Save(new UserSettings { IsAiEnabled = true });
        MainWindowViewModel.NotifyAiEnabledChanged();
        Assert.True(main.IsAiEnabled);

        // Dark mode switches and is saved for the next start.
        var wasDark = App.IsDarkModeActive;
        // The theme is toggled twice so the test ends with it as it was.
        main.ToggleDarkModeCommand.Execute(null);
        Assert.Equal(!wasDark, App.IsDarkModeActive);
        Assert.Equal(!wasDark, UserSettingsService.Load().IsDarkMode);
        main.ToggleDarkModeCommand.Execute(null);
        Assert.Equal(wasDark, UserSettingsService.Load().IsDarkMode);
    }

    [Fact]
    public async Task Pages_ShowTheDatabaseAsItIsWhenOpened()
    {
        using var app = TestApp.Create();
        Seed(app);
        var main = app.Get<MainWindowViewModel>();
        main.NavAccountsCommand.Execute(null);
        await ((AccountsViewModel)main.CurrentView!).LoadAsync();
        // Only accounts count here: 1500 - 500 = 1000. The car is left out.
        Assert.Equal("$1,000.00", ((AccountsViewModel)main.CurrentView!).NetWorthDisplay);
        main.NavAiPlannerCommand.Execute(null);
        // Spent counts outgoing amounts only: 120 + 40 = 160. The payroll is income.
        Assert.Equal("$160", ((AIPlannerViewModel)main.CurrentView!).SpentDisplay);

        // An import saves through a context of its own; the page opened again shows it.
        using (var db = app.NewDb())
        {
            // Changes saved from another context must show up when the pages load again.
            db.Accounts.Single(a => a.Name == "Visa Card").Balance = -200;
            db.Transactions.Single(t => t.Description == "BUS PASS").Amount = -80;
            db.SaveChanges();
        }
        main.NavAccountsCommand.Execute(null);
        var accounts = (AccountsViewModel)main.CurrentView!;
        await accounts.LoadAsync();
        // 1500 - 200 = 1300.
        Assert.Equal("$1,300.00", accounts.NetWorthDisplay);
        // The page still open reads again after a change saved elsewhere.
        using (var db = app.NewDb())
        {
            db.Accounts.Single(a => a.Name == "Everyday Checking").Balance = 1000;
            db.SaveChanges();
        }
        await accounts.LoadAsync();
        // 1000 - 200 = 800.
        Assert.Equal("$800.00", accounts.NetWorthDisplay);
        // The planner, one for the whole run, reads the month again when opened.
        main.NavAiPlannerCommand.Execute(null);
        // 120 + 80 = 200.
        Assert.Equal("$200", ((AIPlannerViewModel)main.CurrentView!).SpentDisplay);
    }

    [AvaloniaFact]
    public async Task SpendingAlert_OnASync_ShowsAsAToast()
    {
        using var app = TestApp.Create();
        Seed(app);
        using (var db = app.NewDb())
        {
            // A Groceries envelope for the current month at 120, the exact amount Seed spends on
            // groceries.
            var budget = new Budget { Month = DateTime.Today.Month, Year = DateTime.Today.Year, Name = "This month" };
            budget.Envelopes.Add(new BudgetEnvelope { CategoryId = db.Categories.First(c => c.Name == "Groceries").Id, AllocatedAmount = 120 });
            db.Budgets.Add(budget);
            db.SaveChanges();
        }
        var main = app.Get<MainWindowViewModel>();

        await app.Get<BackgroundSyncService>().RunSyncAsync();
        // Runs queued dispatcher work so that anything the sync handed to the UI thread has been
        // applied before the toast is checked.
        Dispatcher.UIThread.RunJobs();
        Assert.True(main.IsToastVisible);
        // At 120 spent of 120 allocated, the alert already reads over budget.
        Assert.Equal("Groceries is over budget — $120 of $120 spent.", main.ToastMessage);
    }

    [Fact]
    public async Task UpdateBanner_ShowsANewerVersion_UntilDismissedForThatVersion()
    {
        // The dismissed version 1.1.0 is older than the 1.2.0 the stub reports, so the banner
        // still shows.
        using var app = TestApp.Create(s => s.DismissedUpdateVersion = "1.1.0");
        // Starts a local stub host and returns it along with its base address.
        var (host, url) = await TestApp.StartStubsAsync();
        Environment.SetEnvironmentVariable("UPDATE_METADATA_URL", url + "/api/version/vaultly");
        try
        {
            var main = app.Get<MainWindowViewModel>();
            await main.CheckForUpdateAsync();
            Assert.True(main.IsUpdateAvailable);
            Assert.Equal("1.2.0", main.UpdateAvailableVersion);

            // Dismissing saves the version on offer. A later check for that same version then
            // shows no banner.
            main.DismissUpdateCommand.Execute(null);
            Assert.False(main.IsUpdateAvailable);
            Assert.Equal("1.2.0", UserSettingsService.Load().DismissedUpdateVersion);
            var next = app.Get<MainWindowViewModel>();
            await next.CheckForUpdateAsync();
            Assert.False(next.IsUpdateAvailable);
        }
        finally
        {
            // Runs even if an assertion fails, so the variable and the stub host do not leak into
            // later tests.
            Environment.SetEnvironmentVariable("UPDATE_METADATA_URL", null);
            await host.StopAsync();
        }
    }

    [AvaloniaFact]
    public async Task Dashboard_ShowsInsightsCategoriesRecentTransactionsAndAccounts()
    {
        using var app = TestApp.Create(_ => { });
        Seed(app);
        var vm = app.Get<DashboardViewModel>();
        await vm.LoadAsync();

        // The count covers only the two outgoing transactions, 120 + 40 = 160.
        Assert.Equal("$160.00 across 2 transactions", vm.Insights[0].Body);
        // 120 / 160 = 75% groceries. BUS PASS has no category, so its 40 / 160 = 25% is listed as
        // Uncategorized.
        Assert.Equal(new[] { ("Groceries", 75.0), ("Uncategorized", 25.0) }, vm.SpendingByCategory.Select(c => (c.Name, c.Percentage)));

        var window = new Window { Content = new DashboardView { DataContext = vm } };
        window.Show();
        // Collects the text of every TextBlock in the shown window, so the assertions below check
        // what the view actually renders.
        var texts = window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains("SPENT THIS MONTH", texts);
        Assert.Contains("Groceries", texts);
        Assert.Contains("FRESH MARKET", texts);
        Assert.Contains("Visa Card", texts);
        Assert.Contains("-$500.00", texts);
        window.Close();
    }
}
