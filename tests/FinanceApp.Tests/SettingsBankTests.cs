using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using FinanceApp.Data;
using FinanceApp.Data.Models;
using FinanceApp.Services;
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
    private readonly string _dir = Directory.CreateTempSubdirectory("fa-settings-").FullName;

    public void Dispose()
    {
        _app.Dispose();
        try { Directory.Delete(_dir, true); } catch { }
    }

    /// <summary>
    /// The bank page's view model; with a Plaid address, over a PlaidService configured as
    /// appsettings.json would configure it (Plaid:ClientId, Secret, BaseUrl).
    /// </summary>
    private BankConnectionsViewModel BankVm(string? plaidUrl = null)
    {
        var sp = _app.Services;
        var dbf = sp.GetRequiredService<IDbContextFactory<AppDbContext>>();
        var http = sp.GetRequiredService<IHttpClientFactory>().CreateClient();
        return ActivatorUtilities.CreateInstance<BankConnectionsViewModel>(sp,
            Plaid(plaidUrl), new SimpleFINService(http, dbf), ActivatorUtilities.CreateInstance<BackgroundSyncService>(sp),
            new OFXImportService(dbf));
    }

    private PlaidService Plaid(string? url) => new(
        _app.Services.GetRequiredService<IDbContextFactory<AppDbContext>>(),
        _app.Services.GetRequiredService<IHttpClientFactory>().CreateClient(),
        url is null
            ? new ConfigurationBuilder().Build()
            : new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
              { ["Plaid:ClientId"] = "client-1", ["Plaid:Secret"] = "secret-1", ["Plaid:BaseUrl"] = url }).Build(),
        NullLogger<PlaidService>.Instance);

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

    [Fact]
    public async Task SimpleFin_ConnectWithSetupToken_BringsAccountsAndTransactions_OnceOnly()
    {
        var (host, url) = await TestApp.StartStubsAsync();
        await using var _ = host;
        var vm = BankVm();

        vm.SimpleFinSetupToken = SetupToken(url, "token-a");
        await vm.ConnectSimpleFinCommand.ExecuteAsync(null);

        Assert.True(vm.StatusShowSuccess, vm.StatusMessage);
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
            Assert.True(EncryptionService.IsEncrypted((await db.BankConnections.SingleAsync()).SimpleFINAccessUrl));
        }
        Assert.Equal(2, vm.ImportAccounts.Count);

        // Syncing again adds nothing; a claimed token can't be claimed again; a non-token is refused.
        await vm.SyncNowCommand.ExecuteAsync(conn);
        Assert.Contains("all already imported", vm.StatusMessage);
        vm.SimpleFinSetupToken = SetupToken(url, "token-a");
        await vm.ConnectSimpleFinCommand.ExecuteAsync(null);
        Assert.True(vm.StatusShowError);
        Assert.Contains("used already", vm.StatusMessage);
        vm.SimpleFinSetupToken = "not a token";
        await vm.ConnectSimpleFinCommand.ExecuteAsync(null);
        Assert.Contains("doesn't look like", vm.StatusMessage);
        using var check = _app.NewDb();
        Assert.Equal(5, await check.Transactions.CountAsync());
        Assert.Equal(1, await check.BankConnections.CountAsync());
    }

    [Fact]
    public async Task Plaid_SyncNow_AddsTransactionsAndBalances_ThenOnlyNewOnes()
    {
        var (host, url) = await TestApp.StartStubsAsync();
        await using var _ = host;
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
            Assert.Equal(1180.25m, checking.Balance);          // available balance
            Assert.Equal(-410m, card.Balance);                  // owed on the card
            var amounts = await db.Transactions.Where(t => t.ExternalSource == "plaid").Select(t => t.Amount).ToListAsync();
            Assert.Equal(new[] { -42.17m, -18.50m, 2500m }, amounts.Order());
            Assert.Equal("3", (await db.BankConnections.SingleAsync()).LastSyncCursor);
        }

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

        await vm.RemoveConnectionCommand.ExecuteAsync(vm.Connections[0]);

        Assert.Empty(vm.Connections);
        Assert.Contains("Removed Old Bank", vm.StatusMessage);
        using var check = _app.NewDb();
        Assert.False((await check.BankConnections.SingleAsync()).IsActive);
        Assert.Equal(1, await check.Accounts.CountAsync());
        Assert.Equal(1, await check.Transactions.CountAsync());
    }

    [Fact]
    public async Task ManualImport_PutsTheFileIntoTheChosenAccount_AndSkipsDuplicates()
    {
        await AddAccountAsync("A Checking");
        var target = await AddAccountAsync("B Savings");
        var file = Path.Combine(_dir, "statement.csv");
        await File.WriteAllTextAsync(file, "Date,Description,Amount\n01/05/2026,COFFEE,-4.50\n01/06/2026,REFUND,12.00\n");
        var vm = BankVm();
        await vm.LoadAsync();
        string[]? asked = null;
        vm.PickFileAsync = patterns => { asked = patterns; return Task.FromResult<string?>(file); };

        vm.SelectedAccountIndex = 1;
        await vm.ImportOFXCommand.ExecuteAsync(null);

        Assert.Contains("*.qfx", asked!);
        Assert.True(vm.StatusShowSuccess, vm.StatusMessage);
        using (var db = _app.NewDb())
            Assert.Equal(new[] { -4.50m, 12m }, await db.Transactions.Where(t => t.AccountId == target.Id).OrderBy(t => t.Amount).Select(t => t.Amount).ToListAsync());

        await vm.ImportOFXCommand.ExecuteAsync(null);
        Assert.Contains("already exist", vm.StatusMessage);
        vm.PickFileAsync = _ => Task.FromResult<string?>(null);   // picker cancelled
        await vm.ImportOFXCommand.ExecuteAsync(null);
        using var check = _app.NewDb();
        Assert.Equal(2, await check.Transactions.CountAsync());
    }

    // ── Views ────────────────────────────────────────────────────────────────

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

        var texts = window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains("SimpleFIN", texts);
        Assert.Contains("1 connected", texts);
        window.Close();
    }
}
