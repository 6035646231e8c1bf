/*
 * Backs the transactions page. LoadAsync loads one month of transactions into _allRows, or every
 * transaction when all-time search is on and the search box has text. ApplyFilter then narrows
 * that list by search text, category, account and review flag, sorts it into _filteredRows and
 * copies one page into DisplayedRows. Filter, sort and page changes only rerun ApplyFilter; period
 * changes, saves and deletes call LoadAsync, which also rebuilds the filter lists and period
 * totals. The add, edit and split dialogs share _dialogContext, while the other commands each open
 * a short-lived context and report back through status properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.ObjectModel;
using System.Globalization;
using FinanceApp.Data;
using FinanceApp.Data.Models;
using FinanceApp.Services;

namespace FinanceApp.UI.ViewModels;

public partial class TransactionsViewModel : ObservableObject
{
    /// <summary>Single source of truth for the page size. Every
    /// page-range calculation in the VM ties back to this constant.</summary>
    private const int PageSize = 75;
    /// <summary>
    /// Source of the per-operation contexts. Apart from _dialogContext and the import dialog's
    /// context, each context created here lives only for one await using block.
    /// </summary>
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    /// <summary>
    /// Resolves MerchantCleaningService and OFXImportService on demand, once per command run.
    /// </summary>
    private readonly IServiceProvider _services;
    /// <summary>
    /// Context held open while the add, edit or split dialog is showing, because the transaction
    /// handed to that dialog was loaded through it. Each opener disposes the previous context
    /// first, and each close callback disposes it and sets it back to null.
    /// </summary>
    private AppDbContext? _dialogContext;

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _searchText = string.Empty;
    /// <summary>
    /// Key matched by ApplyFilter's switch. Any value other than Description, Account, Category or
    /// Amount sorts by date.
    /// </summary>
    [ObservableProperty] private string _sortColumn = "Date";
    /// <summary>
    /// False by default, so the first view is ordered newest date first.
    /// </summary>
    [ObservableProperty] private bool _sortAscending;
    [ObservableProperty] private bool _isBulkMode;
    [ObservableProperty] private string _bulkCategory = string.Empty;
    [ObservableProperty] private int _needsReviewCount;
    [ObservableProperty] private bool _showOnlyNeedsReview;
    /// <summary>
    /// When true and the search box has text, LoadAsync drops the month range and loads every
    /// transaction.
    /// </summary>
    [ObservableProperty] private bool _searchAllMonths;
    [ObservableProperty] private string _searchAllLabel = "This month";
    /// <summary>
    /// Row awaiting delete confirmation. Setting it shows the confirm dialog through
    /// OnPendingDeleteChanged, and ConfirmDeleteAsync or CancelDelete clears it again.
    /// </summary>
    [ObservableProperty] private TransactionRowItem? _pendingDelete;
    [ObservableProperty] private bool _isDeleteConfirmVisible;

    public bool HasNeedsReview => NeedsReviewCount > 0;

    /// <summary>
    /// Reads the backing fields directly. With the default state, SortIndicator("Date") returns "
    /// ▼" and any other column gets an empty string.
    /// </summary>
    public string SortIndicator(string col) => _sortColumn == col ? (_sortAscending ? " ▲" : " ▼") : "";

    /// <summary>
    /// Counts selection only among the current page's rows, so rows on other pages or filtered out
    /// are never counted. This property does not notify on its own, so each selection method raises
    /// its change by hand.
    /// </summary>
    public int SelectedCount => DisplayedRows.Count(r => r.IsSelected);
    public bool HasSelection => SelectedCount > 0;

    /// <summary>
    /// One-based page number, which ApplyFilter clamps into 1..TotalPages.
    /// </summary>
    [ObservableProperty] private int _currentPage = 1;
    [ObservableProperty] private int _totalPages = 1;
    [ObservableProperty] private int _totalCount;
    [ObservableProperty] private string _pageLabel = "Page 1 of 1";
    [ObservableProperty] private bool _canGoPrev;
    /// <summary>
    /// Next-page counterpart of CanGoPrev, set by ApplyFilter.
    /// </summary>
    [ObservableProperty] private bool _canGoNext_Page;
    [ObservableProperty] private bool _hasMultiplePages;
    /// <summary>
    /// The initial period is the month and year current when the view model is built.
    /// </summary>
    [ObservableProperty] private int _selectedMonth = DateTime.Now.Month;
    [ObservableProperty] private int _selectedYear = DateTime.Now.Year;

    /// <summary>
    /// Display strings that LoadAsync computes from all loaded transactions, not just the filtered
    /// ones.
    /// </summary>
    [ObservableProperty] private string _periodIncome = "$0.00";
    [ObservableProperty] private string _periodSpending = "$0.00";
    [ObservableProperty] private string _periodNet = "$0.00";
    /// <summary>
    /// Green when the net is zero or positive and red when it is negative, as set by LoadAsync.
    /// </summary>
    [ObservableProperty] private string _periodNetColor = "#10B981";
    [ObservableProperty] private string _loadError = string.Empty;

    public ObservableCollection<string> BulkCategoryOptions { get; } = new();

    [ObservableProperty] private bool _showCategorySuggestion;
    [ObservableProperty] private string _suggestionMerchant = string.Empty;
    [ObservableProperty] private string _suggestionCategoryName = string.Empty;
    [ObservableProperty] private int _suggestionCount;
    /// <summary>
    /// Kept between CheckCategorySuggestionAsync and ApplyCategorySuggestionAsync, together with
    /// the id list below. Both are emptied when the suggestion is applied or dismissed.
    /// </summary>
    private int _suggestionCategoryId;
    private List<int> _suggestionTxIds = new();

    /// <summary>
    /// With merchant X and a count of 1 this reads "Apply to 1 other X transaction?"; a count of 3
    /// gives "transactions?". It is raised again whenever the merchant or the count changes.
    /// </summary>
    public string SuggestionMessage => $"Apply to {SuggestionCount} other {SuggestionMerchant} transaction{(SuggestionCount == 1 ? "" : "s")}?";

    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private bool _statusSuccess = true;
    [ObservableProperty] private bool _showStatus;
    [ObservableProperty] private string _filterCategory = "All";
    [ObservableProperty] private string _filterAccount = "All";
    [ObservableProperty] private bool _showCleanupStatus;
    [ObservableProperty] private string _cleanupStatus = string.Empty;
    [ObservableProperty] private bool _isCleaningMerchants;

    public string StatusBg => StatusSuccess ? "#DFF6DD" : "#FDF3F2";
    public string StatusFg => StatusSuccess ? "#107C10" : "#C42B1C";

    public ObservableCollection<string> CategoryFilters { get; } = new();
    public ObservableCollection<string> AccountFilters { get; } = new();
    /// <summary>
    /// _allRows holds everything the last load returned. _filteredRows holds the filtered, sorted
    /// list across all pages and is what the current-view export writes. DisplayedRows holds only
    /// the current page.
    /// </summary>
    private List<TransactionRowItem> _allRows = new();
    private List<TransactionRowItem> _filteredRows = new();
    public ObservableCollection<TransactionRowItem> DisplayedRows { get; } = new();

    /// <summary>
    /// MonthNames has a thirteenth, empty entry for twelve-month calendars, which is dropped.
    /// Twelve names remain, so index i is month i+1, matching MonthIndex.
    /// </summary>
    public ObservableCollection<string> Months { get; } = new(
        CultureInfo.CurrentCulture.DateTimeFormat.MonthNames.Where(m => !string.IsNullOrEmpty(m)));

    /// <summary>
    /// Eight years, running from five years before the current year to two years after it.
    /// </summary>
    public ObservableCollection<int> Years { get; } = new(
        Enumerable.Range(DateTime.Now.Year - 5, 8));

    /// <summary>
    /// Zero-based month for a picker. Setting it reloads the period.
    /// </summary>
    public int MonthIndex
    {
        get => SelectedMonth - 1;
        set { SelectedMonth = value + 1; _ = LoadAsync(); }
    }

    /// <summary>
    /// Returns -1 when SelectedYear is not in Years, for example after month stepping passes the
    /// last listed year. The setter ignores negative values.
    /// </summary>
    public int YearIndex
    {
        get => Years.IndexOf(SelectedYear);
        set { if (value >= 0) { SelectedYear = Years[value]; _ = LoadAsync(); } }
    }

    /// <summary>
    /// The first load is started without awaiting it, so the view model is returned before any rows
    /// arrive and IsLoading reflects the fetch.
    /// </summary>
    public TransactionsViewModel(IDbContextFactory<AppDbContext> dbFactory, IServiceProvider services)
    {
        _dbFactory = dbFactory;
        _services = services;
        _ = LoadAsync();
    }

    /// <summary>
    /// In all-time mode, whether the box is empty decides what is loaded. Typing "a" into an empty
    /// box therefore reloads everything, while changing "a" to "ab" only refilters.
    /// </summary>
    partial void OnSearchTextChanged(string? oldValue, string newValue)
    {
        // New search results start from their first page.
        CurrentPage = 1;
        if (SearchAllMonths && string.IsNullOrWhiteSpace(oldValue) != string.IsNullOrWhiteSpace(newValue)) _ = LoadAsync();
        else ApplyFilter();
    }

    partial void OnNeedsReviewCountChanged(int value) => OnPropertyChanged(nameof(HasNeedsReview));

    partial void OnShowOnlyNeedsReviewChanged(bool value)
    {
        CurrentPage = 1;
        ApplyFilter();
    }

    partial void OnSearchAllMonthsChanged(bool value)
    {
        SearchAllLabel = value ? "All time" : "This month";
        CurrentPage = 1;
        _ = LoadAsync();
    }

    /// <summary>
    /// The confirm dialog is visible exactly while a row is pending.
    /// </summary>
    partial void OnPendingDeleteChanged(TransactionRowItem? value) => IsDeleteConfirmVisible = value != null;

    partial void OnSuggestionMerchantChanged(string value) => OnPropertyChanged(nameof(SuggestionMessage));

    partial void OnSuggestionCountChanged(int value) => OnPropertyChanged(nameof(SuggestionMessage));

    partial void OnStatusSuccessChanged(bool value)
    {
        OnPropertyChanged(nameof(StatusBg));
        OnPropertyChanged(nameof(StatusFg));
    }

    partial void OnFilterCategoryChanged(string value)
    {
        CurrentPage = 1;
        ApplyFilter();
    }

    partial void OnFilterAccountChanged(string value)
    {
        CurrentPage = 1;
        ApplyFilter();
    }

    /// <summary>
    /// Paging only re-slices the already filtered rows through ApplyFilter, and no database query
    /// runs.
    /// </summary>
    [RelayCommand] private void PrevPage() { if (CurrentPage > 1) { CurrentPage--; ApplyFilter(); } }
    [RelayCommand] private void NextPage() { if (CurrentPage < TotalPages) { CurrentPage++; ApplyFilter(); } }

    [RelayCommand]
    public async Task LoadAsync()
    {
        IsLoading = true;
        LoadError = string.Empty;
        try
        {
            // Every load, including one triggered by a save or a delete, returns to page 1.
            CurrentPage = 1;
            // A fresh context is created per load and disposed when the method leaves, so the rows
            // keep entities no live context tracks.
            await using var db = await _dbFactory.CreateDbContextAsync();

            // Account, Category and split categories are included so their names are available on
            // the rows built below without further queries.
            var query = db.Transactions
                .Include(t => t.Account)
                .Include(t => t.Category)
                .Include(t => t.Splits).ThenInclude(s => s.Category)
                .AsQueryable();

            // All-time loading happens only when the all-months toggle is on and the search box
            // has text. With an empty search the query stays limited to the selected month even in
            // all-time mode. In all-time mode a search that starts or empties reloads, so a term
            // typed later widens the load; other edits refilter the rows already loaded.
            if (!SearchAllMonths || string.IsNullOrWhiteSpace(SearchText))
            {
                // Covers the whole selected month. For March, first is March 1 and last is April 1
                // minus one day, which is March 31.
                var first = new DateTime(SelectedYear, SelectedMonth, 1);
                var last = first.AddMonths(1).AddDays(-1);
                query = query.Where(t => t.TransactionDate >= first && t.TransactionDate <= last);
            }

            // Newest first, with Id breaking ties between rows on the same date. ApplyFilter sorts
            // again afterwards by the chosen column.
            var transactions = await query
                .OrderByDescending(t => t.TransactionDate)
                .ThenByDescending(t => t.Id)
                .ToListAsync();

            _allRows = transactions.Select(t => new TransactionRowItem(t)).ToList();

            // Counted over all loaded rows and ignoring the other filters, so the badge shows the
            // whole period.
            NeedsReviewCount = _allRows.Count(r => r.Transaction.NeedsReview);
            // Turning the review-only filter off when nothing needs review keeps the list from
            // going empty. That property's handler runs ApplyFilter itself.
            if (ShowOnlyNeedsReview && NeedsReviewCount == 0)
                ShowOnlyNeedsReview = false;

            // Preserve selections (don't force to "All" on every reload)
            var currentCat = FilterCategory;
            var currentAcc = FilterAccount;

            // The filter lists are rebuilt from the loaded rows with "All" first. A previous
            // choice that no longer occurs falls back to "All", and assigning a changed value
            // fires its handler, which refilters before the final ApplyFilter below.
            var distinctCategories = _allRows.Select(r => r.CategoryName).Distinct().OrderBy(c => c).ToList();
            CategoryFilters.Clear();
            foreach (var c in new[] { "All" }.Concat(distinctCategories))
                CategoryFilters.Add(c);
            FilterCategory = CategoryFilters.Contains(currentCat) ? currentCat : "All";

            var distinctAccounts = _allRows.Select(r => r.AccountName).Distinct().OrderBy(a => a).ToList();
            AccountFilters.Clear();
            foreach (var a in new[] { "All" }.Concat(distinctAccounts))
                AccountFilters.Add(a);
            FilterAccount = AccountFilters.Contains(currentAcc) ? currentAcc : "All";

            // Net adds the spending sum to income and the display shows spending as an absolute
            // value, so spending sums are negative here. For example, 2000 and -1500 give
            // $2,000.00, $1,500.00 and +$500.00.
            var income = TransactionAggregations.IncomeOnly(transactions).Sum(t => t.Amount);
            var spending = TransactionAggregations.SpendingOnly(transactions).Sum(t => t.Amount);
            var net = income + spending;

            PeriodIncome = $"${income:N2}";
            PeriodSpending = $"${Math.Abs(spending):N2}";
            PeriodNet = $"{(net < 0 ? "-" : "+")}${Math.Abs(net):N2}";
            PeriodNetColor = net >= 0 ? "#10B981" : "#EF4444";

            ApplyFilter();
        }
        catch (Exception ex)
        {
            // A corruption error is reported to DatabaseHealthService and shown with its recovery
            // text instead of the exception detail.
            if (DatabaseHealthService.IsCorruptionException(ex))
            {
                DatabaseHealthService.MarkCorrupted(ex.Message);
                LoadError = DatabaseHealthService.RecoveryMessage;
            }
            else
            {
                // Other errors show the whole inner-exception chain joined by arrows, as in
                // "Failed to load transactions: A → B".
                var msg = new System.Text.StringBuilder();
                msg.Append("Failed to load transactions: ").Append(ex.Message);
                var inner = ex.InnerException;
                while (inner != null)
                {
                    msg.Append(" → ").Append(inner.Message);
                    inner = inner.InnerException;
                }
                LoadError = msg.ToString();
            }
            // All row lists and counts are emptied so nothing stale appears beside the error.
            _allRows = _filteredRows = new List<TransactionRowItem>();
            DisplayedRows.Clear();
            TotalCount = 0;
            PageLabel = "—";
        }
        finally
        {
            // Cleared whether the load succeeded or failed.
            IsLoading = false;
        }
    }

    /// <summary>
    /// Runs entirely in memory over _allRows. It is the only method that sets the paging properties
    /// and fills DisplayedRows, and every filter, sort and page change goes through it.
    /// </summary>
    private void ApplyFilter()
    {
        // The term is trimmed, so a search of only spaces matches every row.
        var term = SearchText.Trim().ToLowerInvariant();
        IEnumerable<TransactionRowItem> query = _allRows;

        if (!string.IsNullOrEmpty(term))
            query = query.Where(r =>
                r.Description.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                r.AccountName.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                r.CategoryName.Contains(term, StringComparison.OrdinalIgnoreCase));

        // Exact string matches against values that come from the same row properties that filled
        // the filter lists.
        if (FilterCategory != "All")
            query = query.Where(r => r.CategoryName == FilterCategory);

        if (FilterAccount != "All")
            query = query.Where(r => r.AccountName == FilterAccount);

        if (ShowOnlyNeedsReview)
            query = query.Where(r => r.Transaction.NeedsReview);

        query = SortColumn switch
        {
            "Description" => SortAscending ? query.OrderBy(r => r.Description) : query.OrderByDescending(r => r.Description),
            "Account" => SortAscending ? query.OrderBy(r => r.AccountName) : query.OrderByDescending(r => r.AccountName),
            "Category" => SortAscending ? query.OrderBy(r => r.CategoryName) : query.OrderByDescending(r => r.CategoryName),
            "Amount" => SortAscending ? query.OrderBy(r => r.Transaction.Amount) : query.OrderByDescending(r => r.Transaction.Amount),
            _ => SortAscending ? query.OrderBy(r => r.Transaction.TransactionDate) : query.OrderByDescending(r => r.Transaction.TransactionDate),
        };

        // The filtered, sorted list is materialised once, and _filteredRows keeps every page of it
        // for export.
        var filtered = _filteredRows = query.ToList();
        TotalCount = filtered.Count;
        // For 160 rows, ceiling(160 / 75) gives 3 pages. Zero rows still gives one page, so the
        // clamp below always has a valid range.
        TotalPages = Math.Max(1, (int)Math.Ceiling(TotalCount / (double)PageSize));
        CurrentPage = Math.Clamp(CurrentPage, 1, TotalPages);
        CanGoPrev = CurrentPage > 1;
        CanGoNext_Page = CurrentPage < TotalPages;
        HasMultiplePages = TotalPages > 1;

        // On page 3 of 160 rows, rangeStart is 151 and rangeEnd is min(225, 160) = 160, so the
        // label reads "151–160 of 160 · Page 3 of 3".
        int rangeEnd = Math.Min(CurrentPage * PageSize, TotalCount);
        int rangeStart = TotalCount == 0 ? 0 : (CurrentPage - 1) * PageSize + 1;
        PageLabel = TotalCount == 0 ? "No transactions"
            : TotalPages == 1 ? $"{TotalCount} transaction{(TotalCount == 1 ? "" : "s")}"
            : $"{rangeStart}–{rangeEnd} of {TotalCount}  ·  Page {CurrentPage} of {TotalPages}";

        // Cleared and refilled rather than replaced, because the view binds to this get-only
        // collection.
        DisplayedRows.Clear();
        foreach (var r in filtered.Skip((CurrentPage - 1) * PageSize).Take(PageSize))
            DisplayedRows.Add(r);
    }

    /// <summary>
    /// Opens a blank dialog on a new dialog context. The close callback reloads only when it
    /// receives a saved transaction, meaning a non-null value.
    /// </summary>
    [RelayCommand]
    private async Task AddTransactionAsync()
    {
        _dialogContext?.Dispose();
        _dialogContext = await _dbFactory.CreateDbContextAsync();

        var vm = new TransactionDialogViewModel(_dialogContext);
        vm.OnClose = async saved =>
        {
            IsDialogOpen = false;
            DialogVm = null;
            HideOverlay?.Invoke();
            _dialogContext?.Dispose();
            _dialogContext = null;
            if (saved != null)
                await LoadAsync();
        };
        DialogVm = vm;
        IsDialogOpen = true;
        ShowOverlay?.Invoke(vm);
    }

    [RelayCommand]
    private async Task EditTransactionAsync(TransactionRowItem? row)
    {
        if (row == null) return;

        // The category before editing is taken from the row's loaded copy, so it can be compared
        // with the saved value on close.
        var originalCategoryId = row.Transaction.CategoryId;

        _dialogContext?.Dispose();
        _dialogContext = await _dbFactory.CreateDbContextAsync();

        // Reloaded through the dialog context together with its splits, so the dialog works on an
        // entity that context tracks. If no transaction has this id any more, the context is
        // dropped and the list reloads.
        var tx = await _dialogContext.Transactions
            .Include(t => t.Splits)
            .FirstOrDefaultAsync(t => t.Id == row.Transaction.Id);

        if (tx == null)
        {
            _dialogContext.Dispose();
            _dialogContext = null;
            await LoadAsync();
            return;
        }

        var vm = new TransactionDialogViewModel(_dialogContext, tx);
        vm.OnClose = async saved =>
        {
            IsDialogOpen = false;
            DialogVm = null;
            HideOverlay?.Invoke();
            _dialogContext?.Dispose();
            _dialogContext = null;
            // The reload runs before the suggestion check, and a suggestion only follows a change
            // to a non-null category.
            if (saved != null)
            {
                await LoadAsync();
                // Check if category changed and offer propagation
                if (saved.CategoryId != null && saved.CategoryId != originalCategoryId)
                {
                    await CheckCategorySuggestionAsync(saved);
                }
            }
        };
        DialogVm = vm;
        IsDialogOpen = true;
        ShowOverlay?.Invoke(vm);
    }

    [RelayCommand]
    private async Task SplitTransactionAsync(TransactionRowItem? row)
    {
        if (row == null) return;

        _dialogContext?.Dispose();
        _dialogContext = await _dbFactory.CreateDbContextAsync();

        var tx = await _dialogContext.Transactions
            .Include(t => t.Splits)
            .FirstOrDefaultAsync(t => t.Id == row.Transaction.Id);

        if (tx == null)
        {
            _dialogContext.Dispose();
            _dialogContext = null;
            await LoadAsync();
            return;
        }

        var vm = new TransactionDialogViewModel(_dialogContext, tx);
        // Uses the same dialog and close handling as editing, switched into split mode, but with
        // no category suggestion afterwards.
        vm.IsSplitMode = true;
        vm.OnClose = async saved =>
        {
            IsDialogOpen = false;
            DialogVm = null;
            HideOverlay?.Invoke();
            _dialogContext?.Dispose();
            _dialogContext = null;
            if (saved != null)
                await LoadAsync();
        };
        DialogVm = vm;
        IsDialogOpen = true;
        ShowOverlay?.Invoke(vm);
    }

    /// <summary>
    /// Finds other transactions with the same merchant name that are not already in the new
    /// category. If there are any, it stores their ids and shows the suggestion banner. Any failure
    /// is swallowed, and then no banner appears.
    /// </summary>
    private async Task CheckCategorySuggestionAsync(Transaction saved)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(saved.MerchantName)) return;
            var catId = saved.CategoryId;
            if (catId == null) return;

            await using var db = await _dbFactory.CreateDbContextAsync();
            var merchant = saved.MerchantName;
            var catIdValue = catId.Value;

            var txIds = await db.Transactions
                .Where(t => t.Id != saved.Id && t.MerchantName == merchant && t.CategoryId != catIdValue)
                .Select(t => t.Id)
                .ToListAsync();

            if (txIds.Count == 0) return;

            // If no category has this id, the message falls back to "this category".
            var catName = await db.Categories.Where(c => c.Id == catIdValue).Select(c => c.Name).FirstOrDefaultAsync();

            _suggestionTxIds = txIds;
            _suggestionCategoryId = catIdValue;
            SuggestionMerchant = merchant;
            SuggestionCategoryName = catName ?? "this category";
            SuggestionCount = txIds.Count;
            ShowCategorySuggestion = true;
        }
        catch
        {
            // Best-effort only
        }
    }

    [RelayCommand]
    private async Task ApplyCategorySuggestionAsync()
    {
        // The held ids and labels are copied and cleared before the first await, so a second click
        // finds an empty list and only hides the banner.
        if (_suggestionTxIds.Count == 0)
        {
            ShowCategorySuggestion = false;
            return;
        }

        var ids = _suggestionTxIds;
        var catId = _suggestionCategoryId;
        var merchantTag = SuggestionMerchant;
        var catTag = SuggestionCategoryName;
        var count = ids.Count;
        ShowCategorySuggestion = false;
        _suggestionTxIds = new();

        await using var db = await _dbFactory.CreateDbContextAsync();
        // Ids that no longer exist simply are not found. The status count is still the number of
        // stored ids.
        var txs = await db.Transactions
            .Where(t => ids.Contains(t.Id))
            .ToListAsync();

        foreach (var tx in txs)
            tx.CategoryId = catId;

        await db.SaveChangesAsync();
        StatusMessage = $"{count} {merchantTag} transaction{(count == 1 ? "" : "s")} → {catTag}";
        StatusSuccess = true;
        ShowStatus = true;
        await LoadAsync();
        // Hides the status after three seconds. The continuation may run off the UI thread, so the
        // change is posted through the Avalonia dispatcher.
        _ = Task.Delay(3000).ContinueWith(_ => Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => ShowStatus = false));
    }

    [RelayCommand]
    private void DismissCategorySuggestion()
    {
        ShowCategorySuggestion = false;
        _suggestionTxIds = new();
    }

    [RelayCommand]
    private void DeleteTransaction(TransactionRowItem? row)
    {
        // Only stages the row; nothing is deleted until ConfirmDeleteAsync runs.
        if (row == null) return;
        PendingDelete = row;
    }

    [RelayCommand]
    private async Task ApproveTransactionAsync(TransactionRowItem? row)
    {
        // Clears the review flag in the database first and then on the in-memory row, so the list
        // updates without a reload.
        if (row == null || !row.Transaction.NeedsReview) return;

        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            var tracked = await db.Transactions.FindAsync(row.Transaction.Id);
            if (tracked == null) { await LoadAsync(); return; }
            // If the database copy is already approved, nothing is saved and the in-memory row
            // keeps its flag.
            if (!tracked.NeedsReview) return;

            tracked.NeedsReview = false;
            await db.SaveChangesAsync();

            row.Transaction.NeedsReview = false;
            row.NotifyReviewChanged();
            // Decremented locally instead of recounted, and Math.Max keeps it from dropping below
            // zero.
            NeedsReviewCount = Math.Max(0, NeedsReviewCount - 1);

            // Turning the filter off refilters through its handler, so only the other branch calls
            // ApplyFilter directly.
            if (ShowOnlyNeedsReview && NeedsReviewCount == 0)
                ShowOnlyNeedsReview = false;
            else
                ApplyFilter();
        }
        catch (Exception ex)
        {
            if (DatabaseHealthService.IsCorruptionException(ex))
            {
                DatabaseHealthService.MarkCorrupted(ex.Message);
                LoadError = DatabaseHealthService.RecoveryMessage;
                return;
            }
            LoadError = "Could not approve transaction: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task ApproveAllVisibleAsync()
    {
        // Only the current page's rows are approved; matching rows on other pages keep their flag.
        var visibleNeedingReview = DisplayedRows.Where(r => r.Transaction.NeedsReview).ToList();
        if (visibleNeedingReview.Count == 0) return;

        var ids = visibleNeedingReview.Select(r => r.Transaction.Id).ToList();

        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            var txs = await db.Transactions.Where(t => ids.Contains(t.Id)).ToListAsync();
            foreach (var tx in txs)
                tx.NeedsReview = false;
            await db.SaveChangesAsync();

            foreach (var row in visibleNeedingReview)
            {
                row.Transaction.NeedsReview = false;
                row.NotifyReviewChanged();
            }
            // Subtracts the number of visible rows handled, whether or not every id was found in
            // the database.
            NeedsReviewCount = Math.Max(0, NeedsReviewCount - visibleNeedingReview.Count);

            if (ShowOnlyNeedsReview && NeedsReviewCount == 0)
                ShowOnlyNeedsReview = false;
            else
                ApplyFilter();
        }
        catch (Exception ex)
        {
            if (DatabaseHealthService.IsCorruptionException(ex))
            {
                DatabaseHealthService.MarkCorrupted(ex.Message);
                LoadError = DatabaseHealthService.RecoveryMessage;
                return;
            }
            LoadError = "Could not approve transactions: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task ConfirmDeleteAsync()
    {
        if (PendingDelete == null) return;
        var row = PendingDelete;
        PendingDelete = null; // close dialog immediately

        // The transaction's amount is subtracted from its account balance before removal. A -40
        // expense therefore turns a balance of 100 into 140, and both changes are saved in one
        // SaveChangesAsync.
        await using var db = await _dbFactory.CreateDbContextAsync();
        var tracked = await db.Transactions.FindAsync(row.Transaction.Id);
        if (tracked == null) { await LoadAsync(); return; }

        var account = await db.Accounts.FindAsync(tracked.AccountId);
        if (account != null)
            account.Balance -= tracked.Amount;

        db.Transactions.Remove(tracked);
        await db.SaveChangesAsync();
        // Signals NetWorthViewModel once the balance has moved.
        NetWorthViewModel.NotifyAssetsChanged();
        await LoadAsync();
    }

    [RelayCommand]
    private void CancelDelete() => PendingDelete = null;

    [RelayCommand]
    private void SortBy(string column)
    {
        // Clicking the current column flips the direction. A new column starts ascending only for
        // Description, so clicking Amount twice gives descending and then ascending.
        if (SortColumn == column)
            SortAscending = !SortAscending;
        else
        {
            SortColumn = column;
            SortAscending = column == "Description"; // A-Z on desc
        }
        ApplyFilter();
    }

    [RelayCommand]
    private async Task AssignCategoryAsync(TransactionRowItem? row)
    {
        // Category assignment goes through the full edit dialog, so a category change there also
        // offers the merchant suggestion.
        await EditTransactionAsync(row);
    }

    [RelayCommand]
    private void PreviousMonth()
    {
        // January wraps to December of the previous year. MonthIndex and YearIndex are derived
        // from SelectedMonth and SelectedYear, so their changes are raised by hand.
        if (SelectedMonth == 1) { SelectedMonth = 12; SelectedYear--; }
        else SelectedMonth--;
        OnPropertyChanged(nameof(MonthIndex));
        OnPropertyChanged(nameof(YearIndex));
        _ = LoadAsync();
    }

    [RelayCommand]
    private void NextMonth()
    {
        // December wraps to January of the next year, with the same notifications and reload as
        // PreviousMonth.
        if (SelectedMonth == 12) { SelectedMonth = 1; SelectedYear++; }
        else SelectedMonth++;
        OnPropertyChanged(nameof(MonthIndex));
        OnPropertyChanged(nameof(YearIndex));
        _ = LoadAsync();
    }

    [RelayCommand]
    private async Task AutoCategorizeAsync()
    {
        StatusMessage = "Running auto-categorization...";
        StatusSuccess = true;
        ShowStatus = true;

        await using var db = await _dbFactory.CreateDbContextAsync();
        // RunAsync returns how many transactions it changed, and only a nonzero count triggers a
        // reload. Either message stays up for four seconds.
        var updated = await AutoCategorize.RunAsync(db);

        if (updated > 0)
        {
            StatusMessage = $"Done — {updated} transaction{(updated == 1 ? "" : "s")} categorized.";
            await LoadAsync();
        }
        else
        {
            StatusMessage = "All transactions already have categories.";
        }

        await Task.Delay(4000);
        ShowStatus = false;
    }

    [RelayCommand]
    private async Task CleanMerchantNamesAsync()
    {
        // IsCleaningMerchants keeps runs from overlapping while one is in progress.
        if (IsCleaningMerchants) return;
        IsCleaningMerchants = true;
        ShowCleanupStatus = true;
        CleanupStatus = "Scanning transactions...";
        try
        {
            var cleaner = _services.GetRequiredService<MerchantCleaningService>();
            // One context is used for the scan and for every batch below.
            await using var db = await _dbFactory.CreateDbContextAsync();

            // Rows with no merchant name are processed, and named rows whose description a
            // merchant rule matches, so a new rule reaches rows already named. Rows the cleaner
            // leaves unchanged stay as they are and are scanned again on every run.
            var pendingIds = (await db.Transactions
                .Select(t => new { t.Id, t.Description, t.MerchantName })
                .ToListAsync())
                .Where(t => string.IsNullOrEmpty(t.MerchantName) || cleaner.MatchesRule(t.Description))
                .Select(t => t.Id)
                .ToList();

            if (pendingIds.Count == 0)
            {
                CleanupStatus = "No transactions needed cleanup.";
                await Task.Delay(3000);
                ShowCleanupStatus = false;
                return;
            }

            CleanupStatus = $"Cleaning {pendingIds.Count} transactions...";
            int cleaned = 0;
            // Transactions are loaded and saved 200 at a time. For example, 450 ids run as batches
            // of 200, 200 and 50, each saved before the next is fetched.
            const int batchSize = 200;

            for (int i = 0; i < pendingIds.Count; i += batchSize)
            {
                var batch = pendingIds.Skip(i).Take(batchSize).ToList();
                var transactions = await db.Transactions
                    .Where(t => batch.Contains(t.Id))
                    .ToListAsync();

                foreach (var tx in transactions)
                {
                    var clean = cleaner.Clean(tx.Description);
                    // A result equal to the raw description or to the name already there is not
                    // counted or stored, so the name stays as it was in that case.
                    if (!string.IsNullOrWhiteSpace(clean) && clean != tx.Description && clean != tx.MerchantName)
                    {
                        tx.MerchantName = clean;
                        cleaned++;
                    }
                }
                await db.SaveChangesAsync();
            }

            // The count covers only the names actually changed, which can be fewer than the number
            // scanned.
            CleanupStatus = $"Done - cleaned {cleaned} transaction{(cleaned == 1 ? "" : "s")}.";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            CleanupStatus = $"Cleanup failed: {ex.Message}";
        }
        finally
        {
            // The finally block runs before the delay below, so a new cleanup can start while the
            // last message is still shown.
            IsCleaningMerchants = false;
        }

        // Reached after success or failure, but not after the early return for nothing to clean,
        // which has its own delay.
        await Task.Delay(5000);
        ShowCleanupStatus = false;
    }

    [RelayCommand]
    private async Task ToggleBulkModeAsync()
    {
        // Entering bulk mode loads all category names in order and preselects the first one. The
        // selection reset for both directions happens in OnIsBulkModeChanged.
        IsBulkMode = !IsBulkMode;
        if (IsBulkMode)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            var cats = await db.Categories.OrderBy(c => c.Name).Select(c => c.Name).ToListAsync();
            BulkCategoryOptions.Clear();
            foreach (var c in cats)
                BulkCategoryOptions.Add(c);
            BulkCategory = cats.FirstOrDefault() ?? string.Empty;
        }
    }

    /// <summary>
    /// Clears selection whenever bulk mode turns on or off. Only the rows on the current page are
    /// touched.
    /// </summary>
    partial void OnIsBulkModeChanged(bool value)
    {
        foreach (var r in DisplayedRows)
        {
            r.IsSelected = false;
            r.NotifySelection();
        }
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(HasSelection));
    }

    [RelayCommand]
    private void ToggleRowSelection(TransactionRowItem? row)
    {
        if (row == null) return;
        // Each selection change raises SelectedCount and HasSelection by hand, because neither
        // property notifies on its own.
        row.IsSelected = !row.IsSelected;
        row.NotifySelection();
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(HasSelection));
    }

    [RelayCommand]
    private void SelectAll()
    {
        foreach (var r in DisplayedRows)
        {
            r.IsSelected = true;
            r.NotifySelection();
        }
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(HasSelection));
    }

    [RelayCommand]
    private void SelectNone()
    {
        foreach (var r in DisplayedRows)
        {
            r.IsSelected = false;
            r.NotifySelection();
        }
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(HasSelection));
    }

    [RelayCommand]
    private async Task ApplyBulkCategoryAsync()
    {
        var selected = DisplayedRows.Where(r => r.IsSelected).ToList();
        // Only selected rows on the current page count, and an empty category choice does nothing.
        if (selected.Count == 0 || string.IsNullOrEmpty(BulkCategory)) return;

        await using var db = await _dbFactory.CreateDbContextAsync();
        // The category is looked up by name. If none matches, nothing changes and no status
        // appears.
        var cat = await db.Categories.FirstOrDefaultAsync(c => c.Name == BulkCategory);
        if (cat != null)
        {
            // Split transactions are skipped — applying the same category to
            // every row would leave the UI and DB disagreeing about what
            // the transaction shows. Only apply to non-split rows.
            var skippedSplits = selected.Count(r => r.Transaction.HasSplits);
            var applicable = selected.Where(r => !r.Transaction.HasSplits).ToList();
            var ids = applicable.Select(r => r.Transaction.Id).ToList();

            var txs = await db.Transactions.Where(t => ids.Contains(t.Id)).ToListAsync();
            foreach (var tx in txs)
                tx.CategoryId = cat.Id;

            await db.SaveChangesAsync();
            StatusMessage = skippedSplits > 0
                ? $"{applicable.Count} → {BulkCategory}. Skipped {skippedSplits} split transaction{(skippedSplits == 1 ? "" : "s")}."
                : $"{applicable.Count} transaction{(applicable.Count == 1 ? "" : "s")} → {BulkCategory}";
            StatusSuccess = true;
            ShowStatus = true;
            // Bulk mode is switched off after the reload, which clears the selection flags on the
            // new rows.
            await LoadAsync();
            IsBulkMode = false;
            await Task.Delay(3000);
            ShowStatus = false;
        }
    }

    [RelayCommand]
    private void ImportTransactions()
    {
        // The dialog's context lives as long as the dialog and is disposed when it closes.
        var importService = _services.GetRequiredService<OFXImportService>();
        // The picker delegate set by the view is wrapped, so the dialog receives null when the
        // view has not set one.
        var importDb = _dbFactory.CreateDbContext();
        var vm = new ImportViewModel(importDb, importService);
        vm.PickFileAsync = async () => PickImportFileAsync is not null ? await PickImportFileAsync() : null;
        vm.OnClose = async result =>
        {
            importDb.Dispose();
            IsImportOpen = false;
            ImportVm = null;
            HideOverlay?.Invoke();
            // Reloads only when the import succeeded and added at least one row.
            if (result?.IsSuccess == true && result.Imported > 0)
                await LoadAsync();
        };
        ImportVm = vm;
        IsImportOpen = true;
        ShowOverlay?.Invoke(vm);
    }

    /// <summary>
    /// Set by the view to show file pickers. The export commands return early while
    /// PickExportFileAsync is unset, and a null path from the picker cancels.
    /// </summary>
    public Func<System.Threading.Tasks.Task<string>>? PickImportFileAsync { get; set; }
    public Func<string, System.Threading.Tasks.Task<string>>? PickExportFileAsync { get; set; }

    [RelayCommand]
    private async Task ExportToExcelAsync()
    {
        if (PickExportFileAsync is null) return;
        // The file name uses the selected month even when all-time rows are loaded. Every
        // filtered row is written, on all pages.
        var filename = $"Transactions_{SelectedYear}_{SelectedMonth:D2}.csv";
        var path = await PickExportFileAsync(filename);
        if (path is null) return;
        await WriteCsvAsync(path, _filteredRows);
    }

    [RelayCommand]
    private async Task ExportAllAsync()
    {
        if (PickExportFileAsync is null) return;
        // Loads every transaction, ignoring the filters and the period, newest first. Only account
        // and category are included, which is all WriteCsvAsync reads.
        var path = await PickExportFileAsync("Transactions_All.csv");
        if (path is null) return;

        await using var db = await _dbFactory.CreateDbContextAsync();
        var allTx = await db.Transactions
            .Include(t => t.Account)
            .Include(t => t.Category)
            .OrderByDescending(t => t.TransactionDate)
            .ToListAsync();

        var rows = allTx.Select(t => new TransactionRowItem(t)).ToList();
        await WriteCsvAsync(path, rows);
    }

    /// <summary>
    /// Text fields are quoted with inner quotes doubled, so Ab "c" becomes "Ab ""c""". Dates are
    /// written as yyyy-MM-dd, and Source depends on whether the row was imported.
    /// </summary>
    private static async System.Threading.Tasks.Task WriteCsvAsync(string path, IEnumerable<TransactionRowItem> rows)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Date,Description,Account,Category,Amount,Source");
        foreach (var t in rows)
        {
            var date = t.Transaction.TransactionDate.ToString("yyyy-MM-dd");
            var desc = "\"" + t.Description.Replace("\"", "\"\"") + "\"";
            var account = "\"" + t.AccountName.Replace("\"", "\"\"") + "\"";
            var category = "\"" + t.CategoryName.Replace("\"", "\"\"") + "\"";
            // The amount is written with a decimal point in every culture, so a decimal comma
            // never splits it into two columns.
            var amount = t.Transaction.Amount.ToString("F2", CultureInfo.InvariantCulture);
            var source = t.IsImported ? "Imported" : "Manual";
            sb.AppendLine($"{date},{desc},{account},{category},{amount},{source}");
        }
        // The whole file is built in memory and written in one call, replacing any file already at
        // that path.
        await System.IO.File.WriteAllTextAsync(path, sb.ToString());
    }

    /// <summary>
    /// Set by the host view. Every dialog opener calls ShowOverlay with its view model and every
    /// close callback calls HideOverlay, and both calls are skipped while unset.
    /// </summary>
    public Action<object>? ShowOverlay { get; set; }
    public Action? HideOverlay { get; set; }

    /// <summary>
    /// IsDialogOpen and DialogVm describe the add, edit or split dialog, while IsImportOpen and
    /// ImportVm describe the import dialog.
    /// </summary>
    [ObservableProperty] private bool _isDialogOpen;
    [ObservableProperty] private TransactionDialogViewModel? _dialogVm;

    [ObservableProperty] private bool _isImportOpen;
    [ObservableProperty] private ImportViewModel? _importVm;
}
