/*
 * Wraps one transaction for a list row and computes every display value (text, colors, flags) from
 * the wrapped Transaction each time it is read. Change events come only from NotifySelection and
 * NotifyReviewChanged, and the IsSelected setter calls the first. Code that changes the
 * Transaction directly must call the matching method, or bound views keep showing old values.
 */
using System.ComponentModel;
using FinanceApp.Data.Models;

namespace FinanceApp.UI.ViewModels;

/// <summary>Wraps a Transaction with display-ready computed properties for the Avalonia DataTemplate.</summary>
public class TransactionRowItem : INotifyPropertyChanged
{
    private bool _isSelected;
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Also raises RowBackground, because that value is derived from IsSelected and a binding to it
    /// would otherwise keep the old color.
    /// </summary>
    public void NotifySelection()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RowBackground)));
    }

    /// <summary>
    /// Selection is shown only through this color string, and unselected rows return Transparent.
    /// </summary>
    public string RowBackground => IsSelected ? "#331E6EC8" : "Transparent";

    public Transaction Transaction { get; }

    public bool IsSelected
    {
        get => _isSelected;
        // Notifies on every set, even when the new value equals the old one.
        set { _isSelected = value; NotifySelection(); }
    }

    /// <summary>
    /// The merchant name takes precedence when present, while FullDesc always returns the raw
    /// description.
    /// </summary>
    public string Description  => Transaction.MerchantName ?? Transaction.Description;
    public string FullDesc     => Transaction.Description;
    public string AccountName  => Transaction.Account?.Name ?? string.Empty;

    // Split awareness
    public bool   HasSplits    => Transaction.HasSplits;
    public int    SplitCount   => Transaction.Splits?.Count ?? 0;
    /// <summary>
    /// Split transactions show a count instead of a category, so three splits give "Split (3)".
    /// Otherwise a missing category shows "Uncategorized".
    /// </summary>
    public string CategoryName => HasSplits
        ? $"Split ({SplitCount})"
        : Transaction.Category?.Name ?? "Uncategorized";
    public string CategoryColor => HasSplits
        ? "#6B7280"
        : Transaction.Category?.Color ?? "#9E9E9E";
    /// <summary>
    /// Builds one line per split, joined with newlines. A -12.5 split in Food gives "Food:
    /// -$12.50", and a null Splits list yields an empty string.
    /// </summary>
    public string SplitTooltip => HasSplits
        ? string.Join("\n", Transaction.Splits?.Select(s =>
            $"{s.Category?.Name ?? "Uncategorized"}: {(s.Amount < 0 ? "-" : "+")}${Math.Abs(s.Amount):N2}")
          ?? Enumerable.Empty<string>())
        : string.Empty;

    /// <summary>
    /// The sign is written explicitly and the magnitude uses N2, so in an en-US culture -1234.5
    /// shows "-$1,234.50" and zero shows "+$0.00".
    /// </summary>
    public string AmountDisplay => $"{(Transaction.Amount < 0 ? "-" : "+")}${Math.Abs(Transaction.Amount):N2}";
    public string AmountColor   => Transaction.Amount < 0 ? "#EF4444" : "#10B981";
    public string DateDisplay   => Transaction.TransactionDate.ToString("MMM d");
    public string DateFull      => Transaction.TransactionDate.ToString("MMM d, yyyy");
    public bool   IsCleared     => Transaction.IsCleared;

    // Source badge
    public bool   IsImported     => Transaction.IsImported;
    public string SourceBadge    => IsImported ? "Imported" : "Manual";
    public string SourceBadgeBg  => IsImported ? "#EFF6FF" : "#F5F3FF";
    public string SourceBadgeFg  => IsImported ? "#1D4ED8" : "#6D28D9";
    /// <summary>
    /// Read from the app-wide settings on each get, with no change notification raised here.
    /// </summary>
    public bool   ShowSourceBadge => Program.UserSettings.ShowImportedBadge;

    // Notes
    public string Notes    => Transaction.Notes ?? string.Empty;
    public bool   HasNotes => !string.IsNullOrEmpty(Transaction.Notes);

    // Needs Review
    public bool NeedsReview => Transaction.NeedsReview;

    /// <summary>Call after mutating Transaction.NeedsReview to refresh badge display.</summary>
    public void NotifyReviewChanged()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NeedsReview)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SourceBadge)));
    }

    public TransactionRowItem(Transaction tx) { Transaction = tx; }
}
