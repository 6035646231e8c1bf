using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using FinanceApp.Data;
using FinanceApp.Data.Enums;
using FinanceApp.Data.Models;
using FinanceApp.Services;
using FinanceApp.UI.Services;
using FinanceApp.UI.ViewModels;
using FinanceApp.UI.Views;
using Microsoft.Extensions.DependencyInjection;

namespace FinanceApp.Tests;

/// <summary>The AI advisor and planner through their view models, with the AI stand-ins in-process.</summary>
public class AdvisorTests
{
    private static AIAdvisorViewModel Advisor(TestApp app) => app.Get<AIAdvisorViewModel>();
    private static AIPlannerViewModel Planner(TestApp app) => app.Get<AIPlannerViewModel>();

    /// <summary>The stand-ins on a loopback port (crypto prices from the given file), the program pointed at them.</summary>
    private static async Task<IAsyncDisposable> StartStubs(string prices = "{}")
    {
        var dir = Directory.CreateTempSubdirectory("fa-advisor-").FullName;
        File.WriteAllText(Path.Combine(dir, "coingecko-prices.json"), prices);
        var host = FinanceApp.Stubs.StubHost.Build(["--urls", "http://127.0.0.1:0", "--DataFolder", dir]);
        await host.StartAsync();
        var url = host.Urls.First();
        Environment.SetEnvironmentVariable("OPENAI_BASE_URL", url + "/v1");
        Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", url);
        Environment.SetEnvironmentVariable("COINGECKO_API_URL", url + "/coingecko");
        return host;
    }

    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 300 && !done(); i++)
        {
            if (Dispatcher.UIThread.CheckAccess()) Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        Assert.True(done());
    }

    private static async Task<AIAdvisorViewModel> LoadedAdvisor(TestApp app)
    {
        var vm = Advisor(app);
        await Until(() => !vm.IsLoadingAnalytics && !vm.IsLoadingCrypto && !vm.IsProjecting);
        return vm;
    }

    /// <summary>Checking 5,000, savings 10,000, a 22% card owing 3,000; this month 4,000 in, 1,200 on groceries.</summary>
    private static void Arrange(TestApp app)
    {
        using var db = app.NewDb();
        var checking = new Account { Name = "Checking", AccountType = AccountType.Checking, Balance = 5000 };
        db.Accounts.AddRange(checking,
            new Account { Name = "Savings", AccountType = AccountType.Savings, Balance = 10000 },
            new Account { Name = "Visa", AccountType = AccountType.CreditCard, Balance = -3000, InterestRate = 0.22m, MinimumPayment = 90 });
        db.SaveChanges();
        db.Transactions.AddRange(
            new Transaction { AccountId = checking.Id, Amount = 4000, Description = "Salary", CategoryId = 1, TransactionDate = DateTime.Today },
            new Transaction { AccountId = checking.Id, Amount = -1200, Description = "Market", CategoryId = 3, TransactionDate = DateTime.Today });
        var budget = new Budget { Name = "This month", Month = DateTime.Today.Month, Year = DateTime.Today.Year };
        budget.Envelopes.Add(new BudgetEnvelope { CategoryId = 3, AllocatedAmount = 1500 });
        db.Budgets.Add(budget);
        db.SaveChanges();
    }

    private static void OpenAi(UserSettings s) { s.AiProvider = "openai"; s.AIApiKey = "sk-test"; }
    private static void Claude(UserSettings s) { s.AiProvider = "claude"; s.ClaudeApiKey = "sk-ant-test"; }

    [Fact]
    public async Task Analytics_and_health_score_come_from_accounts_and_transactions()
    {
        using var app = TestApp.Create();
        Arrange(app);
        var vm = await LoadedAdvisor(app);

        Assert.Equal("", vm.LoadError);
        Assert.Equal("$12,000", vm.NetWorthDisplay);
        Assert.Equal(("$4,000", "$1,200", "70%"), (vm.MonthlyIncomeDisp, vm.MonthlySpentDisp, vm.SavingsRateDisp));
        Assert.Equal("Groceries", Assert.Single(vm.SpendingBars).Category);
        Assert.Equal(6, vm.CashFlowRows.Count);
        Assert.Equal("+$2,800", vm.CashFlowRows[^1].Net);
        var debt = Assert.Single(vm.DebtRows);
        Assert.True(debt.Name == "Visa" && debt.IsHighRisk);
        // savings rate 25 + emergency fund 20 + DTI 20 + high-APR debt under 5,000 12 + positive net worth 10
        Assert.Equal(87, vm.HealthScore);
        Assert.Equal("Excellent", vm.HealthScoreLabel);
        Assert.Equal(5, vm.HealthItems.Count);
    }

    [Fact]
    public async Task Generate_insights_answers_from_the_snapshot()
    {
        await using var stubs = await StartStubs();
        using var app = TestApp.Create(OpenAi);
        Arrange(app);
        var vm = await LoadedAdvisor(app);

        await vm.GenerateInsightsCommand.ExecuteAsync(null);

        Assert.Equal("", vm.InsightError);
        Assert.Equal(4, vm.Insights.Count);
        Assert.Contains(vm.Insights, i => i.IsPositive && i.Body.Contains("$2,800"));
        Assert.Contains(vm.Insights, i => i.IsAction && i.Title == "Pay down Visa first");
    }

    [Fact]
    public async Task Ask_a_question_and_get_an_answer()
    {
        await using var stubs = await StartStubs();
        using var app = TestApp.Create(Claude);
        Arrange(app);
        var vm = await LoadedAdvisor(app);

        vm.UseSuggestionCommand.Execute("How can I pay off my debt faster?");
        await vm.AskCommand.ExecuteAsync(null);

        Assert.True(vm.ShowChat && vm.HasMessages && vm.UserInput == "");
        Assert.Equal(2, vm.Messages.Count);
        var answer = vm.Messages[1];
        Assert.False(answer.IsUser || answer.IsError);
        Assert.Contains("Visa: $3,000 at 22.0% APR", answer.Text);

        // A category changed elsewhere after the page loaded is what the next answer counts.
        using (var db = app.NewDb())
        {
            db.Transactions.Single(t => t.Description == "Market").CategoryId = null;
            db.SaveChanges();
        }
        vm.UseSuggestionCommand.Execute("Where do I spend the most?");
        await vm.AskCommand.ExecuteAsync(null);
        Assert.Contains("Uncategorized is your largest spending category at $1,200", vm.Messages[3].Text);
    }

    [Fact]
    public async Task Crypto_holdings_and_scenarios()
    {
        await using var stubs = await StartStubs("""{"bitcoin":{"usd":64000}}""");
        using var app = TestApp.Create(OpenAi);
        Arrange(app);
        using (var db = app.NewDb())
        {
            db.Assets.Add(new Asset { Name = "Bitcoin", AssetType = AssetType.Crypto, CryptoSymbol = "BTC", CryptoQty = 0.5m, PurchasePrice = 20000, LivePrice = 1 });
            db.SaveChanges();
        }
        var vm = await LoadedAdvisor(app);

        Assert.True(vm.HasCrypto);
        var h = Assert.Single(vm.CryptoHoldings);
        Assert.Equal(("$32,000.00", "+$12,000.00", "+60.0%"), (h.CurrentValue, h.GainLoss, h.GainLossPct));
        Assert.Equal("+$12,000.00", vm.CryptoTotalGain);
        // 20% tax on the gain leaves 29,600, which clears the 3,000 card: 52 months of 90 less 3,000 saved.
        var scenario = Assert.Single(vm.CryptoScenarios);
        Assert.True(scenario.FullyClears && scenario.Recommended);
        Assert.Equal("✓ Fully clears Visa — saves $1,680 interest", scenario.Verdict);
        // The AI projection, from the stand-in.
        Assert.Equal(("High", "Next 30-60 days"), (vm.RiskLevel, vm.BestSellWindow));
        var p = Assert.Single(vm.CryptoProjections);
        Assert.Equal(("BTC", "Sell", "Bullish", "$54,400 – $80,000"), (p.Symbol, p.Action, p.Outlook, p.TargetRange));
    }

    [Fact]
    public async Task A_missing_api_key_is_told_to_the_user()
    {
        using var app = TestApp.Create(s => s.AiProvider = "claude");
        Arrange(app);
        var vm = await LoadedAdvisor(app);
        Assert.False(vm.HasApiKey);
        Assert.Equal("Add your Claude API key in Settings → API Keys.", vm.NoApiKeyMessage);

        await vm.GenerateInsightsCommand.ExecuteAsync(null);
        Assert.Equal(vm.NoApiKeyMessage, vm.InsightError);

        vm.UserInput = "Where am I overspending?";
        await vm.AskCommand.ExecuteAsync(null);
        Assert.StartsWith("No Claude (Anthropic) API key configured", vm.Messages[^1].Text);

        var planner = Planner(app);
        await planner.GeneratePlanCommand.ExecuteAsync(null);
        Assert.True(planner.HasError && !planner.HasPlan);
        Assert.StartsWith("No Claude (Anthropic) API key configured", planner.ErrorMessage);
    }

    [Fact]
    public async Task Planner_shows_this_months_snapshot()
    {
        using var app = TestApp.Create();
        Arrange(app);
        var vm = Planner(app);
        await Until(() => vm.TopCategories.Count > 0);

        Assert.Equal(("$4,000", "$1,200", "+$2,800"), (vm.IncomeDisplay, vm.SpentDisplay, vm.NetDisplay));
        Assert.True(vm.HasBudget);
        Assert.Equal("$1,500", vm.BudgetDisplay);
        Assert.Equal(80, vm.BudgetPct, 3);
        var bar = Assert.Single(vm.TopCategories);
        Assert.Equal(("Groceries", "$1,200", 100d), (bar.Name, bar.Amount, bar.BarPct));
    }

    [Fact]
    public async Task Planner_generates_the_three_month_plan()
    {
        await using var stubs = await StartStubs();
        using var app = TestApp.Create(OpenAi);
        Arrange(app);
        var vm = Planner(app);

        await vm.GeneratePlanCommand.ExecuteAsync(null);

        Assert.False(vm.HasError, vm.ErrorMessage);
        Assert.True(vm.HasPlan);
        Assert.Equal("On track", vm.ThisStatusLabel);
        Assert.Contains("$4,000", vm.ThisMonthSummary);
        Assert.NotEmpty(vm.ThisMonthWins);
        Assert.Contains(vm.ThisMonthProbs, p => p.Title.Contains("Groceries"));
        Assert.StartsWith("1. Pay an extra", vm.ThisMonthActions[0].Title);
        Assert.Equal(("Groceries", "$360"), (vm.NextTargets[0].Category, vm.NextTargets[0].Target));
        Assert.Equal(3, vm.NextActions.Count);
        Assert.Contains("Visa", vm.Month3Milestone);
        Assert.NotEmpty(vm.OverallInsight);
    }

    [AvaloniaFact]
    public async Task Advisor_and_planner_views_show_their_rows()
    {
        await using var stubs = await StartStubs();
        using var app = TestApp.Create(OpenAi);
        Arrange(app);
        var advisor = await LoadedAdvisor(app);
        var planner = Planner(app);
        await planner.GeneratePlanCommand.ExecuteAsync(null);

        foreach (var (view, shown) in new (Control, string[])[]
        {
            (new AIAdvisorView { DataContext = advisor }, ["$12,000", "Groceries", "Visa", "87", "Savings Rate"]),
            (new AIPlannerView { DataContext = planner }, ["$1,200", "+$2,800", "Groceries", "$360", "1. Pay an extra $467 toward Visa (22.0% APR)"]),
        })
        {
            var window = new Window { Content = view, Width = 1200, Height = 900 };
            window.Show();
            Dispatcher.UIThread.RunJobs();
            var texts = view.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
            foreach (var s in shown) Assert.Contains(s, texts);
            if (view is AIAdvisorView)
            {
                // The Chat tab opens; a suggestion's button puts its question in the box.
                var chat = view.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == "Chat");
                chat.Command!.Execute(chat.CommandParameter);
                Dispatcher.UIThread.RunJobs();
                var suggestion = view.GetLogicalDescendants().OfType<Button>().First(b => b.DataContext is SuggestedQuestion);
                suggestion.Command!.Execute(suggestion.CommandParameter);
                Assert.Equal(((SuggestedQuestion)suggestion.DataContext!).Text, advisor.UserInput);
            }
            window.Close();
        }
    }
}
