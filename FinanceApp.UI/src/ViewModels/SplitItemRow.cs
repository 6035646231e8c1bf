using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using FinanceApp.Data.Models;

namespace FinanceApp.UI.ViewModels;

/// <summary>Represents a single row in the split-transaction UI list.</summary>
public partial class SplitItemRow : ObservableObject
{
    /// <summary>
    /// The collection is shared, not copied, so edits by the dialog appear in every row.
    /// </summary>
    public SplitItemRow(ObservableCollection<Category> categories)
    {
        Categories = categories;
    }

    /// <summary>Shared subset of categories valid for this split's account type.</summary>
    public ObservableCollection<Category> Categories { get; }

    /// <summary>Database Id of the split (null for new unsaved splits).</summary>
    public int? PersistedId { get; set; }

    /// <summary>The category ID resolved from the selected index.</summary>
    public int? SelectedCategoryId
    {
        get
        {
            // Out-of-range indexes, including -1 for no selection or a stale index after the
            // shared list shrinks, yield null instead of throwing.
            if (Categories.Count <= SelectedCategoryIndex || SelectedCategoryIndex < 0)
                return null;
            return Categories[SelectedCategoryIndex].Id;
        }
    }

    [ObservableProperty]
    private int _selectedCategoryIndex;

    [ObservableProperty]
    private decimal _amount;
    /// <summary>Raised when <see cref="Amount"/> changes so the dialog can update the remaining-balance display.</summary>
    public event System.EventHandler? AmountChanged;
    /// <summary>
    /// Generated hook runs only when the value actually changes, so setting the same amount raises
    /// no event.
    /// </summary>
    partial void OnAmountChanged(decimal value) => AmountChanged?.Invoke(this, System.EventArgs.Empty);

    [ObservableProperty]
    private string _notes = string.Empty;
}
