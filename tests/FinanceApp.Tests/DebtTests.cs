/*
 * Checks debt payoff planning, the Pridavelnt projection and cash flow through view models
 * resolved from a TestApp, then draws their views in headless windows. Each test writes accounts
 * and transactions through app.NewDb() before resolving a view model. The debt and cash flow
 * figures are read right after Get, with no wait, and LoadCommand is run to see rows added later.
 * Expected amounts are worked by hand in comments next to the asserts, mostly from the TwoDebts
 * and CashFlowData fixtures.
 */
using Avalonia.Controls;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using FinanceApp.Core.Services;
using FinanceApp.Data;
using FinanceApp.Data.Enums;
using FinanceApp.Data.Models;
using FinanceApp.UI.ViewModels;
using FinanceApp.UI.Views;
using Microsoft.Extensions.DependencyInjection;

namespace FinanceApp.Tests;

/// <summary>Debt payoff, Pridavelnt and cash flow, through their view models as the program builds them.</summary>
public class DebtTests
{
    /// <summary>
    /// The first day of the current month, built from DateTime.Now like the payoff dates asserted
    /// below.
    /// </summary>
    private static readonly DateTime ThisMonth = new(DateTime.Now.Year, DateTime.Now.Month, 1);

    /// <summary>
    /// Saves one account at once and returns its id. Debts have negative balances, and the rate is
    /// a fraction, so 0.2299 shows as 22.99%. The type defaults to credit card and the account to
    /// active.
    /// </summary>
    private static int AddAccount(AppDbContext db, string name, decimal balance, decimal? rate = null,
        decimal? min = null, AccountType type = AccountType.CreditCard, bool active = true)
    {
        var a = new Account { Name = name, Balance = balance, InterestRate = rate, MinimumPayment = min, AccountType = type, IsActive = active };
        db.Accounts.Add(a);
        db.SaveChanges();
        return a.Id;
    }

    private static PridavelntViewModel GetPridavelnt(TestApp app) => app.Get<PridavelntViewModel>();

    private static void AddTxn(AppDbContext db, int accountId, DateTime date, decimal amount, int? categoryId)
    {
        db.Transactions.Add(new Transaction { AccountId = accountId, TransactionDate = date, Amount = amount, CategoryId = categoryId, Description = "t" });
        db.SaveChanges();
    }

    /// <summary>Two cards: A owes 600 at 12% (min 200), B owes 300 at 24% (min 100).</summary>
    private static TestApp TwoDebts()
    {
        // The app is returned undisposed for the caller's using. The seeding context is disposed
        // here, once the two cards are saved.
        var app = TestApp.Create();
        using var db = app.NewDb();
        AddAccount(db, "Card A", -600m, 0.12m, 200m);
        AddAccount(db, "Card B", -300m, 0.24m, 100m);
        return app;
    }

    // ── Debt payoff ──────────────────────────────────────────────────────────

    [Fact]
    public void Debts_AreTheAccountsTheAccountsScreenHoldsAsDebts()
    {
        using var app = TestApp.Create();
        using (var db = app.NewDb())
        {
            AddAccount(db, "Visa", -1500m, 0.2299m, 45m);
            AddAccount(db, "Car loan", -10000m, 0.05m, null, AccountType.AutoLoan);
            AddAccount(db, "Old card", -200m, 0.2m, 25m, active: false);
            AddAccount(db, "Checking", 2500m, type: AccountType.Checking);
        }
        var vm = app.Get<DebtPayoffViewModel>();

        // The inactive Old card and the positive Checking account are not debts. Visa and the car
        // loan remain, in that order.
        Assert.Equal(new[] { "Visa", "Car loan" }, vm.Debts.Select(d => d.Name));
        var visa = vm.Debts[0];
        Assert.Equal((1500m, 22.99m, 45m), (visa.Balance, visa.Apr, visa.MinPayment));
        Assert.Equal("22.99%", visa.AprDisplay);
        // No minimum on the account: 2% of the balance
        Assert.Equal(200m, vm.Debts[1].MinPayment);
        // The total debt is 1500 + 10000.
        Assert.Equal("$11,500.00", vm.TotalDebt);
    }

