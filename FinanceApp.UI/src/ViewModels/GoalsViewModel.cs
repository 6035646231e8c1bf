/*
 * Drives the goals page by loading goals through GoalsService, working out each goal's progress,
 * and turning the results into cards, totals and a shared-account notice that the view binds to.
 * LoadAsync is the hub: it seeds defaults, rebuilds the account dropdown and then recomputes
 * everything from one goal list, which it also keeps in _allGoalsCache. The add and edit commands
 * build a fresh GoalDialogVm and then set the selected account and type. Those selections fire the
 * partial change hooks, which copy the choice into the dialog and recompute its allocation hints
 * from the cache. SaveGoalAsync validates the dialog text, writes through the service and reloads
 * the whole page, so splits and totals are always recomputed from the database.
 */
using System.Collections.ObjectModel;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinanceApp.Data;
using FinanceApp.Data.Enums;
using FinanceApp.Data.Models;
using FinanceApp.Services;
using Microsoft.EntityFrameworkCore;

namespace FinanceApp.UI.ViewModels;

public partial class GoalsViewModel : ObservableObject
{
    private readonly GoalsService _goals;
    private readonly IDbContextFactory<AppDbContext> _dbFactory;

    // Cached at LoadAsync time so dialog-side display/validation helpers
    // (which run synchronously on the UI thread) can reason about other
    // goals attached to the same account without an async DB round trip.
    private List<Goal> _allGoalsCache = new();

    /// <summary>
    /// Starts true because the constructor starts LoadAsync straight away, and the finally block in
    /// LoadAsync is what clears it.
    /// </summary>
    [ObservableProperty] private bool _isLoading = true;
    [ObservableProperty] private bool _hasGoals;

    // Pre-formatted aggregate strings the view can bind directly.
    [ObservableProperty] private string _totalTargetDisp = "$0";
    [ObservableProperty] private string _totalProgressDisp = "$0";
    [ObservableProperty] private string _overallPctDisp = "0%";
    [ObservableProperty] private double _overallPctValue = 0;
    [ObservableProperty] private string _activeCountLbl = "0 goals";
    [ObservableProperty] private string _completedCountLbl = "0 completed";

    /// <summary>
    /// Plain-English notice when two or more goals share a linked account
    /// and their allocations conflict or are incomplete. Empty string hides
    /// the notice in the view.
    /// </summary>
    [ObservableProperty] private string _sharedAccountWarning = string.Empty;

    /// <summary>Pre-computed bool for the view: show the warning Border when true.</summary>
    public bool HasSharedAccountWarning => !string.IsNullOrEmpty(SharedAccountWarning);

    public ObservableCollection<GoalCardVm> Cards { get; } = new();
    public ObservableCollection<GoalAccountOption> AccountOptions { get; } = new();

    /// <summary>
    /// Starts as an empty dialog so bindings and the selection hooks have an object to read before
    /// any add or edit.
    /// </summary>
    [ObservableProperty] private GoalDialogVm? _dialog = new();
    [ObservableProperty] private string _dialogError = "";
    [ObservableProperty] private bool _showDialog;

    /// <summary>
    /// Currently linked account for the dialog. An option with a null Id
    /// means "not linked".
    /// </summary>
    [ObservableProperty] private GoalAccountOption? _selectedLinkedAccount;

    /// <summary>Bound to the goal type ComboBox.</summary>
    [ObservableProperty] private GoalTypeOption? _selectedGoalType;

