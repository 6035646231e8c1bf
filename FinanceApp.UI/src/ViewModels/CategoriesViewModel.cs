/*
 * Wraps a Category as a list row and defines the ParentOption record for choosing a parent. Row
 * indent, dot size, background and font weight all follow from whether the category has a parent.
 * Each row keeps editable copies of its name and colour alongside its expanded state. A
 * subcategory row shows only while its ParentRow is expanded. ShouldShow is not raised
 * automatically, so after toggling a parent, NotifyVisibilityChanged must be called on its
 * children.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinanceApp.Services;
using FinanceApp.Data.Models;

namespace FinanceApp.UI.ViewModels;

public record ParentOption(int? Id, string Name);

/// <summary>
/// Wraps a Category for display plus holds its expanded state (for parent rows).
/// </summary>
public partial class CategoryRowItem : ObservableObject
{
    public CategoryRowItem(Category c, string parentName,
        ObservableCollection<ParentOption> parentOptions)
    {
        Category      = c;
        ParentOptions = parentOptions;
        // A null parent name is stored as an empty string, so bindings never receive null.
        ParentName    = parentName ?? string.Empty;
        _editName     = c.Name;
        // A null colour falls back to the same grey that Color returns, so the picker starts on
        // the colour the row displays.
        _selectedColor = c.Color ?? "#9E9E9E";
        // Rows start expanded, so subcategories stay visible until their parent is collapsed.
        _isExpanded    = true;
    }

    public Category                         Category    { get; }
    public ObservableCollection<ParentOption> ParentOptions { get; }

    public string Name       => Category.Name;
    public string Color      => Category.Color ?? "#9E9E9E";
    public bool   IsSubCategory => Category.ParentCategoryId.HasValue;
    public string ParentName { get; }

    // ── Style properties ─────────────────────────────────────────────────────
    public Avalonia.Thickness RowIndent  => IsSubCategory
        ? new(28, 0, 0, 0) : new(14, 0, 0, 0);
    public double             DotSize    => IsSubCategory ? 8 : 12;
    public string             RowBackground => IsSubCategory ? "#14808080" : "Transparent";
    public string             NameFontWeight => IsSubCategory ? "Normal" : "SemiBold";

    // ── Editing state and expandable parent rows ──────────────────────────────
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private string _editName;
    [ObservableProperty] private string _selectedColor;
    [ObservableProperty] private int    _editParentIndex;
    [ObservableProperty] private bool _isExpandable;
    [ObservableProperty] private int  _childCount;
    [ObservableProperty]
    private bool _isExpanded;

    /// <summary>
    /// ExpandIcon is computed from IsExpanded, so it needs its own change notification whenever
    /// IsExpanded changes.
    /// </summary>
    partial void OnIsExpandedChanged(bool value) => OnPropertyChanged(nameof(ExpandIcon));

    /// <summary>
    /// Uses the singular only for exactly one: 1 gives "1 item", while 0 and 3 give "0 items" and
    /// "3 items".
    /// </summary>
    public string ChildCountLabel => $"{ChildCount} {(ChildCount == 1 ? "item" : "items")}";
    public string ExpandIcon      => IsExpanded ? "\uE70D" : "\uE76C";

    public CategoryRowItem? ParentRow { get; set; }

    /// <summary>
    /// Top-level rows always show, and a subcategory whose ParentRow was never set also shows.
    /// </summary>
    public bool ShouldShow => IsSubCategory
        ? (ParentRow?.IsExpanded ?? true) : true;
    public void NotifyVisibilityChanged() => OnPropertyChanged(nameof(ShouldShow));
}