    [Fact]
    public void Strategy_OrdersAvalancheByRate_AndSnowballByBalance()
    {
        using var app = TwoDebts();
        var vm = app.Get<DebtPayoffViewModel>();

        vm.SetStrategyAvalancheCommand.Execute(null);
        // Avalanche pays the highest rate first, so B at 24% comes before A at 12%.
        Assert.Equal(new[] { "Card B", "Card A" }, vm.PayoffOrder.Select(p => p.Name));
        Assert.Equal("Highest APR (24.00%)", vm.PayoffOrder[0].Reason);

        vm.SetStrategySnowballCommand.Execute(null);
        // Snowball pays the smallest balance first. B's 300 is below A's 600, which gives the same
        // order as avalanche.
        Assert.Equal(new[] { "Card B", "Card A" }, vm.PayoffOrder.Select(p => p.Name));
        // A 100 balance at 10% is both the smallest balance and the lowest rate, so it splits the
        // two strategies.
        using (var db = app.NewDb()) AddAccount(db, "Store card", -100m, 0.10m, 50m);
        // LoadCommand reads the accounts again, so the new card becomes part of the plan.
        vm.LoadCommand.Execute(null);
        Assert.Equal("Store card", vm.PayoffOrder[0].Name);
        vm.SetStrategyAvalancheCommand.Execute(null);
        // Under avalanche, the 10% card comes last of the three.
        Assert.Equal("Store card", vm.PayoffOrder[2].Name);
    }

    [Fact]
    public void ExtraPayment_Summary_AgreesWithAHandComputation()
    {
        using var app = TwoDebts();
        var vm = app.Get<DebtPayoffViewModel>();
        vm.SetExtraPaymentCommand.Execute("100");

        // Avalanche, 100 extra to B (24%). Each month: interest, then minimums, then the extra.
        //  1: A 600+6=606-200=406        B 300+6=306-100=206-100=106   interest 12
        //  2: A 406+4.06=410.06-200=210.06  B 106+2.12=108.12-100=8.12-8.12=0   interest 6.18
        //  3: A 210.06+2.1006=212.1606-200=12.1606-12.1606=0          interest 2.1006
        // 3 months, 20.2806 interest.
        // Minimums only:
        //  1: A 406  B 206 (12)   2: A 210.06  B 110.12 (8.18)   3: A 12.1606  B 12.3224 (4.303)
        //  4: A 0    B 0 (0.121606 + 0.246448)  -> 4 months, 24.851054 interest; 4.570454 saved.
        Assert.Equal(100m, vm.ExtraPayment);
        Assert.Equal("3 months", vm.MonthsToPayoff);
        Assert.Equal(DateTime.Now.AddMonths(3).ToString("MMMM yyyy"), vm.PayoffDate);
        // Interest is rounded to whole dollars: 20.2806 shows as $20, 24.851054 as $25, and the
        // 4.570454 saved as $5.
        Assert.Equal("$20", vm.TotalInterest);
        Assert.Equal(DateTime.Now.AddMonths(4).ToString("MMMM yyyy"), vm.MinimumOnlyDate);
        Assert.Equal("$25", vm.MinimumOnlyInterest);
        Assert.True(vm.ShowSavings);
        Assert.Equal("$5 saved vs. minimum-only", vm.InterestSaved);
        // The monthly total is the minimums of 200 and 100 plus the 100 extra.
        Assert.Equal("$400/mo total", vm.TotalMonthlyPayment);
    }

    [Fact]
    public void FreedMinimums_RollOver_InTheSummaryAndTheChart()
    {
        using var app = TestApp.Create();
        using (var db = app.NewDb())
        {
            AddAccount(db, "Visa", -4500m, 0.2299m, 135m);
            AddAccount(db, "Auto loan", -14800m, 0.065m, 380m, AccountType.AutoLoan);
            AddAccount(db, "Student loan", -9200m, 0.048m, 110m, AccountType.StudentLoan);
        }
        var vm = app.Get<DebtPayoffViewModel>();
        // Setting the property directly recomputes the plan, with no command needed.
        vm.ExtraPayment = 250m;

        // Avalanche: Visa is paid in month 14; its 135 then goes with the 250 to the auto loan
        // (month 29), and both minimums to the student loan (month 37).
        Assert.Equal(("3 yr 1 mo", "$3,110"), (vm.MonthsToPayoff, vm.TotalInterest));
        // There is one milestone for each debt's payoff month, formatted MMM yyyy.
        Assert.Equal(new[] { 14, 29, 37 }.Select(m => DateTime.Now.AddMonths(m).ToString("MMM yyyy")),
            vm.ChartMilestones.Select(c => c.Date));
        vm.SetStrategySnowballCommand.Execute(null);
        // Snowball takes the same 37 months but pays $3,205 of interest, against avalanche's
        // $3,110.
        Assert.Equal(("3 yr 1 mo", "$3,205"), (vm.MonthsToPayoff, vm.TotalInterest));
    }

