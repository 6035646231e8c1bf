/*
 * Loads detected recurring payments from the detection service into three observable lists (all
 * items, those due, and dismissed ones) and keeps summary flags, counts and a monthly total in
 * step with them for the view. LoadAsync runs once from the constructor and again through its
 * generated command for a rescan. Dismiss and Restore call the service first, then move an item
 * between the lists and recompute the same summary values.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinanceApp.Services;

namespace FinanceApp.UI.ViewModels;

public partial class RecurringViewModel : ObservableObject
{
    private readonly RecurringDetectionService _service;

    public RecurringViewModel(RecurringDetectionService service)
    {
        _service = service;
        // Started without awaiting; LoadAsync catches its own exceptions and reports them through
        // LoadError.
        _ = LoadAsync();
    }

    public ObservableCollection<RecurringItem> Items { get; } = new();
    public ObservableCollection<RecurringItem> DueItems { get; } = new();
    public ObservableCollection<RecurringItem> Dismissed { get; } = new();

    [ObservableProperty] private bool _isLoading = true;
    [ObservableProperty] private string _loadError = string.Empty;
    [ObservableProperty] private bool _hasItems;
    [ObservableProperty] private bool _haveDue;
    [ObservableProperty] private bool _hasDismissed;
    [ObservableProperty] private string _totalMonthly = "$0";
    [ObservableProperty] private string _dueCount = "0";
    [ObservableProperty] private string _rescanLabel = "Rescan";
    [ObservableProperty] private string _rescanStatus = string.Empty;
    [ObservableProperty] private bool _showRescanStatus;
    [ObservableProperty] private bool _isScanning;

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsLoading = true;
        IsScanning = true;
        LoadError = string.Empty;
        RescanLabel = "Scanning...";
        ShowRescanStatus = false;
        // Clearing before the awaits means a rescan replaces the lists instead of appending
        // duplicates.
        Items.Clear();
        DueItems.Clear();
        Dismissed.Clear();

        try
        {
            var items = await _service.DetectAsync();
            var dismissed = await _service.GetDismissedAsync();

            foreach (var item in items)
            {
                Items.Add(item);
                // The same object goes into both lists, so Dismiss can remove it from each.
                if (item.IsDue) DueItems.Add(item);
            }

            foreach (var d in dismissed)
                Dismissed.Add(d);

            HasItems = Items.Count > 0;
            HaveDue = DueItems.Count > 0;
            HasDismissed = Dismissed.Count > 0;
            DueCount = DueItems.Count.ToString();
            UpdateTotal();

            // This figure sums raw TypicalAmount values without the frequency scaling used in
            // UpdateTotal.
            RescanStatus = $"Found {Items.Count} recurring · {DueItems.Count} due this week · ${Items.Sum(r => r.TypicalAmount):N0} in upcoming payments";
            ShowRescanStatus = true;
            // The banner hides after six seconds; the continuation runs off the UI thread, so the
            // property change is dispatched back to it.
            _ = Task.Delay(6000).ContinueWith(_ =>
                Dispatcher.UIThread.InvokeAsync(() => ShowRescanStatus = false));
        }
        catch (Exception ex)
        {
            // Corruption is flagged to the health service and replaced by its recovery message
            // rather than the raw error.
            if (DatabaseHealthService.IsCorruptionException(ex))
            {
                DatabaseHealthService.MarkCorrupted(ex.Message);
                LoadError = DatabaseHealthService.RecoveryMessage;
            }
            else
            {
                System.Text.StringBuilder sb = new();
                sb.Append("Failed to scan recurring transactions: ").Append(ex.Message);
                // Walks the inner-exception chain, giving for example "Failed to scan recurring
                // transactions: A → B".
                Exception? inner = ex.InnerException;
                while (inner != null)
                {
                    sb.Append(" → ").Append(inner.Message);
                    inner = inner.InnerException;
                }
                LoadError = sb.ToString();
            }
        }
        finally
        {
            // Runs on success and failure, so the scanning state and label always reset.
            IsLoading = false;
            IsScanning = false;
            RescanLabel = "Rescan";
        }
    }

    private void UpdateTotal()
    {
        // Converts each amount to a monthly figure: weekly 10 gives 43.30 and annual 120 gives 10,
        // for a sum of 53.30.
        var total = Items.Sum(r => r.Frequency switch
        {
            RecurringFrequency.Weekly     => r.TypicalAmount * 4.33m,
            RecurringFrequency.BiWeekly   => r.TypicalAmount * 2.17m,
            RecurringFrequency.Monthly    => r.TypicalAmount,
            RecurringFrequency.Quarterly  => r.TypicalAmount / 3,
            RecurringFrequency.Annual     => r.TypicalAmount / 12,
            _                             => r.TypicalAmount,
        });
        // N0 rounds to whole units, so 53.30 shows as "$53/mo".
        TotalMonthly = $"${total:N0}/mo";
    }

    [RelayCommand]
    private async Task Dismiss(RecurringItem item)
    {
        // The service call comes first; if it throws, the lists stay unchanged.
        await _service.DismissAsync(item.NormalisedName);
        Items.Remove(item);
        DueItems.Remove(item);
        Dismissed.Add(item);
        HasItems = Items.Count > 0;
        HaveDue = DueItems.Count > 0;
        HasDismissed = Dismissed.Count > 0;
        DueCount = DueItems.Count.ToString();
        UpdateTotal();
    }

    [RelayCommand]
    private async Task Restore(RecurringItem item)
    {
        await _service.RestoreAsync(item.NormalisedName);
        Dismissed.Remove(item);
        // A restored item is appended at the end, not returned to its scanned position.
        Items.Add(item);
        if (item.IsDue) DueItems.Add(item);
        HasItems = Items.Count > 0;
        HaveDue = DueItems.Count > 0;
        HasDismissed = Dismissed.Count > 0;
        DueCount = DueItems.Count.ToString();
        UpdateTotal();
    }
}
