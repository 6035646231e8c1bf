using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace FinanceApp.UI.ViewModels;

/// <summary>
/// Ctrl+K search over the pages, accounts and actions the main window hands in. Up/Down move the
/// selection, Enter runs it, Escape closes the palette.
/// </summary>
public partial class CommandPaletteViewModel : ObservableObject
{
    private readonly IReadOnlyList<PaletteResult> _entries;
    private readonly Action _close;

    [ObservableProperty] private string _query = string.Empty;
    [ObservableProperty] private IReadOnlyList<PaletteResult> _results;
    [ObservableProperty] private int _selectedIndex;

    public CommandPaletteViewModel(IEnumerable<PaletteResult> entries, Action close)
    {
        _entries = entries.ToList();
        _close   = close;
        _results = _entries;
    }

    /// <summary>Matches the label, detail or kind, labels that start with the text first.</summary>
    partial void OnQueryChanged(string value)
    {
        var q = value.Trim();
        Results = q.Length == 0
            ? _entries
            : _entries
                .Where(r => r.Label.Contains(q, StringComparison.OrdinalIgnoreCase)
                         || r.Detail.Contains(q, StringComparison.OrdinalIgnoreCase)
                         || r.Kind.Contains(q, StringComparison.OrdinalIgnoreCase))
                .OrderBy(r => r.Label.StartsWith(q, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ToList();
        SelectedIndex = Results.Count > 0 ? 0 : -1;
    }

    [RelayCommand]
    private void MoveUp()
    {
        if (SelectedIndex > 0) SelectedIndex--;
    }

    [RelayCommand]
    private void MoveDown()
    {
        if (SelectedIndex < Results.Count - 1) SelectedIndex++;
    }

    /// <summary>Closes the palette before the entry runs, so an entry may open an overlay of its own.</summary>
    [RelayCommand]
    private void ExecuteSelected()
    {
        if (SelectedIndex < 0 || SelectedIndex >= Results.Count) return;
        var entry = Results[SelectedIndex];
        _close();
        entry.Execute();
    }

    [RelayCommand]
    private void Close() => _close();
}