    [Fact]
    public void BudgetSurplus_IsSuggested_AndApplied()
    {
        using var app = TwoDebts();
        using (var db = app.NewDb())
        {
            var chk = AddAccount(db, "Checking", 5000m, type: AccountType.Checking);
            AddTxn(db, chk, ThisMonth, 3000m, 1);    // Income
            AddTxn(db, chk, ThisMonth, -1000m, 3);   // Groceries
            AddTxn(db, chk, ThisMonth, -300m, 11);   // Debt payments: a transfer, not spending
            // Last month's 5000 of groceries falls outside this month, so it must not reduce the
            // surplus.
            AddTxn(db, chk, ThisMonth.AddMonths(-1), -5000m, 3);
        }
        var vm = app.Get<DebtPayoffViewModel>();

        // 3,000 - 1,000 = 2,000 surplus, less 300 of minimums
        Assert.True(vm.ShowBudgetSuggestion);
        // The surplus of 3000 - 1000 = 2000, less minimums of 200 + 100, gives 1700.
        Assert.Equal(1700m, vm.SuggestedFromBudget);
        Assert.True(vm.ShowApplyButton);
        vm.ApplySuggestedPaymentCommand.Execute(null);
        Assert.Equal(1700m, vm.ExtraPayment);
        // Month 1 clears B with the extra, month 2 clears A
        Assert.Equal("2 months", vm.MonthsToPayoff);
    }

    [Fact]
    public void CustomAllocation_ChangesThePlan()
    {
        using var app = TwoDebts();
        var vm = app.Get<DebtPayoffViewModel>();
        // The names are sorted, so the assert does not depend on the order of ScenarioItems.
        Assert.Equal(new[] { "Card A", "Card B" }, vm.ScenarioItems.Select(s => s.Name).OrderBy(n => n));
        var before = vm.MonthsToPayoff;

        // Scenario mode is switched on before any amount is allocated.
        vm.ToggleScenarioCommand.Execute(null);
        vm.ScenarioItems.Single(s => s.Name == "Card A").ExtraAmount = 400m;

        // A alone with 600/mo: 606 -> 6 left, then paid in month 2; B on its minimum takes 4 months
        Assert.Equal("$400/mo allocated", vm.ScenarioTotalDisplay);
        // The plan before the scenario is the minimum-only one, which takes 4 months by the hand
        // computation in ExtraPayment_Summary_AgreesWithAHandComputation.
        Assert.Equal("4 months", before);
        // The scenario ends when its slowest debt is paid. That is B, still on its minimum, at
        // month 4.
        Assert.Equal(DateTime.Now.AddMonths(4).ToString("MMMM yyyy"), vm.ScenarioPayoffDate);
        var a = vm.ScenarioItems.Single(s => s.Name == "Card A");
        Assert.True(a.IsAccelerated);
        Assert.Equal("2mo", a.MonthsDisplay);
        // The 400 extra on A changes the interest from the minimum-only figure.
        Assert.NotEqual(vm.MinimumOnlyInterest, vm.TotalInterest);

        vm.ResetScenarioCommand.Execute(null);
        // The reset clears the allocation, so the interest goes back to the minimum-only figure.
        Assert.Equal(vm.MinimumOnlyInterest, vm.TotalInterest);
    }

    [Fact]
    public void BothCharts_HaveLines()
    {
        using var app = TwoDebts();
        using (var db = app.NewDb()) AddAccount(db, "Home", -90000m, 0.06m, 600m, AccountType.Mortgage);
        var vm = app.Get<DebtPayoffViewModel>();
        vm.ExtraPayment = 100m;

        Assert.NotEmpty(vm.ChartGridPath);
        // The path data of the total line begins with the move command "M ".
        Assert.Contains(vm.ChartLines, l => l.Label == "Total (with extra)" && l.PathData.StartsWith("M "));
        // There is one chart line for each debt: Card A, Card B and Home.
        Assert.Equal(3, vm.ChartLines.Count(l => l.Label.StartsWith("Card") || l.Label == "Home"));
        Assert.True(vm.HasCcDebts);
        vm.SwitchChartCcCommand.Execute(null);
        Assert.True(vm.ShowCcChart);
        Assert.NotEmpty(vm.CcAxisPath);
        // The credit card chart labels a total plus the two cards, B before A, and not the
        // mortgage. Lines without labels are ignored.
        Assert.Equal(new[] { "CC Total", "Card B", "Card A" }, vm.CcLines.Where(l => l.HasLabel).Select(l => l.Label));
    }

    // ── Pridavelnt ──────────────────────────────────────────────────────────

