/*
 * Drives bank connections, settings, licensing and two views through their view models on a fresh
 * test profile. A local HTTP host from `TestApp.StartStubsAsync` answers the bank, AI and update
 * requests. Tests seed the database through `_app.NewDb()` and act through view-model commands.
 * They then assert on the view model's status text and on the rows read back through a new
 * context. Much of the state is static: `Program.UserSettings`, the `LicenseGate`/`LicenseInfo`
 * pair, events, the folder watcher and environment variables. Tests that change it restore it in
 * `finally` blocks. Avalonia facts run on the headless UI thread, and `Until` polls for work
 * finished in the background.
 */
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using FinanceApp.Data;
using FinanceApp.Data.Models;
using FinanceApp.Services;
using FinanceApp.Services.Licensing;
using FinanceApp.UI.Services;
using FinanceApp.UI.ViewModels;
using FinanceApp.UI.Views;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace FinanceApp.Tests;

/// <summary>Bank connections and settings, through their view models on a fresh profile.</summary>
public sealed class SettingsBankTests : IDisposable
{
    private readonly TestApp _app = TestApp.Create(_ => { });
    /// <summary>
    /// Per-test folder for import files, the watched folder and licence caches; it is deleted on
    /// dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("fa-settings-").FullName;

    public void Dispose()
    {
        _app.Dispose();
        try { Directory.Delete(_dir, true); } catch { }
    }

    /// <summary>
    /// The bank page's view model as the program builds it; with a Plaid address, over a
    /// PlaidService configured as appsettings.json would configure it (Plaid:ClientId, Secret, BaseUrl).
    /// </summary>
    private BankConnectionsViewModel BankVm(string? plaidUrl = null) => plaidUrl is null
        ? _app.Get<BankConnectionsViewModel>()
        : ActivatorUtilities.CreateInstance<BankConnectionsViewModel>(_app.Services, Plaid(plaidUrl));

