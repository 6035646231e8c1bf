/*
 * Builds a net-worth dashboard from the database. Active assets are grouped by type, and active
 * accounts are split by sign: negative balances become liabilities and positive balances add to
 * total assets. RefreshAssetsAsync is the shared rebuild step; loading, the crypto price refresh,
 * saving and deleting all go through it, and the last three then raise the static AssetsChanged
 * event. Crypto prices come from CoinGeckoService only on an explicit refresh, save or fetch. An
 * add/edit dialog lives in Dialog and is shown through ShowDialog and the page-assigned
 * ShowOverlay/HideOverlay callbacks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinanceApp.Data;
using FinanceApp.Data.Enums;
using FinanceApp.Data.Models;
using FinanceApp.Services;
using Microsoft.EntityFrameworkCore;

namespace FinanceApp.UI.ViewModels;

public partial class NetWorthViewModel : ObservableObject
{
    /// <summary>
    /// Every command reads and writes through this one context, so entities returned by FindAsync
    /// are tracked and SaveChangesAsync persists edits made to them.
    /// </summary>
    private readonly AppDbContext _db;
    private readonly CoinGeckoService _coinGecko;

    // --- Update notification: call this whenever assets change ---
    public static event Action? AssetsChanged;
    /// <summary>
    /// Static, so raising it from any instance reaches every subscriber; with no subscribers the
    /// null-conditional call does nothing.
    /// </summary>
    public static void NotifyAssetsChanged() => AssetsChanged?.Invoke();

    // --- Overlay control: set by NetWorthPage code-behind ---
    public Action<object>? ShowOverlay { get; set; }   // shows the right overlay panel
    /// <summary>
    /// Every call site uses ?.Invoke, so if the page never assigns these callbacks, the dialog
    /// flags still change but no overlay is shown or hidden.
    /// </summary>
    public Action?         HideOverlay { get; set; }

    /// <summary>
    /// Totals are kept as preformatted text for direct binding, and RefreshAssetsAsync overwrites
    /// all of them together.
    /// </summary>
    [ObservableProperty] private string  _totalAssets      = "$0";
    [ObservableProperty] private string  _totalLiabilities = "$0";
    [ObservableProperty] private string  _netWorth         = "$0";
    /// <summary>
    /// Switched to the red value when net worth drops below zero.
    /// </summary>
    [ObservableProperty] private string  _netWorthColor    = "#2D6A4F";
    [ObservableProperty] private string  _homeEquity       = "$0";
    [ObservableProperty] private string  _cryptoValue      = "$0";
    [ObservableProperty] private bool    _isLoading;
    [ObservableProperty] private string  _loadError        = string.Empty;
    [ObservableProperty] private string  _lastPriceUpdate  = "Never";
    [ObservableProperty] private bool    _isRefreshingPrices;

    // Categorized assets for rendering
    public ObservableCollection<AssetGroupItem>  AssetGroups { get; } = new();
    public ObservableCollection<LiabilityRowItem> Liabilities { get; } = new();
    /// <summary>
    /// Holds the same row objects that sit inside each AssetGroups item, flattened in
    /// group-definition order.
    /// </summary>
    public ObservableCollection<AssetRowItem>    AllAssets   { get; } = new();

    [ObservableProperty] private bool _showDialog;
    /// <summary>
    /// A fresh instance is assigned for each add or edit, so no field carries over from a previous
    /// dialog.
    /// </summary>
    [ObservableProperty] private AssetDialogVM _dialog = new();
    [ObservableProperty] private string _dialogError = "";

    // Account options for linked-account dropdown in dialog
    public ObservableCollection<AssetAccountOption> AccountOptions { get; } = new();
    private AssetAccountOption? _selectedLinkedAccount;
    public AssetAccountOption? SelectedLinkedAccount
    {
        get => _selectedLinkedAccount;
        set {
            // SetProperty returns false when the option is unchanged, so Dialog is written only on
            // a real change; choosing the "None" option writes a null Id, which clears the link.
            if (SetProperty(ref _selectedLinkedAccount, value))
                Dialog.LinkedAccountId = value?.Id;
        }
    }

    public NetWorthViewModel(AppDbContext db, CoinGeckoService coinGecko) { _db = db; _coinGecko = coinGecko; }

    [RelayCommand]
    public async Task LoadAsync()
    {
        // Cleared first so an earlier error does not linger after a successful reload.
        IsLoading = true;
        LoadError = string.Empty;

        try
        {
            await RefreshAssetsAsync();
        }
        catch (Exception ex)
        {
            // Corruption is recorded and replaced by the recovery text instead of the raw message;
            // the finally block still resets IsLoading after the early return.
            if (DatabaseHealthService.IsCorruptionException(ex))
            {
                DatabaseHealthService.MarkCorrupted(ex.Message);
                LoadError = DatabaseHealthService.RecoveryMessage;
                return;
            }
            var sb = new System.Text.StringBuilder();
            sb.Append($"Failed to load net worth: {ex.Message}");
            var inner = ex.InnerException;
            // Walks the whole inner-exception chain, giving text such as "Failed to load net
            // worth: outer → inner → innermost".
            while (inner is not null) { sb.Append($" → {inner.Message}"); inner = inner.InnerException; }
            LoadError = sb.ToString();
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Rebuilds every bound collection and total from two queries. For example, a 300,000 house
    /// linked to a -200,000 mortgage account, plus a 5,000 checking account, gives assets 305,000,
    /// liabilities 200,000, net worth 105,000 and home equity 100,000.
    /// </summary>
    private async Task RefreshAssetsAsync()
    {
        // Load all active assets with data already in DB (don't call CoinGecko here)
        var assets = await _db.Assets
            .Where(a => a.IsActive)
            .Include(a => a.LinkedAccount)
            .ToListAsync();

        // Load all active accounts separately
        var allAccounts = await _db.Accounts
            .Where(a => a.IsActive)
            .ToListAsync();

        // Zero-balance accounts fall into neither liabilities nor the positive bank total.
        var liabilityAccounts = allAccounts.Where(a => a.Balance < 0).ToList();

        // Populate Liabilities — show all negative-balance accounts
        Liabilities.Clear();
        // Ascending balance puts the most negative account, the largest debt, first.
        foreach (var acc in liabilityAccounts.OrderBy(a => a.Balance))
        {
            Liabilities.Add(new LiabilityRowItem
            {
                Name      = acc.Name,
                Amount    = Math.Abs(acc.Balance),
                TypeLabel = acc.AccountType.ToString(),
                Color     = acc.AccountType == AccountType.LineOfCredit  ? "#1F3864"
                          : acc.AccountType == AccountType.CreditCard     ? "#C00000"
                          : "#ED7D31"
            });
        }

        // Populate AllAssets and AssetGroups
        AllAssets.Clear();
        AssetGroups.Clear();

        // Group by type
        var groupDefs = new (AssetType type, string Label, string Icon, string Color)[]
        {
            (AssetType.RealEstate,  "Real Estate",        "RE", "#1F3864"),
            (AssetType.Vehicle,     "Vehicles",           "V",  "#ED7D31"),
            (AssetType.Crypto,      "Crypto Portfolio",   "₿",  "#F7931A"),
            (AssetType.Investment,  "Investments",        "IV", "#2D6A4F"),
            (AssetType.BankCash,    "Bank & Cash",        "BK", "#0078D4"),
            (AssetType.Other,       "Other Assets",       "OT", "#7F8FA6"),
        };

        // The debt behind a linked asset is counted once, through the liabilities total. Asset
        // totals always use the full value.
        decimal assetsTotal = 0, homeEquityTotal = 0, cryptoTotal = 0;

        // Only types listed in groupDefs produce rows. Assets of any other AssetType value are
        // skipped and add nothing to the totals.
        foreach (var (type, label, icon, color) in groupDefs)
        {
            var group = assets.Where(a => a.AssetType == type).ToList();
            // Types with no active assets get no group header at all.
            if (!group.Any()) continue;

            decimal groupTotal = 0;
            var rows = new List<AssetRowItem>();

            foreach (var a in group)
            {
                // Use stored LivePrice if available — don't call CoinGecko on every page load
                decimal currentValue = a.AssetType == AssetType.Crypto && a.CryptoQty.HasValue && a.LivePrice.HasValue
                    ? a.CryptoQty.Value * a.LivePrice.Value
                    : a.CurrentValue;

                // For crypto with both a quantity and a stored price, such as 0.5 × 60,000, the
                // value is 30,000; otherwise the stored CurrentValue is used.
                decimal equity = currentValue;
                string? equityDisplay = null;

                if (a.LinkedAccount is not null)
                {
                    // The absolute linked balance is subtracted, so a 300,000 home against
                    // -200,000 shows equity 100,000. Only real estate feeds HomeEquity.
                    equity = currentValue - Math.Abs(a.LinkedAccount.Balance);
                    equityDisplay = $"Equity: ${equity:N0}";
                    if (type == AssetType.RealEstate) homeEquityTotal += equity;
                }

                if (type == AssetType.Crypto) cryptoTotal += currentValue;

                assetsTotal += currentValue;
                groupTotal  += currentValue;

                rows.Add(new AssetRowItem
                {
                    Id            = a.Id,
                    Name          = a.Name,
                    Value         = currentValue,
                    ValueDisplay  = $"${currentValue:N2}",
                    PurchasePrice = a.PurchasePrice,
                    GainLoss      = currentValue - a.PurchasePrice,
                    GainLossDisplay = FormatGainLoss(currentValue - a.PurchasePrice),
                    GainLossColor   = currentValue >= a.PurchasePrice ? "#2D6A4F" : "#C00000",
                    UpdatedAt     = a.UpdatedAt.ToString("MMM d, yyyy"),
                    Notes         = a.Notes ?? "",
                    EquityDisplay = equityDisplay ?? "",
                    HasEquity     = equityDisplay is not null,
                    Color         = color,
                    Icon          = icon,
                    IsCrypto      = type == AssetType.Crypto,
                    CryptoSymbol  = a.CryptoSymbol ?? "",
                    CryptoQty     = a.CryptoQty.HasValue ? $"{a.CryptoQty:N4} {a.CryptoSymbol}" : "",
                    LivePrice     = a.LivePrice.HasValue ? $"${a.LivePrice:N2}" : "—",
                    AssetType     = type,
                    ViewModel     = this,
                });

                // rows.Last() is the row just built, so both collections share one instance.
                AllAssets.Add(rows.Last());
            }

            // Group totals are shown rounded to whole dollars, while row values keep cents.
            AssetGroups.Add(new AssetGroupItem
            {
                Label        = label,
                Icon         = icon,
                Color        = color,
                TotalDisplay = $"${groupTotal:N0}",
                Items        = new ObservableCollection<AssetRowItem>(rows),
            });
        }

        // Add positive-balance accounts (Checking, Savings) to the total assets
        decimal bankCashTotal = allAccounts.Where(a => a.Balance > 0).Sum(a => a.Balance);
        // These balances raise the asset total but appear in no asset group row.
        assetsTotal += bankCashTotal;

        decimal liabilitiesTotal = liabilityAccounts.Sum(a => Math.Abs(a.Balance));
        decimal net       = assetsTotal - liabilitiesTotal;

        TotalAssets      = $"${assetsTotal:N2}";
        TotalLiabilities = $"${liabilitiesTotal:N2}";
        // The sign goes before the dollar symbol, so -1234.5 shows as "-$1,234.50" using
        // current-culture separators.
        NetWorth         = $"{(net < 0 ? "-" : "")}${Math.Abs(net):N2}";
        NetWorthColor    = net >= 0 ? "#2D6A4F" : "#C00000";
        HomeEquity       = $"${homeEquityTotal:N0}";
        CryptoValue      = $"${cryptoTotal:N2}";

        // Populate account options for linked-account dialog
        AccountOptions.Clear();
        // The "None" entry is always first, which is the fallback AddAsset and EditAssetAsync
        // select.
        AccountOptions.Add(new AssetAccountOption { Id = null, Name = "None (no linked account)" });
        // Only negative-balance accounts can be linked, listed by name with the amount owed.
        foreach (var acc in liabilityAccounts.OrderBy(a => a.Name))
            AccountOptions.Add(new AssetAccountOption { Id = acc.Id, Name = $"{acc.Name} (${Math.Abs(acc.Balance):N0} owed)" });
    }

    [RelayCommand]
    private async Task RefreshCryptoPricesAsync()
    {
        // Drives a busy indicator; the finally block clears it on every exit, including the early
        // return.
        IsRefreshingPrices = true;
        try
        {
            var cryptoAssets = await _db.Assets
                .Where(a => a.IsActive && a.AssetType == AssetType.Crypto && a.CryptoSymbol != null)
                .ToListAsync();

            if (!cryptoAssets.Any()) return;

            // Distinct, so a symbol held in several assets is requested once.
            var symbols = cryptoAssets.Select(a => a.CryptoSymbol!).Distinct().ToList();
            var prices  = await _coinGecko.GetPricesAsync(symbols);

            foreach (var a in cryptoAssets)
            {
                // Assets whose symbol has no returned price keep their old price and value.
                if (a.CryptoSymbol is not null && prices.TryGetValue(a.CryptoSymbol, out var price))
                {
                    a.LivePrice    = price;
                    a.UpdatedAt    = DateTime.UtcNow;
                    // Without a quantity, only LivePrice and UpdatedAt change.
                    if (a.CryptoQty.HasValue)
                        a.CurrentValue = a.CryptoQty.Value * price;
                }
            }

            // Persisted before the rebuild so the new prices are stored before the totals are
            // recomputed.
            await _db.SaveChangesAsync();
            // Shown in local time, while UpdatedAt is stored in UTC.
            LastPriceUpdate = $"Updated {DateTime.Now:h:mm tt}";
            await RefreshAssetsAsync();
            NotifyAssetsChanged();
        }
        catch { /* silent — don't block UI on pricing errors */ }
        finally
        {
            IsRefreshingPrices = false;
        }
    }

    // --- CRUD Commands ---

    [RelayCommand]
    private void AddAsset()
    {
        // Dialog must be replaced before SelectedLinkedAccount is set, because that setter writes
        // into whichever Dialog is current.
        Dialog = new AssetDialogVM { IsEdit = false };
        DialogError = "";
        // Picks the "None" option, or null if AccountOptions has not been filled by a load yet.
        SelectedLinkedAccount = AccountOptions.FirstOrDefault();
        ShowDialog = true;
        ShowOverlay?.Invoke(this);
    }

    [RelayCommand]
    private async Task EditAssetAsync(AssetRowItem row)
    {
        // If the asset no longer exists, nothing opens.
        var asset = await _db.Assets.FindAsync(row.Id);
        if (asset is null) return;

        // SelectedType holds the enum's integer value, matching the ids in AssetTypeOptions; a
        // missing quantity shows as 0.
        Dialog = new AssetDialogVM
        {
            IsEdit        = true,
            Id            = asset.Id,
            Name          = asset.Name,
            SelectedType  = (int)asset.AssetType,
            CurrentValue  = asset.CurrentValue,
            PurchasePrice = asset.PurchasePrice,
            PurchaseDateText = asset.PurchaseDate.ToString("MM/dd/yyyy"),
            Notes         = asset.Notes ?? "",
            CryptoSymbol  = asset.CryptoSymbol ?? "",
            CryptoQty     = asset.CryptoQty ?? 0,
            LinkedAccountId = asset.LinkedAccountId,
            Address       = asset.Address ?? "",
        };
        DialogError = "";
        // Falls back to "None" when the linked account is no longer offered, for example because
        // its balance is no longer negative.
        SelectedLinkedAccount = AccountOptions.FirstOrDefault(o => o.Id == asset.LinkedAccountId)
                             ?? AccountOptions.FirstOrDefault();
        ShowDialog = true;
        ShowOverlay?.Invoke(this);
    }

    [RelayCommand]
    private async Task SaveAssetAsync()
    {
        DialogError = "";
        // Validation failures leave the dialog open with the message and touch no data.
        if (string.IsNullOrWhiteSpace(Dialog.Name))
        { DialogError = "Name is required."; return; }
        if (Dialog.CurrentValue < 0)
        { DialogError = "Value must be ≥ 0."; return; }

        try
        {
            Asset? asset;
            var assetType = (AssetType)Dialog.SelectedType;

            if (Dialog.IsEdit)
            {
                asset = await _db.Assets.FindAsync(Dialog.Id) ?? new Asset();
            }
            else
            {
                asset = new Asset();
                _db.Assets.Add(asset);
            }

            asset.Name            = Dialog.Name.Trim();
            asset.AssetType       = assetType;
            asset.CurrentValue    = Dialog.CurrentValue;
            asset.PurchasePrice   = Dialog.PurchasePrice;
            asset.PurchaseDate    = Dialog.PurchaseDate;
            // Blank notes and address are stored as null, not as empty strings.
            asset.Notes           = string.IsNullOrWhiteSpace(Dialog.Notes) ? null : Dialog.Notes.Trim();
            asset.LinkedAccountId = Dialog.LinkedAccountId;
            asset.Address         = string.IsNullOrWhiteSpace(Dialog.Address) ? null : Dialog.Address.Trim();
            asset.UpdatedAt       = DateTime.UtcNow;
            // Saving always marks the asset active.
            asset.IsActive        = true;

            if (assetType == AssetType.Crypto)
            {
                // Symbols are stored uppercased; a quantity of zero or less is stored as null.
                asset.CryptoSymbol = Dialog.CryptoSymbol.Trim().ToUpper();
                asset.CryptoQty    = Dialog.CryptoQty > 0 ? Dialog.CryptoQty : null;
                if (!string.IsNullOrWhiteSpace(asset.CryptoSymbol))
                {
                    var (price, err) = await _coinGecko.GetPriceSafeAsync(asset.CryptoSymbol);
                    if (price > 0)
                    {
                        asset.LivePrice    = price;
                        // With no quantity, the value becomes one coin's price. A price of zero or
                        // less keeps the value entered in the dialog.
                        asset.CurrentValue = (asset.CryptoQty ?? 1m) * price;
                        LastPriceUpdate    = $"Updated {DateTime.Now:h:mm tt}";
                    }
                }
            }

            await _db.SaveChangesAsync();
            // The dialog closes only after the save succeeds; on failure it stays open showing
            // DialogError.
            ShowDialog = false;
            HideOverlay?.Invoke();
            await RefreshAssetsAsync();
            NotifyAssetsChanged();
        }
        catch (Exception ex)
        {
            // A new asset that failed to save leaves the context, so pressing Save again adds it once.
            foreach (var added in _db.ChangeTracker.Entries<Asset>().Where(e => e.State == EntityState.Added).ToList())
                added.State = EntityState.Detached;
            DialogError = "Save failed: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task DeleteAssetAsync(AssetRowItem row)
    {
        // A soft delete: IsActive false removes the asset from every active-only query without
        // deleting the row.
        var asset = await _db.Assets.FindAsync(row.Id);
        if (asset is not null)
        {
            asset.IsActive = false;
            await _db.SaveChangesAsync();
        }
        // Rebuilds even when the asset was not found, so a stale row disappears.
        await RefreshAssetsAsync();
        NotifyAssetsChanged();
    }

    [RelayCommand]
    private async Task FetchCryptoPriceAsync()
    {
        // Reads the dialog's symbol and quantity and writes the result back into the dialog only.
        string sym = Dialog.CryptoSymbol.Trim().ToUpper();
        if (string.IsNullOrWhiteSpace(sym))
        {
            Dialog.FetchedPriceDisplay = "Enter a coin symbol first (e.g. BTC, ETH, ADA).";
            Dialog.HasFetchedPrice = false;
            return;
        }

        Dialog.IsFetchingPrice     = true;
        Dialog.FetchedPriceDisplay = "Fetching " + sym + " price…";
        Dialog.HasFetchedPrice     = false;

        try
        {
            var (priceEach, errorMsg) = await _coinGecko.GetPriceSafeAsync(sym);
            // A non-empty error from the service is shown as-is, and the value field is left
            // untouched.
            if (!string.IsNullOrEmpty(errorMsg))
            {
                Dialog.FetchedPriceDisplay = errorMsg;
                Dialog.HasFetchedPrice     = false;
                return;
            }

            // A quantity of zero means the single-coin price is used; 2 × 1,500 gives 3,000.
            decimal total = Dialog.CryptoQty > 0 ? Dialog.CryptoQty * priceEach : priceEach;
            Dialog.FetchedPriceDisplay = $"1 {sym} = ${priceEach:N4}   ·   {Dialog.CryptoQty} {sym} = ${total:N2}";
            Dialog.HasFetchedPrice     = true;
            // Prefills the value field. For crypto, SaveAssetAsync fetches again and overwrites it
            // when the price is positive.
            Dialog.CurrentValue        = total;
        }
        catch (Exception ex)
        {
            Dialog.FetchedPriceDisplay = "Error: " + ex.Message;
            Dialog.HasFetchedPrice     = false;
        }
        finally
        {
            Dialog.IsFetchingPrice = false;
        }
    }

    [RelayCommand]
    private void CancelDialog()
    {
        // Dialog is left as-is; the next add or edit replaces it.
        ShowDialog = false;
        HideOverlay?.Invoke();
    }

    [RelayCommand]
    private void LookupZillow()
    {
        // A blank address does nothing; escaping lets spaces and commas sit inside the URL path.
        var addr = Dialog.Address.Trim();
        if (string.IsNullOrWhiteSpace(addr)) return;
        var encoded = Uri.EscapeDataString(addr);
        OpenBrowser($"https://www.zillow.com/homes/{encoded}_rb/");
    }

    [RelayCommand]
    private void LookupKbb()
    {
        // KBB car-values search with the asset name pre-filled
        var name = Uri.EscapeDataString(Dialog.Name.Trim());
        // The name is escaped into the query string; an empty name still opens the search page.
        OpenBrowser($"https://www.kbb.com/car-values/?search={name}");
    }

    /// <summary>
    /// UseShellExecute hands the URL to the operating system's default handler; any launch
    /// exception is swallowed.
    /// </summary>
    private static void OpenBrowser(string url)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
            { UseShellExecute = true });
        }
        catch { /* silent — browser launch failure is non-critical */ }
    }

    /// <summary>
    /// Exposes the service's symbol list for binding, for example as suggestions in the dialog.
    /// </summary>
    public IReadOnlyList<string> KnownCryptoSymbols => CoinGeckoService.KnownSymbols;

    /// <summary>
    /// Ids are the enum's integer values, which SaveAssetAsync casts back to AssetType.
    /// </summary>
    public static IReadOnlyList<AssetTypeOption> AssetTypeOptions { get; } = new List<AssetTypeOption>
    {
        new((int)AssetType.RealEstate, "Real Estate"),
        new((int)AssetType.Vehicle, "Vehicle"),
        new((int)AssetType.Crypto, "Crypto"),
        new((int)AssetType.Investment, "Investment  (401k / IRA / Brokerage)"),
        new((int)AssetType.BankCash, "Bank / Cash"),
        new((int)AssetType.Other, "Other"),
    };

    /// <summary>
    /// Rounds to whole dollars with an explicit sign: -1234 gives "-$1,234" and 0 gives "+$0".
    /// </summary>
    private static string FormatGainLoss(decimal gl) =>
        gl >= 0 ? $"+${gl:N0}" : $"-${Math.Abs(gl):N0}";
}
