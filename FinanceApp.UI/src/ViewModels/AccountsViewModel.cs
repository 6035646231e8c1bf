/*
 * Loads the active accounts through the shared database context, splits them into personal and
 * business rows, and totals positive balances as assets and negative ones as debt. The add and
 * edit commands build a dialog view model, show it through the ShowOverlay and HideOverlay
 * callbacks, and reload only when it closes with a saved account. Delete, clear, unlink and merge
 * change the tracked Account entities, save, then call LoadAsync so the lists and totals are
 * rebuilt. Merging takes two steps: StartMerge picks the source and fills the targets, then
 * ConfirmMergeAsync moves the transactions. AccountRowItem wraps one Account with display strings
 * for a list row.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinanceApp.Data;
using FinanceApp.Data.Models;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace FinanceApp.UI.ViewModels;

public partial class AccountsViewModel : ObservableObject
{
    private readonly AppDbContext _db;
    private readonly IServiceProvider _services;

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private Account _selectedAccount;
    [ObservableProperty] private bool _isDialogOpen;
    [ObservableProperty] private AccountDialogViewModel _dialogVm;

    // Totals
    [ObservableProperty] private string _totalAssetsDisplay = "$0.00";
    [ObservableProperty] private string _totalDebtDisplay = "$0.00";
    [ObservableProperty] private string _netWorthDisplay = "$0.00";

    // Grouped lists
    public ObservableCollection<AccountRowItem> PersonalAccounts { get; } = new();
    public ObservableCollection<AccountRowItem> BusinessAccounts { get; } = new();

    // Returns false to hide business accounts section when mode is Personal
    public bool ShowBusinessAccounts
    {
        get
        {
            // The settings are loaded each time this getter runs, so raising the change notice on
            // AppModeChanged is enough to re-evaluate it. A null mode counts as showing business
            // accounts.
            var mode = Services.UserSettingsService.Load().AppMode ?? "PersonalAndBusiness";
            return mode != "Personal";
        }
    }

    // Merge state
    [ObservableProperty] private AccountRowItem _mergeSource;
    [ObservableProperty] private Account _mergeTargetSelected;
    /// <summary>
    /// IsMergeMode is computed from MergeSource, so OnMergeSourceChanged raises its change notice
    /// by hand.
    /// </summary>
    public bool IsMergeMode => MergeSource != null;
    public ObservableCollection<Account> MergeTargets { get; } = new();

    partial void OnMergeSourceChanged(AccountRowItem value) =>
        OnPropertyChanged(nameof(IsMergeMode));

    // Overlay coordination (set from code-behind)
    public System.Action<object> ShowOverlay { get; set; }
    public System.Action HideOverlay { get; set; }

    public AccountsViewModel(AppDbContext db, IServiceProvider services)
    {
        _db = db;
        _services = services;
        // The load is started but not awaited, so the lists fill in after the constructor returns.
        LoadAsync();

        SettingsViewModel.AppModeChanged += () =>
            OnPropertyChanged(nameof(ShowBusinessAccounts));

        // The static flag lets code that runs before this view model exists ask for the add
        // dialog. It is reset first so only one instance acts on it, and the post at background
        // priority runs the command after construction finishes.
        if (PendingOpenAddDialog)
        {
            PendingOpenAddDialog = false;
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => AddAccountCommand.Execute(null),
                Avalonia.Threading.DispatcherPriority.Background);
        }
    }

    public static bool PendingOpenAddDialog { get; set; }

    [RelayCommand]
    public async Task LoadAsync()
    {
        IsLoading = true;
        // A sync or an import saves through a context of its own, so the rows tracked from the
        // last load are dropped; a query would hand them back unchanged.
        _db.ChangeTracker.Clear();
        var accounts = await _db.Accounts
            .Where(a => a.IsActive)
            .OrderBy(a => a.AccountType)
            .ThenBy(a => a.Name)
            .ToListAsync();

        PersonalAccounts.Clear();
        BusinessAccounts.Clear();

        decimal totalAssets = 0, totalDebt = 0;

        foreach (var a in accounts)
        {
            var row = new AccountRowItem(a);
            // Every owner type other than Business lands in the personal list.
            if (a.OwnerType == Data.Enums.OwnerType.Business)
                BusinessAccounts.Add(row);
            else
                PersonalAccounts.Add(row);

            // For example, balances of 500, -200 and 0 give assets of 500 and debt of 200, so net
            // worth shows "$300.00". A zero balance counts as an asset but adds nothing.
            if (a.Balance >= 0) totalAssets += a.Balance;
            else totalDebt += Math.Abs(a.Balance);
        }

        TotalAssetsDisplay = $"${totalAssets:N2}";
        TotalDebtDisplay = $"${totalDebt:N2}";
        var netWorth = totalAssets - totalDebt;
        // The sign goes before the dollar sign, so a net of -150 shows as "-$150.00".
        NetWorthDisplay = $"{(netWorth < 0 ? "-" : "")}${Math.Abs(netWorth):N2}";
        NetWorthViewModel.NotifyAssetsChanged();

        IsLoading = false;
    }

    [RelayCommand]
    private void AddAccount()
    {
        var vm = new AccountDialogViewModel(_db, null);
        // OnClose receives the saved account, or null when the dialog is cancelled. The list is
        // only reloaded in the first case.
        vm.OnClose = async (saved) =>
        {
            IsDialogOpen = false;
            DialogVm = null;
            HideOverlay?.Invoke();
            if (saved != null) await LoadAsync();
        };
        DialogVm = vm;
        IsDialogOpen = true;
        ShowOverlay?.Invoke(vm);
    }

    [RelayCommand]
    private void EditAccount(AccountRowItem row)
    {
        if (row == null) return;
        // The dialog gets the tracked Account instance held by the row, not a copy loaded again.
        var vm = new AccountDialogViewModel(_db, row.Account);
        vm.OnClose = async (saved) =>
        {
            IsDialogOpen = false;
            DialogVm = null;
            HideOverlay?.Invoke();
            if (saved != null) await LoadAsync();
        };
        DialogVm = vm;
        IsDialogOpen = true;
        ShowOverlay?.Invoke(vm);
    }

    [RelayCommand]
    private async Task DeleteAccountAsync(AccountRowItem row)
    {
        if (row == null) return;
        // This is a soft delete. The row stays in the table, LoadAsync filters it out by IsActive,
        // and its transactions are kept.
        row.Account.IsActive = false;
        await _db.SaveChangesAsync();
        await LoadAsync();
    }

    [RelayCommand]
    private async Task ClearTransactionsAsync(AccountRowItem row)
    {
        if (row == null) return;
        var txs = await _db.Transactions.Where(t => t.AccountId == row.Account.Id).ToListAsync();
        _db.Transactions.RemoveRange(txs);
        // The balance is zeroed in the same save that removes the transactions.
        row.Account.Balance = 0;
        await _db.SaveChangesAsync();
        await LoadAsync();
    }

    [RelayCommand]
    private async Task UnlinkFromSyncAsync(AccountRowItem row)
    {
        if (row == null) return;
        // An account without a sync link returns without saving anything.
        if (string.IsNullOrEmpty(row.Account.PlaidAccountId)) return;
        row.Account.PlaidAccountId = null;
        row.Account.LastSyncedAt = null;
        await _db.SaveChangesAsync();
        await LoadAsync();
    }

    // ── Merge mode ───────────────────────────────────────────────────────────

    [RelayCommand]
    private void StartMerge(AccountRowItem row)
    {
        if (row == null) return;
        MergeSource = row;
        MergeTargets.Clear();
        // The targets come from the rows already loaded, so they are active accounts only, and the
        // source itself is left out.
        foreach (var r in PersonalAccounts.Concat(BusinessAccounts).Where(r => r.Account.Id != row.Account.Id))
            MergeTargets.Add(r.Account);
        MergeTargetSelected = null;
    }

    [RelayCommand]
    private void CancelMerge()
    {
        MergeSource = null;
        MergeTargetSelected = null;
        MergeTargets.Clear();
    }

    [RelayCommand]
    private async Task ConfirmMergeAsync()
    {
        if (MergeSource == null || MergeTargetSelected == null) return;
        var src = MergeSource.Account;
        var tgt = MergeTargetSelected;
        // Choosing the source as its own target just leaves merge mode.
        if (src.Id == tgt.Id) { CancelMerge(); return; }

        // Re-assign all transactions from source to target
        var txs = await _db.Transactions.Where(t => t.AccountId == src.Id).ToListAsync();
        // The transactions are tracked entities, so the single SaveChangesAsync below writes their
        // new AccountId together with the account changes.
        foreach (var t in txs)
            t.AccountId = tgt.Id;

        // If source has a Plaid link but target doesn't, move the link
        if (!string.IsNullOrEmpty(src.PlaidAccountId) && string.IsNullOrEmpty(tgt.PlaidAccountId))
        {
            // The target takes the source's balance only when the link moves. Otherwise the
            // target's balance is left as it is, and the source balance is not added to it.
            tgt.PlaidAccountId = src.PlaidAccountId;
            tgt.LastSyncedAt = src.LastSyncedAt;
            tgt.Balance = src.Balance;
        }

        // Deactivate source
        src.IsActive = false;
        // The source's link is cleared so that two accounts do not hold the same sync id.
        src.PlaidAccountId = null;

        await _db.SaveChangesAsync();

        // Setting MergeSource to null turns IsMergeMode off through OnMergeSourceChanged.
        MergeSource = null;
        MergeTargetSelected = null;
        MergeTargets.Clear();
        await LoadAsync();
    }
}

public class AccountRowItem
{
    public Account Account { get; }

    public string Name => Account.Name;
    public string Institution => Account.InstitutionName ?? string.Empty;
    public string TypeLabel => FormatType(Account.AccountType);
    /// <summary>
    /// A null or empty value gives an empty string; "1234" shows as "••••1234".
    /// </summary>
    public string LastFour => Account.LastFourDigits is { Length: > 0 } lf ? $"••••{lf}" : string.Empty;

    public string BalanceDisplay => $"{(Account.Balance >= 0 ? "" : "-")}${Math.Abs(Account.Balance):N2}";
    public string BalanceColor => Account.Balance >= 0 ? "#1A7A3C" : "#C0392B"; // green / red

    public string OwnerBadge => Account.OwnerType == Data.Enums.OwnerType.Business ? "Business" : "Personal";
    public string OwnerBadgeBg => Account.OwnerType == Data.Enums.OwnerType.Business ? "#EFF6FF" : "#F0FDF4";
    public string OwnerBadgeFg => Account.OwnerType == Data.Enums.OwnerType.Business ? "#1D4ED8" : "#15803D";

    public bool IsDebt => Account.Balance < 0;
    public bool IsSynced => !string.IsNullOrEmpty(Account.PlaidAccountId);

    // Debt details (shown only for debt accounts with data)
    public string InterestDisplay => Account.InterestRate is decimal r ? $"{r * 100:F2}% APR" : string.Empty;
    public string MinPayDisplay   => Account.MinimumPayment is decimal p ? $"Min: ${p:N2}/mo" : string.Empty;
    /// <summary>
    /// The debt details need both a negative balance and an interest rate. A minimum payment alone
    /// does not show them.
    /// </summary>
    public bool   ShowDebtDetails => IsDebt && Account.InterestRate.HasValue;

    public AccountRowItem(Account account) => Account = account;

    /// <summary>
    /// A space goes before each uppercase letter except the first, so "CreditCard" becomes "Credit
    /// Card".
    /// </summary>
    private static string FormatType(Data.Enums.AccountType t) =>
        string.Concat(t.ToString().Select((c, i) => i > 0 && char.IsUpper(c) ? " " + c : c.ToString()));
}
