/*
 * Drives a debt payoff screen: it loads active accounts with negative balances from the database,
 * simulates monthly repayment under an avalanche (highest rate first) or snowball (smallest
 * balance first) strategy or a custom per-debt allocation, and turns the results into summary
 * strings, a ranked payoff list and SVG path data for two line charts. LoadAsync rebuilds Debts
 * and the matching ScenarioItems, estimates this month's budget surplus from transactions, then
 * calls Recalculate. Strategy, extra payment, scenario mode and each scenario amount all lead back
 * to Recalculate through property-change hooks, and it ends by rebuilding the payoff order and
 * both charts. The simulation methods charge a month of interest before taking payments and stop
 * after 600 months.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinanceApp.Data;
using FinanceApp.Data.Enums;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace FinanceApp.UI.ViewModels
{
    public partial class DebtPayoffViewModel : ObservableObject
    {
        /// <summary>
        /// Used only by LoadAsync and LoadBudgetSurplusAsync; every other member works on the
        /// in-memory Debts and ScenarioItems collections.
        /// </summary>
        private readonly AppDbContext _db;

        public DebtPayoffViewModel(AppDbContext db)
        {
            _db = db;
            // The returned task is not awaited, so the constructor returns while the queries are
            // still running, and the collections and summary fields fill in afterwards through
            // change notifications.
            LoadAsync();
        }

        /// <summary>
        /// PickTarget and BuildPayoffOrder compare Strategy against these exact strings, and both
        /// treat any value other than "Avalanche" as snowball.
        /// </summary>
        public List<string> Strategies { get; } = new() { "Avalanche", "Snowball" };

        [ObservableProperty] private string _strategy = "Avalanche";
        /// <summary>
        /// The flat monthly amount on top of the minimums in strategy mode. BuildPayoffOrder and
        /// BuildChart read this value even while UseScenario is on.
        /// </summary>
        [ObservableProperty] private decimal _extraPayment;
        [ObservableProperty] private string _totalDebt = "$0.00";
        [ObservableProperty] private string _totalInterest = "$0.00";
        [ObservableProperty] private string _payoffDate = "";
        [ObservableProperty] private string _monthsToPayoff = "";
        [ObservableProperty] private string _interestSaved = "";
        [ObservableProperty] private bool _showSavings;
        [ObservableProperty] private string _noAprWarning = string.Empty;
        [ObservableProperty] private string _budgetSurplusInfo = string.Empty;
        [ObservableProperty] private bool _showBudgetSuggestion;
        /// <summary>
        /// Whole-dollar amount offered as extra payment. It is zero whenever the surplus does not
        /// beat the minimums by more than 50, and zero hides the apply button.
        /// </summary>
        [ObservableProperty] private decimal _suggestedFromBudget;
        [ObservableProperty] private string _minimumOnlyDate = "";
        [ObservableProperty] private string _minimumOnlyInterest = "";
        [ObservableProperty] private string _dailyInterestCost = "";
        [ObservableProperty] private string _totalMonthlyPayment = "";

        // ── Collections ───────────────────────────────────────────
        public ObservableCollection<DebtRowItem> Debts { get; } = new();
        /// <summary>
        /// One row per debt in attack order for the current Strategy, rebuilt by BuildPayoffOrder
        /// on each recalculation.
        /// </summary>
        public ObservableCollection<PayoffStepItem> PayoffOrder { get; } = new();

        // ── Chart data ────────────────────────────────────────────
        [ObservableProperty] private string _chartGridPath = string.Empty;
        [ObservableProperty] private string _chartGuidePath = string.Empty;
        [ObservableProperty] private string _chartAxisPath = string.Empty;
        /// <summary>
        /// Label positions and paths for the all-debts chart are in the canvas coordinates set by
        /// PlotX, PlotY, PlotW and PlotH; BuildChart clears and refills them.
        /// </summary>
        public ObservableCollection<ChartLine> ChartLines { get; } = new();
        public ObservableCollection<ChartYLabel> ChartYLabels { get; } = new();
        public ObservableCollection<ChartXLabel> ChartXLabels { get; } = new();
        public ObservableCollection<ChartMilestone> ChartMilestones { get; } = new();

        // CC-only chart
        [ObservableProperty] private string _ccGridPath = string.Empty;
        [ObservableProperty] private string _ccGuidePath = string.Empty;
        [ObservableProperty] private string _ccAxisPath = string.Empty;
        /// <summary>
        /// True when any debt is not a mortgage. This is the same filter BuildCcChart uses, so auto
        /// and student loans count here too.
        /// </summary>
        [ObservableProperty] private bool _hasCcDebts;
        public ObservableCollection<ChartLine> CcLines { get; } = new();
        public ObservableCollection<ChartYLabel> CcYLabels { get; } = new();
        public ObservableCollection<ChartXLabel> CcXLabels { get; } = new();

        // Active chart tab: "All" | "CC"
        [ObservableProperty] private string _chartTab = "All";

        /// <summary>
        /// These are computed from Strategy and not stored, so OnStrategyChanged has to raise their
        /// change notifications by hand.
        /// </summary>
        public bool AvalancheSelected => Strategy == "Avalanche";
        public bool SnowballSelected => Strategy == "Snowball";
        public string AvalancheBorderColor => AvalancheSelected ? "#2E74B5" : "#D0D0D0";
        public string SnowballBorderColor => SnowballSelected ? "#2E74B5" : "#D0D0D0";
        public string AvalancheBackground => AvalancheSelected ? "#EEF4FB" : "White";
        public string SnowballBackground => SnowballSelected ? "#EEF4FB" : "White";
        /// <summary>
        /// No attribute links this to SuggestedFromBudget, so OnSuggestedFromBudgetChanged raises
        /// its notification.
        /// </summary>
        public bool ShowApplyButton => SuggestedFromBudget > 0;

        /// <summary>
        /// These are visibility flags only; switching ChartTab runs no simulation and rebuilds no
        /// chart.
        /// </summary>
        public bool ShowAllChart => ChartTab == "All";
        public bool ShowCcChart  => ChartTab == "CC";

        [RelayCommand]
        private void SwitchChartAll() => ChartTab = "All";

        [RelayCommand]
        private void SwitchChartCc() => ChartTab = "CC";

        // ── Custom allocation scenario ────────────────────────────
        [ObservableProperty] private bool _useScenario;
        /// <summary>
        /// Rounded to whole dollars: item amounts of 150 and 74.60 add up to 224.60 and display as
        /// "$225/mo allocated".
        /// </summary>
        [ObservableProperty] private string _scenarioTotalDisplay = "$0/mo";
        [ObservableProperty] private string _scenarioPayoffDate = "";
        [ObservableProperty] private string _scenarioInterestSaved = "";
        [ObservableProperty] private bool _showScenarioSavings;

        /// <summary>
        /// One item per debt, in the same order as Debts, so an item's index picks the same palette
        /// colour as that debt's chart line. LoadAsync wires each item's ExtraAmount changes to
        /// OnScenarioItemChanged.
        /// </summary>
        public ObservableCollection<DebtScenarioItem> ScenarioItems { get; } = new();

        public string ScenarioModeLabel => UseScenario ? "← Back to strategy" : "Try custom allocation →";

        /// <summary>
        /// Flipping UseScenario goes through OnUseScenarioChanged, which recalculates in the new
        /// mode.
        /// </summary>
        [RelayCommand]
        private void ToggleScenario() => UseScenario = !UseScenario;

        [RelayCommand]
        private void ResetScenario()
        {
            // Each assignment goes through the item's ExtraAmount setter, and any change event it
            // raises triggers its own OnScenarioItemChanged, so recalculation happens item by item
            // rather than once at the end.
            foreach (var item in ScenarioItems)
                item.ExtraAmount = 0;
        }

        // Called by each DebtScenarioItem when its amount changes
        private bool _scenarioUpdating;
        /// <summary>
        /// Sums the allocation, updates the total label and recalculates. The flag blocks a nested
        /// call if an ExtraAmount change is raised while a recalculation is running; calls that
        /// arrive one after another each run in full.
        /// </summary>
        private void OnScenarioItemChanged()
        {
            if (_scenarioUpdating) return;
            _scenarioUpdating = true;
            var total = ScenarioItems.Sum(s => s.ExtraAmount);
            ScenarioTotalDisplay = $"${total:N0}/mo allocated";
            Recalculate();
            _scenarioUpdating = false;
        }

        // Fires for both strategy mode and scenario mode
        partial void OnUseScenarioChanged(bool value)
        {
            // ScenarioModeLabel is computed from UseScenario, so its notification is raised here.
            // Recalculate then switches between the shared-extra simulation and the per-debt one.
            OnPropertyChanged(nameof(ScenarioModeLabel));
            Recalculate();
        }

        [RelayCommand]
        private void SetStrategyAvalanche() => Strategy = "Avalanche";

        [RelayCommand]
        private void SetStrategySnowball() => Strategy = "Snowball";

        partial void OnStrategyChanged(string value)
        {
            // All six are computed from Strategy. Without these calls, bindings to them would keep
            // their old values.
            OnPropertyChanged(nameof(AvalancheSelected));
            OnPropertyChanged(nameof(SnowballSelected));
            OnPropertyChanged(nameof(AvalancheBorderColor));
            OnPropertyChanged(nameof(AvalancheBackground));
            OnPropertyChanged(nameof(SnowballBorderColor));
            OnPropertyChanged(nameof(SnowballBackground));
            // Strategy changes the target choice in SimulatePayoff, the order in BuildPayoffOrder
            // and the chart lines, so everything is rebuilt.
            Recalculate();
        }

        /// <summary>
        /// The generated setter calls this only when the value differs, so setting the same amount
        /// again does not recalculate.
        /// </summary>
        partial void OnExtraPaymentChanged(decimal value) => Recalculate();
        partial void OnSuggestedFromBudgetChanged(decimal value) => OnPropertyChanged(nameof(ShowApplyButton));
        partial void OnChartTabChanged(string value)
        {
            OnPropertyChanged(nameof(ShowAllChart));
            OnPropertyChanged(nameof(ShowCcChart));
        }

        /// <summary>
        /// The RelayCommand attribute also exposes this as LoadCommand. Each run rebuilds Debts and
        /// ScenarioItems from scratch.
        /// </summary>
        [RelayCommand]
        public async Task LoadAsync()
        {
            // The debts are the active accounts the Accounts screen holds as debts (a negative
            // balance), highest rate first. Accounts with no rate count as 0% and go last. SQLite
            // cannot order by a decimal, so the order is taken after loading.
            var accounts = (await _db.Accounts
                .Where(a => a.IsActive && a.Balance < 0)
                .ToListAsync())
                .OrderByDescending(a => a.InterestRate ?? 0)
                .ToList();

            // Both lists are emptied so a reload does not duplicate rows. Rank reads Debts.Count
            // before each Add, so it becomes the 1-based position in the rate-sorted order. A
            // balance of -2,500 with no stored minimum gets a minimum of 50.
            Debts.Clear();
            ScenarioItems.Clear();
            // The balance is the amount owed. The account stores the rate as a fraction, and Apr
            // is a percent. With no minimum payment on the account, 2% of the balance is assumed.
            foreach (var acc in accounts)
                Debts.Add(new DebtRowItem
                {
                    Id = acc.Id,
                    Name = acc.Name,
                    Apr = (acc.InterestRate ?? 0) * 100,
                    HasApr = acc.InterestRate.HasValue,
                    Balance = Math.Abs(acc.Balance),
                    MinPayment = acc.MinimumPayment ?? Math.Abs(acc.Balance) * 0.02m,
                    IsAmortized = acc.AccountType is AccountType.Mortgage or AccountType.AutoLoan or AccountType.StudentLoan,
                    IsMortgage = acc.AccountType == AccountType.Mortgage,
                    Rank = Debts.Count + 1
                });

            // One custom-allocation row per debt, coloured as its chart line
            foreach (var d in Debts)
            {
                // The colour index is ScenarioItems.Count before the Add. That equals this debt's
                // index in Debts, which gives the same colour BuildChart uses for the debt's line.
                var item = new DebtScenarioItem
                {
                    DebtId = d.Id, Name = d.Name, Balance = d.Balance, Apr = d.Apr,
                    MinPayment = d.MinPayment, IsMortgage = d.IsMortgage,
                    Color = ChartPalette[ScenarioItems.Count % ChartPalette.Length]
                };
                // Only ExtraAmount edits trigger a recalculation. The display properties that
                // Recalculate writes back onto items are filtered out here, so Recalculate does
                // not re-enter itself through this handler.
                item.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(DebtScenarioItem.ExtraAmount)) OnScenarioItemChanged();
                };
                ScenarioItems.Add(item);
            }

            // Computed from the debts just loaded; with an empty list this is false.
            HasCcDebts = Debts.Any(d => !d.IsMortgage);
            // Counts accounts whose rate is null. A rate stored as exactly zero has HasApr true
            // and is not counted.
            int noApr = Debts.Count(d => !d.HasApr);
            NoAprWarning = noApr == 0 ? string.Empty
                : $"{noApr} debt(s) have no interest rate set and are counted at 0%. Add the rate on the Accounts screen.";

            // Cleared here as well as in BuildChart because the empty-debt path below returns
            // before any chart is built.
            ChartMilestones.Clear();

            // With no debts, the budget lookup and Recalculate are skipped. Only these three
            // summary texts are set, and the other outputs are not touched here.
            if (Debts.Count == 0)
            {
                TotalDebt = "$0.00";
                PayoffDate = "No debt accounts found";
                MonthsToPayoff = "";
                return;
            }

            // ── Budget surplus detection for current month ──────────
            await LoadBudgetSurplusAsync();

            // Both this call and the budget step before it read Debts (the budget step for the
            // total of the minimums), so both have to follow the rebuild above.
            Recalculate();
        }

        /// <summary>
        /// Estimates this month's spare cash and compares it with the total of the minimum
        /// payments. A transaction whose category name contains a transfer keyword is ignored. One
        /// that matches an income keyword, or is uncategorized with a positive amount, is income,
        /// and anything else is an expense. Amounts are added as absolute values, so sign only
        /// matters for uncategorized transactions.
        /// </summary>
        private async Task LoadBudgetSurplusAsync()
        {
            var now = DateTime.Now;
            // Uses local time. The window runs from the first of this month inclusive to the first
            // of next month exclusive, so everything on the last day is included.
            var monthStart = new DateTime(now.Year, now.Month, 1);
            var monthEnd = monthStart.AddMonths(1);

            var txns = await _db.Transactions
                .Where(t => t.TransactionDate >= monthStart && t.TransactionDate < monthEnd)
                .ToListAsync();

            // With no transactions this month the panel is hidden; SuggestedFromBudget and
            // BudgetSurplusInfo keep any earlier values.
            if (!txns.Any())
            {
                ShowBudgetSuggestion = false;
                return;
            }

            // Loaded in full and keyed by Id, so each transaction's category name is a dictionary
            // lookup instead of a query.
            var categories = await _db.Categories.ToListAsync();
            var catMap = categories.ToDictionary(c => c.Id);

            // Income: transactions in income categories OR any uncategorized positive amount
            var incomeKeywords = new[] { "income", "salary", "paycheck", "payroll" };
            var transferKeywords = new[] { "debt payment", "transfers", "credit card payment" };

            decimal income = 0, expenses = 0;
            foreach (var t in txns)
            {
                // A missing CategoryId, or an id not in the map, gives an empty name that matches
                // no keyword. Lowercasing makes the keyword match case-insensitive, and Contains
                // lets "Side Income" match "income".
                var catName = t.CategoryId.HasValue && catMap.TryGetValue(t.CategoryId.Value, out var cat)
                    ? cat.Name.ToLowerInvariant() : "";

                // The transfer test wins: a category named "Payroll Transfers" matches both lists
                // but is skipped entirely.
                bool isTransfer = transferKeywords.Any(k => catName.Contains(k));
                bool isIncome = incomeKeywords.Any(k => catName.Contains(k)) || (!t.CategoryId.HasValue && t.Amount > 0);

                if (!isTransfer)
                {
                    if (isIncome) income += Math.Abs(t.Amount);
                    else expenses += Math.Abs(t.Amount);
                }
            }

            // Example: income 5,000 and expenses 3,500 give a surplus of 1,500. With minimums of
            // 400, 1,500 exceeds 450, so the suggestion is 1,100.
            decimal surplus = income - expenses;
            decimal totalMinimums = Debts.Sum(d => d.MinPayment);

            // Checked after the sums, so a month with spending but no income hides the panel
            // instead of showing the overspending message.
            if (income == 0)
            {
                ShowBudgetSuggestion = false;
                return;
            }

            // The surplus has to beat the minimums by more than 50 before anything is suggested.
            // Math.Round on a decimal rounds halves to even.
            if (surplus > totalMinimums + 50m)
            {
                var suggested = Math.Round(surplus - totalMinimums, 0);
                SuggestedFromBudget = suggested;
                BudgetSurplusInfo = $"This month: ${income:N0} income − ${expenses:N0} expenses = ${surplus:N0} surplus. After minimums (${totalMinimums:N0}/mo), you have ${suggested:N0}/mo available for extra debt payment.";
                ShowBudgetSuggestion = true;
            }
            else if (surplus > 0)
            {
                // A positive surplus that does not clear the minimums plus 50 suggests nothing,
                // which hides the apply button through ShowApplyButton.
                SuggestedFromBudget = 0;
                BudgetSurplusInfo = $"This month: ${income:N0} income − ${expenses:N0} expenses = ${surplus:N0} net. Minimums total ${totalMinimums:N0}/mo — consider reducing expenses to free up extra.";
                ShowBudgetSuggestion = true;
            }
            else
            {
                // The surplus is zero or negative, so the message reports only expenses and
                // income.
                SuggestedFromBudget = 0;
                BudgetSurplusInfo = $"This month spending (${expenses:N0}) exceeds income (${income:N0}). Focus on cutting expenses to free up cash for debt payments.";
                ShowBudgetSuggestion = true;
            }
        }

        /// <summary>
        /// Assigning ExtraPayment recalculates through OnExtraPaymentChanged. In scenario mode the
        /// summary figures come from the per-debt amounts instead.
        /// </summary>
        [RelayCommand]
        private void ApplySuggestedPayment() => ExtraPayment = SuggestedFromBudget;

        /// <summary>Receives either a decimal (from Tag) or a string (from CommandParameter) and sets ExtraPayment.</summary>
        [RelayCommand]
        private void SetExtraPayment(object param)
        {
            // Types not listed, null, and text that decimal.TryParse rejects all leave
            // ExtraPayment unchanged. Parsing follows the current culture. The double cast throws
            // OverflowException for NaN, infinity or values outside the decimal range.
            switch (param)
            {
                case decimal d: ExtraPayment = d;                          break;
                case string  s when decimal.TryParse(s, out var pd): ExtraPayment = pd; break;
                case double  dbl: ExtraPayment = (decimal)dbl;             break;
                case int     i  : ExtraPayment = i;                        break;
            }
        }

        // ── Simulation helpers ────────────────────────────────────

        /// <summary>Counts months until all balances are paid, sending the extra to the highest-APR debt.</summary>
        private static int CountMonths(List<DebtRowItem> debts, decimal[] aprs, decimal[] mins, decimal extra)
        {
            // Unlike SimulatePayoff, this version always targets the highest APR, gives the target
            // only the extra, and never rolls freed minimums over. BuildChart calls it with extra
            // 0, which skips the target step, so the result is the minimum-only month count that
            // sets the chart's length.
            var bal = debts.Select(d => d.Balance).ToArray();
            int m = 0;
            // A debt whose minimum never covers its interest keeps the loop going until the
            // 600-month cap, so the result is at most 600.
            while (bal.Any(b => b > 0.01m) && m < 600)
            {
                m++;
                decimal avail = extra;
                for (int i = 0; i < debts.Count; i++)
                    if (bal[i] > 0) bal[i] += bal[i] * (aprs[i] / 12m);
                for (int i = 0; i < debts.Count; i++)
                    if (bal[i] > 0) bal[i] -= Math.Min(mins[i], bal[i]);
                int target = -1; decimal bestApr = -1;
                for (int i = 0; i < bal.Length; i++)
                    if (bal[i] > 0.01m && aprs[i] > bestApr) { bestApr = aprs[i]; target = i; }
                if (target >= 0 && avail > 0) bal[target] -= Math.Min(avail, bal[target]);
                // Sub-cent remainders are zeroed so the debt counts as paid and is not charged
                // interest the next month.
                for (int i = 0; i < bal.Length; i++)
                    if (bal[i] < 0.01m) bal[i] = 0;
            }
            return m;
        }

        /// <summary>
        /// Run the simulation and record balances at the specified monthIndices.
        /// Returns (totalBalances, perDebtBalances[debtIndex][snapshotIndex], payoffMonth[debtIndex]).
        /// </summary>
        private (
            List<decimal> total,
            List<List<decimal>> perDebt,   // [debtIdx][snapshotIdx]
            int[] payoffMonth)             // payoffMonth[debtIdx] = month when balance hit 0 (0 = not yet)
            SimulateOnAxis(
                List<DebtRowItem> debts, decimal[] aprs, decimal[] mins, decimal extra,
                List<int> monthIndices)
        {
            // Uses the same monthly steps as SimulatePayoff but keeps balances only at the months
            // listed in monthIndices. The first snapshot is taken before any month runs and counts
            // as entry 0, so the list has to start at 0 and be ascending. Each later snapshot is
            // taken when the month counter equals the next entry.
            int n = debts.Count;
            var bal = debts.Select(d => d.Balance).ToArray();
            // An entry stays 0 for a debt not cleared within monthIndices.Last() months, or for
            // one that started at zero.
            var payoffMonth = new int[n];
            var total    = new List<decimal>();
            var perDebt  = debts.Select(_ => new List<decimal>()).ToList();

            void Snapshot()
            {
                total.Add(Math.Max(0, bal.Sum()));
                for (int d = 0; d < n; d++)
                    perDebt[d].Add(Math.Max(0, bal[d]));
            }

            int m = 0, snapIdx = 0;
            Snapshot(); snapIdx++; // month 0

            // The run goes only as far as the last requested month, which BuildChart sets to the
            // minimum-only month count.
            int maxNeeded = monthIndices.Last();

            while (m < maxNeeded)
            {
                m++;
                // As in SimulatePayoff: the minimums of debts already paid off go with the extra.
                var toPay = extra + Enumerable.Range(0, n).Where(d => bal[d] <= 0).Sum(d => mins[d]);
                // toPay was summed before these steps, so a debt cleared this month frees its
                // minimum only from next month. Interest is APR/12 on positive balances only.
                for (int d = 0; d < n; d++) if (bal[d] > 0) bal[d] += bal[d]*(aprs[d]/12m);
                for (int d = 0; d < n; d++) if (bal[d] > 0) bal[d] -= Math.Min(mins[d], bal[d]);

                // This reads the Strategy property, which is why the method is an instance method
                // unlike CountMonths. A result of -1 means nothing is left to target.
                int tgt = PickTarget(bal, aprs, Strategy);
                // toPay includes rolled-over minimums but is applied only when extra is above
                // zero, and any excess over the target's balance is dropped for the month. For
                // example, toPay 300 against 120 owed clears the 120, and the other 180 is not
                // used.
                if (tgt >= 0 && extra > 0) bal[tgt] -= Math.Min(toPay, bal[tgt]);

                // Records the first month a debt falls below a cent. The debts[d].Balance > 0 test
                // keeps a debt that started at zero from being stamped with month 1.
                for (int d = 0; d < n; d++)
                    if (bal[d] < 0.01m) { if (payoffMonth[d]==0 && debts[d].Balance>0) payoffMonth[d]=m; bal[d]=0; }

                // record snapshot when we reach the next requested month
                if (snapIdx < monthIndices.Count && m == monthIndices[snapIdx])
                {
                    Snapshot();
                    snapIdx++;
                }
            }

            // fill any remaining snapshots (all zero)
            while (total.Count < monthIndices.Count) Snapshot();

            // Entries the loop could not reach are padded with snapshots of the final balances.
            // After the padding, total and each perDebt list hold exactly monthIndices.Count
            // values.
            return (total, perDebt, payoffMonth);
        }

        private (int months, decimal interest) SimulatePayoff(
            List<DebtRowItem> debts, decimal extra, string strategy)
        {
            // Returns the months until every balance is at or under a cent (capped at 600) and the
            // interest charged on the way. One month traced: A owes 1,000 at 24% with minimum 50,
            // and B owes 500 at 12% with minimum 25, with extra 100 under Avalanche. Interest is
            // 20 and 5, the minimums leave 970 and 480, and the 100 goes to A, giving 870 and 480.
            var balances = debts.Select(d => d.Balance).ToArray();
            var aprs = debts.Select(d => d.Apr / 100m).ToArray();
            var mins = debts.Select(d => d.MinPayment).ToArray();
            int n = debts.Count;
            decimal totalInterest = 0m;
            int months = 0;

            while (balances.Any(b => b > 0.01m) && months < 600)
            {
                months++;
                // The minimums of debts paid off in earlier months roll over to the target.
                decimal available = extra + Enumerable.Range(0, n).Where(i => balances[i] <= 0).Sum(i => mins[i]);

                // Each month's interest is added to the total before it is added to the balance,
                // so totalInterest includes the final partial month.
                for (int i = 0; i < n; i++)
                {
                    if (balances[i] <= 0) continue;
                    var r = aprs[i] / 12m;
                    totalInterest += balances[i] * r;
                    balances[i] += balances[i] * r;
                }

                for (int i = 0; i < n; i++)
                {
                    if (balances[i] <= 0) continue;
                    balances[i] -= Math.Min(mins[i], balances[i]);
                }

                // With extra = 0 no target is picked and no minimum rolls over, so the strategy
                // argument has no effect on the minimum-only baseline.
                if (extra > 0)
                {
                    // If the target is cleared with money to spare, the rest of available is not
                    // passed to another debt that month.
                    int target = PickTarget(balances, aprs, strategy);
                    if (target >= 0)
                        balances[target] -= Math.Min(available, balances[target]);
                }

                // Only small positive balances need snapping. Every subtraction is capped at the
                // balance, so none goes below zero.
                for (int i = 0; i < n; i++)
                    if (balances[i] <= 0.01m && balances[i] > 0) balances[i] = 0;
            }

            // If the cap stops the loop, the result reports 600 months and only the interest of
            // those months.
            return (months, totalInterest);
        }

        private static int PickTarget(decimal[] balances, decimal[] aprs, string strategy)
        {
            // Only a strictly higher rate replaces the current pick, so ties go to the lowest
            // index, which in Debts is load order.
            if (strategy == "Avalanche")
            {
                int best = -1; decimal bestApr = -1;
                for (int i = 0; i < balances.Length; i++)
                    if (balances[i] > 0.01m && aprs[i] > bestApr) { bestApr = aprs[i]; best = i; }
                return best;
            }
            else
            {
                // Any strategy other than "Avalanche" comes here. The smallest balance above a
                // cent wins, ties again go to the lower index, and -1 comes back when every
                // balance is at or below a cent.
                int best = -1; decimal least = decimal.MaxValue;
                for (int i = 0; i < balances.Length; i++)
                    if (balances[i] > 0.01m && balances[i] < least) { least = balances[i]; best = i; }
                return best;
            }
        }

        /// <summary>
        /// Simulates each debt on its own with its DebtScenarioItem.ExtraAmount.
        /// Returns the longest payoff in months and the total interest.
        /// </summary>
        private (int months, decimal totalInterest) SimulatePayoffScenario()
        {
            // Debts share no money here: each pays its own minimum plus its own ExtraAmount, and a
            // cleared debt's payment is not moved to another. One debt done in 14 months and
            // another in 30 gives 30, with the interest of both summed.
            int maxMonths = 0;
            decimal totalInterest = 0m;

            foreach (var debt in Debts.ToList())
            {
                // Matched by DebtId, not position; a debt with no matching item gets no extra.
                var extraItem = ScenarioItems.FirstOrDefault(s => s.DebtId == debt.Id);
                decimal extra = extraItem?.ExtraAmount ?? 0;
                decimal balance = debt.Balance;
                decimal r = debt.Apr / 100m;
                int months = 0;

                while (balance > 0.01m && months < 600)
                {
                    months++;
                    var interest = balance * (r / 12m);
                    totalInterest += interest;
                    balance += interest;
                    // The payment is capped at the balance, so the balance can end at zero but not
                    // below it.
                    var pay = Math.Min(debt.MinPayment + extra, balance);
                    balance -= pay;
                    if (balance < 0) balance = 0;
                }

                maxMonths = Math.Max(maxMonths, months);
            }

            return (maxMonths, totalInterest);
        }

        private void Recalculate()
        {
            // Every input change ends up here. With no debts, it resets the main summary texts and
            // returns before any simulation or chart build.
            if (!Debts.Any())
            {
                TotalDebt = "$0.00"; TotalInterest = "$0.00";
                PayoffDate = "No debt accounts found"; MonthsToPayoff = ""; return;
            }

            // In scenario mode the per-debt amounts are added up, so the monthly total and the
            // savings check below have one extra figure.
            var extra = UseScenario
                ? ScenarioItems.Sum(s => s.ExtraAmount)
                : ExtraPayment;

            // Minimum-only baseline
            var (minOnlyMo, minOnlyInterest) = SimulatePayoff(Debts.ToList(), 0, "Avalanche");
            // The date is now plus the simulated month count, with month names from the current
            // culture. A baseline that hits the cap shows a date 50 years out.
            MinimumOnlyDate = DateTime.Now.AddMonths(minOnlyMo).ToString("MMMM yyyy");
            MinimumOnlyInterest = $"${minOnlyInterest:N0}";

            // Primary simulation
            int months; decimal totalInterest;
            // Scenario mode ignores Strategy entirely.
            if (!UseScenario)
                (months, totalInterest) = SimulatePayoff(Debts.ToList(), extra, Strategy);
            else
                (months, totalInterest) = SimulatePayoffScenario();

            // Summary
            TotalDebt = $"${Debts.Sum(d => d.Balance):N2}";
            TotalInterest = $"${totalInterest:N0}";
            PayoffDate = DateTime.Now.AddMonths(months).ToString("MMMM yyyy");
            // 11 months shows "11 months", 30 shows "2 yr 6 mo", and exactly 24 shows "2 yr 0 mo".
            MonthsToPayoff = months < 12 ? $"{months} months" : $"{months / 12} yr {months % 12} mo";

            // Daily interest (weighted avg daily rate × total balance)
            decimal rawBalance = Debts.Sum(d => d.Balance);
            // The balance weights cancel, so the result equals the sum of each balance times
            // APR/365. A single 10,000 debt at 18.25% gives 10,000 × 0.0005 = 5, shown as "~$5/day
            // in interest". Zero or negative rates add nothing.
            decimal weightedDailyRate = rawBalance > 0
                ? Debts.Sum(d => d.Balance / rawBalance * (d.Apr > 0 ? d.Apr / 100m / 365m : 0))
                : 0;
            DailyInterestCost = $"~${weightedDailyRate * rawBalance:N0}/day in interest";
            // The total of every minimum plus the extra in use, in either mode.
            TotalMonthlyPayment = $"${Debts.Sum(d => d.MinPayment) + extra:N0}/mo total";

            // With extra at zero, both simulations take identical steps and the difference is
            // zero, so requiring extra > 0 changes nothing in that case.
            decimal interestSaved = minOnlyInterest - totalInterest;
            if (interestSaved > 0 && extra > 0)
            {
                InterestSaved = $"${interestSaved:N0} saved vs. minimum-only";
                ShowSavings = true;
            }
            else ShowSavings = false;

            // Scenario summary + per-item difference
            if (UseScenario)
            {
                // Each item gets its own estimate from CountMonthsSingle, which follows the same
                // per-debt rule as SimulatePayoffScenario.
                foreach (var item in ScenarioItems)
                {
                    int m = CountMonthsSingle(item.Balance, item.Apr / 100m, item.MinPayment, item.ExtraAmount);
                    item.PayoffDisplay = $"Paid off {DateTime.Now.AddMonths(m):MMM yyyy}";
                    item.MonthsDisplay = m < 12 ? $"{m}mo" : $"{m / 12}yr {m % 12}mo";
                    item.IsAccelerated = item.ExtraAmount > 0;
                }
                // Unlike ShowSavings, the scenario savings line does not require a positive extra.
                ScenarioPayoffDate = PayoffDate;
                ShowScenarioSavings = interestSaved > 0;
                ScenarioInterestSaved = interestSaved > 0 ? $"${interestSaved:N0} saved vs. minimums" : "";
            }

            // These run last. BuildChart repeats its own simulations with ExtraPayment instead of
            // reusing the results above.
            BuildPayoffOrder();
            BuildChart();
        }

        private static int CountMonthsSingle(
            decimal balance, decimal aprDecimal, decimal minPay, decimal extra)
        {
            // Follows the same monthly rule as one debt in SimulatePayoffScenario, without
            // tracking interest. A 1,000 balance at 0% with minimum 100 takes 10 months; adding
            // extra 100 makes it 5.
            var bal = balance;
            int months = 0;
            while (bal > 0.01m && months < 600)
            {
                months++;
                bal += bal * (aprDecimal / 12m);
                bal -= Math.Min(minPay + extra, bal);
            }
            return months;
        }

        private void BuildPayoffOrder()
        {
            // LINQ ordering is stable, so debts that tie keep their order in Debts.
            var ordered = Strategy == "Avalanche"
                ? Debts.OrderByDescending(d => d.Apr).ToList()
                : Debts.OrderBy(d => d.Balance).ToList();

            PayoffOrder.Clear();
            int rank = 1;
            // Each row adds the whole ExtraPayment to that debt's minimum, so every row shows the
            // same extra; the scenario amounts are not used here.
            decimal extra = ExtraPayment;
            foreach (var debt in ordered)
            {
                // Ranks start at 1. The first two rows get their own colours, and all later rows
                // share the third.
                int position = rank++;
                PayoffOrder.Add(new PayoffStepItem
                {
                    Rank         = position,
                    Name         = debt.Name,
                    Balance      = $"${debt.Balance:N2}",
                    Apr          = $"{debt.Apr:N2}%",
                    MinPayment   = $"${debt.MinPayment:N2}",
                    TotalPayment = $"${debt.MinPayment + extra:N2}",
                    Reason       = Strategy == "Avalanche" ? $"Highest APR ({debt.Apr:N2}%)" : $"Lowest balance (${debt.Balance:N0})",
                    RankColor    = position switch { 1 => "#C00000", 2 => "#ED7D31", _ => "#2E74B5" }
                });
            }
        }

        // ── Multi-colour line chart ───────────────────────────────
        // Colours assigned per debt (indexed by debt order in Debts collection)
        private static readonly string[] ChartPalette =
            { "#C0392B", "#B45309", "#1E6EC8", "#7030A0", "#0891B2", "#059669" };

        // SVG canvas coordinates — must match the SVG Width/Height in DebtPayoffView.axaml
        private const double PlotX = 84;
        /// <summary>
        /// The plot spans x 84 to 1312 and y 16 to 276. The literal 276 used throughout is PlotY +
        /// PlotH, the baseline where a zero balance is drawn.
        /// </summary>
        private const double PlotY = 16;
        private const double PlotW = 1228;   // 1312 - 84
        private const double PlotH = 260;    // 276 - 16

        private void BuildChart()
        {
            // Rebuilds the all-debts chart in order: a minimum-only month count, a thinned list of
            // snapshot months, two recorded runs (with ExtraPayment and with none), then grid,
            // guides, total lines, dots, per-debt lines and milestones, and finally the CC chart
            // over the same snapshot months.
            ChartLines.Clear();
            ChartYLabels.Clear();
            ChartXLabels.Clear();
            ChartMilestones.Clear();

            // With no debts, the paths are cleared and BuildCcChart is not reached.
            if (!Debts.Any())
            {
                ChartGridPath = "";
                ChartGuidePath = "";
                ChartAxisPath = "";
                return;
            }

            var debts = Debts.ToList();
            int n = debts.Count;
            var aprs = debts.Select(d => d.Apr / 100m).ToArray();
            var mins = debts.Select(d => d.MinPayment).ToArray();
            decimal totalStart = debts.Sum(d => d.Balance);
            // ExtraPayment, not the scenario total, drives the with-extra line even in scenario
            // mode.
            decimal extra = ExtraPayment;

            // ── Step 1: Find total number of months needed (quick CountMonths pass) ──
            int totalMonths = CountMonths(debts, aprs, mins, 0m);
            // Used only for the payoff guide line and the dot spacing.
            int payoffMonths   = SimulatePayoff(debts, extra, Strategy).months;

            // A minimum-only payoff of under two months draws no chart; the collections stay empty
            // from the clears above.
            if (totalMonths < 2)
            {
                ChartGridPath = "";
                ChartGuidePath = "";
                ChartAxisPath = "";
                return;
            }

            // ── Step 2: Build adaptive month axis ────────────────────────────────
            // Target ~150 snapshot points.  Snap each to real month numbers so that
            // milestones and the payoff guide line land exactly on a snapshot.
            int interval = Math.Max(1, totalMonths / 150);   // finer: ~150 snapshots max

            // 360 minimum-only months gives interval 2 and snapshots at 0, 2, …, 358, 360, which
            // is 181 steps; 100 months gives interval 1 and 101 steps. The last entry is always
            // totalMonths, and the loop stops below it, so no month repeats.
            var monthIdx = new List<int> { 0 };
            for (int m = interval; m < totalMonths; m += interval)
                monthIdx.Add(m);
            monthIdx.Add(totalMonths);

            int steps = monthIdx.Count;   // actual number of snapshots

            // ── Step 3: Re-simulate recording only at monthIdx points ───────────
            // O(N_months) simulation but only O(steps) storage.
            var (totWith, perWith, payoffMonth) =
                SimulateOnAxis(debts, aprs, mins, extra, monthIdx);

            // The zero-extra run supplies only the grey minimum-only total; its per-debt balances
            // and payoff months are discarded.
            var (totWithout, _, _) =
                SimulateOnAxis(debts, aprs, mins, 0m, monthIdx);

            // ── Y-scale ────────────────────────────────────────────────────────────
            decimal maxBal = totalStart * 1.05m;
            // CX spreads snapshot indexes evenly from x 84 to 1312, so spacing follows snapshot
            // count, not months. CY clamps the ratio to maxBal, which is the starting total plus
            // 5%, so the starting total lands near 276 - 0.952 × 260 ≈ 28.
            double CX(int s) => PlotX + (double)s / (steps - 1) * PlotW;
            double CY(decimal b) => (276.0 - Math.Max(0, Math.Min(1, (double)(b / maxBal))) * PlotH);

            // ── Gridlines + axes ──────────────────────────────────────────────────
            var gridSb = new System.Text.StringBuilder();
            var axisSb = new System.Text.StringBuilder();
            // Six ticks run from the starting total down to zero in fifths, and labels below 1,000
            // all read "$0". A 2,000 start gives ticks 2,000, 1,600, 1,200, 800, 400 and 0,
            // labelled $2k, $2k, $1k, $0, $0, $0.
            int ySteps = 5;
            for (int tick = 0; tick <= ySteps; tick++)
            {
                decimal bar  = totalStart * (ySteps - tick) / ySteps;
                double  sy   = CY(bar);
                gridSb.Append($"M {PlotX:F0},{sy:F1} L {PlotX + PlotW:F0},{sy:F1} ");
                axisSb.Append($"M {PlotX-5:F0},{sy:F1} L {PlotX:F0},{sy:F1} ");
                string label  = bar >= 1_000_000 ? $"${bar/1_000_000:N1}M"
                              : bar >= 1_000     ? $"${bar/1_000:N0}k"
                              : "$0";
                ChartYLabels.Add(new ChartYLabel { Text = label, CX = 4, CY = sy - 8 });
            }
            // Left and bottom axes. The bottom one sits at y 276, the same as CY(0).
            axisSb.Append($"M {PlotX:F0},{PlotY:F0} L {PlotX:F0},{276:F0} ");
            axisSb.Append($"M {PlotX:F0},{276:F0} L {PlotX+PlotW:F0},{276:F0} ");
            ChartGridPath = gridSb.ToString();
            ChartAxisPath = axisSb.ToString();

            // y=0 horizontal axis line
            double baselineY = CY(0);
            // CY(0) is 276, so this segment lies on the bottom axis. ChartAxisPath is reassigned
            // so that it includes it.
            axisSb.Append($"M {PlotX:F0},{baselineY:F1} L {PlotX+PlotW:F0},{baselineY:F1} ");
            ChartAxisPath = axisSb.ToString();

            // ── X-axis labels + in-chart month guidelines ────────────────────────
            var guideSb = new System.Text.StringBuilder();
            int startYear = DateTime.Now.Year;
            int endYear   = DateTime.Now.AddMonths(totalMonths).Year;
            var labeledYears = new HashSet<int> { startYear };

            // "Now" at x=0
            ChartXLabels.Add(new ChartXLabel { Text = "Now", CX = PlotX - 10, CY = 282, IsNow = true });
            guideSb.Append($"M {PlotX:F0},{PlotY:F0} L {PlotX:F0},{276:F0} ");

            // Every 5-year boundary that falls within the simulation window
            for (int yr = ((startYear / 5) + 1) * 5; yr <= endYear + 1; yr += 5)
            {
                // Guides fall on each multiple of five after the current year, at whole-year
                // offsets from now. Each line therefore sits in the current calendar month of that
                // year, not in January.
                int monthOffset = (yr - startYear) * 12;
                // Stops at the first boundary past the minimum-only horizon.
                if (monthOffset > totalMonths) break;

                // Snap rawMonth to nearest monthIdx point
                int idxPos = monthIdx.BinarySearch(monthOffset);
                // BinarySearch returns the index on an exact hit, and otherwise the complement of
                // the next larger entry. Subtracting one takes the snapshot at or before the
                // month, not the nearest: with interval 2, month 61 has insertion point 31 and
                // snaps to index 30, month 60.
                if (idxPos < 0) idxPos = Math.Max(0, ~idxPos - 1);
                idxPos = Math.Min(idxPos, steps - 1);

                double gx = CX(idxPos);
                guideSb.Append($"M {gx:F1},{PlotY:F0} L {gx:F1},{276:F0} ");
                ChartXLabels.Add(new ChartXLabel { Text = yr.ToString(), CX = gx - 14, CY = 282 });
            }

            // Highlight the vertical line at the payoff date (payoffMonths snapped to monthIdx)
            if (extra > 0)
            {
                // Drawn only when ExtraPayment is positive. A payoff month beyond the last
                // snapshot is clamped to the right edge.
                int payoffIdxPos = monthIdx.BinarySearch(payoffMonths);
                if (payoffIdxPos < 0) payoffIdxPos = Math.Max(0, ~payoffIdxPos - 1);
                double px = CX(Math.Min(payoffIdxPos, steps - 1));
                guideSb.Append($"M {px:F1},{PlotY:F0} L {px:F1},{276:F0} ");
            }

            ChartGuidePath = guideSb.ToString();

            // ── Draw total-balance lines ──────────────────────────────────────────
            var minSb   = new System.Text.StringBuilder();
            var withSb  = new System.Text.StringBuilder();
            var fillSb  = new System.Text.StringBuilder();

            // The grey line uses totWithout, the zero-extra run recorded on the same snapshot
            // months as the with-extra line.
            for (int s = 0; s < steps; s++)
            {
                double x  = CX(s);
                double yM = CY(totWithout[s]);
                minSb.Append(s == 0 ? $"M {x:F1},{yM:F1}" : $" L {x:F1},{yM:F1}");
            }
            ChartLines.Add(new ChartLine { PathData = minSb.ToString(), FillData = "", Color = "#94A3B8", StrokeWidth = 2, Label = "Min only", Opacity = 0.85 });

            for (int s = 0; s < steps; s++)
            {
                double x  = CX(s);
                double yW = CY(totWith[s]);
                withSb.Append(s == 0 ? $"M {x:F1},{yW:F1}"  : $" L {x:F1},{yW:F1}");
            }

            // Closed fill from-with to axis
            double xLast = CX(steps-1);
            double yAxis = CY(0);
            // The fill is the with-extra line closed down to the baseline at the right edge and
            // back to x 84. It is added with zero opacity and transparent colours.
            fillSb.Append(withSb.ToString());
            fillSb.Append($" L {xLast:F1},{yAxis:F0} L {PlotX:F0},{yAxis:F0} Z");
            ChartLines.Add(new ChartLine { PathData=fillSb.ToString(), FillData=fillSb.ToString(), Color="Transparent", FillColor="Transparent", StrokeWidth=0, Label="", Opacity=0 });
            ChartLines.Add(new ChartLine { PathData = withSb.ToString(), FillData = "", Color = "#1C3A5F", StrokeWidth = 3, Label = "Total (with extra)", Opacity = 1.0 });

            // ── Dot markers along the total line with extra ─────────────────────────
            {
                var dotSb = new System.Text.StringBuilder();
                // About one dot per two years of the with-extra payoff. For example, 201 steps
                // with payoffMonths 100 gives 100/24+1 = 5, so a dot every 40 snapshots. A larger
                // ring marks the last snapshot.
                int dotInterval = Math.Max(1, steps / (payoffMonths / 24 + 1));
                // Each dot is two half-circle arcs, left to right and back, because an SVG arc
                // that ends at its own start point draws nothing.
                for (int s = 0; s < steps; s += dotInterval)
                {
                    double dx = CX(s), dy = CY(totWith[s]);
                    // small circle
                    dotSb.Append($"M {dx-4:F1},{dy:F1} A 4,4 0 1 1 {dx+4:F1},{dy:F1} A 4,4 0 1 1 {dx-4:F1},{dy:F1} ");
                }
                double lx = CX(steps-1), ly = CY(totWith[steps-1]);
                dotSb.Append($"M {lx-5:F1},{ly:F1} A 5,5 0 1 1 {lx+5:F1},{ly:F1} A 5,5 0 1 1 {lx-5:F1},{ly:F1} ");
                // white-filled dark dots
                ChartLines.Add(new ChartLine { PathData=dotSb.ToString(), FillData="", Color="#1C3A5F", FillColor="White", StrokeWidth=1.5, Label="", Opacity=1 });
            }

            // ── Scenario mode: per-item lines ──────────────────────────────────────
            if (UseScenario)
            {
                // SimulateOnAxis ran with ExtraPayment, so scenario lines are computed here from
                // each item's balance, rate, minimum and ExtraAmount.
                foreach (var item in ScenarioItems)
                {
                    // The item's position matches its debt's index in Debts, and so the colour it
                    // was given in LoadAsync.
                    int idx = ScenarioItems.IndexOf(item);
                    var aprFraction = item.Apr / 100m;
                    var minPayment = item.MinPayment;
                    var extraPayment = item.ExtraAmount;
                    var itemSb = new System.Text.StringBuilder();
                    bool started = false;

                    for (int s = 0; s < steps; s++)
                    {
                        int targetMonth = monthIdx[s];
                        var targetBal = item.Balance;
                        // Each snapshot re-runs the debt from its starting balance up to that
                        // month, so the work grows with steps times months.
                        for (int i = 0; i < targetMonth; i++)
                        {
                            targetBal += targetBal * (aprFraction / 12m);
                            targetBal -= Math.Min(minPayment + extraPayment, targetBal);
                            if (targetBal < 0) targetBal = 0;
                        }
                        // A line ends at its last positive snapshot. The first point is always
                        // drawn, so a debt already at zero still gets a one-point path.
                        if (targetBal < 0.01m && started) break;
                        double x = CX(s), y = CY(targetBal);
                        itemSb.Append(!started ? $"M {x:F1},{y:F1}" : $" L {x:F1},{y:F1}");
                        started = true;
                    }
                    ChartLines.Add(new ChartLine
                        { PathData=itemSb.ToString(), FillData="", Color=ChartPalette[idx % ChartPalette.Length], StrokeWidth=2, Label=item.Name, Opacity=0.9 });
                }
            }
            else for (int d = 0; d < n; d++)
            {
                // perWith comes from the with-extra run, so these lines follow the current
                // Strategy and ExtraPayment, and they stop by the same rule as the scenario lines.
                var pts    = perWith[d];
                var itemSb = new System.Text.StringBuilder();
                bool started = false;
                for (int s = 0; s < steps && s < pts.Count; s++)
                {
                    var b = pts[s];
                    if (b < 0.01m && started) break;
                    double x = CX(s), y = CY(b);
                    itemSb.Append(!started ? $"M {x:F1},{y:F1}" : $" L {x:F1},{y:F1}");
                    started = true;
                }
                ChartLines.Add(new ChartLine
                {
                    PathData    = itemSb.ToString(), FillData = "",
                    Color       = ChartPalette[d % ChartPalette.Length],
                    StrokeWidth = 2, Label = debts[d].Name, Opacity = 0.9
                });
            }

            // ── Milestones ────────────────────────────────────────────────────────
            for (int d = 0; d < n; d++)
            {
                // Milestones come from the strategy run with ExtraPayment, even in scenario mode.
                // A 0 means the debt was not cleared within the minimum-only horizon, so it gets
                // no marker.
                int pm = payoffMonth[d];
                if (pm == 0) continue;
                // snap pm to nearest monthIdx point
                int snapPos = monthIdx.BinarySearch(pm);
                // Snaps down, the same way as the year guides.
                if (snapPos < 0) snapPos = Math.Max(0, ~snapPos - 1);
                snapPos = Math.Min(snapPos, steps - 1);
                double mx = CX(snapPos);
                // Markers sit on the baseline: with CY(0) at 276, Y is 268 and LabelY is 232. The
                // date text uses the unsnapped payoff month.
                double my = CY(0);
                ChartMilestones.Add(new ChartMilestone
                {
                    X = mx - 4, Y = my - 8,
                    LabelY = Math.Max(20, my - 44),
                    Label = debts[d].Name,
                    Date  = DateTime.Now.AddMonths(pm).ToString("MMM yyyy"),
                    Color = ChartPalette[d % ChartPalette.Length]
                });
            }

            // ── CC-only chart ─────────────────────────────────────────────────
            BuildCcChart(debts, aprs, mins, extra, monthIdx, steps, totWith, perWith, payoffMonth);
        }

        private void BuildCcChart(
            List<DebtRowItem> debts,
            decimal[] aprs, decimal[] mins, decimal extra,
            List<int> monthIdx, int steps,
            List<decimal> totWith, List<List<decimal>> perWith, int[] payoffMonth)
        {
            // The CC outputs are cleared first, so an early return leaves an empty chart. The
            // filter excludes only mortgages. Each entry keeps its index in debts, which selects
            // both its recorded balances in perWith and its palette colour, matching the all-debts
            // chart.
            CcLines.Clear(); CcYLabels.Clear(); CcXLabels.Clear();
            CcGridPath = ""; CcGuidePath = ""; CcAxisPath = "";

            // Filter CC-only debts (exclude mortgage)
            var ccIdx = Enumerable.Range(0, debts.Count)
                .Select(i => (rd: debts[i], orig: i))
                .Where(x => !x.rd.IsMortgage)
                .ToList();

            if (!ccIdx.Any()) return;

            // Scale to the starting total of the non-mortgage debts plus headroom
            decimal ccMax = 0;
            foreach (var x in ccIdx)
                ccMax += debts[x.orig].Balance;

            // Keeps the division in CY away from a zero scale.
            if (ccMax <= 0) return;

            // 15% headroom above the starting total, so the total line starts below the top. Tick
            // values divide the headroom back out, so the top label shows the starting total.
            ccMax = ccMax * 1.15m;

            // Uses the same x mapping as BuildChart, so snapshot s has the same x on both charts;
            // the y scale is the CC total plus 15%.
            double CX(int s)   => PlotX + (double)s / (steps - 1) * PlotW;
            double CY(decimal v) => 276.0 - Math.Max(0, Math.Min(1, (double)(v / ccMax))) * PlotH;

            // Y gridlines + labels + axis
            var gridSb = new System.Text.StringBuilder();
            var axisSb = new System.Text.StringBuilder();
            // Five ticks step down the starting CC total in quarters: 8,000 gives 8,000, 6,000,
            // 4,000, 2,000 and 0, labelled $8k, $6k, $4k, $2k, $0. There is no millions format, so
            // 2,500,000 reads $2,500k.
            int ySteps = 4;
            for (int t = 0; t <= ySteps; t++)
            {
                decimal bar = ccMax / 1.15m * (ySteps - t) / ySteps;
                double sy   = CY(bar);
                gridSb.Append($"M {PlotX:F0},{sy:F1} L {PlotX+PlotW:F0},{sy:F1} ");
                axisSb.Append($"M {PlotX-5:F0},{sy:F1} L {PlotX:F0},{sy:F1} ");
                string lbl = bar >= 1_000 ? $"${bar/1_000:N0}k" : "$0";
                CcYLabels.Add(new ChartYLabel { Text = lbl, CX = 4, CY = sy - 7 });
            }
            axisSb.Append($"M {PlotX:F0},{PlotY:F0} L {PlotX:F0},{276:F0} ");
            axisSb.Append($"M {PlotX:F0},{276:F0} L {PlotX+PlotW:F0},{276:F0} ");
            CcGridPath = gridSb.ToString();
            CcAxisPath = axisSb.ToString();

            // X guideline labels (Now + year boundaries)
            var guideSb = new System.Text.StringBuilder();
            int startYr  = DateTime.Now.Year;
            int endYr    = DateTime.Now.AddMonths(monthIdx.Last()).Year;
            CcXLabels.Add(new ChartXLabel { Text = "Now", CX = PlotX - 10, CY = 282, IsNow = true });
            guideSb.Append($"M {PlotX:F0},{PlotY:F0} L {PlotX:F0},{276:F0} ");
            // Unlike BuildChart, the bound is endYr itself and no payoff guide is drawn. The right
            // edge is the same minimum-only horizon, because monthIdx.Last() is totalMonths.
            for (int yr = ((startYr / 5) + 1) * 5; yr <= endYr; yr += 5)
            {
                int mOff = (yr - startYr) * 12;
                if (mOff > monthIdx.Last()) break;
                int pos  = monthIdx.BinarySearch(mOff);
                if (pos < 0) pos = Math.Max(0, ~pos - 1);
                pos      = Math.Min(pos, steps - 1);
                double gx = CX(pos);
                guideSb.Append($"M {gx:F1},{PlotY:F0} L {gx:F1},{276:F0} ");
                CcXLabels.Add(new ChartXLabel { Text = yr.ToString(), CX = gx - 14, CY = 282 });
            }
            CcGuidePath = guideSb.ToString();

            // CC total line (with extra) — sum of CC debts only
            var ccTotSb  = new System.Text.StringBuilder();
            var ccFillSb = new System.Text.StringBuilder();

            // Sums the recorded with-extra balances of the non-mortgage debts at one snapshot; the
            // count check gives 0 for a list shorter than steps.
            decimal CcTotAtStep(int s) =>
                Enumerable.Range(0, debts.Count).Where(d => !debts[d].IsMortgage)
                    .Sum(d => s < perWith[d].Count ? perWith[d][s] : 0m);

            for (int s = 0; s < steps; s++)
            {
                double x = CX(s), y = CY(CcTotAtStep(s));
                ccTotSb.Append(s == 0 ? $"M {x:F1},{y:F1}" : $" L {x:F1},{y:F1}");
                ccFillSb.Append(s == 0 ? $"M {x:F1},{y:F1}" : $" L {x:F1},{y:F1}");
            }
            // The baseline y is formatted once with F0 and reused for both closing points of the
            // fill.
            string ccAxisY = CY(0).ToString("F0");
            double ccLastX = CX(steps - 1);
            ccFillSb.Append($" L {ccLastX:F1},{ccAxisY} L {PlotX:F0},{ccAxisY} Z");

            CcLines.Add(new ChartLine { PathData=ccFillSb.ToString(), FillData=ccFillSb.ToString(), Color="Transparent", FillColor="Transparent", StrokeWidth=0, Label="", Opacity=0 });
            CcLines.Add(new ChartLine { PathData = ccTotSb.ToString(), FillData = "", Color = "#1C3A5F", StrokeWidth = 2.5, Label = "CC Total", Opacity = 1.0 });

            // Per-card lines
            foreach (var (rd, idx) in ccIdx)
            {
                // Each card line stops by the same rule as the per-debt lines in BuildChart.
                var pts = perWith[idx];
                var lineSb  = new System.Text.StringBuilder();
                bool started = false;
                for (int s = 0; s < steps && s < pts.Count; s++)
                {
                    if (pts[s] < 0.01m && started) break;
                    double x = CX(s), y = CY(pts[s]);
                    lineSb.Append(!started ? $"M {x:F1},{y:F1}" : $" L {x:F1},{y:F1}");
                    started = true;
                }
                CcLines.Add(new ChartLine { PathData = lineSb.ToString(), FillData = "", Color = ChartPalette[idx % ChartPalette.Length], StrokeWidth = 2, Label = rd.Name, Opacity = 0.9 });
            }
        }
    }
}