    /// <summary>
    /// Takes the container's context factory and an HTTP client, but reads its Plaid settings from
    /// an in-memory configuration, so requests go to the given address.
    /// </summary>
    private PlaidService Plaid(string url) => new(
        _app.Services.GetRequiredService<IDbContextFactory<AppDbContext>>(),
        _app.Services.GetRequiredService<IHttpClientFactory>().CreateClient(),
        new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            { ["Plaid:ClientId"] = "client-1", ["Plaid:Secret"] = "secret-1", ["Plaid:BaseUrl"] = url }).Build(),
        NullLogger<PlaidService>.Instance);

    /// <summary>
    /// Follows the SimpleFIN setup-token form, a base64-encoded claim URL. Here it points at the
    /// local host, with the id naming which token is being claimed.
    /// </summary>
    private static string SetupToken(string stubUrl, string id) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes($"{stubUrl}/simplefin/claim/{id}"));

    private async Task<Account> AddAccountAsync(string name)
    {
        using var db = _app.NewDb();
        var a = new Account { Name = name, IsActive = true };
        db.Accounts.Add(a);
        await db.SaveChangesAsync();
        return a;
    }

    // ── Bank connections ─────────────────────────────────────────────────────

    [AvaloniaFact]
    public async Task SimpleFin_ConnectWithSetupToken_BringsAccountsAndTransactions_OnceOnly()
    {
        // The host is disposed when the test ends, so its port is not held for other tests.
        var (host, url) = await TestApp.StartStubsAsync();
        await using var _ = host;
        var vm = BankVm();

        vm.SimpleFinSetupToken = SetupToken(url, "token-a");
        await vm.ConnectSimpleFinCommand.ExecuteAsync(null);

        Assert.True(vm.StatusShowSuccess, vm.StatusMessage);
        // The connect step runs the first sync itself, so the five transactions arrive without a
        // separate sync command.
        Assert.Contains("Synced — 5 new transaction(s)", vm.StatusMessage);   // what the connect brought in
        var conn = Assert.Single(vm.Connections);
        Assert.Equal("SimpleFIN", conn.ProviderName);
        Assert.Equal("Riverside Credit Union", conn.InstitutionName);
        using (var db = _app.NewDb())
        {
            var accounts = await db.Accounts.OrderBy(a => a.Name).ToListAsync();
            Assert.Equal(new[] { "Everyday Checking", "High Yield Savings" }, accounts.Select(a => a.Name));
            Assert.Equal(2450.18m, accounts[0].Balance);
            // The first sync reaches back 90 days: the 200-day-old transfer stays out.
            var txs = await db.Transactions.ToListAsync();
            Assert.Equal(5, txs.Count);
            Assert.Contains(txs, t => t.Amount == -64.32m && t.MerchantName == "Freshway Market" && t.AccountId == accounts[0].Id);
            Assert.Single(txs, t => !t.IsCleared);
            // The access URL received when claiming the token is stored encrypted, not as plain
            // text.
            Assert.True(EncryptionService.IsEncrypted((await db.BankConnections.SingleAsync()).SimpleFINAccessUrl));
        }
        Assert.Equal(2, vm.ImportAccounts.Count);

        // Syncing again adds nothing; a claimed token can't be claimed again; a non-token is refused.
        await vm.SyncNowCommand.ExecuteAsync(conn);
        // A second sync finds every transaction id already stored and adds nothing.
        Assert.Contains("all already imported", vm.StatusMessage);
        vm.SimpleFinSetupToken = SetupToken(url, "token-a");
        await vm.ConnectSimpleFinCommand.ExecuteAsync(null);
        Assert.True(vm.StatusShowError);
        Assert.Contains("used already", vm.StatusMessage);
        vm.SimpleFinSetupToken = "not a token";
        await vm.ConnectSimpleFinCommand.ExecuteAsync(null);
        Assert.Contains("doesn't look like", vm.StatusMessage);
        using (var check = _app.NewDb())
        {
            Assert.Equal(5, await check.Transactions.CountAsync());
            Assert.Equal(1, await check.BankConnections.CountAsync());
            // Sync all runs the scheduled sync pass, which brings back a transaction lost here.
            check.Transactions.Remove(await check.Transactions.SingleAsync(t => t.PlaidTransactionId == "sf-t-003"));
            await check.SaveChangesAsync();
        }
        await vm.SyncAllCommand.ExecuteAsync(null);
        // Exactly the one deleted row comes back: 1 new, nothing updated or removed.
        Assert.Equal("Sync complete — 1 new, 0 updated, 0 removed.", vm.StatusMessage);
        Assert.False(vm.IsSyncing);
    }

    [Fact]
    public async Task Plaid_SyncNow_AddsTransactionsAndBalances_ThenOnlyNewOnes()
    {
        var (host, url) = await TestApp.StartStubsAsync();
        await using var _ = host;
        // With no Plaid connection yet, a full sync has nothing to do and still reports success.
        Assert.True((await Plaid(url).SyncAllAsync()).IsSuccess);   // no Plaid connection: nothing to sync, no failure
        // A connection made by Plaid Link's token exchange (its accounts come from the stand-in).
        await Plaid(url).ExchangePublicTokenAsync("public-1", "ins_1", "Plaid Bank");

        var vm = BankVm(url);
        await vm.LoadAsync();
        Assert.True(vm.IsPlaidConfigured);
        var conn = Assert.Single(vm.Connections);
        await vm.SyncNowCommand.ExecuteAsync(conn);

        Assert.True(vm.StatusShowSuccess, vm.StatusMessage);
        Assert.StartsWith("Sync complete — 3 new", vm.StatusMessage);
        using (var db = _app.NewDb())
        {
            var checking = await db.Accounts.SingleAsync(a => a.PlaidAccountId == "plaid-chk-0001");
            var card = await db.Accounts.SingleAsync(a => a.PlaidAccountId == "plaid-cc-3333");
            // For the checking account the available balance is used, and the card's amount owed
            // is stored as a negative balance.
            Assert.Equal(1180.25m, checking.Balance);          // available balance
            Assert.Equal(-410m, card.Balance);                  // owed on the card
            var amounts = await db.Transactions.Where(t => t.ExternalSource == "plaid").Select(t => t.Amount).ToListAsync();
            Assert.Equal(new[] { -42.17m, -18.50m, 2500m }, amounts.Order());
            // The sync cursor returned by the server is saved on the connection, so the next sync
            // only asks for changes after it.
            Assert.Equal("3", (await db.BankConnections.SingleAsync()).LastSyncCursor);
        }

        // Reuses the saved cursor, so the repeat sync reports 0 new.
        await vm.SyncNowCommand.ExecuteAsync(vm.Connections[0]);
        Assert.StartsWith("Sync complete — 0 new", vm.StatusMessage);

        // Without Plaid credentials the sync is refused before any call.
        var unconfigured = BankVm();
        await unconfigured.LoadAsync();
        await unconfigured.SyncNowCommand.ExecuteAsync(unconfigured.Connections[0]);
        Assert.True(unconfigured.StatusShowError);
        Assert.Contains("not configured", unconfigured.StatusMessage);
    }

    [Fact]
    public async Task RemoveConnection_HidesIt_AndKeepsItsAccountsAndTransactions()
    {
        var account = await AddAccountAsync("Linked");
        using (var db = _app.NewDb())
        {
            db.BankConnections.Add(new BankConnection { InstitutionName = "Old Bank", Provider = "simplefin", IsActive = true });
            db.Transactions.Add(new Transaction { AccountId = account.Id, Amount = -5, Description = "x", TransactionDate = DateTime.Today });
            await db.SaveChangesAsync();
        }
        var vm = BankVm();
        await vm.LoadAsync();

        // Removal deactivates the connection instead of deleting it, and leaves its accounts and
        // transactions in place.
        await vm.RemoveConnectionCommand.ExecuteAsync(vm.Connections[0]);

        Assert.Empty(vm.Connections);
        Assert.Contains("Removed Old Bank", vm.StatusMessage);
        using var check = _app.NewDb();
        Assert.False((await check.BankConnections.SingleAsync()).IsActive);
        Assert.Equal(1, await check.Accounts.CountAsync());
        Assert.Equal(1, await check.Transactions.CountAsync());
    }

    [AvaloniaFact]
    public async Task ManualImport_PutsTheFileIntoTheChosenAccount_AndSkipsDuplicates()
    {
        // With no account yet, "Go to Accounts" switches the main window to the Accounts page.
        var main = _app.Get<MainWindowViewModel>();
        // With no accounts there is nothing to import into, so the page offers navigation, and the
        // main window's current view switches to the accounts page.
        var empty = BankVm();
        await empty.LoadAsync();
        Assert.False(empty.HasImportAccounts);
        empty.NavigateToAccountsCommand.Execute(null);
        Assert.IsType<AccountsViewModel>(main.CurrentView);

        await AddAccountAsync("A Checking");
        var target = await AddAccountAsync("B Savings");
        var file = Path.Combine(_dir, "statement.csv");
        await File.WriteAllTextAsync(file, "Date,Description,Amount\n01/05/2026,COFFEE,-4.50\n01/06/2026,REFUND,12.00\n");
        var vm = BankVm();
        await vm.LoadAsync();
        string[]? asked = null;
        // Replaces the file dialog: it records the patterns offered and returns the test file
        // without showing a picker.
        vm.PickFileAsync = patterns => { asked = patterns; return Task.FromResult<string?>(file); };

        // Index 1 is the second account, which is the target account either by name or by
        // insertion order.
        vm.SelectedAccountIndex = 1;
        await vm.ImportOFXCommand.ExecuteAsync(null);

        Assert.Contains("*.qfx", asked!);
        Assert.True(vm.StatusShowSuccess, vm.StatusMessage);
        // The main window learns of the import asynchronously. It pumps the UI dispatcher for at
        // most about one second until the last-import text shows the newest transaction date.
        for (int i = 0; i < 100 && main.LastImportDisplay != "Last import Jan 6, 2026"; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(10); }
        Assert.Equal("Last import Jan 6, 2026", main.LastImportDisplay);
        using (var db = _app.NewDb())
            Assert.Equal(new[] { -4.50m, 12m }, await db.Transactions.Where(t => t.AccountId == target.Id).OrderBy(t => t.Amount).Select(t => t.Amount).ToListAsync());

        // The same file again: both rows already exist in the chosen account and are skipped.
        await vm.ImportOFXCommand.ExecuteAsync(null);
        Assert.Contains("already exist", vm.StatusMessage);
        // A null path from the picker ends the command without importing.
        vm.PickFileAsync = _ => Task.FromResult<string?>(null);   // picker cancelled
        await vm.ImportOFXCommand.ExecuteAsync(null);
        vm.PickFileAsync = _ => Task.FromResult<string?>(file);   // no account shown in the box
        // With no account selected, the command refuses before reading the file, so the count
        // stays at 2.
        vm.SelectedAccountIndex = -1;
        await vm.ImportOFXCommand.ExecuteAsync(null);
        Assert.Equal("Choose the account to import into first.", vm.StatusMessage);
        using var check = _app.NewDb();
        Assert.Equal(2, await check.Transactions.CountAsync());
    }

    // ── Settings ─────────────────────────────────────────────────────────────

    private SettingsViewModel SettingsVm() => _app.Get<SettingsViewModel>();
    /// <summary>
    /// Reads the settings file fresh, so assertions see what was saved rather than the view model's
    /// copy.
    /// </summary>
    private static UserSettings Saved() => UserSettingsService.Load();

    /// <summary>Waits for work the view model finishes in the background (status lines, lists).</summary>
    private static async Task Until(Func<bool> done)
    {
        // Polls every 25 ms, up to 200 times (about 5 seconds), and then asserts, so a condition
        // never met fails the test instead of hanging.
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(25);
        Assert.True(done());
    }

    [Fact]
    public void Profile_IsSaved_WithTheLastValidDateOfBirth()
    {
        var vm = SettingsVm();
        vm.ProfileName = "  Ana Lima ";
        vm.DateOfBirthText = "06/15/1990";
        // An unparseable date sets an error but keeps the last date that parsed, so the saved date
        // of birth is still the valid one.
        vm.DateOfBirthText = "15.06.19xx";                    // refused; the last good date stays
        vm.PlannedPridavelntAge = 60;
        // Index 1 in the household types is "Married / Partner", as the saved value below
        // confirms.
        vm.HouseholdType = vm.HouseholdTypes[1];
        vm.EmergencyFundMonths = 4;

        vm.SaveProfileCommand.Execute(null);

        Assert.NotEmpty(vm.DateOfBirthError);
        Assert.True(vm.ProfileSaved);
        var s = Saved();
        Assert.Equal("Ana Lima", s.ProfileName);
        Assert.Equal(new DateTime(1990, 6, 15), s.DateOfBirth);
        Assert.Equal((60, "Married / Partner", 4m), (s.PlannedPridavelntAge, s.HouseholdType, s.EmergencyFundMonths));
        // A new view model loads the saved profile, which shows the save reached the settings
        // file.
        Assert.Equal("Ana Lima", SettingsVm().ProfileName);    // read back by the next visit
    }

    [AvaloniaFact]   // the theme switch reaches the application's open views, on the UI thread
    public void ThemeAndAppMode_AreSaved_AndTheModeIsAnnounced()
    {
        var vm = SettingsVm();
        var announced = 0;
        void OnModeChanged() => announced++;
        // `AppModeChanged` is static. The handler is removed in `finally` so later tests' mode
        // changes are not counted here.
        SettingsViewModel.AppModeChanged += OnModeChanged;
        try
        {
            vm.IsDarkMode = true;
            // Switching mode raises the event once and saves the mode; the assertions below check
            // both.
            vm.SetAppModeCommand.Execute("Personal");
        }
        finally { SettingsViewModel.AppModeChanged -= OnModeChanged; }

        Assert.True(vm.IsPersonalOnly);
        Assert.False(vm.IsPersonalAndBusiness);
        Assert.Equal(1, announced);
        Assert.True(Saved().IsDarkMode);
        Assert.Equal(Avalonia.Styling.ThemeVariant.Dark, Avalonia.Application.Current!.RequestedThemeVariant);
        // The dark theme applies to the whole running application, so it is turned back off for
        // the tests that follow.
        vm.IsDarkMode = false;                                  // later views in this run stay light
        Assert.Equal("Personal", Saved().AppMode);
    }

    [Fact]
    public async Task Categories_AddEditDelete_AndDeletionIsRefusedWhileInUse()
    {
        var vm = SettingsVm();
        await vm.LoadCategoriesAsync();
        vm.NewCategoryName = "Pets";
        vm.PickColorCommand.Execute("#107C10");
        await vm.AddCategoryCommand.ExecuteAsync(null);
        vm.NewCategoryName = "pets";
        // The duplicate check ignores case, so "pets" is refused while "Pets" exists.
        await vm.AddCategoryCommand.ExecuteAsync(null);
        Assert.Contains("already exists", vm.CategoryError);

        var pets = vm.Categories.Single(r => r.Name == "Pets");
        Assert.Equal("#107C10", pets.Color);
        vm.NewCategoryName = "Vet";
        // Picks the new parent by name from the parent list, so the order of that list does not
        // matter.
        vm.NewParentIndex = vm.ParentOptions.ToList().FindIndex(p => p.Name == "Pets");
        await vm.AddCategoryCommand.ExecuteAsync(null);
        Assert.Equal("1 item", vm.Categories.Single(r => r.Name == "Pets").ChildCountLabel);

        // Edit: rename and recolour.
        var vet = vm.Categories.Single(r => r.Name == "Vet");
        vm.StartEditCommand.Execute(vet);
        vet.EditName = "Vet bills";
        // The row colour command takes one string, the category id and colour separated by a bar.
        vm.PickRowColorCommand.Execute($"{vet.Category.Id}|#C42B1C");
        await vm.SaveCategoryCommand.ExecuteAsync(vet);
        // The list is rebuilt after saving, so the row is looked up again under its new name.
        vet = vm.Categories.Single(r => r.Name == "Vet bills");
        Assert.True(vet.IsSubCategory);
        Assert.Equal("#C42B1C", vet.Color);

        // In use: refused. Unused: deleted, and its child moves to the top level.
        var account = await AddAccountAsync("Cash");
        using (var db = _app.NewDb())
        {
            db.Transactions.Add(new Transaction { AccountId = account.Id, CategoryId = vet.Category.Id, Amount = -80, Description = "Clinic", TransactionDate = DateTime.Today });
            await db.SaveChangesAsync();
        }
        // A category with a transaction is not deleted; the refusal is reported in
        // `CategoryError`.
        await vm.DeleteCategoryCommand.ExecuteAsync(vet);
        Assert.Contains("assigned to transactions", vm.CategoryError);
        // The parent has no transactions itself, so it can be deleted; its child then becomes a
        // top-level category.
        await vm.DeleteCategoryCommand.ExecuteAsync(vm.Categories.Single(r => r.Name == "Pets"));
        Assert.DoesNotContain(vm.Categories, r => r.Name == "Pets");
        Assert.False(vm.Categories.Single(r => r.Name == "Vet bills").IsSubCategory);
    }

    [AvaloniaFact]
    public async Task Backups_AreMadeListedAndDeleted_AndARestoreOfAMissingFileFails()
    {
        await AddAccountAsync("Backed up");                    // still in the write-ahead log
        var vm = SettingsVm();
        // The copy must include the account just written while it is still in the write-ahead log,
        // so the backup cannot be a plain copy of the main file.
        await vm.BackupDatabaseCommand.ExecuteAsync(null);

        Assert.StartsWith("✓ Saved to:", vm.BackupStatus);
        // The list refreshes in the background after the status is set, so the test waits for the
        // entry.
        await Until(() => vm.Backups.Count == 1);
        var entry = vm.Backups[0];
        Assert.True(File.Exists(entry.FullPath));
        Assert.False(entry.IsAutoBackup);
        Assert.Equal(Path.Combine(TestApp.VaultlyFolder, "Backups"), Path.GetDirectoryName(entry.FullPath));
        using (var copy = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={entry.FullPath};Pooling=False"))
        {
            copy.Open();
            using var count = copy.CreateCommand();
            count.CommandText = "SELECT COUNT(*) FROM Accounts";
            Assert.Equal(1L, count.ExecuteScalar());
        }

        await vm.DeleteBackupCommand.ExecuteAsync(entry);
        Assert.Empty(vm.Backups);
        Assert.False(File.Exists(entry.FullPath));

        // A successful restore replaces the database file and restarts the program, so only its
        // refusal can run inside the tests.
        await vm.RestoreBackupCommand.ExecuteAsync(entry);
        Assert.StartsWith("✗ Restore failed", vm.BackupStatus);
        Assert.False(vm.IsDbBusy);
    }

    [Fact]
    public async Task IntegrityCheck_PassesOnTheDatabase_AndIsForSqliteOnly()
    {
        var vm = SettingsVm();
        await vm.RunIntegrityCheckCommand.ExecuteAsync(null);
        Assert.Equal("✓ Integrity check passed — no issues detected.", vm.BackupStatus);

        var s = Saved();
        // Saving SQL Server mode to the settings file is enough: the next check reads the saved
        // mode and refuses.
        s.DatabaseMode = FinanceApp.Data.Enums.DatabaseMode.SqlServer;
        UserSettingsService.Save(s);
        await vm.RunIntegrityCheckCommand.ExecuteAsync(null);
        Assert.StartsWith("Integrity check is for the local SQLite database only", vm.BackupStatus);
    }

    [Fact]
    public void AutoBackupOptions_AreSaved_WithTheKeepCountClamped()
    {
        var vm = SettingsVm();
        vm.IsAutoBackupEnabled = false;
        vm.AutoBackupIntervalIndex = 1;
        // Values above 90 are clamped to 90 before saving.
        vm.AutoBackupKeepCount = 120;
        vm.AutoBackupOnExit = true;

        Assert.Equal(90, vm.AutoBackupKeepCount);
        var s = Saved();
        // Interval index 1 is saved as 7 days.
        Assert.Equal((false, 7, 90, true), (s.AutoBackupEnabled, s.AutoBackupIntervalDays, s.AutoBackupKeepCount, s.AutoBackupOnExit));
        // `Program.UserSettings` is the running program's shared copy, and changing a setting
        // updates it as well as the file.
        Assert.Equal(7, FinanceApp.UI.Program.UserSettings.AutoBackupIntervalDays);   // the running program sees it
        Assert.Equal(1, SettingsVm().AutoBackupIntervalIndex);
    }

    [Fact]
    public async Task Users_AddEditDelete_WithAFourDigitPin()
    {
        var users = SettingsVm().Users;
        users.AddUserCommand.Execute(null);
        users.EditFullName = "Sam Reyes";
        users.EditRoleIndex = 1;
        // Any PIN that is not exactly four digits is refused, and nothing is saved.
        users.EditPin = "12a4";
        await users.SaveUserCommand.ExecuteAsync(null);
        Assert.Equal("PIN must be exactly 4 digits.", users.DialogError);
        users.EditPin = "1234";
        await users.SaveUserCommand.ExecuteAsync(null);

        var item = Assert.Single(users.Users);
        // Role index 1 is "Editor"; the initials come from the first letters of the two names.
        Assert.Equal(("Sam Reyes", "Editor", "SR", "PIN set"), (item.FullName, item.Role, item.Initials, item.PinStatus));
        string hash;
        using (var db = _app.NewDb())
        {
            hash = (await db.AppUsers.SingleAsync()).PinHash!;
            // Only a hash of the PIN is stored, and `VerifyPin` matches it against "1234".
            Assert.True(PinHasher.VerifyPin("1234", hash, out _));
        }

        // Editing without a PIN keeps the old one.
        await users.EditUserCommand.ExecuteAsync(item);
        Assert.Equal("Edit User", users.DialogTitle);
        users.EditFullName = "Sam R. Reyes";
        // The PIN field is left empty during the edit, so the stored hash must stay identical.
        await users.SaveUserCommand.ExecuteAsync(null);
        using (var db = _app.NewDb())
        {
            var saved = await db.AppUsers.SingleAsync();
            Assert.Equal(("Sam R. Reyes", hash), (saved.FullName, saved.PinHash!));
        }

        await users.DeleteUserCommand.ExecuteAsync(users.Users[0]);
        Assert.Empty(users.Users);
        using var check = _app.NewDb();
        // Deletion deactivates the user and hides them from the list, but the row remains.
        Assert.False((await check.AppUsers.SingleAsync()).IsActive);          // kept, deactivated
    }

    [Fact]
    public async Task WatchFolder_IsSaved_TheToggleStartsAndStopsTheWatcher_WhichCategorizesOnlyWhenAsked()
    {
        var account = await AddAccountAsync("Only account");
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "watched")).FullName;
        var vm = SettingsVm();
        // Turned off so the watcher's import leaves the category empty. The `finally` turns it
        // back on because it is a saved setting.
        vm.AutoCategorizeOnImport = false;
        vm.WatchFolderPath = folder;
        WatcherImportResult? done = null;
        void OnImported(WatcherImportResult r) => done = r;
        // `ImportCompleted` is static; the handler is removed in `finally` so it does not see
        // other tests' imports.
        FolderWatcherService.ImportCompleted += OnImported;
        try
        {
            // Turning auto-import on starts the watcher on the folder: it imports the file into the
            // one account and archives it. Turned off, it leaves the next file alone.
            vm.AutoImportEnabled = true;
            Assert.Equal(folder, Saved().WatchFolder);
            Assert.Equal(folder, vm.ActiveWatchPath);
            // Waits before writing so the file appears after the newly started watcher is running.
            await Task.Delay(3500);
            await File.WriteAllTextAsync(Path.Combine(folder, "march.csv"), "Date,Description,Amount\n03/02/2026,KROGER #512,-21.00\n");
            await Until(() => done is not null);
            // Switching auto-import off stops the watcher, so the April file written next must
            // stay in the folder.
            vm.AutoImportEnabled = false;
            await Task.Delay(100);
            await File.WriteAllTextAsync(Path.Combine(folder, "april.csv"), "Date,Description,Amount\n04/02/2026,BOOKS,-9.00\n");
            // Leaves time in which a still-running watcher would have picked up the April file, so
            // its presence afterwards is meaningful.
            await Task.Delay(2500);
        }
        finally
        {
            FolderWatcherService.ImportCompleted -= OnImported;
            vm.AutoCategorizeOnImport = true;
        }
        Assert.True(done!.Success, done.Message);
        // There is only one account in the profile, so the watcher imports into it.
        Assert.Equal(account.Id, done.AccountId);
        // A file that was imported is moved out of the watched folder, while the one never
        // imported stays.
        Assert.False(File.Exists(Path.Combine(folder, "march.csv")));
        Assert.True(File.Exists(Path.Combine(folder, "april.csv")));
        using (var db = _app.NewDb())
        {
            var imported = await db.Transactions.SingleAsync();
            Assert.Equal((-21m, null), (imported.Amount, imported.CategoryId));   // not categorized
        }

        vm.ClearWatchFolderCommand.Execute(null);
        Assert.Equal("", Saved().WatchFolder);
        // Clearing saves an empty folder path and also removes the in-memory override the watcher
        // would otherwise use.
        Assert.Null(FolderWatcherService.OverrideWatchFolder);
    }

    [Fact]
    public async Task ApiKeys_AreSaved_AndTestedAgainstTheProvider()
    {
        var (host, url) = await TestApp.StartStubsAsync();
        await using var _ = host;
        // Both AI clients take their base address from these variables, so the tests reach the
        // local host. The `finally` clears them for later tests.
        Environment.SetEnvironmentVariable("OPENAI_BASE_URL", url + "/v1");
        Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", url);
        try
        {
            var vm = SettingsVm();
            // The OpenAI key is trimmed before saving, as the saved value below shows.
            vm.OpenAiApiKey = " sk-test-123456789 ";
            vm.SaveApiKeysCommand.Execute(null);
            vm.ClaudeApiKey = "wrong-key";
            vm.SaveClaudeKeyCommand.Execute(null);
            vm.SelectProviderCommand.Execute("openai");

            var s = Saved();
            Assert.Equal(("sk-test-123456789", "wrong-key", "openai"), (s.AIApiKey, s.ClaudeApiKey, s.AiProvider));
            Assert.Equal("sk-test-123456789", FinanceApp.UI.Program.UserSettings.AIApiKey);
            Assert.True(vm.IsOpenAiSelected);

            await vm.TestApiKeyCommand.ExecuteAsync(null);
            Assert.Equal("Connection successful ✓", vm.ApiKeyStatus);
            await vm.TestClaudeKeyCommand.ExecuteAsync(null);
            // The local host rejects this key, and the status starts with the HTTP status code.
            Assert.StartsWith("Error 401: ", vm.ClaudeKeyStatus);

            vm.OpenAiApiKey = "";
            // An empty key is refused before any request is sent.
            await vm.TestApiKeyCommand.ExecuteAsync(null);
            Assert.Equal("Enter an API key first.", vm.ApiKeyStatus);
        }
        finally
        {
            Environment.SetEnvironmentVariable("OPENAI_BASE_URL", null);
            Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", null);
        }
    }

    [Fact]
    public void Shortcuts_AreFilteredOnKeysAndDescriptions()
    {
        var vm = SettingsVm();
        vm.ShortcutFilter = "shift";
        // Matching ignores case: the filter "shift" finds keys written "Shift".
        Assert.All(vm.FilteredShortcuts, s => Assert.Contains("Shift", s.Keys));
        Assert.Equal(5, vm.FilteredShortcuts.Count());
        // This filter matches a description rather than keys, and exactly one shortcut.
        vm.ShortcutFilter = "settings";
        Assert.Equal("Ctrl + ,", Assert.Single(vm.FilteredShortcuts).Keys);
        vm.ShortcutFilter = "";
        Assert.Equal(vm.AllShortcuts.Count, vm.FilteredShortcuts.Count());
    }

    /// <summary>A licence gate whose server is a closed loopback port, with caches in the test folder.</summary>
    private LicenseGate Gate() => new(
        new LicenseClient(new HttpClient { BaseAddress = new Uri("http://127.0.0.1:9"), Timeout = TimeSpan.FromSeconds(5) }),
        new LicenseCache(Path.Combine(_dir, "license.json")),
        new TrialCache(Path.Combine(_dir, "trial.json")));

    [Fact]
    public async Task Licence_TrialIsShown_AndRefreshed()
    {
        var gate = Gate();
        // The settings view model reads the program's static licence gate and state when it is
        // built, so both are set before `SettingsVm()`.
        FinanceApp.UI.Program.LicenseGate = gate;
        FinanceApp.UI.Program.LicenseInfo = await gate.StartTrialAsync();
        var vm = SettingsVm();

        Assert.Equal("Free Trial", vm.LicenseStatusLabel);
        Assert.Equal("30 days remaining in your free trial.", vm.LicenseHeadline);
        // A trial shows exactly these three detail rows, in this order.
        Assert.Equal(new[] { "Started", "Ends", "Remaining" }, vm.LicenseDetails.Select(d => d.Key));
        Assert.True(vm.ShowActivateButton);
        Assert.False(vm.ShowLicenseManagementButtons);

        // Starts the refresh without awaiting it. The test waits for the status text, then awaits
        // the task so it ends inside the test.
        var refresh = vm.RefreshLicenseCommand.ExecuteAsync(null);
        await Until(() => vm.LicenseManagementStatus == "Refreshed.");
        // The refresh cannot reach the server, yet the program's shared licence state stays an
        // active trial.
        Assert.Equal(LicenseState.TrialActive, FinanceApp.UI.Program.LicenseInfo.State);
        await refresh;
    }

    [Fact]
    public async Task Licence_Deactivate_EndsTheLocalLicence_EvenWhenTheServerIsUnreachable()
    {
        // Seeds a licence validated one day ago for this machine, so the launch check accepts it
        // offline.
        new LicenseCache(Path.Combine(_dir, "license.json")).Save(new LicenseSnapshot
        {
            LicenseKey = "ABCDE-FGHIJ-KLMNO-PQRST", MachineId = MachineIdProvider.GetMachineId(), Status = "active",
            MaxSeats = 3, ActivationCount = 1, LastValidatedAt = DateTime.UtcNow.AddDays(-1),
        });
        var gate = Gate();
        FinanceApp.UI.Program.LicenseGate = gate;
        FinanceApp.UI.Program.LicenseInfo = await gate.EnsureValidAsync();
        var vm = SettingsVm();
        Assert.Equal("Offline (cached)", vm.LicenseStatusLabel);
        // The key is masked except for its last five-character group.
        Assert.Contains(new KeyValuePair<string, string>("License key", "•••••-•••••-•••••-PQRST"), vm.LicenseDetails);
        Assert.True(vm.ShowLicenseManagementButtons);

        vm.BeginDeactivateCommand.Execute(null);
        // Deactivation asks for confirmation first; while it is shown, the row with the other
        // licence actions is hidden.
        Assert.True(vm.IsDeactivateConfirmVisible);
        Assert.False(vm.ShowLicenseManagementActionsRow);
        await vm.ConfirmDeactivateCommand.ExecuteAsync(null);

        // The local licence is removed even though the server could not confirm it, and the
        // message says so.
        Assert.StartsWith("Local install deactivated, but the server didn't confirm", vm.LicenseManagementStatus);
        Assert.Equal("Not Licensed", vm.LicenseStatusLabel);
        Assert.False(File.Exists(Path.Combine(_dir, "license.json")));
    }

    [AvaloniaFact]
    public async Task Licence_EnterAKey_IsRefused_WhileTheLicenceServerIsUnreachable()
    {
        var gate = Gate();
        FinanceApp.UI.Program.LicenseGate = gate;
        FinanceApp.UI.Program.LicenseInfo = await gate.StartTrialAsync();
        var vm = SettingsVm();

        // "Activate license" opens the licence window over the main window with the program's gate
        // (LicenseDialogLauncher); the headless tests have no main window, so the window is opened
        // here as the launcher opens it.
        await vm.EnterLicenseKeyCommand.ExecuteAsync(null);
        // Built with the same static gate the command would pass, so activation goes to the
        // unreachable server.
        var dialog = new FinanceApp.UI.Views.Dialogs.LicenseEntryWindow(FinanceApp.UI.Program.LicenseGate);
        dialog.Show();
        var entry = Assert.IsType<LicenseEntryViewModel>(dialog.DataContext);
        entry.LicenseKey = "ABCDE-FGHIJ-KLMNO-PQRST";
        await entry.ActivateCommand.ExecuteAsync(null);
        Assert.True(entry.IsError);
        Assert.StartsWith("Network error", entry.StatusMessage);
        // Quitting the dialog after the failure must leave the running trial and the settings page
        // unchanged.
        entry.QuitCommand.Execute(null);

        Assert.Equal("Free Trial", vm.LicenseStatusLabel);
        Assert.True(vm.ShowActivateButton);
        Assert.False(File.Exists(Path.Combine(_dir, "license.json")));
    }

    [Fact]
    public async Task CheckForUpdates_ReportsTheStandInsNewerVersion()
    {
        var (host, url) = await TestApp.StartStubsAsync();
        await using var _ = host;
        // The update check reads its metadata address from this variable; the `finally` clears it.
        Environment.SetEnvironmentVariable("UPDATE_METADATA_URL", url + "/api/version/vaultly");
        try
        {
            var vm = SettingsVm();
            // Not awaited at first; `Until` waits for the status to appear.
            var check = vm.CheckForUpdatesNowCommand.ExecuteAsync(null);
            await Until(() => vm.HasUpdateCheckStatus);
            Assert.Equal("Update available: version 1.2.0 (you have 1.0.0).", vm.UpdateCheckStatus);
            Assert.Equal(url + "/downloads/vaultly-1.2.0.zip", vm.UpdateCheckDownloadUrl);

            // An address that serves no version document reads as an unreachable server.
            Environment.SetEnvironmentVariable("UPDATE_METADATA_URL", url + "/api/version/other");
            var again = SettingsVm();
            var failed = again.CheckForUpdatesNowCommand.ExecuteAsync(null);
            await Until(() => again.HasUpdateCheckStatus);
            // No version document at this address, so the check reports an error rather than an
            // update.
            Assert.True(again.UpdateCheckStatusIsError);
        }
        finally { Environment.SetEnvironmentVariable("UPDATE_METADATA_URL", null); }
    }

    // ── Views ────────────────────────────────────────────────────────────────

    [AvaloniaFact]
    public async Task TransactionRows_ShowTheImportedBadge_OnlyWhileTheSettingIsOn()
    {
        var account = await AddAccountAsync("Checking");
        using (var db = _app.NewDb())
        {
            db.Transactions.Add(new Transaction { AccountId = account.Id, Amount = -5, Description = "KROGER", TransactionDate = DateTime.Today, IsImported = true });
            await db.SaveChangesAsync();
        }
        // Turning the setting off saves it, and the transactions view reads it when its rows are
        // built.
        SettingsVm().ShowImportedBadge = false;
        var transactions = _app.Get<TransactionsViewModel>();
        await transactions.LoadAsync();
        var window = new Window { Width = 1400, Height = 900, Content = new TransactionsView { DataContext = transactions } };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        // Collects only visible text, so a badge that exists but is hidden does not count as
        // shown.
        var shown = window.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();
        window.Close();
        Assert.Contains("KROGER", shown);
        Assert.DoesNotContain("Imported", shown);
    }

    [AvaloniaFact]
    public async Task Views_OpenWithTheirViewModels_AndShowRows()
    {
        using (var db = _app.NewDb())
        {
            db.BankConnections.Add(new BankConnection { InstitutionName = "Shown Bank", Provider = "simplefin", IsActive = true });
            await db.SaveChangesAsync();
        }
        var bankVm = BankVm();
        await bankVm.LoadAsync();
        var window = new Window { Content = new BankConnectionsView { DataContext = bankVm } };
        window.Show();
        Dispatcher.UIThread.RunJobs();

        // Takes all text in the window, including hidden text, to check the connection row and the
        // connection count label.
        var texts = window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains("SimpleFIN", texts);
        Assert.Contains("1 connected", texts);
        window.Close();

        var settingsVm = SettingsVm();
        await settingsVm.LoadCategoriesAsync();
        var settingsWindow = new Window { Content = new SettingsView { DataContext = settingsVm } };
        settingsWindow.Show();
        // Switching pages hides the categories section. The visible-only texts then include help
        // content and no longer include the first category's name.
        settingsVm.NavigateToCommand.Execute("Categories");
        Dispatcher.UIThread.RunJobs();
        List<string?> Shown() => settingsWindow.GetVisualDescendants().OfType<TextBlock>()
            .Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();
        Assert.Contains(settingsVm.Categories[0].Name, Shown());
        settingsVm.NavigateToCommand.Execute("Help");
        Dispatcher.UIThread.RunJobs();
        Assert.Contains("Open command palette", Shown());
        Assert.DoesNotContain(settingsVm.Categories[0].Name, Shown());
        settingsWindow.Close();
    }
}