    [Fact]
    public async Task Pridavelnt_EnteredGoal_ProjectsByYear_OnTrack_AndRequiredExtra()
    {
        // Planned age reached in three years less ten days: 36 months of projection
        using var app = TestApp.Create(s =>
        {
            // The planned age of 63 is reached 36 months from now.
            s.DateOfBirth = DateTime.Now.Date.AddYears(-60).AddDays(-10);
            s.PlannedPridavelntAge = 63;
        });
        var vm = GetPridavelnt(app);
        // A zero return keeps the projection to plain sums, matching the hand computation below.
        vm.ExpectedReturnPercent = 0;
        vm.CurrentSavings = 10_000m;
        vm.MonthlyContribution = 100m;
        vm.TargetNestEgg = 20_000m;

        // 10,000 + 36 x 100 = 13,600; (20,000 - 13,600) / 36 = 177.78 more a month
        Assert.Equal(60, vm.CurrentAge);
        Assert.Equal(new[] { "Age 61", "Age 62", "Age 63" }, vm.ProjectionRows.Select(r => r.Age));
        Assert.Equal("$13,600", vm.ProjectedBalanceDisplay);
        // The projected 13,600 of the 20,000 goal gives 68%.
        Assert.Equal("68%", vm.ProjectionRows[^1].PctOfGoal);
        Assert.False(vm.IsOnTrack);
        // The monthly shortfall of 177.78 is rounded to 178.
        Assert.Equal(178m, vm.RequiredExtra);

        vm.EmployerMatchPercent = 50m;
        vm.ExpectedReturnPercent = 6m;
        vm.MonthlyContribution = 200m;
        // With the employer match, a 6% return and a contribution of 200, the projection reaches
        // the goal and no extra is needed.
        Assert.True(vm.IsOnTrack);
        Assert.Equal(0m, vm.RequiredExtra);

        await vm.SaveCommand.ExecuteAsync(null);
        using var db = app.NewDb();
        var saved = db.PridavelntGoals.Single();
        // The percentages are stored as fractions: 6 becomes 0.06 and 50 becomes 0.5.
        Assert.Equal((10_000m, 200m, 20_000m, 0.06m, 0.5m), (saved.CurrentSavings, saved.MonthlyContribution,
            saved.TargetNestEgg, saved.ExpectedAnnualReturn, saved.EmployerMatchPercent));
        // The stored target date is the date of birth plus the planned age of 63.
        Assert.Equal(DateTime.Now.Date.AddYears(-60).AddDays(-10).AddYears(63), saved.TargetPridavelntDate.Date);
        // A newly resolved view model reads back the saved contribution.
        Assert.Equal(200m, GetPridavelnt(app).MonthlyContribution);
    }

    // ── Cash flow ───────────────────────────────────────────────────────────

    private static TestApp CashFlowData()
    {
        // This month has 3000 in and 400 + 100 out. Last month has 2800 in and 500 out. Seven
        // months back there is one payment, outside the six-month trend.
        var app = TestApp.Create();
        using var db = app.NewDb();
        var chk = AddAccount(db, "Checking", 5000m, type: AccountType.Checking);
        AddTxn(db, chk, ThisMonth.AddDays(1), 3000m, 1);     // Income
        AddTxn(db, chk, ThisMonth.AddDays(2), -400m, 3);     // Groceries
        AddTxn(db, chk, ThisMonth.AddDays(3), -100m, 4);     // Dining out
        AddTxn(db, chk, ThisMonth.AddMonths(-1), 2800m, 1);
        AddTxn(db, chk, ThisMonth.AddMonths(-1), -500m, 3);
        AddTxn(db, chk, ThisMonth.AddMonths(-7), -999m, 3);  // before the six months
        return app;
    }