    /// <summary>
    /// Recompute the dialog's allocation-context fields (account balance,
    /// allocated-by-others, hint text, max-allocation) from the selected
    /// linked account and the in-memory goals cache. Never reads from the
    /// DB, so safe to call on the UI thread for every ComboBox change.
    ///
    /// AllocationMax is the account balance minus what other non-debt goals
    /// on the same account have already allocated (never below zero).
    /// </summary>
    private void RefreshDialogAllocationContext()
    {
        if (Dialog == null) return;
        var acct = SelectedLinkedAccount;
        // A missing selection and the "(not linked)" placeholder are both treated as unlinked, so
        // every allocation figure is cleared.
        if (acct?.Id is null)
        {
            Dialog.AccountBalance = 0;
            Dialog.AllocatedByOthers = 0;
            Dialog.AllocationMax = 0;
            Dialog.AllocationHintText = "";
            return;
        }

        var balance = acct.Balance;
        // Debt-payoff goals are left out so the cap matches the rule used by ResolveAllProgress.
        // Excluding Dialog.Id keeps the goal being edited from counting against itself.
        var allocatedByOthers = _allGoalsCache
            .Where(g => g.Id != Dialog.Id && g.LinkedAccountId == acct.Id && g.GoalType != GoalType.DebtPayoff)
            .Where(g => g.AllocatedAmount.HasValue)
            .Sum(g => g.AllocatedAmount!.Value);
        var otherSharedCount = _allGoalsCache
            .Count(g => g.Id != Dialog.Id && g.LinkedAccountId == acct.Id && g.GoalType != GoalType.DebtPayoff);

        Dialog.AccountBalance = balance;
        Dialog.AllocatedByOthers = allocatedByOthers;
        // Example: a balance of 1000 with others allocating 300 and 200 gives a cap of 500. If
        // others had allocated 1200, the cap is clamped to 0.
        Dialog.AllocationMax = (double)Math.Max(0m, balance - allocatedByOthers);

        // With no other goals on the account, no split applies, so the hint only offers the full
        // balance or an explicit amount.
        if (otherSharedCount == 0)
        {
            Dialog.AllocationHintText =
                $"Account balance: ${balance:N0}. " +
                $"Leave blank to use the full balance, or set an explicit allocation.";
        }
        else
        {
            // Example: balance 1000, others 700 across 2 goals gives "…$700 allocated by 2 other
            // goals · $300 available for this goal".
            var avail = Math.Max(0m, balance - allocatedByOthers);
            Dialog.AllocationHintText =
                $"Account balance: ${balance:N0} · " +
                $"${allocatedByOthers:N0} allocated by {otherSharedCount} other goal{(otherSharedCount == 1 ? "" : "s")} · " +
                $"${avail:N0} available for this goal";
        }
    }

    /// <summary>
    /// The first entry is used as the fallback type when an edited goal's type matches none of
    /// these options.
    /// </summary>
    public ObservableCollection<GoalTypeOption> GoalTypeOptions { get; } = new()
    {
        new GoalTypeOption(GoalType.Savings, "Savings goal"),
        new GoalTypeOption(GoalType.EmergencyFund, "Emergency fund"),
        new GoalTypeOption(GoalType.DebtPayoff, "Debt payoff"),
        new GoalTypeOption(GoalType.Vacation, "Vacation"),
        new GoalTypeOption(GoalType.Loan, "Loan"),
        new GoalTypeOption(GoalType.Custom, "Custom"),
    };

    /// <summary>
    /// New goals default to the first colour in this list.
    /// </summary>
    public List<string> ColorPalette { get; } = new[]
    {
        "#1E6EC8", "#1A7A3C", "#C0392B", "#E89F4A",
        "#9985B8", "#D87A9C", "#58A17C", "#B56576",
    }.ToList();

    public GoalsViewModel(GoalsService goals, IDbContextFactory<AppDbContext> dbFactory)
    {
        _goals = goals;
        _dbFactory = dbFactory;
        // The load is not awaited, so the page shows while IsLoading is true. LoadAsync catches
        // its own failures and reports them through DialogError.
        _ = LoadAsync();
    }

