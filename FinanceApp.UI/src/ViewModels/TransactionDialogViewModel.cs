/*
 * Backs the dialog that adds or edits a transaction, with an optional split of its amount across
 * several categories. The constructor starts an async load of accounts, categories and, when
 * editing, the stored splits, then fills the fields from the edited transaction. While split mode
 * is on, each change to the amount, direction or a row's amount recomputes the
 * remaining-to-allocate display. SaveAsync validates the input, moves the old amount off the
 * previous account's balance and the new amount onto the chosen one, and saves the transaction. It
 * then saves a second time to replace its splits, and reports the result through OnClose.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using FinanceApp.Data;
using FinanceApp.Data.Enums;
using FinanceApp.Data.Models;
using FinanceApp.Services;

namespace FinanceApp.UI.ViewModels;

public partial class TransactionDialogViewModel : ObservableObject
{
    private readonly AppDbContext _db;
    /// <summary>
    /// Transaction passed in for editing; null means the dialog adds a new one.
    /// </summary>
    private readonly Transaction? _editing;
    /// <summary>
    /// Set after the first save attempt of a new transaction, so a retried save updates that same
    /// entity instead of adding a second one.
    /// </summary>
    private Transaction? _pending;

    [ObservableProperty] private string _description = string.Empty;
    [ObservableProperty] private string _merchantName = string.Empty;
    [ObservableProperty] private decimal _amount;
    [ObservableProperty] private bool _isExpense = true;
    /// <summary>
    /// Uses the same fixed MM/dd/yyyy invariant format that SaveAsync parses; text that fails to
    /// parse saves as today's date.
    /// </summary>
    [ObservableProperty] private string _transactionDateText = DateTime.Today.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
    [ObservableProperty] private string _notes = string.Empty;
    [ObservableProperty] private int _selectedAccountIndex;
    [ObservableProperty] private int _selectedCategoryIndex;
    /// <summary>
    /// Index into Types that SaveAsync casts straight to TransactionType, so it matches only when
    /// the enum values run 0, 1, 2… in name order.
    /// </summary>
    [ObservableProperty] private int _selectedTypeIndex;
    [ObservableProperty] private string _title = "Add transaction";
    [ObservableProperty] private string _errorMessage = string.Empty;

    // ── Split-mode state ─────────────────────────────────────────────
    [ObservableProperty] private bool _isSplitMode;
    public ObservableCollection<SplitItemRow> Splits { get; } = new();

    /// <summary>
    /// Text, validity flag and colour for the split remainder, all kept in step by
    /// RecomputeRemaining.
    /// </summary>
    [ObservableProperty] private string _remainingDisplay = "$0.00";
    [ObservableProperty] private bool _remainingValid = true;
    [ObservableProperty] private string _remainingColor = "#1A7A3C";

    public ObservableCollection<Account> Accounts { get; } = new();
    public ObservableCollection<Category> Categories { get; } = new();
    /// <summary>
    /// Inserts a space before each inner capital of an enum name, so a name like "OneTwo" is listed
    /// as "One Two".
    /// </summary>
    public ObservableCollection<string> Types { get; } = new(
        Enum.GetNames<TransactionType>().Select(n => string.Concat(
            n.Select((c, i) => i > 0 && char.IsUpper(c) ? " " + c.ToString() : c.ToString()))));

    public bool IsEdit => _editing != null;

    public string SaveButtonLabel => IsEdit ? "Save changes" : "Add transaction";

    /// <summary>
    /// These colour properties are computed from IsExpense, so OnIsExpenseChanged raises their
    /// change notifications by hand.
    /// </summary>
    public string ExpenseBtnBg => IsExpense ? "#FDE7E9" : "Transparent";
    public string ExpenseBtnFg => IsExpense ? "#C42B1C" : "#9AAAC0";
    public string IncomeBtnBg  => IsExpense ? "Transparent" : "#DFF6DD";
    public string IncomeBtnFg  => IsExpense ? "#9AAAC0" : "#107C10";

    /// <summary>
    /// Only refreshes the remainder; existing split rows keep their amounts until EvenSplit is run.
    /// </summary>
    partial void OnAmountChanged(decimal value) => RecomputeRemaining();

    /// <summary>
    /// Switching direction keeps each row's magnitude and flips its sign, e.g. a row of -12.50
    /// becomes 12.50 when switching to income.
    /// </summary>
    partial void OnIsExpenseChanged(bool value)
    {
        OnPropertyChanged(nameof(ExpenseBtnBg));
        OnPropertyChanged(nameof(ExpenseBtnFg));
        OnPropertyChanged(nameof(IncomeBtnBg));
        OnPropertyChanged(nameof(IncomeBtnFg));
        // Keep split signs in line with the parent direction.
        foreach (var row in Splits)
            row.Amount = Math.Abs(row.Amount) * (value ? -1m : 1m);
        RecomputeRemaining();
    }

    // Split mode can be switched on before the lookups have loaded (a split opened from the list);
    // LoadLookupsAsync then adds the existing splits, or the default rows, itself.
    private bool _lookupsLoaded;

    partial void OnIsSplitModeChanged(bool value)
    {
        // Seeds rows only once the lookups have loaded and no rows exist yet, so rows from a
        // stored split are never duplicated.
        if (value && Splits.Count == 0 && _lookupsLoaded)
        {
            // Falls back to no category when the list is empty or the index is past its end.
            var firstCat = Categories.Count > SelectedCategoryIndex
                ? (int?)Categories[SelectedCategoryIndex].Id : null;
            AddSplitRow(firstCat, 0m);
            AddSplitRow(null, 0m);
            // Does nothing beyond a recompute while Amount is zero, so the two seeded rows stay at
            // 0.
            EvenSplit();
        }
        RecomputeRemaining();
    }

    [RelayCommand]
    private void SetExpense() => IsExpense = true;

    [RelayCommand]
    private void SetIncome() => IsExpense = false;

    [RelayCommand]
    private void ToggleSplitMode() => IsSplitMode = !IsSplitMode;

    [RelayCommand]
    private void AddSplit() => AddSplitRow(null, 0m);

    [RelayCommand]
    private void RemoveSplit(SplitItemRow row)
    {
        if (row == null) return;
        Splits.Remove(row);
        RecomputeRemaining();
        // Removing the last row leaves split mode, which triggers another recompute through
        // OnIsSplitModeChanged.
        if (Splits.Count == 0) IsSplitMode = false;
    }

    [RelayCommand]
    private void RemoveAllSplits()
    {
        Splits.Clear();
        IsSplitMode = false;
        RecomputeRemaining();
    }

    [RelayCommand]
    private void EvenSplit() => DistributeEven();

    /// <summary>
    /// Receives the saved transaction, or null when the dialog is cancelled.
    /// </summary>
    public Action<Transaction?>? OnClose { get; set; }

    public TransactionDialogViewModel(AppDbContext db, Transaction? editing = null)
    {
        _db = db;
        _editing = editing;
        if (editing != null) Title = "Edit transaction";
        // Not awaited, so the constructor returns before the lists fill; the fields and selections
        // change later as the load completes.
        _ = LoadLookupsAsync(editing);
    }

    private async Task LoadLookupsAsync(Transaction? editing)
    {
        var editingAccountId = editing?.AccountId;
        // Inactive accounts are hidden, except the one the edited transaction already uses, so it
        // can still be selected.
        var accounts = await _db.Accounts.Where(a => a.IsActive || a.Id == editingAccountId).OrderBy(a => a.Name).ToListAsync();
        var categories = await _db.Categories.OrderBy(c => c.Name).ToListAsync();

        foreach (var a in accounts) Accounts.Add(a);
        foreach (var c in categories) Categories.Add(c);

        if (editing != null)
        {
            Description = editing.Description;
            MerchantName = editing.MerchantName ?? string.Empty;
            // The stored amount is signed; the dialog keeps its magnitude and carries the sign in
            // IsExpense.
            Amount = Math.Abs(editing.Amount);
            IsExpense = editing.Amount < 0;
            TransactionDateText = editing.TransactionDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
            Notes = editing.Notes ?? string.Empty;
            SelectedTypeIndex = (int)editing.TransactionType;

            // The edited transaction's account is listed even when inactive. If it no longer
            // exists, IndexOf(null) returns -1 and the selection stays at its default.
            var accIdx = Accounts.IndexOf(Accounts.FirstOrDefault(a => a.Id == editing.AccountId)!);
            if (accIdx >= 0) SelectedAccountIndex = accIdx;

            if (editing.CategoryId is int catId)
            {
                var catIdx = Categories.IndexOf(Categories.FirstOrDefault(c => c.Id == catId)!);
                if (catIdx >= 0) SelectedCategoryIndex = catIdx;
            }

            // Pre-populate splits if this transaction is stored as a split.
            var existing = await _db.TransactionSplits
                .Where(s => s.TransactionId == editing.Id)
                .OrderBy(s => s.Id)
                .ToListAsync();
            if (existing.Count > 0)
            {
                foreach (var s in existing) AddSplitRow(s.CategoryId, s.Amount, s.Notes, s.Id);
                IsSplitMode = true;
            }
        }

        // Covers split mode being turned on before the load finished, when OnIsSplitModeChanged
        // skipped seeding.
        _lookupsLoaded = true;
        if (IsSplitMode && Splits.Count == 0)
        {
            // Default new split: same category as the single-mode view, plus an empty row.
            var firstCat = Categories.Count > SelectedCategoryIndex
                ? (int?)Categories[SelectedCategoryIndex].Id : null;
            AddSplitRow(firstCat, 0m);
            AddSplitRow(null, 0m);
            DistributeEven();
        }
        RecomputeRemaining();
    }

    /// <summary>
    /// Every row shares the Categories collection and reports amount edits back through
    /// AmountChanged, so the remainder stays current.
    /// </summary>
    private void AddSplitRow(int? categoryId, decimal amount, string? notes = null, int? persistedId = null)
    {
        var row = new SplitItemRow(Categories)
        {
            Amount = amount,
            Notes = notes ?? string.Empty,
            PersistedId = persistedId
        };
        if (categoryId.HasValue)
        {
            // Copies to a list for FindIndex; a category id that is not found leaves the row's
            // default selection.
            var catIdx = Categories.ToList().FindIndex(c => c.Id == categoryId.Value);
            if (catIdx >= 0) row.SelectedCategoryIndex = catIdx;
        }
        row.AmountChanged += (_, _) => RecomputeRemaining();
        Splits.Add(row);
        RecomputeRemaining();
    }

    /// <summary>
    /// Worked example: an expense of 100.00 over 3 rows gives each = round(-33.333…, 2) = -33.33.
    /// The first two rows get -66.66 in total, and the last row gets -100 - (-66.66) = -33.34.
    /// </summary>
    private void DistributeEven()
    {
        if (Splits.Count == 0 || Amount <= 0) { RecomputeRemaining(); return; }
        var signedTotal = IsExpense ? -Amount : Amount;
        var each = decimal.Round(signedTotal / Splits.Count, 2);
        var othersTotal = 0m;
        for (int i = 0; i < Splits.Count - 1; i++)
        {
            Splits[i].Amount = each;
            othersTotal += each;
        }
        // Last row picks up the rounding remainder so the sum matches exactly.
        Splits[Splits.Count - 1].Amount = signedTotal - othersTotal;
        RecomputeRemaining();
    }

    private void RecomputeRemaining()
    {
        if (!IsSplitMode)
        {
            RemainingDisplay = "$0.00";
            RemainingValid = true;
            RemainingColor = "#1A7A3C";
            return;
        }
        // The sign of diff, not its size, picks the prefix. An expense of 100 with rows summing
        // -90 gives diff -10 and shows "+$10.00", while an income of 100 with rows summing 90
        // shows "$10.00". Differences under half a cent count as balanced.
        var target = (IsExpense ? -1m : 1m) * Amount;
        var sum = Splits.Sum(s => s.Amount);
        var diff = target - sum;
        var isValid = Math.Abs(diff) < 0.005m;
        RemainingDisplay = isValid ? "$0.00 ✓" : $"{(diff < 0 ? "+" : "")}${Math.Abs(diff):N2}";
        RemainingValid = isValid;
        RemainingColor = isValid ? "#1A7A3C" : "#B45309";
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Checks run in order and stop at the first failure, leaving nothing changed in the
        // context.
        ErrorMessage = string.Empty;
        if (DatabaseHealthService.IsCorrupted)
        {
            ErrorMessage = DatabaseHealthService.RecoveryMessage;
            return;
        }
        if (string.IsNullOrWhiteSpace(Description))
        {
            ErrorMessage = "Description is required.";
            return;
        }
        if (Accounts.Count == 0)
        {
            ErrorMessage = "Please add an account first.";
            return;
        }
        if (Amount <= 0)
        {
            ErrorMessage = "Amount must be greater than zero.";
            return;
        }

        // Sum-to-total invariant for split mode. Reject inside the dialog with
        // a clear message rather than letting the user save a mathematically
        // inconsistent group.
        if (IsSplitMode)
        {
            // These split checks guarantee at least two rows for the dominant-category pick below.
            if (Splits.Count < 2)
            {
                ErrorMessage = "A split needs at least 2 rows. Use 'Single category' instead.";
                return;
            }
            var parentTargetSigned = (IsExpense ? -1m : 1m) * Amount;
            var sumSigned = Splits.Sum(s => s.Amount);
            if (Math.Abs(parentTargetSigned - sumSigned) >= 0.005m)
            {
                ErrorMessage = $"Splits must sum to ${Amount:N2}. Currently {RemainingDisplay} off.";
                return;
            }
            // Per-row sign check: expense parent requires all-negative splits,
            // income parent requires all-positive.
            var parentSign = IsExpense ? -1 : 1;
            // Rejects any zero row and any row whose sign differs from the parent, even when the
            // total already matches.
            if (Splits.Any(s => s.Amount == 0m || Math.Sign(s.Amount) != parentSign))
            {
                ErrorMessage = IsExpense
                    ? "Every split must be a non-zero expense (negative amount)."
                    : "Every split must be a non-zero income (positive amount)."; 
                return;
            }
        }

        // Reads the old amount and account before the fields are overwritten, because tx may be
        // the same object as prior.
        var prior = _editing ?? _pending;
        var originalAmount = prior?.Amount ?? 0m;
        var originalAccountId = prior?.AccountId;

        var tx = prior ?? new Transaction();
        tx.Description = Description.Trim();
        tx.MerchantName = string.IsNullOrWhiteSpace(MerchantName) ? null : MerchantName.Trim();
        tx.Amount = IsExpense ? -Math.Abs(Amount) : Math.Abs(Amount);

        tx.TransactionDate = DateTime.TryParseExact(
            TransactionDateText, "MM/dd/yyyy",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d : DateTime.Today;

        tx.Notes = string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim();
        tx.TransactionType = (TransactionType)SelectedTypeIndex;
        // Only new transactions reset IsImported; an edit keeps the flag it was loaded with.
        if (_editing == null)
        {
            tx.IsImported = false;
        }
        tx.IsCleared = true;
        tx.NeedsReview = false;

        if (Accounts.Count > SelectedAccountIndex)
            tx.AccountId = Accounts[SelectedAccountIndex].Id;

        if (IsSplitMode)
        {
            // Parent's CategoryId is unused when splits exist; pick the
            // dominant split's category as a sensible fallback for legacy
            // surfaces that still read CategoryId directly.
            var dominant = Splits.OrderByDescending(s => Math.Abs(s.Amount)).First();
            tx.CategoryId = dominant.SelectedCategoryId;
        }
        else if (Categories.Count > SelectedCategoryIndex)
        {
            tx.CategoryId = Categories[SelectedCategoryIndex].Id;
        }

        if (prior == null)
        {
            _db.Transactions.Add(tx);
            _pending = tx;
        }

        // Reverses the old effect, then applies the new one. Moving an entry of -50 on account A
        // to -80 on account B adds 50 to A and subtracts 80 from B. On one account, the net change
        // is -30.
        if (prior != null)
        {
            var previousAccount = await _db.Accounts.FindAsync(originalAccountId);
            if (previousAccount != null)
                previousAccount.Balance -= originalAmount;
        }

        var account = await _db.Accounts.FindAsync(tx.AccountId);
        if (account != null)
        {
            account.Balance += tx.Amount;
        }

        try
        {
            // Save the base Transaction first so tx.Id is populated (the
            // splits below need an FK to it).
            await _db.SaveChangesAsync();

            var existingSplits = await _db.TransactionSplits
                .Where(s => s.TransactionId == tx.Id)
                .ToListAsync();

            // Wipe-and-rebuild keeps logic simple. Ids change between saves.
            if (existingSplits.Count > 0)
                _db.TransactionSplits.RemoveRange(existingSplits);

            // When split mode is off, the removal above leaves the transaction with no splits.
            if (IsSplitMode)
            {
                foreach (var row in Splits)
                {
                    _db.TransactionSplits.Add(new TransactionSplit
                    {
                        TransactionId = tx.Id,
                        CategoryId = row.SelectedCategoryId,
                        Amount = row.Amount,
                        Notes = string.IsNullOrWhiteSpace(row.Notes) ? null : row.Notes.Trim()
                    });
                }
            }
            await _db.SaveChangesAsync();
            OnClose?.Invoke(tx);
        }
        catch (Exception ex)
        {
            // A corruption error marks the database so later saves stop at the first check with
            // the recovery message.
            if (DatabaseHealthService.IsCorruptionException(ex))
            {
                DatabaseHealthService.MarkCorrupted(ex.Message);
                ErrorMessage = DatabaseHealthService.RecoveryMessage;
                return;
            }
            var msg = new System.Text.StringBuilder();
            msg.Append("Save failed: ").Append(ex.Message);
            // Appends each inner message in turn, e.g. "Save failed: outer → inner → innermost".
            for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
                msg.Append(" → ").Append(inner.Message);
            ErrorMessage = msg.ToString();
        }
    }

    /// <summary>
    /// Null tells the caller nothing was saved.
    /// </summary>
    [RelayCommand]
    private void Cancel() => OnClose?.Invoke(null);
}
