using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using FinanceApp.Data;
using FinanceApp.Data.Models;
using FinanceApp.Services;

namespace FinanceApp.UI.ViewModels;

/// <summary>
/// Bank connections page: connect SimpleFIN with a setup token, sync or remove each connection,
/// sync everything at once, and import a downloaded statement into a chosen account.
/// </summary>
public partial class BankConnectionsViewModel : ObservableObject, IDisposable
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly PlaidService _plaid;
    private readonly SimpleFINService _simpleFin;
    private readonly BackgroundSyncService _sync;
    private readonly OFXImportService _importer;

    /// <summary>Raised by "Go to Accounts"; the main window switches to the Accounts page.</summary>
    public static event Action? NavigateToAccountsRequested;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SyncButtonLabel))]
    private bool _isSyncing;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusShowSuccess))]
    [NotifyPropertyChangedFor(nameof(StatusShowError))]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusShowSuccess))]
    [NotifyPropertyChangedFor(nameof(StatusShowError))]
    private bool _statusIsError;

    [ObservableProperty] private string _simpleFinSetupToken = string.Empty;
    [ObservableProperty] private bool   _isClaimingSimpleFin;
    [ObservableProperty] private int    _selectedAccountIndex;

    /// <summary>Set by the view: opens a file picker with the given patterns, null when cancelled.</summary>
    public Func<string[], Task<string?>>? PickFileAsync { get; set; }

    public ObservableCollection<BankConnection>    Connections    { get; } = new();
    public ObservableCollection<ImportAccountItem> ImportAccounts { get; } = new();

    public bool   IsPlaidConfigured  => _plaid.IsConfigured;
    public bool   HasImportAccounts  => ImportAccounts.Count > 0;
    public string SyncButtonLabel    => IsSyncing ? "Syncing…" : "Sync all now";
    public bool   StatusShowSuccess  => !string.IsNullOrEmpty(StatusMessage) && !StatusIsError;
    public bool   StatusShowError    => !string.IsNullOrEmpty(StatusMessage) && StatusIsError;

    public BankConnectionsViewModel(
        IDbContextFactory<AppDbContext> dbFactory,
        PlaidService plaid,
        SimpleFINService simpleFin,
        BackgroundSyncService sync,
        OFXImportService importer)
    {
        _dbFactory = dbFactory;
        _plaid     = plaid;
        _simpleFin = simpleFin;
        _sync      = sync;
        _importer  = importer;
        // Results of the scheduled background sync show here too; Dispose unsubscribes.
        BackgroundSyncService.SyncCompleted += OnSyncCompleted;
        _ = LoadAsync();
    }

    public async Task LoadAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var connections = await db.BankConnections
            .Where(c => c.IsActive)
            .OrderBy(c => c.ConnectedAt)
            .ToListAsync();
        var accounts = await db.Accounts
            .Where(a => a.IsActive)
            .OrderBy(a => a.Name)
            .ToListAsync();

        Connections.Clear();
        foreach (var c in connections) Connections.Add(c);

        // Clearing the list drops the box's selection to -1; the account shown before is shown
        // again after the refill (the first one when it is gone).
        var shownId = ImportAccounts.ElementAtOrDefault(SelectedAccountIndex)?.Id;
        ImportAccounts.Clear();
        foreach (var a in accounts) ImportAccounts.Add(new ImportAccountItem(a.Id, a.Name, a.InstitutionName));
        OnPropertyChanged(nameof(HasImportAccounts));
        SelectedAccountIndex = Math.Max(0, accounts.FindIndex(a => a.Id == shownId));
        NetWorthViewModel.NotifyAssetsChanged();
    }

    // ── Sync ──────────────────────────────────────────────────

    /// <summary>Runs the same pass as the scheduled sync: spending alerts, Plaid, every SimpleFIN connection.</summary>
    [RelayCommand]
    private async Task SyncAllAsync()
    {
        if (IsSyncing) return;
        IsSyncing = true;
        SetStatus("Syncing…", false);
        try
        {
            // The result arrives through SyncCompleted (OnSyncCompleted).
            await _sync.RunSyncAsync();
        }
        finally { IsSyncing = false; }
        await LoadAsync();
    }

    [RelayCommand]
    private async Task SyncNowAsync(BankConnection? connection)
    {
        if (connection is null || IsSyncing) return;
        IsSyncing = true;
        SetStatus($"Syncing {connection.InstitutionName}…", false);
        try
        {
            if (connection.IsSimpleFin)
            {
                var r = await _simpleFin.SyncConnectionAsync(connection.Id);
                SetStatus(r.Summary, !r.IsSuccess);
            }
            else
            {
                // PlaidService syncs its connections together.
                ShowSyncResult(await _plaid.SyncAllAsync());
            }
        }
        finally { IsSyncing = false; }
        await LoadAsync();
    }

    private void OnSyncCompleted(SyncResult result)
    {
        if (Dispatcher.UIThread.CheckAccess()) ShowSyncResult(result);
        else Dispatcher.UIThread.Post(() => ShowSyncResult(result));
    }

    private void ShowSyncResult(SyncResult r) =>
        SetStatus(r.IsSuccess ? r.Summary : string.Join(" ", r.Errors.Prepend(r.Error ?? "").Where(e => e != "")), !r.IsSuccess);

    // ── SimpleFIN ─────────────────────────────────────────────

    /// <summary>Claims the setup token; the claim's first sync brings the transactions in at once.</summary>
    [RelayCommand]
    private async Task ConnectSimpleFinAsync()
    {
        if (string.IsNullOrWhiteSpace(SimpleFinSetupToken))
        {
            SetStatus("Paste a SimpleFIN setup token first.", true);
            return;
        }
        IsClaimingSimpleFin = true;
        SetStatus("Connecting to SimpleFIN…", false);
        try
        {
            var claim = await _simpleFin.ClaimSetupTokenAsync(SimpleFinSetupToken);
            if (claim.Connection is null)
            {
                SetStatus(claim.Error ?? "SimpleFIN connection failed.", true);
                return;
            }
            SimpleFinSetupToken = string.Empty;
            var sync = claim.Sync!;
            SetStatus($"Connected {claim.Connection.InstitutionName}. {sync.Summary}", !sync.IsSuccess);
        }
        finally { IsClaimingSimpleFin = false; }
        await LoadAsync();
    }

    // ── Remove ────────────────────────────────────────────────

    /// <summary>Disconnects (soft: the connection is kept inactive, accounts and transactions stay).</summary>
    [RelayCommand]
    private async Task RemoveConnectionAsync(BankConnection? connection)
    {
        if (connection is null) return;
        await _plaid.DisconnectAsync(connection.Id);
        SetStatus($"Removed {connection.InstitutionName}. Its accounts and transactions are kept.", false);
        await LoadAsync();
    }

    // ── Manual import ─────────────────────────────────────────

    [RelayCommand]
    private async Task ImportOFXAsync()
    {
        if (PickFileAsync is null || !HasImportAccounts) return;
        // The file goes only into the account the box shows; with none shown, nothing is imported.
        if (SelectedAccountIndex < 0 || SelectedAccountIndex >= ImportAccounts.Count)
        {
            SetStatus("Choose the account to import into first.", true);
            return;
        }
        var path = await PickFileAsync(new[] { "*.ofx", "*.qfx", "*.csv" });
        if (path is null) return;

        var account = ImportAccounts[SelectedAccountIndex];
        var result = Path.GetExtension(path).Equals(".csv", StringComparison.OrdinalIgnoreCase)
            ? await _importer.ImportCSVAsync(account.Id, path)
            : await _importer.ImportOFXAsync(account.Id, path);
        SetStatus(result.IsSuccess ? $"{account.Name}: {result.Summary}" : result.Summary, !result.IsSuccess);
        NetWorthViewModel.NotifyAssetsChanged();
    }

    // ── Links ─────────────────────────────────────────────────

    [RelayCommand]
    private static void OpenUrl(string? url)
    {
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url!) { UseShellExecute = true }); }
        catch { }
    }

    [RelayCommand]
    private static void NavigateToAccounts() => NavigateToAccountsRequested?.Invoke();

    private void SetStatus(string message, bool isError)
    {
        StatusIsError = isError;
        StatusMessage = message;
    }

    public void Dispose()
    {
        BackgroundSyncService.SyncCompleted -= OnSyncCompleted;
        GC.SuppressFinalize(this);
    }
}

/// <summary>An account offered as the target of a manual import.</summary>
public record ImportAccountItem(int Id, string Name, string? InstitutionName)
{
    public string DisplayName => string.IsNullOrWhiteSpace(InstitutionName) ? Name : $"{Name} ({InstitutionName})";
}