    /// <summary>
    /// Re-creates the account dropdown options from the active accounts,
    /// ordered by name, with a leading "(not linked)" entry.
    /// </summary>
    private async Task RefreshAccountOptionsAsync()
    {
        try
        {
            // Each refresh uses its own short-lived context from the factory, which is disposed
            // when the method ends.
            using var db = await _dbFactory.CreateDbContextAsync();
            var accounts = await db.Accounts
                .Where(a => a.IsActive)
                .OrderBy(a => a.Name)
                .Select(a => new { a.Id, a.Name, a.Balance })
                .ToListAsync();

            AccountOptions.Clear();
            // The placeholder goes first so that index 0, which AddGoal picks through
            // FirstOrDefault, always means not linked. It carries a zero balance.
            AccountOptions.Add(new GoalAccountOption(null, "(not linked)", 0));
            foreach (var a in accounts)
                AccountOptions.Add(new GoalAccountOption(a.Id, a.Name, a.Balance));
        }
        catch (Exception ex)
        {
            DialogError = $"Account list refresh failed: {DescribeException(ex)}";
            // Keep the "(not linked)" placeholder so the dropdown stays usable.
            AccountOptions.Clear();
            AccountOptions.Add(new GoalAccountOption(null, "(not linked)", 0));
        }
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsLoading = true;
        DialogError = "";
        try
        {
            // A seeding failure is recorded but does not stop loading, so existing goals still
            // appear.
            try { await _goals.SeedDefaultsIfEmptyAsync(); }
            catch (Exception seedEx)
            {
                DialogError = $"Goals seeding failed: {DescribeException(seedEx)}";
            }

            // Pull accounts for the dropdown regardless of the seed outcome
            // so the account list is populated even if loading goals fails.
            await RefreshAccountOptionsAsync();

            try
            {
                var all = await _goals.GetAllAsync();
                // The cache is replaced only after a successful fetch. If the fetch fails, dialog
                // hints keep using the previous list.
                _allGoalsCache = all;
                var progress = ResolveAllProgress(all);
                SharedAccountWarning = BuildSharedAccountWarning(all);

                Cards.Clear();
                decimal totalTarget = 0,
                        totalProgress = 0;
                int completed = 0;
                foreach (var g in all)
                {
                    // Goals missing from the progress map get 0. The full list is passed along so
                    // each card can see the other goals.
                    var card = GoalCardVm.FromGoal(g, progress.TryGetValue(g.Id, out var p) ? p : 0m, all);
                    Cards.Add(card);
                    // Totals add up the card's amounts rather than the raw Goal fields, so the
                    // header agrees with what the cards show.
                    totalTarget += card.TargetAmount;
                    totalProgress += card.CurrentAmount;
                    if (card.IsComplete)
                        completed++;
                }
                HasGoals = Cards.Count > 0;

                // Format aggregates here so the view binds plain strings only.
                TotalTargetDisp = $"${totalTarget:N0}";
                TotalProgressDisp = $"${totalProgress:N0}";
                // Example: target 2000 and progress 500 give 25. Progress above the target is
                // capped at 100, and a zero target gives 0 rather than dividing by zero.
                OverallPctValue = totalTarget <= 0
                    ? 0
                    : Math.Min(100, (double)(totalProgress / totalTarget) * 100);
                OverallPctDisp = $"{OverallPctValue:F0}%";

                var activeCount = Cards.Count - completed;
                // Active means every card not reported complete. Example: 5 cards with 2 complete
                // gives "3 active" and "2 completed".
                ActiveCountLbl = activeCount == 1 ? "1 active" : $"{activeCount} active";
                CompletedCountLbl = completed == 1 ? "1 completed" : $"{completed} completed";
            }
            catch (Exception ex)
            {
                var msg = $"Loading goals failed: {DescribeException(ex)}";
                // A load error is appended to any seeding error instead of replacing it, so both
                // messages stay visible.
                DialogError = string.IsNullOrEmpty(DialogError) ? msg : DialogError + "\n" + msg;
            }
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task AddGoal()
    {
        // The account list is fetched on demand only when it is completely empty. After a failed
        // refresh it still holds the placeholder, so it is not fetched again here.
        if (AccountOptions.Count == 0)
            await RefreshAccountOptionsAsync();

        Dialog = new GoalDialogVm
        {
            IsEdit = false,
            Name = "",
            TargetAmountText = "0",
            CurrentAmountText = "0",
            Color = ColorPalette[0],
            GoalType = GoalType.Savings,
        };
        DialogError = "";
        // This selection runs OnSelectedLinkedAccountChanged only if the value actually changes.
        // The explicit refresh below makes sure the context is rebuilt even when the selection was
        // already the placeholder.
        SelectedLinkedAccount = AccountOptions.FirstOrDefault();
        SelectedGoalType = GoalTypeOptions.First(o => o.Type == GoalType.Savings);
        RefreshDialogAllocationContext();
        ShowDialog = true;
        ShowOverlay?.Invoke(this);
    }

    [RelayCommand]
    private async Task EditGoalAsync(GoalCardVm card)
    {
        if (AccountOptions.Count == 0)
            await RefreshAccountOptionsAsync();

        var g = await _goals.GetByIdAsync(card.Id);
        if (g == null) return;

        // The dialog must be replaced before the selections are set, so the change hooks write
        // into this new dialog and not the old one.
        Dialog = new GoalDialogVm
        {
            IsEdit = true,
            Id = g.Id,
            Name = g.Name,
            TargetAmountText = g.TargetAmount.ToString("F2"),
            CurrentAmountText = g.CurrentAmount.ToString("F2"),
            AllocatedAmountText = g.AllocatedAmount?.ToString("F2") ?? "",
            AllocatedAmountValue = g.AllocatedAmount is not null ? (double)g.AllocatedAmount.Value : 0d,
            TargetDateText = g.TargetDate?.ToString("d") ?? "",
            LinkedAccountId = g.LinkedAccountId,
            Color = g.Color,
            Notes = g.Notes ?? "",
            GoalType = g.GoalType,
        };
        DialogError = "";

        // The options list holds only active accounts. A goal linked to an account not in the list
        // therefore falls back to the placeholder, and the hook then records no linked account on
        // the dialog.
        SelectedLinkedAccount = AccountOptions.FirstOrDefault(o => o.Id == g.LinkedAccountId)
            ?? AccountOptions.FirstOrDefault();
        SelectedGoalType = GoalTypeOptions.FirstOrDefault(o => o.Type == g.GoalType)
            ?? GoalTypeOptions.First();

        RefreshDialogAllocationContext();
        ShowDialog = true;
        ShowOverlay?.Invoke(this);
    }

    [RelayCommand]
    private async Task DeleteGoalAsync(GoalCardVm card)
    {
        // The list is fully reloaded after deleting, because removing one goal can change the even
        // split for other goals on the same account.
        await _goals.DeleteAsync(card.Id);
        await LoadAsync();
    }

    [RelayCommand]
    private async Task SaveGoalAsync()
    {
        DialogError = "";

        // When the database is flagged as corrupted, no validation or write is attempted, and the
        // recovery message is shown instead.
        if (DatabaseHealthService.IsCorrupted)
        {
            DialogError = DatabaseHealthService.RecoveryMessage;
            return;
        }

        if (string.IsNullOrWhiteSpace(Dialog.Name))
        {
            DialogError = "Name is required.";
            return;
        }
        // Parsing follows the current culture. Zero or text that cannot be parsed is rejected,
        // while a current amount of zero is allowed below.
        if (!decimal.TryParse(Dialog.TargetAmountText, out var target) || target <= 0)
        {
            DialogError = "Target amount must be greater than zero.";
            return;
        }
        if (!decimal.TryParse(Dialog.CurrentAmountText, out var current) || current < 0)
        {
            DialogError = "Current amount must be zero or more.";
            return;
        }

        DateTime? targetDate = null;
        // A blank date is valid and saves as no target date.
        if (!string.IsNullOrWhiteSpace(Dialog.TargetDateText))
        {
            if (!DateTime.TryParse(Dialog.TargetDateText, out var parsed))
            {
                DialogError = "Target date must be a valid date.";
                return;
            }
            targetDate = parsed;
        }

        decimal? allocated = null;
        // A blank allocation means none is set, which puts the goal into the even split of its
        // account's leftover.
        if (!string.IsNullOrWhiteSpace(Dialog.AllocatedAmountText))
        {
            if (!decimal.TryParse(Dialog.AllocatedAmountText, out var a) || a < 0)
            {
                DialogError = "Allocated amount must be zero or more (or empty).";
                return;
            }
            allocated = a;
        }

        try
        {
            // On edit, the stored entity is loaded again so fields the dialog does not hold are
            // kept. It falls back to a new Goal if the stored one is gone.
            var g = Dialog.IsEdit
                ? await _goals.GetByIdAsync(Dialog.Id) ?? new Goal()
                : new Goal();

            g.Name = Dialog.Name.Trim();
            g.GoalType = Dialog.GoalType;
            g.TargetAmount = target;
            g.CurrentAmount = current;
            g.TargetDate = targetDate;
            g.LinkedAccountId = Dialog.LinkedAccountId;
            // Any allocation typed for an unlinked goal is dropped, since an allocation only has
            // meaning against an account balance.
            g.AllocatedAmount = Dialog.LinkedAccountId is null ? null : allocated;
            g.Color = Dialog.Color;
            g.Notes = string.IsNullOrWhiteSpace(Dialog.Notes) ? null : Dialog.Notes;

            if (Dialog.IsEdit)
                await _goals.UpdateAsync(g);
            else
                await _goals.AddAsync(g);

            // The dialog closes before the reload, so a slow reload does not keep it on screen.
            ShowDialog = false;
            HideOverlay?.Invoke();
            await LoadAsync();
        }
        catch (Exception ex)
        {
            // Corruption errors set the page-wide flag, so later saves stop at the guard at the
            // top of this method.
            if (DatabaseHealthService.IsCorruptionException(ex))
            {
                DatabaseHealthService.MarkCorrupted(DescribeException(ex));
                DialogError = DatabaseHealthService.RecoveryMessage;
                return;
            }
            DialogError = $"Save failed: {DescribeException(ex)}";
        }
    }

    private static Dictionary<int, decimal> ResolveAllProgress(IEnumerable<Goal> goals)
    {
        var result = new Dictionary<int, decimal>();

        // Debt-payoff goals are excluded from the shared-account split.
        var all = goals.ToList();

        // A goal counts toward a shared group only if its account navigation is loaded, because
        // the group's balance is read from it. Groups need at least two members, and single-goal
        // groups fall through to the service path below.
        var sharedByAccount = all
            .Where(g => g.LinkedAccountId != null && g.LinkedAccount != null &&
                        g.GoalType != GoalType.DebtPayoff)
            .GroupBy(g => g.LinkedAccountId!.Value)
            .Where(grp => grp.Count() > 1)
            .ToList();

        var sharedGoalIds = new HashSet<int>(sharedByAccount.SelectMany(grp => grp.Select(g => g.Id)));

        foreach (var grp in sharedByAccount)
        {
            var members = grp.ToList();
            // All members share the same account, so the first member's balance stands for the
            // whole group.
            var balance = members[0].LinkedAccount!.Balance;
            var allocated = members.Where(g => g.AllocatedAmount != null).ToList();
            var unallocated = members.Where(g => g.AllocatedAmount == null).ToList();
            var allocatedTotal = allocated.Sum(g => g.AllocatedAmount!.Value);

            // Explicit allocations are used as-is, even when together they exceed the balance.
            foreach (var g in allocated)
                result[g.Id] = g.AllocatedAmount!.Value;

            // Leftover (zero for over-allocated accounts) is split evenly
            // across goals with no explicit allocation.
            var leftover = Math.Max(0, balance - allocatedTotal);
            // Example: balance 1000, goal A allocated 300, goals B and C blank gives A 300, B 350
            // and C 350. If A were allocated 1200, B and C would each get 0.
            var perShare = unallocated.Count == 0
                ? 0m
                : (leftover / unallocated.Count);

            foreach (var g in unallocated)
                result[g.Id] = perShare;
        }

        // Solo-attached and unlinked goals: delegate to the service.
        foreach (var g in all)
        {
            // Shared goals were already resolved above and must not be overwritten by the
            // single-goal calculation.
            if (sharedGoalIds.Contains(g.Id)) continue;
            result[g.Id] = GoalsService.ResolveCurrentAmount(g);
        }

        return result;
    }

    private static string BuildSharedAccountWarning(IEnumerable<Goal> goals)
    {
        // Debt-payoff goals are excluded from the shared-account rule,
        // matching ResolveAllProgress.
        var sharedGroups = goals
            .Where(g => g.LinkedAccountId != null && g.LinkedAccount != null &&
                        g.GoalType != GoalType.DebtPayoff)
            .GroupBy(g => g.LinkedAccountId!.Value)
            .Where(grp => grp.Count() > 1)
            .ToList();

        // An empty string hides the notice through HasSharedAccountWarning.
        if (sharedGroups.Count == 0)
            return "";

        var warnings = new List<string>();
        foreach (var grp in sharedGroups)
        {
            var members = grp.ToList();
            var account = members[0].LinkedAccount!;
            var balance = account.Balance;

            var allocatedSum = members.Where(g => g.AllocatedAmount != null).Sum(g => g.AllocatedAmount!.Value);
            var hasUnallocated = members.Any(g => g.AllocatedAmount == null);

            // Over-allocation takes priority over the unallocated case. A group whose allocations
            // are all explicit and within the balance produces no warning.
            if (allocatedSum > balance)
            {
                warnings.Add(
                    $"{account.Name}: allocations total ${allocatedSum:N0} but the " +
                    $"balance is only ${balance:N0}. Reduce one of the goal allocations.");
            }
            else if (hasUnallocated)
            {
                warnings.Add(
                    $"{account.Name} is shared by {members.Count} goals. " +
                    $"Set an explicit allocation on each (Edit goal → 'Allocated to this goal') " +
                    $"or the leftover ${Math.Max(0, balance - allocatedSum):N0} will be split evenly.");
            }
        }

        // Each shared account gets its own line of the notice.
        return string.Join("\n", warnings);
    }

    // Raised to show and hide the page's dialog overlay.
    public Action<object>? ShowOverlay { get; set; }
    /// <summary>
    /// Both overlay callbacks are optional, so the commands work without an attached view and only
    /// skip the overlay.
    /// </summary>
    public Action? HideOverlay { get; set; }

    /// <summary>
    /// Walks the EF inner-exception chain so SQLite's underlying message
    /// (e.g. "disk I/O error", "malformed", "database is locked") is
    /// surfaced on the page in addition to EF's outer summary.
    /// </summary>
    private static string DescribeException(Exception ex)
    {
        // Example: an outer message "A" with inner "B" and innermost "C" gives "A → B → C".
        var sb = new StringBuilder();
        sb.Append(ex.Message);
        var inner = ex.InnerException;
        while (inner != null)
        {
            sb.Append(" → ").Append(inner.Message);
            inner = inner.InnerException;
        }
        return sb.ToString();
    }

    [RelayCommand]
    private void CancelDialog()
    {
        // Cancelling only hides the dialog. The dialog's edits are thrown away when the next add
        // or edit replaces it.
        ShowDialog = false;
        HideOverlay?.Invoke();
    }

    [RelayCommand]
    private void SelectColor(string color)
    {
        // The colour is changed on the existing dialog object, so Dialog is re-announced to
        // refresh bindings that read through it.
        Dialog.Color = color;
        OnPropertyChanged(nameof(Dialog));
    }

    /// <summary>
    /// HasSharedAccountWarning is computed rather than stored, so it needs its own notification
    /// whenever the warning text changes.
    /// </summary>
    partial void OnSharedAccountWarningChanged(string value) =>
        OnPropertyChanged(nameof(HasSharedAccountWarning));

    /// <summary>
    /// Reset the dialog's allocation context when the user switches accounts
    /// in the dialog's ComboBox, so the allocation cap, hint text and account
    /// balance reflect the new account.
    /// </summary>
    partial void OnSelectedLinkedAccountChanged(GoalAccountOption? value)
    {
        if (Dialog is null) return;
        // This keeps the dialog's account id, which SaveGoalAsync reads, in step with the
        // ComboBox. The placeholder's null Id unlinks the goal.
        Dialog.LinkedAccountId = value?.Id;
        RefreshDialogAllocationContext();
    }

    partial void OnSelectedGoalTypeChanged(GoalTypeOption? value)
    {
        // A null selection, such as a cleared ComboBox, leaves the dialog's current type
        // unchanged.
        if (Dialog is not null && value != null)
            Dialog.GoalType = value.Type;
    }
}