    [Fact]
    public async Task CashFlow_MonthByCategory_ChangeFromPriorMonth_Trend_AndNavigation()
    {
        using var app = CashFlowData();
        var vm = app.Get<CashFlowViewModel>();
        var prior = ThisMonth.AddMonths(-1);

        Assert.Equal(ThisMonth.ToString("MMMM yyyy"), vm.MonthLabel);
        // Money in is 3000 and money out is 400 + 100 = 500, for a net of +2500.
        Assert.Equal(("$3,000", "$500", "+$2,500"), (vm.MoneyInDisp, vm.MoneyOutDisp, vm.NetFlowDisp));
        // Money in changed by 3000 - 2800 = +200. Money out is 500 in both months, shown as +$0.
        Assert.Equal($"+$200 vs {prior:MMM}", vm.MoneyInDelta);
        Assert.Equal($"+$0 vs {prior:MMM}", vm.MoneyOutDelta);
        Assert.Equal(("Income", "$3,000", "$2,800", "+$200"), Row(vm.IncomeRows[0]));
        // Groceries fell from 500 to 400, a change of -100.
        Assert.Equal(("Groceries", "$400", "$500", "-$100"), Row(vm.ExpenseRows[0]));
        // A fall in spending on an expense row gets this delta colour.
        Assert.Equal("#1A7A3C", vm.ExpenseRows[0].DeltaColor);
        // Dining out had nothing last month, so it shows a dash and "new".
        Assert.Equal(("Dining out", "$100", "—", "new"), Row(vm.ExpenseRows[1]));
        Assert.Equal((3000m, 500m), (vm.TotalIncomeRaw, vm.TotalExpenseRaw));

        Assert.Equal(6, vm.TrendRows.Count);
        // The trend has six months, oldest first, and ends with the current month.
        Assert.Equal(ThisMonth.ToString("MMM yy"), vm.TrendRows[^1].Label);
        Assert.Equal(("$2,800", "$500", "+$2,300"), (vm.TrendRows[^2].MoneyInDisp, vm.TrendRows[^2].MoneyOutDisp, vm.TrendRows[^2].NetFlowDisp));
        // The oldest trend month, five months back, has no spending. The 999 from seven months
        // back is left out.
        Assert.Equal("$0", vm.TrendRows[0].MoneyOutDisp);

        // The revision is captured before moving, to check that going to another month raises it.
        var revision = vm.FlowRevision;
        await vm.PrevMonthCommand.ExecuteAsync(null);
        Assert.Equal(prior.ToString("MMMM yyyy"), vm.MonthLabel);
        Assert.Equal("$2,800", vm.MoneyInDisp);
        Assert.True(vm.FlowRevision > revision);
        await vm.NextMonthCommand.ExecuteAsync(null);
        await vm.NextMonthCommand.ExecuteAsync(null);
        // Next month has no transactions, so the income row compares 0 with this month's 3000.
        Assert.Equal("$0", vm.MoneyInDisp);
        Assert.Equal(("Income", "$0", "$3,000", "-$3,000"), Row(vm.IncomeRows[0]));
        // ThisMonth jumps straight back to the current month.
        await vm.ThisMonthCommand.ExecuteAsync(null);
        Assert.Equal("$3,000", vm.MoneyInDisp);

        static (string?, string, string, string) Row(CashFlowCategoryRow r) => (r.Category, r.TotalStr, r.LastMonthStr, r.DeltaStr);
    }

    // ── Views ───────────────────────────────────────────────────────────────

    [AvaloniaFact]
    public void Views_OpenWithTheirViewModels_AndShowTheirData()
    {
        using var app = CashFlowData();
        using (var db = app.NewDb())
        {
            AddAccount(db, "Visa", -1500m, 0.2299m, 45m);
            AddAccount(db, "Home", -90000m, 0.06m, 600m, AccountType.Mortgage);
        }

        var debt = Show(new DebtPayoffView { DataContext = app.Get<DebtPayoffViewModel>() });
        Assert.Contains(Texts(debt), t => t == "Visa");
        Assert.Contains(Texts(debt), t => t == "22.99%");
        // Requires a chart Path more than 100 wide, which shows the chart was actually drawn.
        Assert.Contains(debt.GetVisualDescendants().OfType<Path>(), p => p.Data != null && p.Bounds.Width > 100);

        var pridavelnt = Show(new PridavelntView { DataContext = GetPridavelnt(app) });
        Assert.Contains(Texts(pridavelnt), t => t.StartsWith("Age "));

        var cashFlow = Show(new CashFlowView { DataContext = app.Get<CashFlowViewModel>() });
        Assert.Contains(Texts(cashFlow), t => t == "Groceries");
        // The Sankey diagram is drawn as Path children of the canvas named SankeyCanvas.
        var sankey = cashFlow.FindControl<Canvas>("SankeyCanvas")!;
        Assert.Contains(sankey.Children.OfType<Path>(), p => p.Data != null);

        // Hosts the view in its own 1400 by 900 window. RunJobs runs the queued dispatcher work so
        // layout is done before the view is read.
        static Control Show(Control view)
        {
            var window = new Window { Width = 1400, Height = 900, Content = view };
            window.Show();
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            return view;
        }
        // TextBlocks with no text count as empty strings, so the string compares never see null.
        static IEnumerable<string> Texts(Control root) =>
            root.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text ?? "");
    }
}
