/*
 * Checks the budgets, goals, bill calendar, recurring payments and spending alert features against
 * a fresh TestApp in each test. Each test first writes rows through a database context from
 * app.NewDb(). It then resolves the view model or service from the app, so that object reads those
 * rows, and waits with Until until IsLoading is false before asserting. The helpers save at once
 * and return generated ids where another row needs them, as AddCategory's id feeds AddBudget and
 * AddTransactions. The Avalonia tests also host the views in a headless window and read the
 * visible visual tree.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using FinanceApp.Data;
using FinanceApp.Data.Enums;
using FinanceApp.Data.Models;
using FinanceApp.Services;
using FinanceApp.UI.ViewModels;
using FinanceApp.UI.Views;
using Microsoft.EntityFrameworkCore;

namespace FinanceApp.Tests;

/// <summary>Budgets, goals, bill calendar, recurring payments and the spending alert.</summary>
public class BudgetsTests
{
    /// <summary>
    /// The first day of the current month, fixed when the class is first used. Dates built from it,
    /// such as ThisMonth.AddDays(1), stay in the month the budgets and alert code treat as current,
    /// while AddMonths(-1) lands in the previous one.
    /// </summary>
    private static readonly DateTime ThisMonth = new(DateTime.Today.Year, DateTime.Today.Month, 1);

    private static RecurringViewModel RecurringVm(TestApp app) => app.Get<RecurringViewModel>();
    private static BillCalendarViewModel BillsVm(TestApp app) => app.Get<BillCalendarViewModel>();
    private static GoalsViewModel GoalsVm(TestApp app) => app.Get<GoalsViewModel>();

    /// <summary>
    /// Polls the condition every 25 ms, up to 200 times (about five seconds), then asserts it once
    /// more. A condition that never comes true fails the test instead of hanging it.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(25);
        Assert.True(done());
    }

    /// <summary>
    /// Every budgets test starts from a finished load that set no error, because this waits for
    /// IsLoading to clear and then requires an empty LoadError.
    /// </summary>
    private static async Task<BudgetsViewModel> BudgetsVm(TestApp app)
    {
        var vm = app.Get<BudgetsViewModel>();
        await Until(() => !vm.IsLoading);
        Assert.Equal("", vm.LoadError);
        return vm;
    }

    /// <summary>An account with the given transactions (category, amount, date, description).</summary>
    private static void AddTransactions(TestApp app, params (int? cat, decimal amount, DateTime date, string desc)[] rows)
    {
        // Each call adds a new Checking account, so two calls give two accounts. The first
        // SaveChanges is what assigns account.Id before the transactions refer to it.
        using var db = app.NewDb();
        var account = new Account { Name = "Checking", AccountType = AccountType.Checking };
        db.Accounts.Add(account);
        db.SaveChanges();
        foreach (var (cat, amount, date, desc) in rows)
            db.Transactions.Add(new Transaction { AccountId = account.Id, CategoryId = cat, Amount = amount, TransactionDate = date, Description = desc });
        db.SaveChanges();
    }

    private static void AddBudget(TestApp app, DateTime month, params (int cat, decimal amount)[] envelopes)
    {
        using var db = app.NewDb();
        // The budget is keyed by Month and Year, which is what Envelope joins on. The Name is only
        // the month formatted in the current culture.
        var budget = new Budget { Month = month.Month, Year = month.Year, Name = month.ToString("MMMM yyyy") };
        foreach (var (cat, amount) in envelopes)
            budget.Envelopes.Add(new BudgetEnvelope { CategoryId = cat, AllocatedAmount = amount });
        db.Budgets.Add(budget);
        db.SaveChanges();
    }

    /// <summary>
    /// Adds a sub-category under the given parent id and returns its generated id, for use as a
    /// transaction or envelope category.
    /// </summary>
    private static int AddCategory(TestApp app, string name, int parent)
    {
        using var db = app.NewDb();
        var c = new Category { Name = name, Color = "#123456", ParentCategoryId = parent };
        db.Categories.Add(c);
        db.SaveChanges();
        return c.Id;
    }

    /// <summary>
    /// Returns the allocated amount for one category in the given month's budget by joining
    /// envelopes to budgets on BudgetId. The cast to decimal? makes FirstOrDefault return null when
    /// no such envelope exists, and the removal test relies on that.
    /// </summary>
    private static decimal? Envelope(TestApp app, DateTime month, int cat)
    {
        using var db = app.NewDb();
        return db.BudgetEnvelopes.Where(e => e.CategoryId == cat)
            .Join(db.Budgets.Where(b => b.Month == month.Month && b.Year == month.Year), e => e.BudgetId, b => b.Id, (e, _) => e)
            .Select(e => (decimal?)e.AllocatedAmount).FirstOrDefault();
    }

    /// <summary>
    /// Searches the income lines and every line of every expense group. Single fails if the name is
    /// missing or appears twice.
    /// </summary>
    private static BudgetLineItem Line(BudgetsViewModel vm, string name)
        => vm.IncomeLines.Concat(vm.ExpenseGroups.SelectMany(g => g.AllLines)).Single(l => l.CategoryName == name);

    // ── Budgets ───────────────────────────────────────────────────────────────

    [Fact]
    public async Task Budget_ShowsMonthAgainstActuals_IncomeLinesAndSubCategoryGroups()
    {
        using var app = TestApp.Create();
        var rent = AddCategory(app, "Rent", parent: 2);
        var hoa = AddCategory(app, "HOA fees", parent: 2);
        AddCategory(app, "Electric", parent: 6);
        // Rent and HOA fees sit under parent 2, which the asserts show grouped as Housing. The 70
        // goes to parent 6 itself, while its new Electric sub-category has no spending. The -999 a
        // month back must not reach this month's actuals.
        AddTransactions(app, (1, 3000m, ThisMonth, "PAYROLL"), (rent, -1200m, ThisMonth, "RENT"), (6, -70m, ThisMonth, "POWER"),
            (hoa, -100m, ThisMonth, "HOA"), (3, -300m, ThisMonth.AddDays(1), "GROCER"),
            (3, -999m, ThisMonth.AddMonths(-1), "LAST MONTH"));
        AddBudget(app, ThisMonth, (1, 3000m), (rent, 1200m), (3, 250m));

        var vm = await BudgetsVm(app);

        var income = Assert.Single(vm.IncomeLines);
        Assert.Equal(("Income", 3000m, 3000m), (income.CategoryName, income.Budgeted, income.Actual));
        var housing = vm.ExpenseGroups.Single(g => g.GroupName == "Housing");
        Assert.True(housing.IsExpandable);
        Assert.Equal(new[] { "HOA fees", "Rent" }, housing.Children.Select(c => c.CategoryName));
        // HOA fees has no envelope, so Housing budgets only Rent's 1200 but spends 1200 + 100 =
        // 1300.
        Assert.Equal((1200m, 1300m), (housing.TotalBudgeted, housing.TotalActual));
        var groceries = vm.ExpenseGroups.Single(g => g.GroupName == "Groceries");
        Assert.True(groceries.IsSingleLine);
        // The 300 spent on the second day of the month counts, so the diff is 250 - 300 = -50.
        Assert.Equal((250m, 300m, -50m), (groceries.FirstChild!.Budgeted, groceries.FirstChild.Actual, groceries.FirstChild.Diff));
        // Spending on a parent whose sub-categories have none is its group's one line.
        Assert.Equal("Utilities (other)", vm.ExpenseGroups.Single(g => g.GroupName == "Utilities").FirstChild!.CategoryName);
        // Expenses add up to 1200 + 100 + 70 + 300 = 1670, with last month's 999 left out.
        Assert.Equal($"${1670m:N2}", vm.TotalExpActual);
        // Housing, whose actual of 1300 is the largest, is the first chart bar.
        Assert.Equal("Housing", vm.ChartBars.First().Name);
    }

    [AvaloniaFact]
    public async Task Budget_GroupWithoutItsOwnLine_DrawsOnlyItsSubCategoryRows()
    {
        using var app = TestApp.Create();
        // Both envelopes are for sub-categories of parent 6, and nothing is recorded on the
        // parent. Each sub-category row should therefore get one Edit button, with no extra row
        // for the group.
        AddBudget(app, ThisMonth, (AddCategory(app, "Electric", parent: 6), 90m), (AddCategory(app, "Phone", parent: 6), 60m));
        var view = new BudgetsView { DataContext = await BudgetsVm(app) };
        var window = new Window { Width = 1400, Height = 900, Content = view };
        window.Show();
        // Runs the queued dispatcher work so layout and bindings are complete before the visual
        // tree is read.
        Dispatcher.UIThread.RunJobs();
        // IsEffectivelyVisible leaves out buttons hidden by a collapsed ancestor, so only rows
        // actually drawn are counted.
        Assert.Equal(2, view.GetVisualDescendants().OfType<Button>().Count(b => b.IsEffectivelyVisible && b.Content as string == "Edit"));
        window.Close();
    }

    [Fact]
    public async Task Budget_ChangeMonth_ShowsThatMonth()
    {
        using var app = TestApp.Create();
        var last = ThisMonth.AddMonths(-1);
        AddTransactions(app, (3, -80m, ThisMonth, "GROCER"), (4, -45m, last.AddDays(2), "DINER"));
        AddBudget(app, ThisMonth, (3, 100m));
        var vm = await BudgetsVm(app);
        // 80 spent of the 100 budgeted gives 80%.
        Assert.Equal("80%", vm.BudgetUsedPct);

        // Changing the selection starts a reload of that month, and the wait on IsLoading lets it
        // finish before the asserts.
        vm.YearIndex = vm.Years.IndexOf(last.Year);
        vm.MonthIndex = last.Month - 1;
        await Until(() => !vm.IsLoading);

        Assert.Equal("", vm.LoadError);
        var group = Assert.Single(vm.ExpenseGroups);
        Assert.Equal(("Dining out", 45m), (group.GroupName, group.TotalActual));
        // Last month has 45 spent but no budget, so the used figure is 0% and the bar has zero
        // width.
        Assert.Equal("0%", vm.BudgetUsedPct);
        Assert.Equal(0, vm.BudgetUsedWidth);
    }

    [Fact]
    public async Task Budget_EditLine_SavesEnvelopeInTheMonthsBudget()
    {
        using var app = TestApp.Create();
        AddTransactions(app, (3, -80m, ThisMonth, "GROCER"));
        var vm = await BudgetsVm(app);
        var line = Line(vm, "Groceries");

        // No budget row exists for this month. The Groceries line is there only because of the 80
        // spent.
        vm.StartEditCommand.Execute(line);
        Assert.True(line.IsEditing);
        line.EditAmount = 400m;
        // Saving writes the envelope into this month's budget. The used figure becomes 80 of 400,
        // that is 20%.
        await vm.SaveLineCommand.ExecuteAsync(line);

        Assert.Equal((400m, false), (line.Budgeted, line.IsEditing));
        Assert.Equal(400m, Envelope(app, ThisMonth, 3));
        Assert.Equal("20%", vm.BudgetUsedPct);
    }

    [Fact]
    public async Task Budget_RemoveLine_DeletesItsEnvelope()
    {
        using var app = TestApp.Create();
        AddBudget(app, ThisMonth, (3, 250m), (4, 90m));
        var vm = await BudgetsVm(app);

        // Removing Groceries leaves only the Dining out group. The envelope for category 4 must
        // stay in the database.
        await vm.RemoveLineCommand.ExecuteAsync(Line(vm, "Groceries"));

        Assert.Equal(new[] { "Dining out" }, vm.ExpenseGroups.Select(g => g.GroupName));
        Assert.Null(Envelope(app, ThisMonth, 3));
        Assert.Equal(90m, Envelope(app, ThisMonth, 4));
    }

    [Fact]
    public async Task Budget_AddCategoryLine_ThenSaveIt()
    {
        using var app = TestApp.Create();
        var vm = await BudgetsVm(app);
        Assert.Empty(vm.ExpenseGroups);

        // AddCategoryIndex selects by position in AvailableCategories, so the index is looked up
        // by name.
        vm.AddCategoryIndex = vm.AvailableCategories.ToList().FindIndex(c => c.Name == "Healthcare");
        vm.AddExpenseCategoryCommand.Execute(null);
        var line = Line(vm, "Healthcare");
        Assert.True(line.IsEditing);
        // Once added, a category leaves the picker list and cannot be added a second time.
        Assert.DoesNotContain(vm.AvailableCategories, c => c.Name == "Healthcare");
        line.EditAmount = 60m;
        await vm.SaveLineCommand.ExecuteAsync(line);

        // Reloading from the database shows the 60 was stored, not only held on the line object.
        await vm.LoadCommand.ExecuteAsync(null);
        Assert.Equal(60m, Line(vm, "Healthcare").Budgeted);
    }

    [Fact]
    public async Task Budget_CopyFromLastMonth_AddsOnlyMissingEnvelopes()
    {
        using var app = TestApp.Create();
        AddBudget(app, ThisMonth.AddMonths(-1), (3, 250m), (4, 90m));
        AddBudget(app, ThisMonth, (4, 120m));
        var vm = await BudgetsVm(app);

        // Only categories missing this month are copied. Groceries takes last month's 250, and
        // Dining out keeps its own 120 rather than last month's 90.
        await vm.CopyFromLastMonthCommand.ExecuteAsync(null);

        Assert.Equal((250m, 120m), (Line(vm, "Groceries").Budgeted, Line(vm, "Dining out").Budgeted));
        Assert.Equal(250m, Envelope(app, ThisMonth, 3));
    }

    [Fact]
    public async Task Budget_CompareLastMonths_SpendAndBudgetPerMonth()
    {
        using var app = TestApp.Create();
        // Spending two months ago is 200, and this month is 90 + 30 = 120. The +500 refund must
        // not count as spending.
        AddTransactions(app, (3, -200m, ThisMonth.AddMonths(-2), "GROCER"), (3, -90m, ThisMonth, "GROCER"),
            (3, -30m, ThisMonth.AddDays(1), "GROCER"), (3, 500m, ThisMonth, "REFUND IS NOT SPEND"));
        AddBudget(app, ThisMonth, (3, 100m));
        var vm = await BudgetsVm(app);

        vm.SwitchToCompareCommand.Execute(null);
        // The comparison rows fill in asynchronously, so this waits for the first row rather than
        // for IsLoading.
        await Until(() => vm.CompareRows.Count > 0);

        Assert.True(vm.ShowCompareView);
        // There are three month columns, oldest first, and only the last one is the current month.
        Assert.Equal(new[] { false, false, true }, vm.CompareColumns.Select(c => c.IsCurrent));
        var row = Assert.Single(vm.CompareRows);
        Assert.Equal("Groceries", row.CategoryName);
        // The three months are 200 spent with no budget, then nothing, then 120 spent against 100.
        Assert.Equal(new[] { (200m, 0m), (0m, 0m), (120m, 100m) }, row.MonthValues.Select(m => (m.Spent, m.Budgeted)));
        // This month's 120 exceeds the 100 budgeted.
        Assert.True(row.MonthValues[2].IsOver);
    }

    // ── Goals ─────────────────────────────────────────────────────────────────

    [Fact]
    public async Task Goals_AddGoal_LinkedToAnAccount_ShowsItsBalanceAsProgress()
    {
        using var app = TestApp.Create();
        using (var db = app.NewDb())
        {
            db.Accounts.Add(new Account { Name = "High-yield savings", AccountType = AccountType.Savings, Balance = 2500m });
            db.SaveChanges();
        }
        var vm = GoalsVm(app);
        // Each shown overlay adds one and each hidden overlay subtracts one. Returning to 0 after
        // the save means the dialog was opened once and then closed.
        var shown = 0;
        vm.ShowOverlay = _ => shown++;
        vm.HideOverlay = () => shown--;
        await Until(() => !vm.IsLoading);

        await vm.AddGoalCommand.ExecuteAsync(null);
        Assert.Equal(1, shown);
        vm.Dialog!.Name = "New car";
        vm.Dialog.TargetAmountText = "5000";
        // The linked account is chosen on the view model, not on the dialog object.
        vm.SelectedLinkedAccount = vm.AccountOptions.Single(o => o.Name == "High-yield savings");
        await vm.SaveGoalCommand.ExecuteAsync(null);

        Assert.Equal((0, ""), (shown, vm.DialogError));
        var card = vm.Cards.Single(c => c.Name == "New car");
        // The linked balance of 2500 toward a target of 5000 gives 50.0 percent.
        Assert.Equal((2500m, 50.0), (card.CurrentAmount, card.PctValue));
        Assert.Equal("Linked: High-yield savings", card.SubtitleLine);
        // The count of 3 is the two goals a fresh app starts with plus the new one.
        Assert.Equal(3, vm.Cards.Count);   // beside the two seeded goals
    }

    [Fact]
    public async Task Goals_EditGoal_EveryGoalTypeKeepsItsType()
    {
        using var app = TestApp.Create();
        using (var db = app.NewDb())
        {
            // A loan that has 6000 left of its original 10000 shows 4000 as the amount already
            // paid.
            var loan = new Account { Name = "Car loan", AccountType = AccountType.AutoLoan, Balance = -6000m, OriginalLoanAmount = 10000m };
            db.Accounts.Add(loan);
            db.SaveChanges();
            // Adds one goal for every GoalType value, named after its type, so each card can be
            // found by type. Only the Loan goal is linked to the loan account.
            foreach (var type in Enum.GetValues<GoalType>())
                db.Goals.Add(new Goal { Name = type.ToString(), GoalType = type, TargetAmount = 10000m, TargetDate = new DateTime(2027, 3, 15),
                    LinkedAccountId = type == GoalType.Loan ? loan.Id : null });
            db.SaveChanges();
        }
        var vm = GoalsVm(app);
        await Until(() => !vm.IsLoading);
        Assert.Equal(4000m, vm.Cards.Single(c => c.Name == "Loan").CurrentAmount);

        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");   // the dialog shows and reads dates in it
        try
        {
            foreach (var type in Enum.GetValues<GoalType>())
            {
                await vm.EditGoalCommand.ExecuteAsync(vm.Cards.Single(c => c.Name == type.ToString()));
                // Only the amount changes. The target date goes through the dialog's de-DE text
                // and back unchanged.
                vm.Dialog!.TargetAmountText = "12000";
                await vm.SaveGoalCommand.ExecuteAsync(null);
                Assert.Equal("", vm.DialogError);
            }
        }
        finally { CultureInfo.CurrentCulture = culture; }

        using var check = app.NewDb();
        // Every goal keeps its type, takes the new 12000, and still has the same target date after
        // the date was read back from text.
        Assert.All(check.Goals.ToList(), g => Assert.Equal((g.Name, 12000m, new DateTime(2027, 3, 15)), (g.GoalType.ToString(), g.TargetAmount, g.TargetDate)));
        // The loan goal's progress is still 4000 after its edit.
        Assert.Equal(4000m, vm.Cards.Single(c => c.Name == "Loan").CurrentAmount);
    }

    [Fact]
    public async Task Goals_DeleteGoal_RemovesIt()
    {
        using var app = TestApp.Create();
        var vm = GoalsVm(app);
        await Until(() => !vm.IsLoading);
        // A fresh app starts with exactly these two goals, in this order.
        Assert.Equal(new[] { "Emergency Fund", "Vacation Fund" }, vm.Cards.Select(c => c.Name));

        // Deletes the first card, Emergency Fund.
        await vm.DeleteGoalCommand.ExecuteAsync(vm.Cards[0]);

        Assert.Equal("Vacation Fund", Assert.Single(vm.Cards).Name);
        using var db = app.NewDb();
        Assert.Equal("Vacation Fund", db.Goals.Single().Name);
    }

    // ── Bill calendar and recurring payments ─────────────────────────────────

    /// <summary>A monthly payment seen today, 30 and 60 days ago.</summary>
    private static void AddMonthlyBill(TestApp app, string name, decimal amount)
        => AddTransactions(app, Enumerable.Range(0, 3)
            .Select(i => ((int?)9, -amount, DateTime.Today.AddDays(-30 * i), $"{name} {1000 + i}")).ToArray());

    [Fact]
    public async Task BillCalendar_ProjectsRecurringPaymentsIntoTheMonth()
    {
        using var app = TestApp.Create();
        AddMonthlyBill(app, "STREAMCO", 20m);
        var vm = BillsVm(app);
        // Waits for the load to finish and for a full grid of 42 cells, six weeks of seven days.
        await Until(() => !vm.IsLoading && vm.DayCells.Count == 42);

        var today = vm.DayCells.Single(c => c.Date == DateTime.Today);
        // Today's cell holds one chip, named after the description of today's payment.
        Assert.Equal("STREAMCO 1000", Assert.Single(today.Chips).Name);
        Assert.Equal(DateTime.Today.ToString("MMMM yyyy"), vm.MonthLabel);
        // The total is formatted with N0, so 20 shows with no cents.
        Assert.Equal(($"${20m:N0}", "1 bill", "STREAMCO 1000"), (vm.TotalUpcoming, vm.UpcomingCountLbl, vm.NextBillLabel));
    }

    [Fact]
    public async Task BillCalendar_NextAndPreviousMonth()
    {
        using var app = TestApp.Create();
        AddMonthlyBill(app, "STREAMCO", 20m);
        var vm = BillsVm(app);
        await Until(() => !vm.IsLoading && vm.DayCells.Count == 42);

        await vm.NextMonthCommand.ExecuteAsync(null);
        var next = DateTime.Today.AddMonths(1);
        Assert.Equal(next.ToString("MMMM yyyy"), vm.MonthLabel);
        // The next payment is projected onto the same day of the following month.
        Assert.Single(vm.DayCells.Single(c => c.Date == next).Chips);
        // Filler cells from neighbouring months have IsInMonth set to false, so every in-month
        // cell belongs to next month.
        Assert.True(vm.DayCells.Where(c => c.IsInMonth).All(c => c.Date.Month == next.Month));

        await vm.PrevMonthCommand.ExecuteAsync(null);
        await vm.PrevMonthCommand.ExecuteAsync(null);
        // Going back twice from next month lands on last month.
        Assert.Equal(DateTime.Today.AddMonths(-1).ToString("MMMM yyyy"), vm.MonthLabel);
        Assert.Equal($"${0m:N0}", vm.TotalUpcoming);   // the calendar projects forward from the last payment
    }

    [Fact]
    public async Task Recurring_DetectsRegularPayments()
    {
        using var app = TestApp.Create();
        AddMonthlyBill(app, "NETFLIX", 15.99m);
        // The cafe payments come 50, 45 and 5 days back, with gaps of 5 and 40 days. They must not
        // be detected as recurring, so only the monthly bill remains.
        AddTransactions(app, (4, -4m, DateTime.Today.AddDays(-50), "CORNER CAFE"),
            (4, -4m, DateTime.Today.AddDays(-45), "CORNER CAFE"), (4, -4m, DateTime.Today.AddDays(-5), "CORNER CAFE"));
        var vm = RecurringVm(app);
        await Until(() => !vm.IsLoading);

        var item = Assert.Single(vm.Items);
        // The numeric suffix is dropped from the name, so "NETFLIX 1000" shows as NETFLIX.
        Assert.Equal(("NETFLIX", "Monthly", "Subscriptions"), (item.NormalisedName, item.FrequencyLabel, item.CategoryName));
        // The N0 format rounds 15.99 to whole currency units.
        Assert.Equal($"${15.99m:N0}/mo", vm.TotalMonthly);
        Assert.Equal("", vm.LoadError);
    }

    [Fact]
    public async Task Recurring_DismissAndRestore_LastAcrossARestart()
    {
        using var app = TestApp.Create();
        AddMonthlyBill(app, "GYMCLUB", 40m);
        var vm = RecurringVm(app);
        await Until(() => !vm.IsLoading);

        // Dismissing moves the only item from Items into Dismissed.
        await vm.DismissCommand.ExecuteAsync(Assert.Single(vm.Items));
        Assert.Empty(vm.Items);
        Assert.Single(vm.Dismissed);

        // A restart: Program.Main loads the saved dismissals, then the screen opens.
        await app.Get<RecurringDetectionService>().InitAsync();
        // The view model is resolved again after InitAsync, so it reads the reloaded dismissals.
        vm = RecurringVm(app);
        await Until(() => !vm.IsLoading);
        Assert.Empty(vm.Items);
        Assert.True(vm.HasDismissed);

        // Restoring, then reloading and resolving again, shows that the restore was saved as well.
        await vm.RestoreCommand.ExecuteAsync(Assert.Single(vm.Dismissed));
        await app.Get<RecurringDetectionService>().InitAsync();
        vm = RecurringVm(app);
        await Until(() => !vm.IsLoading);
        Assert.Equal("GYMCLUB", Assert.Single(vm.Items).NormalisedName);
        Assert.Empty(vm.Dismissed);
    }

    // ── Spending alert ────────────────────────────────────────────────────────

    [Fact]
    public async Task SpendingAlert_FiresWhenABudgetIsExceeded()
    {
        using var app = TestApp.Create();
        // Spending is 130, 92 and 10 against budgets of 100 each.
        AddTransactions(app, (3, -130m, ThisMonth, "GROCER"), (4, -92m, ThisMonth, "DINER"), (7, -10m, ThisMonth, "SHOP"));
        AddBudget(app, ThisMonth, (3, 100m), (4, 100m), (7, 100m));
        var alerts = new List<SpendingAlert>();
        void Collect(SpendingAlert a) => alerts.Add(a);
        // AlertFired is static, so the handler is removed in finally. That way it cannot collect
        // alerts from other tests, even if CheckAlertsAsync throws.
        SpendingAlertService.AlertFired += Collect;
        try { await app.Get<SpendingAlertService>().CheckAlertsAsync(); }
        finally { SpendingAlertService.AlertFired -= Collect; }

        // 130 of 100 is over budget and 92 of 100 is near the limit. 10 of 100 raises nothing.
        // Groceries comes before Dining out.
        Assert.Equal(new[] { ("Groceries", AlertType.OverBudget, 130m), ("Dining out", AlertType.NearLimit, 92m) },
            alerts.Select(a => (a.CategoryName, a.Type, a.Spent)));
    }

    // ── The four pages in a window ────────────────────────────────────────────

    [AvaloniaFact]
    public async Task Views_ShowTheirViewModelsRows()
    {
        using var app = TestApp.Create();
        AddMonthlyBill(app, "NETFLIX", 15.99m);
        AddBudget(app, ThisMonth, (3, 250m));
        var budgets = await BudgetsVm(app);
        var goals = GoalsVm(app);
        var bills = BillsVm(app);
        var recurring = RecurringVm(app);
        // The budgets view model has already finished loading inside BudgetsVm. Only the other
        // three are waited on here.
        await Until(() => !goals.IsLoading && !bills.IsLoading && !recurring.IsLoading);

        var views = new Control[]
        {
            new BudgetsView { DataContext = budgets }, new GoalsView { DataContext = goals },
            new BillCalendarView { DataContext = bills }, new RecurringView { DataContext = recurring },
            new GoalsDialogPanel { DataContext = goals },
        };
        // Opens the new goal dialog, so the GoalsDialogPanel has a dialog to show and its title
        // appears.
        await goals.AddGoalCommand.ExecuteAsync(null);
        var pages = new StackPanel();
        foreach (var v in views) pages.Children.Add(v);
        // All five views sit in one StackPanel inside a ScrollViewer in one window, so each is
        // laid out before its text is read.
        var window = new Window { Width = 1400, Height = 900, Content = new ScrollViewer { Content = pages } };
        window.Show();
        Dispatcher.UIThread.RunJobs();

        // Returns the text of every visible TextBlock inside the view at the given index in views.
        string?[] Shown(int i) => views[i].GetVisualDescendants().OfType<TextBlock>()
            .Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToArray();
        Assert.Contains("Groceries", Shown(0));              // a budget line with its amount
        // The budgeted amount is shown with N2, including cents.
        Assert.Contains($"${250m:N2}", Shown(0));
        Assert.Contains("Vacation Fund", Shown(1));          // a goal card
        Assert.Contains("NETFLIX 1000", Shown(2));           // a calendar chip
        Assert.Contains("NETFLIX 1000", Shown(3));           // a recurring row
        Assert.Contains("Monthly", Shown(3));
        Assert.Contains("New goal", Shown(4));               // the goal dialog's title
        Assert.Equal("", budgets.LoadError);
        window.Close();
    }
}
