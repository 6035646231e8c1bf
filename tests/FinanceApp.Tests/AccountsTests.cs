/*
 * Drives the accounts, transactions, import, categorisation rule and merchant rule features end to
 * end through their view models, each test on its own TestApp. Seeding helpers write rows straight
 * to the database in short-lived contexts from NewDb and return ids. Then a view model is resolved
 * from the app and loaded, its commands are run, and results are checked both on its bound
 * properties and by reopening a context. Commands started without await are waited on with Until,
 * which polls a condition. Two tests change the static TransactionRulesService.Rules list and
 * clear it in a finally block so later tests start without those rules.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using FinanceApp.Data.Enums;
using FinanceApp.Data.Models;
using FinanceApp.Services;
using FinanceApp.UI.Services;
using FinanceApp.UI.ViewModels;
using FinanceApp.UI.Views;
using Microsoft.EntityFrameworkCore;
using System.Globalization;

namespace FinanceApp.Tests;

/// <summary>Accounts, transactions, import, rules and merchant rules, through their view models.</summary>
public sealed class AccountsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own TestApp, and Dispose
    /// tears it down afterwards.
    /// </summary>
    private readonly TestApp _app = TestApp.Create();

    public void Dispose() => _app.Dispose();

    private T Get<T>() where T : notnull => _app.Get<T>();

    /// <summary>
    /// Polls done every 20 ms for up to 250 tries, about five seconds, and then asserts it. A
    /// condition that never turns true fails the test instead of hanging it. It is used after
    /// commands started without await and after saves that reload lists in the background.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 250 && !done(); i++) await Task.Delay(20);
        Assert.True(done());
    }

    /// <summary>
    /// This is the first day of the current month, read once when the class is loaded. Seeded
    /// transactions are placed relative to it, so they fall in the month the transactions list
    /// shows first, as the tests expect.
    /// </summary>
    private static readonly DateTime ThisMonth = new(DateTime.Now.Year, DateTime.Now.Month, 1);

    /// <summary>
    /// Saves an account in its own context and returns the id that SaveChanges assigned. The
    /// default owner is Personal, which puts the account in the personal section.
    /// </summary>
    private int AddAccount(string name, decimal balance = 0, OwnerType owner = OwnerType.Personal)
    {
        using var db = _app.NewDb();
        var a = new Account { Name = name, Balance = balance, OwnerType = owner };
        db.Accounts.Add(a);
        db.SaveChanges();
        return a.Id;
    }

    /// <summary>A seeded category's id, or a new category's.</summary>
    private int AddCategory(string name)
    {
        using var db = _app.NewDb();
        // A name already present in the test database is reused instead of being added twice.
        if (db.Categories.FirstOrDefault(c => c.Name == name) is { } seeded) return seeded.Id;
        var c = new Category { Name = name };
        db.Categories.Add(c);
        db.SaveChanges();
        return c.Id;
    }

    /// <summary>
    /// Seeds one transaction. The day is 1-based, so day 1 lands on the first of the month and day
    /// 3 on the third. The month argument defaults to ThisMonth and lets a row sit in another
    /// month.
    /// </summary>
    private int AddTx(int accountId, decimal amount, string description, int day = 1, int? categoryId = null,
        string? merchant = null, bool needsReview = false, DateTime? month = null)
    {
        using var db = _app.NewDb();
        var t = new Transaction
        {
            AccountId = accountId, Amount = amount, Description = description, CategoryId = categoryId,
            MerchantName = merchant, NeedsReview = needsReview, TransactionDate = (month ?? ThisMonth).AddDays(day - 1),
        };
        db.Transactions.Add(t);
        db.SaveChanges();
        return t.Id;
    }

    /// <summary>
    /// Resolves the transactions view model and awaits its first load, so the test starts with
    /// DisplayedRows already filled.
    /// </summary>
    private async Task<TransactionsViewModel> LoadedTransactions()
    {
        var vm = Get<TransactionsViewModel>();
        await vm.LoadAsync();
        return vm;
    }

    /// <summary>
    /// Single fails the test if the description is missing from the shown rows or appears twice.
    /// </summary>
    private static TransactionRowItem Row(TransactionsViewModel vm, string description)
        => vm.DisplayedRows.Single(r => r.Transaction.Description == description);

    // ── Accounts ──────────────────────────────────────────────────────────────

    [Fact]
    public async Task Accounts_AddWithLoanAndIncomeFields_Edit_Delete_AndTotals()
    {
        var vm = Get<AccountsViewModel>();

        // Each Add puts a fresh dialog view model in DialogVm, which is read back before its form
        // is filled.
        vm.AddAccountCommand.Execute(null);
        var loan = vm.DialogVm;
        loan.Name = "Home loan";
        // The type picker is set by the enum's numeric value.
        loan.SelectedAccountTypeIndex = (int)AccountType.Mortgage;
        loan.BalanceText = "250000";                               // typed as owed, stored negative
        loan.InterestRateText = "6";
        loan.OriginalLoanAmountText = "300000";
        loan.LoanTermYearsText = "30";
        loan.LoanStartDate = "01/2020";
        // The payment comes from the original amount, not the balance. 300,000 at 6%/12 = 0.5% a
        // month over 30 × 12 = 360 months gives 300,000 × 0.005 / (1 − 1.005^−360) ≈ 1,798.65. The
        // payoff falls 360 months after January 2020, which is January 2050.
        Assert.Equal("Calculated payment: $1,798.65/mo", loan.CalcMonthlyPayment);
        Assert.Equal("Payoff date: January 2050", loan.CalcPayoffDate);
        await loan.SaveCommand.ExecuteAsync(null);

        vm.AddAccountCommand.Execute(null);
        var pay = vm.DialogVm;
        pay.Name = "Checking";
        pay.BalanceText = "1000";
        // Frequency index 1 is stored as 14 days, as checked below. The estimate matches 2,000 ×
        // 365 / 14 / 12 ≈ 4,345.
        pay.PayFrequencyIndex = 1;
        pay.PaycheckAmountText = "2000";
        Assert.Equal("≈ $4,345/month income", pay.CalcMonthlyIncome);
        await pay.SaveCommand.ExecuteAsync(null);
        // Saving reloads the list in the background, so the test waits for both accounts before
        // reading the totals.
        await Until(() => vm.PersonalAccounts.Count == 2);
        // The owed mortgage counts as debt, so net worth is 1,000 − 250,000 = −249,000.
        Assert.Equal(("$1,000.00", "$250,000.00", "-$249,000.00"), (vm.TotalAssetsDisplay, vm.TotalDebtDisplay, vm.NetWorthDisplay));
        using (var db = _app.NewDb())
        {
            var home = db.Accounts.Single(a => a.Name == "Home loan");
            // The rate is stored as a fraction (6 → 0.06), the term in months (30 × 12 = 360), and
            // the MM/yyyy start as the first day of that month.
            Assert.Equal((-250000m, 0.06m, 300000m, 360, new DateTime(2020, 1, 1)),
                (home.Balance, home.InterestRate, home.OriginalLoanAmount, home.LoanTermMonths, home.LoanStartDate));
            Assert.Equal((14, 2000m), (db.Accounts.Single(a => a.Name == "Checking").PayFrequencyDays, db.Accounts.Single(a => a.Name == "Checking").PaycheckAmount));
        }

        vm.EditAccountCommand.Execute(vm.PersonalAccounts.Single(r => r.Name == "Home loan"));
        var edit = vm.DialogVm;
        // Opening an edit reverses the entry conversions. The negative balance shows as a positive
        // owed amount, the rate as a percentage and the term in years.
        Assert.Equal(("250,000.00", "6.00", "01/2020", 30), (edit.BalanceText, edit.InterestRateText, edit.LoanStartDate, edit.LoanTermYears));
        edit.LoanTermYearsText = "15";
        edit.BalanceText = "200000";
        await edit.SaveCommand.ExecuteAsync(null);
        // A 15-year term is saved as 180 months, and the new balance replaces the debt total.
        await Until(() => vm.TotalDebtDisplay == "$200,000.00");
        using (var db = _app.NewDb())
            Assert.Equal(180, db.Accounts.Single(a => a.Name == "Home loan").LoanTermMonths);

        await vm.DeleteAccountCommand.ExecuteAsync(vm.PersonalAccounts.Single(r => r.Name == "Home loan"));
        Assert.Equal("Checking", Assert.Single(vm.PersonalAccounts).Name);
        Assert.Equal("$0.00", vm.TotalDebtDisplay);
    }

    [Fact]
    public async Task Accounts_ALoanEnteredAsOwed_IsADebt()
    {
        var vm = Get<AccountsViewModel>();
        vm.AddAccountCommand.Execute(null);
        var loan = vm.DialogVm;
        loan.Name = "Family loan";
        loan.SelectedAccountTypeIndex = (int)AccountType.Loan;
        // A loan typed as 5,000 is stored as debt and adds nothing to assets.
        loan.BalanceText = "5000";
        await loan.SaveCommand.ExecuteAsync(null);
        await Until(() => vm.PersonalAccounts.Count == 1);
        Assert.Equal(("$0.00", "$5,000.00", "-$5,000.00"), (vm.TotalAssetsDisplay, vm.TotalDebtDisplay, vm.NetWorthDisplay));

        // This account is added outside the dialog with a negative balance. Opening it and saving
        // it unchanged must keep the sign, so the dialog shows −50.00 rather than 50.00.
        var overdrawn = AddAccount("Overdrawn checking", -50m);
        await vm.LoadAsync();
        vm.EditAccountCommand.Execute(vm.PersonalAccounts.Single(r => r.Name == "Overdrawn checking"));
        Assert.Equal("-50.00", vm.DialogVm.BalanceText);
        await vm.DialogVm.SaveCommand.ExecuteAsync(null);
        using var db = _app.NewDb();
        Assert.Equal(-50m, db.Accounts.Find(overdrawn)!.Balance);           // not an asset of 50
    }

    [Fact]
    public async Task Accounts_Sections_ClearTransactions_Unlink_AndMerge()
    {
        // Two personal accounts and one business account are seeded, so merge targets can be
        // checked across both sections.
        var manual = AddAccount("Manual", balance: 80m);
        var synced = AddAccount("Bank feed", balance: 500m);
        AddAccount("Shop", owner: OwnerType.Business);
        using (var db = _app.NewDb())
        {
            // Giving the account a sync id and a last sync time marks it as synced.
            var s = db.Accounts.Find(synced)!;
            (s.PlaidAccountId, s.LastSyncedAt) = ("feed-1", DateTime.Now);
            db.SaveChanges();
        }
        AddTx(manual, -20m, "M1");
        AddTx(synced, -5m, "S1");
        var vm = Get<AccountsViewModel>();
        await vm.LoadAsync();
        Assert.Equal(2, vm.PersonalAccounts.Count);
        Assert.Equal("Shop", Assert.Single(vm.BusinessAccounts).Name);
        Assert.True(vm.ShowBusinessAccounts);
        // Saving the app mode as Personal hides the business section on the already loaded view
        // model, with no reload.
        UserSettingsService.Save(new UserSettings { AppMode = "Personal" });
        Assert.False(vm.ShowBusinessAccounts);

        // Starting a merge from Bank feed lists every other account as a target, the business one
        // included.
        vm.StartMergeCommand.Execute(vm.PersonalAccounts.Single(r => r.Name == "Bank feed"));
        Assert.True(vm.IsMergeMode);
        Assert.Equal(new[] { "Manual", "Shop" }, vm.MergeTargets.Select(a => a.Name).Order());
        vm.MergeTargetSelected = vm.MergeTargets.Single(a => a.Name == "Manual");
        // Manual stays as the row, but it takes the source's balance of 500 (not its own 80) and
        // its sync link. Both transactions end up on Manual.
        await vm.ConfirmMergeCommand.ExecuteAsync(null);
        Assert.False(vm.IsMergeMode);
        var row = Assert.Single(vm.PersonalAccounts);
        Assert.True(row.IsSynced);                                   // the link moved with the balance
        Assert.Equal("$500.00", row.BalanceDisplay);
        using (var db = _app.NewDb())
            Assert.Equal(2, db.Transactions.Count(t => t.AccountId == manual));

        // Unlinking drops the sync link. Clearing then deletes the account's transactions and
        // resets its balance to 0.
        await vm.UnlinkFromSyncCommand.ExecuteAsync(row);
        Assert.False(vm.PersonalAccounts.Single().IsSynced);
        await vm.ClearTransactionsCommand.ExecuteAsync(vm.PersonalAccounts.Single());
        using (var db = _app.NewDb())
        {
            Assert.Empty(db.Transactions);
            Assert.Equal((0m, null), (db.Accounts.Find(manual)!.Balance, db.Accounts.Find(manual)!.PlaidAccountId));
        }
    }

    // ── Transactions ──────────────────────────────────────────────────────────

    [Fact]
    public async Task Transactions_ListTheMonth_Search_Filter_Sort_AndPage()
    {
        var checking = AddAccount("Checking");
        var card = AddAccount("Card");
        var groceries = AddCategory("Groceries");
        using (var db = _app.NewDb())
        {
            // Eighty grocery rows have amounts −1 to −80. Because i % 27 keeps their day offsets
            // within 0–26, every date stays inside this month.
            db.Transactions.AddRange(Enumerable.Range(1, 80).Select(i => new Transaction
            {
                AccountId = checking, Amount = -i, Description = $"GROCER {i}", CategoryId = groceries,
                TransactionDate = ThisMonth.AddDays(i % 27),
            }));
            db.SaveChanges();
        }
        AddTx(card, -30m, "SHELL OIL", day: 3);
        // Last month's pay sits outside the month that is listed first.
        AddTx(card, 900m, "LAST MONTH PAY", month: ThisMonth.AddMonths(-1));

        var vm = await LoadedTransactions();
        // There are 81 rows this month and a page holds 75, so page two shows the remaining 6.
        Assert.Equal(81, vm.TotalCount);
        Assert.Equal(75, vm.DisplayedRows.Count);
        Assert.True(vm.CanGoNext_Page);
        vm.NextPageCommand.Execute(null);
        Assert.Equal(6, vm.DisplayedRows.Count);
        // Spending adds 1 + 2 + … + 80 = 3,240 plus 30 for SHELL OIL, giving 3,270. Last month's
        // pay is not included.
        Assert.Equal("$3,270.00", vm.PeriodSpending);
        var listed = Path.Combine(TestApp.AppDataRoot, "listed.csv");
        // The file picker is replaced by a delegate that returns a fixed path, so the export runs
        // with no dialog.
        vm.PickExportFileAsync = _ => Task.FromResult(listed);
        await vm.ExportToExcelCommand.ExecuteAsync(null);  // every page of the list, not the one shown
        // The file has 82 lines, a header plus all 81 rows, even though page two is the one shown.
        Assert.Equal(82, File.ReadAllLines(listed).Length);

        // The lower-case term still matches the upper-case description.
        vm.SearchText = "shell";
        Assert.Equal("SHELL OIL", Assert.Single(vm.DisplayedRows).Description);
        vm.SearchText = "";
        vm.FilterAccount = "Card";
        Assert.Single(vm.DisplayedRows);
        vm.FilterAccount = "All";
        vm.FilterCategory = "Groceries";
        // TotalCount follows the filter, leaving only the 80 grocery rows.
        Assert.Equal(80, vm.TotalCount);
        vm.FilterCategory = "All";

        vm.SortByCommand.Execute("Amount");               // a new column starts descending
        // Descending by amount puts −1, the largest value, first. The second click flips to
        // ascending, and −80 leads.
        Assert.Equal(-1m, vm.DisplayedRows[0].Transaction.Amount);
        vm.SortByCommand.Execute("Amount");
        Assert.Equal(-80m, vm.DisplayedRows[0].Transaction.Amount);

        // After moving back a month and loading, only last month's pay is listed.
        vm.PreviousMonthCommand.Execute(null);
        await vm.LoadAsync();
        Assert.Equal("LAST MONTH PAY", Assert.Single(vm.DisplayedRows).Description);
        vm.SearchAllMonths = true;                         // a term typed after turning on all time
        vm.SearchText = "shell";
        // Turning on SearchAllMonths before typing lets the search reach this month's SHELL OIL
        // from last month's view. The results arrive asynchronously, hence the poll.
        await Until(() => vm.DisplayedRows.Any(r => r.Description == "SHELL OIL"));
    }

    [Fact]
    public async Task Transactions_Add_Edit_AndDeleteAfterConfirmation_KeepTheBalance()
    {
        var checking = AddAccount("Checking", balance: 100m);
        var dining = AddCategory("Dining out");
        var vm = await LoadedTransactions();

        // The add dialog fills its account and category lists asynchronously, so the test waits
        // for them before choosing.
        await vm.AddTransactionCommand.ExecuteAsync(null);
        var add = vm.DialogVm!;
        await Until(() => add.Accounts.Count == 1 && add.Categories.Count > 0);
        add.SelectedCategoryIndex = add.Categories.IndexOf(add.Categories.Single(c => c.Id == dining));
        add.Description = "Coffee";
        // A positive amount typed in the form is stored as an expense, and the row shows −$4.50.
        add.Amount = 4.50m;
        await add.SaveCommand.ExecuteAsync(null);
        await Until(() => vm.DisplayedRows.Count == 1);
        Assert.Equal("Dining out", vm.DisplayedRows[0].CategoryName);
        Assert.Equal("-$4.50", vm.DisplayedRows[0].AmountDisplay);

        await vm.EditTransactionCommand.ExecuteAsync(Row(vm, "Coffee"));
        var edit = vm.DialogVm!;
        await Until(() => edit.Description == "Coffee");
        edit.Amount = 10m;
        await edit.SaveCommand.ExecuteAsync(null);
        // Changing the amount to 10 replaces the earlier −4.50 with −10, leaving 100 − 10 = 90 in
        // the account.
        await Until(() => Row(vm, "Coffee").Transaction.Amount == -10m);
        using (var db = _app.NewDb())
            Assert.Equal(90m, db.Accounts.Find(checking)!.Balance);

        // Delete only asks for confirmation. Cancel keeps the row; only ConfirmDelete removes it
        // and brings the balance back to 100.
        vm.DeleteTransactionCommand.Execute(Row(vm, "Coffee"));
        Assert.True(vm.IsDeleteConfirmVisible);
        vm.CancelDeleteCommand.Execute(null);
        Assert.False(vm.IsDeleteConfirmVisible);
        vm.DeleteTransactionCommand.Execute(Row(vm, "Coffee"));
        await vm.ConfirmDeleteCommand.ExecuteAsync(null);
        Assert.Empty(vm.DisplayedRows);
        using (var db = _app.NewDb())
            Assert.Equal(100m, db.Accounts.Find(checking)!.Balance);

        // A row of a closed account is edited in its own account, not moved to the first open one.
        var closed = AddAccount("Closed card", -20m);
        var old = AddTx(closed, -20m, "Old purchase", day: 2);
        // The account is closed after its transaction exists, so the edit dialog opens a row whose
        // account is no longer active.
        using (var db = _app.NewDb()) { db.Accounts.Find(closed)!.IsActive = false; db.SaveChanges(); }
        await vm.LoadAsync();
        await vm.EditTransactionCommand.ExecuteAsync(Row(vm, "Old purchase"));
        var editClosed = vm.DialogVm!;
        await Until(() => editClosed.Description == "Old purchase");
        editClosed.Amount = 25m;
        await editClosed.SaveCommand.ExecuteAsync(null);
        // The edit keeps the row on the closed card, moves that card from −20 to −25, and leaves
        // checking at 100.
        using (var db = _app.NewDb())
            Assert.Equal((closed, 100m, -25m), (db.Transactions.Find(old)!.AccountId, db.Accounts.Find(checking)!.Balance, db.Accounts.Find(closed)!.Balance));
    }

    [Fact]
    public async Task Transactions_Approve_AndBulkCategorise_SkippingSplitRows()
    {
        var checking = AddAccount("Checking");
        var fuel = AddCategory("Fuel");
        // Two rows are flagged for review. A third, split row is not flagged.
        AddTx(checking, -20m, "PUMP 1", needsReview: true);
        AddTx(checking, -25m, "PUMP 2", needsReview: true);
        var split = AddTx(checking, -40m, "MIXED");
        using (var db = _app.NewDb())
        {
            // The splits have no category, so the parent's category after the bulk step shows
            // whether it was touched.
            db.TransactionSplits.AddRange(new TransactionSplit { TransactionId = split, Amount = -20m },
                                          new TransactionSplit { TransactionId = split, Amount = -20m });
            db.SaveChanges();
        }
        var vm = await LoadedTransactions();
        Assert.Equal(2, vm.NeedsReviewCount);

        // Approving one row clears its flag, and ApproveAllVisible clears the rest, so the count
        // drops 2 → 1 → 0.
        await vm.ApproveTransactionCommand.ExecuteAsync(Row(vm, "PUMP 1"));
        Assert.Equal(1, vm.NeedsReviewCount);
        await vm.ApproveAllVisibleCommand.ExecuteAsync(null);
        Assert.Equal(0, vm.NeedsReviewCount);
        using (var db = _app.NewDb())
            Assert.False(db.Transactions.Any(t => t.NeedsReview));

        await vm.ToggleBulkModeCommand.ExecuteAsync(null);
        Assert.Contains("Fuel", vm.BulkCategoryOptions);
        vm.BulkCategory = "Fuel";
        vm.ToggleRowSelectionCommand.Execute(Row(vm, "PUMP 1"));
        vm.ToggleRowSelectionCommand.Execute(Row(vm, "MIXED"));
        Assert.Equal(2, vm.SelectedCount);
        // Two rows are selected but only PUMP 1 changes. The split row MIXED is skipped, so the
        // status starts with "1 → Fuel" and MIXED keeps a null category.
        _ = vm.ApplyBulkCategoryCommand.ExecuteAsync(null);
        await Until(() => vm.StatusMessage.StartsWith("1 → Fuel"));
        using (var db = _app.NewDb())
        {
            Assert.Equal(fuel, db.Transactions.Single(t => t.Description == "PUMP 1").CategoryId);
            Assert.Null(db.Transactions.Single(t => t.Description == "MIXED").CategoryId);
        }
    }

    [Fact]
    public async Task Split_FromTheList_ShowsExistingSplits_AndANewSplitSavesItsRows()
    {
        var checking = AddAccount("Checking");
        var food = AddCategory("Food");
        var home = AddCategory("Home");
        var stored = AddTx(checking, -60m, "TARGET");
        // TARGET already has two splits. COSTCO has no splits but does have a category.
        var costco = AddTx(checking, -100m, "COSTCO", categoryId: home);
        using (var db = _app.NewDb())
        {
            db.TransactionSplits.AddRange(new TransactionSplit { TransactionId = stored, CategoryId = food, Amount = -45m },
                                          new TransactionSplit { TransactionId = stored, CategoryId = home, Amount = -15m });
            db.SaveChanges();
        }
        var vm = await LoadedTransactions();

        await vm.SplitTransactionCommand.ExecuteAsync(Row(vm, "TARGET"));
        var open = vm.DialogVm!;
        // The dialog loads in the background. It shows the amount as a positive 60, while the
        // splits keep their stored negative amounts and categories in order.
        await Until(() => open.Splits.Count >= 2 && open.Amount == 60m);
        Assert.Equal(new[] { -45m, -15m }, open.Splits.Select(s => s.Amount));
        Assert.Equal(new int?[] { food, home }, open.Splits.Select(s => s.SelectedCategoryId));
        open.CancelCommand.Execute(null);

        await vm.SplitTransactionCommand.ExecuteAsync(Row(vm, "COSTCO"));
        var fresh = vm.DialogVm!;
        // A transaction with no splits opens as two equal halves of −50, and the first half
        // inherits the parent's category.
        await Until(() => fresh.Amount == 100m && fresh.Splits.Count == 2);
        Assert.Equal(new[] { -50m, -50m }, fresh.Splits.Select(s => s.Amount));
        Assert.Equal(home, fresh.Splits[0].SelectedCategoryId);
        fresh.Splits[1].SelectedCategoryIndex = fresh.Categories.IndexOf(fresh.Categories.Single(c => c.Id == food));
        fresh.Splits[0].Amount = -70m;
        fresh.Splits[1].Amount = -20m;
        // Splits of −70 and −20 leave 100 − 90 = 10 unassigned, shown as +$10.00. Setting −30 then
        // makes the splits total the parent's −100 before saving.
        Assert.Equal("+$10.00", fresh.RemainingDisplay);
        fresh.Splits[1].Amount = -30m;
        await fresh.SaveCommand.ExecuteAsync(null);
        // The list labels a split parent with its number of splits.
        await Until(() => Row(vm, "COSTCO").CategoryName == "Split (2)");
        using var check = _app.NewDb();
        var splits = check.TransactionSplits.Where(s => s.TransactionId == costco).OrderBy(s => s.Amount).ToList();
        Assert.Equal(new[] { (-70m, (int?)home), (-30m, (int?)food) }, splits.Select(s => (s.Amount, s.CategoryId)));
    }

    [Fact]
    public async Task Editing_ACategory_OffersItForTheSameMerchant()
    {
        var checking = AddAccount("Checking");
        var coffee = AddCategory("Coffee");
        // Three rows share the Starbucks merchant, and the Peets row is a control.
        AddTx(checking, -5m, "SBUX 1", merchant: "Starbucks");
        AddTx(checking, -6m, "SBUX 2", day: 2, merchant: "Starbucks");
        AddTx(checking, -7m, "SBUX 3", day: 3, merchant: "Starbucks");
        AddTx(checking, -8m, "OTHER", day: 4, merchant: "Peets");
        var vm = await LoadedTransactions();

        await vm.EditTransactionCommand.ExecuteAsync(vm.DisplayedRows.Single(r => r.FullDesc == "SBUX 1"));
        var edit = vm.DialogVm!;
        await Until(() => edit.Description == "SBUX 1");
        edit.SelectedCategoryIndex = edit.Categories.IndexOf(edit.Categories.Single(c => c.Id == coffee));
        await edit.SaveCommand.ExecuteAsync(null);
        // After the category is saved on SBUX 1, the page offers it for the two other rows with
        // the same merchant.
        await Until(() => vm.ShowCategorySuggestion);
        Assert.Equal("Apply to 2 other Starbucks transactions?", vm.SuggestionMessage);

        // Applying the offer puts Coffee on all three Starbucks rows and leaves Peets
        // uncategorised.
        await vm.ApplyCategorySuggestionCommand.ExecuteAsync(null);
        using var db = _app.NewDb();
        Assert.Equal(3, db.Transactions.Count(t => t.CategoryId == coffee));
        Assert.Null(db.Transactions.Single(t => t.Description == "OTHER").CategoryId);
    }

    [Fact]
    public async Task AutoCategorise_AndExportCsv()
    {
        var checking = AddAccount("Checking");
        AddTx(checking, -15.99m, "NETFLIX.COM");
        // ZQXW 42 is expected to stay unmatched, so only one row is counted.
        AddTx(checking, -3m, "ZQXW 42", day: 2);
        var vm = await LoadedTransactions();

        _ = vm.AutoCategorizeCommand.ExecuteAsync(null);
        await Until(() => vm.StatusMessage.StartsWith("Done"));
        Assert.Equal("Done — 1 transaction categorized.", vm.StatusMessage);
        await Until(() => Row(vm, "NETFLIX.COM").CategoryName == "Subscriptions");

        var page = Path.Combine(TestApp.AppDataRoot, "page.csv");
        var all = Path.Combine(TestApp.AppDataRoot, "all.csv");
        // The picker receives the suggested file name. Names ending in _All.csv go to one file and
        // the rest to another, so both exports can be read back.
        vm.PickExportFileAsync = name => Task.FromResult(name.EndsWith("_All.csv") ? all : page);
        await vm.ExportToExcelCommand.ExecuteAsync(null);
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");   // a decimal comma stays out of the file
        // The culture is restored in finally, so a failed export does not leave German formatting
        // for later tests.
        try { await vm.ExportAllCommand.ExecuteAsync(null); }
        finally { CultureInfo.CurrentCulture = culture; }
        var lines = File.ReadAllLines(all);
        Assert.Equal("Date,Description,Account,Category,Amount,Source", lines[0]);
        // Dates are written as yyyy-MM-dd, text fields are quoted, and the amount keeps a dot even
        // under the German culture.
        Assert.Contains($"{ThisMonth:yyyy-MM-dd},\"NETFLIX.COM\",\"Checking\",\"Subscriptions\",-15.99,Manual", lines);
        // The page export holds the header and the two listed rows.
        Assert.Equal(3, File.ReadAllLines(page).Length);
    }

    [Fact]
    public async Task MerchantRules_Add_Toggle_Delete_AndTheCleaningUsesThem()
    {
        var checking = AddAccount("Checking");
        AddTx(checking, -9m, "SQ *ZQ ROASTERS 0042 OAKLAND CA");
        var rules = Get<MerchantRulesViewModel>();
        await rules.LoadCommand.ExecuteAsync(null);
        MerchantRuleRow Mine() => rules.Rules.Single(r => r.Pattern == "ZQ ROASTERS");

        // The pattern is typed in lower case and stored in upper case, as the later lookups show.
        rules.NewPattern = "zq roasters";
        rules.NewReplaceWith = "Quiet Bean";
        _ = rules.AddRuleCommand.ExecuteAsync(null);
        await Until(() => rules.Rules.Any(r => r.Pattern == "ZQ ROASTERS"));
        Assert.Equal(("Quiet Bean", "Active"), (Mine().ReplaceWith, Mine().ActiveLabel));

        var vm = await LoadedTransactions();
        // Cleaning replaces the whole description with the rule's name when the pattern appears
        // inside it.
        _ = vm.CleanMerchantNamesCommand.ExecuteAsync(null);
        await Until(() => vm.CleanupStatus.StartsWith("Done"));
        Assert.Equal("Quiet Bean", vm.DisplayedRows.Single().Description);

        // Toggling switches the label to Disabled. Deleting then removes the rule from both the
        // list and the database.
        await rules.ToggleActiveCommand.ExecuteAsync(Mine());
        Assert.Equal("Disabled", Mine().ActiveLabel);
        await rules.DeleteRuleCommand.ExecuteAsync(Mine());
        Assert.DoesNotContain(rules.Rules, r => r.Pattern == "ZQ ROASTERS");
        using var db = _app.NewDb();
        Assert.False(db.MerchantRules.Any(r => r.Pattern == "ZQ ROASTERS"));
    }

    /// <summary>Adds a rule on the Merchant rules page, then clicks Clean merchants on Transactions.</summary>
    private async Task<TransactionsViewModel> AddMerchantRuleAndClean(string pattern, string name)
    {
        var rules = Get<MerchantRulesViewModel>();
        (rules.NewPattern, rules.NewReplaceWith) = (pattern, name);
        _ = rules.AddRuleCommand.ExecuteAsync(null);
        await Until(() => rules.Rules.Any(r => r.Pattern == pattern));
        var vm = await LoadedTransactions();
        // The cleaning is started without await, so callers poll for its result.
        _ = vm.CleanMerchantNamesCommand.ExecuteAsync(null);
        return vm;
    }

    [Fact]
    public async Task MerchantRules_TheUsersRuleGoesBeforeTheBuiltInList()
    {
        // The user's pattern is expected to decide the name ahead of any built-in handling of this
        // Zelle description.
        AddTx(AddAccount("Checking"), -250m, "ZELLE TO OAK RIDGE HOA 0917");
        var vm = await AddMerchantRuleAndClean("ZELLE TO OAK RIDGE", "Oak Ridge HOA");
        await Until(() => vm.DisplayedRows.Single().Description == "Oak Ridge HOA");
    }

    [Fact]
    public async Task MerchantRules_CleanMerchants_RenamesNamedRowsTheNewRuleMatches()
    {
        // A row that already has a merchant name is still renamed when a new rule matches it.
        AddTx(AddAccount("Checking"), -1400m, "CHECK 1042", merchant: "Check 1042");
        var vm = await AddMerchantRuleAndClean("CHECK 1042", "Landlord");
        await Until(() => vm.DisplayedRows.Single().Description == "Landlord");
    }

    // ── Import ────────────────────────────────────────────────────────────────

    [Fact]
    public async Task Import_OfxQfxAndCsvFiles_IntoTheChosenAccount()
    {
        AddAccount("Alpha");
        var card = AddAccount("Card");
        // OFX dates use yyyyMMdd, so all three files post on the first of this month.
        var d = ThisMonth.ToString("yyyyMMdd");
        // The three files are an SGML-style OFX bank file, an XML QFX card file, and a CSV with
        // date, description and amount columns.
        var files = new Dictionary<string, string>
        {
            ["bank.ofx"] = $"OFXHEADER:100\nDATA:OFXSGML\n\n<OFX><BANKMSGSRSV1><STMTTRNRS><STMTRS><BANKTRANLIST>\n<STMTTRN>\n<TRNTYPE>DEBIT\n<DTPOSTED>{d}\n<TRNAMT>-42.50\n<FITID>O-1\n<NAME>OFX COFFEE\n</STMTTRN>\n</BANKTRANLIST></STMTRS></STMTTRNRS></BANKMSGSRSV1></OFX>",
            ["card.qfx"] = $"<?xml version=\"1.0\"?>\n<?OFX OFXHEADER=\"200\" VERSION=\"211\"?>\n<OFX><CREDITCARDMSGSRSV1><CCSTMTTRNRS><CCSTMTRS><BANKTRANLIST><STMTTRN><TRNTYPE>DEBIT</TRNTYPE><DTPOSTED>{d}</DTPOSTED><TRNAMT>-19.99</TRNAMT><FITID>Q-1</FITID><NAME>QFX STREAM</NAME></STMTTRN></BANKTRANLIST></CCSTMTRS></CCSTMTTRNRS></CREDITCARDMSGSRSV1></OFX>",
            ["export.csv"] = $"Date,Description,Amount\n{ThisMonth:MM/dd/yyyy},CSV GROCER,-25.10\n",
        };
        var vm = await LoadedTransactions();

        foreach (var (name, text) in files)
        {
            var path = Path.Combine(TestApp.AppDataRoot, name);
            File.WriteAllText(path, text);
            // Each pass points the picker at the current file before browsing.
            vm.PickImportFileAsync = () => Task.FromResult(path);
            vm.ImportTransactionsCommand.Execute(null);
            var import = vm.ImportVm!;
            // The test waits for both accounts. Index 1 is Card because Alpha sorts first.
            await Until(() => import.Accounts.Count == 2);
            import.SelectedAccountIndex = 1;                       // accounts are listed by name
            await import.BrowseFileCommand.ExecuteAsync(null);
            Assert.Equal(name, import.FileName);
            await import.ImportCommand.ExecuteAsync(null);
            Assert.True(import.IsStatusSuccess, import.StatusMessage);
            Assert.Null(vm.ImportVm);                              // closed after the success
        }

        await Until(() => vm.DisplayedRows.Count == 3);
        Assert.All(vm.DisplayedRows, r => Assert.Equal("Card", r.AccountName));
        using var db = _app.NewDb();
        // The balance is the sum of the three imports: −42.50 − 19.99 − 25.10 = −87.59.
        Assert.Equal(-42.50m - 19.99m - 25.10m, db.Accounts.Find(card)!.Balance);
    }

    // ── Transaction rules ─────────────────────────────────────────────────────

    [Fact]
    public async Task Rules_Add_Toggle_Delete_AndApplyToUncategorised()
    {
        var checking = AddAccount("Checking");
        var streaming = AddCategory("Streaming");
        AddTx(checking, -15.99m, "NETFLIX.COM 866");
        AddTx(checking, -9.99m, "HULU 123", day: 2);
        var vm = Get<RulesViewModel>();
        try
        {
            // The rules page loads category names in the background.
            await Until(() => vm.CategoryNames.Contains("Streaming"));
            vm.AddRuleCommand.Execute(null);
            // Adding with an empty value fails validation.
            Assert.True(vm.HasFormError);

            // The first rule uses the form's default field and condition. The second switches to
            // merchant name with a starts-with condition.
            vm.NewValue = "netflix";
            vm.NewCategoryName = "Streaming";
            vm.AddRuleCommand.Execute(null);
            vm.NewFieldIdx = (int)RuleField.MerchantName;
            vm.NewConditionIdx = (int)RuleCondition.StartsWith;
            vm.NewValue = "hulu";
            vm.NewCategoryName = "Streaming";
            vm.AddRuleCommand.Execute(null);
            Assert.False(vm.HasFormError);
            Assert.Equal(2, vm.Rules.Count);
            Assert.Equal((RuleField.MerchantName, "starts with"), (vm.Rules[1].Field, vm.Rules[1].ConditionLabel));
            // Rules are written to rules.json in the app's folder when they are added.
            Assert.True(File.Exists(Path.Combine(TestApp.VaultlyFolder, "rules.json")));

            // Disabling the hulu rule leaves only the netflix rule active, so one of the two rows
            // is categorised.
            vm.ToggleRuleCommand.Execute(vm.Rules[1]);
            Assert.False(vm.Rules[1].IsEnabled);
            await vm.ApplyRulesNowCommand.ExecuteAsync(null);
            Assert.Equal("1 transaction categorized.", vm.ApplyStatus);
            using (var db = _app.NewDb())
                Assert.Equal(streaming, db.Transactions.Single(t => t.Description.StartsWith("NETFLIX")).CategoryId);

            vm.DeleteRuleCommand.Execute(vm.Rules[0]);
            // Deleting the first rule leaves only hulu in the static list held by
            // TransactionRulesService.
            Assert.Equal("hulu", Assert.Single(TransactionRulesService.Rules).Value);
        }
        finally { TransactionRulesService.Rules.Clear(); }
    }

    // ── Page views ────────────────────────────────────────────────────────────

    [AvaloniaFact]
    public async Task PageViews_ShowTheirRows()
    {
        var checking = AddAccount("Checking");
        AddTx(checking, -12m, "VIEW ROW TX");
        // This rule is added straight to the static list so the rules page has something to show.
        // It is cleared in finally.
        TransactionRulesService.Rules.Add(new TransactionRule { Value = "view rule", CategoryName = "Misc" });
        try
        {
            var transactions = await LoadedTransactions();
            var merchantRules = Get<MerchantRulesViewModel>();
            await merchantRules.LoadCommand.ExecuteAsync(null);

            var page = new TransactionsView { DataContext = transactions };
            Assert.Contains("VIEW ROW TX", Shown(page, () =>
            {
                // The ✕ button is found in the rendered row, and its command is run with the row's
                // parameter, as a click would.
                var delete = page.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == "✕");
                delete.Command!.Execute(delete.CommandParameter);
            }));
            Assert.True(transactions.IsDeleteConfirmVisible);     // a row button reaches the page's command
            Assert.Contains("view rule", Shown(new RulesView { DataContext = Get<RulesViewModel>() }));
            Assert.Contains("Checking", Shown(new AccountsView { DataContext = Get<AccountsViewModel>() }));
            // Rules[0] is read after loading, so the test needs at least one merchant rule to
            // exist. Its replacement text must appear on the page.
            Assert.Contains(merchantRules.Rules[0].ReplaceWith, Shown(new MerchantRulesView { DataContext = merchantRules }));
        }
        finally { TransactionRulesService.Rules.Clear(); }
    }

    /// <summary>
    /// Hosts the view in a 1400×900 window and runs pending dispatcher jobs, so bindings and layout
    /// build the visual tree. It then collects the text of every TextBlock. The optional action
    /// runs after the texts are captured but while the window is still open, and the window is
    /// closed before returning.
    /// </summary>
    private static List<string?> Shown(Control view, Action? whileShown = null)
    {
        var window = new Window { Width = 1400, Height = 900, Content = view };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        var texts = window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        whileShown?.Invoke();
        window.Close();
        return texts;
    }
}
