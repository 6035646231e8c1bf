/*
 * Tests for the net worth and reports screens that drive their view models directly against a test
 * app's database, and in a few tests through headless Avalonia windows. Each test seeds accounts,
 * assets or transactions with short-lived database contexts, runs a view model load or command,
 * and checks the formatted strings it exposes. The crypto tests start a local stub host that
 * serves prices from a JSON file in a temporary folder. Rewriting that file between calls changes
 * the prices later requests see. The path to the host goes into the COINGECKO_API_URL environment
 * variable, which is process-wide.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using FinanceApp.Data.Enums;
using FinanceApp.Data.Models;
using FinanceApp.Services;
using FinanceApp.Stubs;
using FinanceApp.UI.ViewModels;
using FinanceApp.UI.Views;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace FinanceApp.Tests;

/// <summary>Net worth (assets, overlay, crypto prices through the CoinGecko stand-in) and reports.</summary>
public class NetWorthReportsTests
{
    // ── helpers ──────────────────────────────────────────────────────────────

    private static NetWorthViewModel NetWorthVm(TestApp app) => app.Get<NetWorthViewModel>();

    /// <summary>Starts the stand-ins with a prices file and points CoinGeckoService at them.</summary>
    private static async Task<(WebApplication host, string pricesFile)> StartCoinGeckoAsync(string pricesJson)
    {
        // A fresh temporary folder per call keeps each test's prices file apart from the others.
        var dir = Directory.CreateTempSubdirectory("fa-coingecko-").FullName;
        var pricesFile = Path.Combine(dir, "coingecko-prices.json");
        File.WriteAllText(pricesFile, pricesJson);
        // Port 0 lets the operating system pick a free port, so concurrent hosts do not collide;
        // the real address is read from host.Urls only after StartAsync has bound it.
        var host = StubHost.Build(new[] { "--urls", "http://127.0.0.1:0", "--DataFolder", dir });
        await host.StartAsync();
        Environment.SetEnvironmentVariable("COINGECKO_API_URL", host.Urls.First() + "/coingecko");
        return (host, pricesFile);
    }

    /// <summary>
    /// Uses its own context, disposed on return. The generated Id is read after SaveChanges because
    /// the key is only assigned then.
    /// </summary>
    private static int AddAccount(TestApp app, string name, AccountType type, decimal balance)
    {
        using var db = app.NewDb();
        var a = new Account { Name = name, AccountType = type, Balance = balance };
        db.Accounts.Add(a);
        db.SaveChanges();
        return a.Id;
    }

    /// <summary>
    /// Attaches the transaction to whichever account the query returns first, creating a "Checking"
    /// account when none exists. When splits are given, each split carries its own category and
    /// amount, and categoryId may be left null.
    /// </summary>
    private static void AddTxn(TestApp app, DateTime date, decimal amount, string description, int? categoryId = null, params (int cat, decimal amount)[] splits)
    {
        using var db = app.NewDb();
        var account = db.Accounts.FirstOrDefault() ?? new Account { Name = "Checking" };
        db.Transactions.Add(new Transaction
        {
            Account = account, TransactionDate = date, Amount = amount, Description = description, CategoryId = categoryId,
            Splits = splits.Select(s => new TransactionSplit { CategoryId = s.cat, Amount = s.amount }).ToList()
        });
        db.SaveChanges();
    }

    /// <summary>
    /// Builds the expected display strings with two decimals or none, using the current culture's
    /// currency grouping, such as 355000 giving "$355,000.00" or "$355,000".
    /// </summary>
    private static string Money2(decimal v) => $"${v:N2}";
    private static string Money0(decimal v) => $"${v:N0}";

    // ── Net worth ───────────────────────────────────────────────────────────

    [Fact]
    public async Task NetWorth_totals_of_assets_liabilities_home_equity_and_crypto()
    {
        // Seeds one asset account and two liability accounts with negative balances, a
        // mortgage-linked house, a car, a crypto holding valued only by quantity times LivePrice,
        // and an inactive asset that must be left out of every total.
        using var app = TestApp.Create();
        AddAccount(app, "Checking", AccountType.Checking, 5_000m);
        var mortgage = AddAccount(app, "Home loan", AccountType.Mortgage, -200_000m);
        AddAccount(app, "Visa", AccountType.CreditCard, -3_000m);
        using (var db = app.NewDb())
        {
            db.Assets.AddRange(
                new Asset { Name = "House", AssetType = AssetType.RealEstate, CurrentValue = 300_000m, PurchasePrice = 250_000m, LinkedAccountId = mortgage },
                new Asset { Name = "Car", AssetType = AssetType.Vehicle, CurrentValue = 20_000m, PurchasePrice = 30_000m },
                new Asset { Name = "Bitcoin", AssetType = AssetType.Crypto, CryptoSymbol = "BTC", CryptoQty = 0.5m, LivePrice = 60_000m },
                new Asset { Name = "Sold boat", AssetType = AssetType.Other, CurrentValue = 9_999m, IsActive = false });
            db.SaveChanges();
        }

        var vm = NetWorthVm(app);
        await vm.LoadAsync();

        Assert.Equal("", vm.LoadError);
        // The inactive 9,999 asset is excluded, and the crypto asset counts as 0.5 × 60,000 =
        // 30,000 even though it has no CurrentValue.
        Assert.Equal(Money2(355_000m), vm.TotalAssets);          // 300k + 20k + 0.5 × 60k + 5k in the bank
        // Liabilities are shown as positive amounts: 200,000 + 3,000 from the two negative
        // balances.
        Assert.Equal(Money2(203_000m), vm.TotalLiabilities);
        // 355,000 assets minus 203,000 liabilities.
        Assert.Equal(Money2(152_000m), vm.NetWorth);
        Assert.Equal(Money0(100_000m), vm.HomeEquity);            // house minus its mortgage
        Assert.Equal(Money2(30_000m), vm.CryptoValue);
        // Only groups that hold an active asset appear, so the inactive Other asset produces no
        // group.
        Assert.Equal(new[] { "Real Estate", "Vehicles", "Crypto Portfolio" }, vm.AssetGroups.Select(g => g.Label));
        Assert.Equal(new[] { "Home loan", "Visa" }, vm.Liabilities.Select(l => l.Name));
        Assert.Equal(Money2(200_000m), vm.Liabilities[0].AmountDisplay);
        // Gain or loss is CurrentValue minus PurchasePrice: 20,000 − 30,000, shown with no
        // decimals.
        Assert.Equal("-$10,000", vm.AllAssets.Single(a => a.Name == "Car").GainLossDisplay);
    }

    [Fact]
    public async Task NetWorth_add_edit_delete_an_asset_of_each_type_through_the_overlay()
    {
        // The price file only needs a bitcoin entry, because BTC is the only symbol this loop
        // saves.
        var (stub, _) = await StartCoinGeckoAsync("""{"bitcoin":{"usd":50000}}""");
        await using var _s = stub;
        using var app = TestApp.Create();
        var mortgage = AddAccount(app, "Home loan", AccountType.Mortgage, -100_000m);
        var vm = NetWorthVm(app);
        await vm.LoadAsync();

        // Runs one full add, edit and delete round for every asset type the dialog offers, all on
        // the same view model.
        foreach (var option in NetWorthViewModel.AssetTypeOptions)
        {
            var type = (AssetType)option.Value;
            vm.AddAssetCommand.Execute(null);
            Assert.True(vm.ShowDialog);
            vm.Dialog.Name = $"My {type}";
            vm.Dialog.SelectedType = option.Value;
            vm.Dialog.CurrentValue = 1_000m;
            vm.Dialog.PurchaseDateText = "03/15/2020";
            // Only the real estate round links the mortgage account. The later assertion expects
            // every other type to save with no linked account.
            if (type == AssetType.RealEstate) vm.SelectedLinkedAccount = vm.AccountOptions.Single(o => o.Id == mortgage);
            // The lowercase symbol checks that the saved symbol is upper-cased to "BTC".
            if (type == AssetType.Crypto) { vm.Dialog.CryptoSymbol = "btc"; vm.Dialog.CryptoQty = 2m; }
            await vm.SaveAssetCommand.ExecuteAsync(null);
            Assert.Equal("", vm.DialogError);
            Assert.False(vm.ShowDialog);

            var row = vm.AllAssets.Single(a => a.Name == $"My {type}");
            await vm.EditAssetCommand.ExecuteAsync(row);
            Assert.True(vm.Dialog.IsEdit);
            Assert.Equal(type == AssetType.Crypto, vm.Dialog.IsCrypto);
            vm.Dialog.Name = $"Our {type}";
            vm.Dialog.PurchasePrice = 500m;
            await vm.SaveAssetCommand.ExecuteAsync(null);

            using (var db = app.NewDb())
            {
                var saved = db.Assets.Single(a => a.Id == row.Id);
                // The purchase date typed as "03/15/2020" must be stored as 15 March 2020, and the
                // edit must keep the type and date while changing the name and price.
                Assert.Equal(($"Our {type}", type, 500m, new DateTime(2020, 3, 15)), (saved.Name, saved.AssetType, saved.PurchasePrice, saved.PurchaseDate));
                Assert.Equal(type == AssetType.RealEstate ? (int?)mortgage : null, saved.LinkedAccountId);
                // A crypto asset takes the stand-in's price: 2 × 50,000.
                Assert.Equal(type == AssetType.Crypto ? 100_000m : 1_000m, saved.CurrentValue);
                Assert.Equal(type == AssetType.Crypto ? "BTC" : null, saved.CryptoSymbol);
            }

            // Deleting removes the row from the list but only clears IsActive in the database, as
            // the next check shows.
            await vm.DeleteAssetCommand.ExecuteAsync(vm.AllAssets.Single(a => a.Id == row.Id));
            Assert.DoesNotContain(vm.AllAssets, a => a.Id == row.Id);
            using (var db = app.NewDb())
                Assert.False(db.Assets.Single(a => a.Id == row.Id).IsActive);
        }
        // Every asset has been deactivated, and the mortgage account's negative balance does not
        // count toward assets, so the total falls back to zero.
        Assert.Equal(Money2(0m), vm.TotalAssets);
    }

    [Fact]
    public async Task NetWorth_fetch_a_coin_price_through_the_stand_in()
    {
        // The file also has an unrelated bitcoin entry, so the lookup has to pick the ethereum
        // price rather than whichever entry comes first.
        var (stub, _) = await StartCoinGeckoAsync("""{"ethereum":{"usd":3000.25},"bitcoin":{"usd":1}}""");
        await using var _s = stub;
        using var app = TestApp.Create();
        var vm = NetWorthVm(app);
        await vm.LoadAsync();
        vm.AddAssetCommand.Execute(null);
        vm.Dialog.SelectedType = (int)AssetType.Crypto;
        vm.Dialog.CryptoSymbol = "eth";
        vm.Dialog.CryptoQty = 2m;

        await vm.FetchCryptoPriceCommand.ExecuteAsync(null);

        Assert.True(vm.Dialog.HasFetchedPrice);
        // 2 coins × 3,000.25 = 6,000.50, written into the dialog's CurrentValue.
        Assert.Equal(6_000.50m, vm.Dialog.CurrentValue);
        // The per-coin price is shown with four decimals and the symbol in capitals.
        Assert.StartsWith($"1 ETH = ${3000.25m:N4}", vm.Dialog.FetchedPriceDisplay);
    }

    [Fact]
    public async Task NetWorth_fetch_errors_and_save_rules()
    {
        var (stub, _) = await StartCoinGeckoAsync("""{"bitcoin":{"usd":1}}""");
        await using var _s = stub;
        using var app = TestApp.Create();
        var vm = NetWorthVm(app);
        await vm.LoadAsync();
        vm.AddAssetCommand.Execute(null);
        vm.Dialog.SelectedType = (int)AssetType.Crypto;

        // With no symbol, the fetch only sets a message and makes no request.
        await vm.FetchCryptoPriceCommand.ExecuteAsync(null);            // no symbol
        Assert.StartsWith("Enter a coin symbol first", vm.Dialog.FetchedPriceDisplay);

        vm.Dialog.CryptoSymbol = "NOPE";                                  // the stand-in has no price for it
        vm.Dialog.CurrentValue = 42m;
        await vm.FetchCryptoPriceCommand.ExecuteAsync(null);
        Assert.False(vm.Dialog.HasFetchedPrice);
        Assert.StartsWith("No price found for NOPE", vm.Dialog.FetchedPriceDisplay);
        // A failed lookup must leave the value the user typed, 42, untouched.
        Assert.Equal(42m, vm.Dialog.CurrentValue);

        // A whitespace-only name counts as empty, so the save is rejected and the dialog stays
        // open.
        vm.Dialog.Name = "  ";
        await vm.SaveAssetCommand.ExecuteAsync(null);
        Assert.Equal("Name is required.", vm.DialogError);
        Assert.True(vm.ShowDialog);

        // A crypto save whose coin has no price keeps the value typed in.
        vm.Dialog.Name = "Mystery coin";
        await vm.SaveAssetCommand.ExecuteAsync(null);
        using var db = app.NewDb();
        var saved = db.Assets.Single();
        // LivePrice stays null because no price was found, so the asset keeps the 42 entered by
        // hand.
        Assert.Equal((42m, (decimal?)null), (saved.CurrentValue, saved.LivePrice));
    }

    [Fact]
    public async Task NetWorth_refresh_crypto_prices()
    {
        // The test keeps pricesFile so it can rewrite the served prices before the refresh.
        var (stub, pricesFile) = await StartCoinGeckoAsync("""{"bitcoin":{"usd":40000},"solana":{"usd":100}}""");
        await using var _s = stub;
        using var app = TestApp.Create();
        using (var db = app.NewDb())
        {
            db.Assets.AddRange(
                new Asset { Name = "BTC stack", AssetType = AssetType.Crypto, CryptoSymbol = "BTC", CryptoQty = 0.25m, LivePrice = 10m, CurrentValue = 2.5m },
                new Asset { Name = "SOL bag", AssetType = AssetType.Crypto, CryptoSymbol = "SOL", CryptoQty = 10m, LivePrice = 1m, CurrentValue = 10m });
            db.SaveChanges();
        }
        var vm = NetWorthVm(app);
        await vm.LoadAsync();
        // Loading uses the stored CurrentValue fields, 2.5 + 10, not the prices the host serves.
        Assert.Equal(Money2(12.5m), vm.CryptoValue);

        // Only solana changes (100 to 150), and bitcoin keeps 40,000, so the new total shows that
        // the refresh re-reads every holding.
        File.WriteAllText(pricesFile, """{"bitcoin":{"usd":40000},"solana":{"usd":150}}""");
        await vm.RefreshCryptoPricesCommand.ExecuteAsync(null);

        Assert.Equal(Money2(11_500m), vm.CryptoValue);                    // 0.25 × 40,000 + 10 × 150
        Assert.StartsWith("Updated", vm.LastPriceUpdate);
        using var check = app.NewDb();
        var sol = check.Assets.Single(a => a.CryptoSymbol == "SOL");
        // The refresh saves both the new LivePrice and the recomputed CurrentValue: 10 × 150 =
        // 1,500.
        Assert.Equal((150m, 1_500m), (sol.LivePrice, sol.CurrentValue));
    }

    [AvaloniaFact]
    public async Task NetWorth_sidebar_tile_follows_a_price_refresh_and_a_delete()
    {
        var (stub, _) = await StartCoinGeckoAsync("""{"bitcoin":{"usd":40000}}""");
        await using var _s = stub;
        using var app = TestApp.Create();
        using (var db = app.NewDb())
        {
            db.Assets.AddRange(
                new Asset { Name = "BTC stack", AssetType = AssetType.Crypto, CryptoSymbol = "BTC", CryptoQty = 1m, LivePrice = 10m, CurrentValue = 10m },
                new Asset { Name = "Car", AssetType = AssetType.Vehicle, CurrentValue = 20_000m });
            db.SaveChanges();
        }
        var main = app.Get<MainWindowViewModel>();
        main.NavNetWorthCommand.Execute(null);
        // Navigating makes the main window view model create and own this NetWorthViewModel, so
        // changes to it should reach main's sidebar total.
        var vm = (NetWorthViewModel)main.CurrentView!;
        await vm.LoadAsync();
        // 10 of stored crypto value + 20,000 car.
        await Tile(Money0(20_010m));

        await vm.RefreshCryptoPricesCommand.ExecuteAsync(null);
        // After the refresh the crypto holding is 1 × 40,000, plus the 20,000 car.
        await Tile(Money0(60_000m));
        await vm.DeleteAssetCommand.ExecuteAsync(vm.AllAssets.Single(a => a.Name == "Car"));
        // Deleting the car leaves only the 40,000 crypto holding.
        await Tile(Money0(40_000m));

        async Task Tile(string expected)
        {
            // The sidebar total updates asynchronously through the UI dispatcher. The loop pumps
            // queued jobs and waits up to 100 × 10 ms for the value, then asserts anyway so a
            // timeout fails with the last value seen.
            for (int i = 0; i < 100 && main.NetWorthDisplay != expected; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(10); }
            Assert.Equal(expected, main.NetWorthDisplay);
        }
    }

    // ── Reports ─────────────────────────────────────────────────────────────

    [Fact]
    public async Task Reports_all_time_averages_over_the_months_since_the_first_transaction()
    {
        using var app = TestApp.Create();
        // Net is 1,000 − 200 = 800 over the four months the range spans, giving 200 a month.
        AddTxn(app, DateTime.Today.AddDays(-121), 1_000m, "Payroll", 1);   // 122 days to the range's end: 4 months
        AddTxn(app, DateTime.Today, -200m, "Grocer", 3);

        var vm = app.Get<ReportsViewModel>();
        // Index 3 is the all-time period; the expectations in the next test treat it as the only
        // one that includes the three-year-old refund.
        vm.SelectedPeriodIndex = 3;
        await vm.LoadAsync();
        Assert.Equal($"{Money0(800m / 4)}/mo avg", vm.AvgMonthlyDisp);
    }

    [Fact]
    public async Task Reports_each_periods_totals_and_savings_rate()
    {
        using var app = TestApp.Create();
        var today = DateTime.Today;
        // Mid-June of the previous year lies in that calendar year. Whether it is also within the
        // trailing 12 months depends on today's date, which is why lastYearInLast12 is worked out
        // below.
        var lastYear = new DateTime(today.Year - 1, 6, 15);
        AddTxn(app, today, 5_000m, "Payroll", 1);
        AddTxn(app, today, -1_000m, "Grocer", 3);
        AddTxn(app, lastYear, 2_000m, "Payroll", 1);
        AddTxn(app, lastYear, -2_500m, "Rent", 2);
        AddTxn(app, new DateTime(today.Year - 3, 3, 1), 100m, "Old refund", 1);

        var vm = app.Get<ReportsViewModel>();
        await vm.LoadAsync();
        var lastYearInLast12 = lastYear >= today.AddMonths(-12);
        // The expectations read index 0 as this year, 1 as last year, 2 as the last 12 months and
        // 3 as all time, where the 100 refund adds up to 7,100.
        var expected = new (int period, decimal income, decimal expense)[]
        {
            (0, 5_000m, 1_000m),
            (1, 2_000m, 2_500m),
            (2, lastYearInLast12 ? 7_000m : 5_000m, lastYearInLast12 ? 3_500m : 1_000m),
            (3, 7_100m, 3_500m),
        };
        foreach (var (period, income, expense) in expected)
        {
            vm.SelectedPeriodIndex = period;
            await vm.LoadAsync();
            Assert.Equal("", vm.LoadError);
            Assert.Equal((Money0(income), Money0(expense)), (vm.TotalIncomeDisp, vm.TotalExpenseDisp));
            var net = income - expense;
            // Net is shown with an explicit sign. Last year gives 2,000 − 2,500, which shows as
            // "-$500".
            Assert.Equal(net >= 0 ? $"+{Money0(net)}" : $"-{Money0(-net)}", vm.NetSavingsDisp);
            // Savings rate is net over income. Last year is −500 / 2,000 × 100 = −25.0%.
            Assert.Equal($"{net / income * 100:N1}%", vm.SavingsRateDisp);
        }
        vm.SelectedPeriodIndex = 0;
        await vm.LoadAsync();
        // This year: (5,000 − 1,000) / 5,000 = 80.0%.
        Assert.Equal(("80.0%", "#1A7A3C"), (vm.SavingsRateDisp, vm.SavingsRateColor));
        // The current year's 4,000 net is averaged over 12 months, about 333 a month.
        Assert.Equal($"{Money0(4_000m / 12)}/mo avg", vm.AvgMonthlyDisp);
    }

    [Fact]
    public async Task Reports_alerts_from_the_transactions()
    {
        using var app = TestApp.Create();
        var today = DateTime.Today;
        // 1,000 income against 1,500 spending drives the first two alerts. The 500 in category 4
        // is large enough to be flagged as discretionary dining.
        AddTxn(app, today, 1_000m, "Payroll", 1);
        AddTxn(app, today, -1_000m, "Rent", 2);
        AddTxn(app, today, -500m, "Bistro", 4);

        var vm = app.Get<ReportsViewModel>();
        vm.SelectedPeriodIndex = 0;
        await vm.LoadAsync();

        Assert.Equal("Spending Exceeds Income", vm.Alert1.Title);
        Assert.True(vm.Alert1.IsCritical);
        Assert.Equal("No Savings", vm.Alert2.Title);
        // Expects a monthly shortfall to a 20% savings target on 1,000 of income: 200 / 12 ≈
        // 16.67, shown as $17.
        Assert.Contains($"that's {Money0(200m / 12)}/mo more", vm.Alert2.Detail);   // 20% of 1,000 over 12 months
        Assert.Equal("High Discretionary: Dining out", vm.Alert3.Title);
        Assert.Equal("On Track", vm.Alert4.Title);

        // More income, and last month's spending 800 above the month before's.
        var lastMonth = new DateTime(today.Year, today.Month, 1).AddMonths(-1);
        AddTxn(app, today, 5_000m, "Bonus", 1);
        AddTxn(app, lastMonth, -1_000m, "Rent", 2);
        AddTxn(app, lastMonth.AddMonths(-1), -200m, "Rent", 2);
        // All time, income is now 6,000 and spending 2,700, leaving a 55% savings rate. Last
        // month's 1,000 against the 200 before it gives the 800 rise.
        vm.SelectedPeriodIndex = 3;
        await vm.LoadAsync();
        Assert.Equal(new[] { "High Discretionary: Dining out", $"Spending Rose {Money0(800m)} vs Prior Month", "Strong Savings Rate", "On Track" },
            new[] { vm.Alert1, vm.Alert2, vm.Alert3, vm.Alert4 }.Select(a => a.Title));
    }

    [Fact]
    public async Task Reports_monthly_category_merchant_and_year_rows()
    {
        using var app = TestApp.Create();
        var today = DateTime.Today;
        var lastYear = new DateTime(today.Year - 1, 6, 15);
        AddTxn(app, lastYear, 3_000m, "Payroll", 1);
        AddTxn(app, lastYear, -1_000m, "Rent", 2);
        AddTxn(app, today, 4_000m, "Payroll", 1);
        AddTxn(app, today, -300m, "Grocer", 3);
        AddTxn(app, today, -100m, "Grocer", 3);
        // A 200 purchase split into 150 in category 3 and 50 in category 7, with no category on
        // the transaction itself.
        AddTxn(app, today, -200m, "Big Store", null, (3, -150m), (7, -50m));

        var vm = app.Get<ReportsViewModel>();
        vm.SelectedPeriodIndex = 3;
        await vm.LoadAsync();

        // Monthly rows list only months that have transactions, oldest first.
        Assert.Equal(new[] { lastYear.ToString("MMM yy"), today.ToString("MMM yy") }, vm.MonthlyRows.Select(m => m.Month));
        var thisMonth = vm.MonthlyRows[1];
        // This month: 4,000 income, 300 + 100 + 200 = 600 spent, net 3,400, and a savings rate of
        // 3,400 / 4,000 = 85%, with no decimals.
        Assert.Equal((Money0(4_000m), Money0(600m), $"+{Money0(3_400m)}", "85%"),
            (thisMonth.Income, thisMonth.Expense, thisMonth.Net, thisMonth.SavRate));

        // Splits feed their own categories; ranked by total.
        Assert.Equal(new[] { ("Housing", Money0(1_000m), 1), ("Groceries", Money0(550m), 3), ("Shopping", Money0(50m), 1) },
            vm.CategoryRows.Select(c => (c.Name, c.Total, c.Count)));
        // Groceries 550 = 300 + 100 + 150 from the split, counted as three entries. Shopping gets
        // only the split's 50.
        Assert.Equal(1, vm.CategoryRows[0].Rank);

        // Merchants group by description and use the whole transaction amount, so Big Store shows
        // 200 rather than its splits.
        Assert.Equal(new[] { ("Rent", Money0(1_000m), "1×"), ("Grocer", Money0(400m), "2×"), ("Big Store", Money0(200m), "1×") },
            vm.TopMerchants.Select(m => (m.Name, m.Total, m.Count)));

        // The year rows start two years back even though that year has no transactions.
        Assert.Equal(new[] { $"{today.Year - 2}", $"{today.Year - 1}", $"{today.Year}" }, vm.YoyRows.Select(y => y.Year));
        // Last year: (3,000 − 1,000) / 3,000 = 66.7%, with one decimal, unlike the monthly rate.
        Assert.Equal((Money0(3_000m), Money0(1_000m), "66.7%", false), (vm.YoyRows[1].Income, vm.YoyRows[1].Expense, vm.YoyRows[1].SavRate, vm.YoyRows[1].IsCurrent));
        Assert.True(vm.YoyRows[2].IsCurrent);
    }

    // ── Views ───────────────────────────────────────────────────────────────

    [AvaloniaFact]
    public async Task Views_show_net_worth_and_reports_rows()
    {
        using var app = TestApp.Create();
        AddAccount(app, "Visa", AccountType.CreditCard, -3_000m);
        using (var db = app.NewDb())
        {
            db.Assets.Add(new Asset { Name = "Cabin", AssetType = AssetType.RealEstate, CurrentValue = 150_000m });
            db.SaveChanges();
        }
        AddTxn(app, DateTime.Today, 2_000m, "Payroll", 1);
        AddTxn(app, DateTime.Today, -75m, "Corner Cafe", 4);

        var netWorth = NetWorthVm(app);
        // A large window gives the layout room to create and show the rows being checked.
        var netWorthWindow = new Window { Width = 1400, Height = 900, Content = new NetWorthView { DataContext = netWorth } };
        netWorthWindow.Show();                                            // the view loads when shown
        // Showing the view starts LoadCommand. ExecutionTask is awaited when present, and the null
        // case falls back to a completed task.
        await (netWorth.LoadCommand.ExecutionTask ?? Task.CompletedTask);
        var shown = Texts(netWorthWindow);
        Assert.Contains("Cabin", shown);
        Assert.Contains("Real Estate", shown);
        Assert.Contains("Visa", shown);
        // 150,000 cabin minus the 3,000 Visa balance.
        Assert.Contains(Money2(147_000m), shown);

        // The overlay opens on the view model's dialog.
        netWorth.AddAssetCommand.Execute(null);
        // The dialog control is hosted in its own window with the view model as its DataContext,
        // so the dialog state set by AddAssetCommand is what it renders.
        var overlay = new Window { Width = 1400, Height = 900, Content = new NetWorthAssetDialog { DataContext = netWorth } };
        overlay.Show();
        Dispatcher.UIThread.RunJobs();
        Assert.Contains("Add Asset", Texts(overlay));

        var reports = app.Get<ReportsViewModel>();
        await reports.LoadAsync();
        var reportsWindow = new Window { Width = 1400, Height = 900, Content = new ReportsView { DataContext = reports } };
        reportsWindow.Show();
        Dispatcher.UIThread.RunJobs();
        shown = Texts(reportsWindow);
        Assert.Contains("Dining out", shown);                              // category row
        Assert.Contains("Corner Cafe", shown);                             // merchant row
        Assert.Contains(DateTime.Today.ToString("MMM yy"), shown);         // monthly row
        Assert.Contains($"{DateTime.Today.Year}", shown);                  // year row
        Assert.Contains(reports.Alert1.Title, shown);
        Assert.Contains(Money0(2_000m), shown);
    }

    private static List<string> Texts(Window window)
    {
        // Pending dispatcher jobs and layout must run first, or bound texts may not yet be in the
        // visual tree. Null texts become empty strings, so Contains checks never meet null.
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
        return window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text ?? "").ToList();
    }
}
