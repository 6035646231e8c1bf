/*
 * Lets the user pick a file and import it into one of the active accounts. The constructor starts
 * loading active accounts, sorted by name, into Accounts without waiting for it to finish. The
 * view supplies PickFileAsync to choose a file and OnClose to receive the outcome. BrowseFileAsync
 * stores the chosen path, and ImportAsync sends it to the CSV or OFX importer by extension, shows
 * the summary, and may close the dialog. Cancel closes with null.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using FinanceApp.Data;
using FinanceApp.Services;
using FinanceApp.Data.Models;

namespace FinanceApp.UI.ViewModels;

public partial class ImportViewModel : ObservableObject
{
    private readonly AppDbContext _db;
    private readonly OFXImportService _importer;

    [ObservableProperty] private string _filePath = string.Empty;
    [ObservableProperty] private string _fileName = "No file selected";
    [ObservableProperty] private int _selectedAccountIndex = 0;
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusIcon))]
    [NotifyPropertyChangedFor(nameof(StatusBg))]
    [NotifyPropertyChangedFor(nameof(StatusFg))]
    private bool _isStatusSuccess = false;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ImportButtonLabel))]
    private bool _isImporting = false;
    [ObservableProperty] private bool _fileSelected = false;

    public Func<Task<string?>>? PickFileAsync { get; set; }
    public Action<ImportResult?>? OnClose { get; set; }

    public ObservableCollection<AccountOption> Accounts { get; } = new();

    public string ImportButtonLabel => IsImporting ? "Importing..." : "Import";
    public string StatusIcon => IsStatusSuccess ? "✓" : "⚠";
    public string StatusBg => IsStatusSuccess ? "#DFF6DD" : "#FDF3F2";
    public string StatusFg => IsStatusSuccess ? "#107C10" : "#C42B1C";

    public ImportViewModel(AppDbContext db, OFXImportService importer)
    {
        _db = db;
        _importer = importer;
        // Not awaited, so Accounts can still be empty when the view first binds; ImportAsync does
        // nothing while it is empty.
        _ = LoadAccountsAsync();
    }

    private async Task LoadAccountsAsync()
    {
        var accounts = await _db.Accounts
            .Where(a => a.IsActive)
            .OrderBy(a => a.Name)
            .ToListAsync();

        Accounts.Clear();
        foreach (var a in accounts)
            Accounts.Add(new AccountOption(a.Id, a.Name));
    }

    [RelayCommand]
    private async Task BrowseFileAsync()
    {
        if (PickFileAsync == null) return;
        var path = await PickFileAsync();
        // A null path means the picker was dismissed, so the previous selection is kept.
        if (path == null) return;

        FilePath = path;
        FileName = Path.GetFileName(path);
        FileSelected = true;
        // Clears any message left over from an earlier import.
        StatusMessage = string.Empty;
    }

    [RelayCommand]
    private async Task ImportAsync()
    {
        if (!FileSelected || Accounts.Count == 0) return;

        IsImporting = true;
        StatusMessage = "Importing...";

        // The index points into Accounts, and its default of 0 is the first account by name.
        var account = Accounts[SelectedAccountIndex];
        ImportResult result;

        // The extension is lowercased, so "DATA.CSV" goes to the CSV importer; any other
        // extension, or none, goes to the OFX importer.
        if (Path.GetExtension(FilePath).ToLower() == ".csv")
            result = await _importer.ImportCSVAsync(account.Id, FilePath);
        else
            result = await _importer.ImportOFXAsync(account.Id, FilePath);

        IsStatusSuccess = result.IsSuccess;
        StatusMessage = result.Summary;
        IsImporting = false;

        // A successful import that added no rows keeps the dialog open with its summary.
        if (result.IsSuccess && result.Imported > 0)
        {
            // The 1.5 second pause leaves the success message visible before closing.
            await Task.Delay(1500);
            OnClose?.Invoke(result);
        }
    }

    [RelayCommand]
    private void Cancel() => OnClose?.Invoke(null);
}

/// <summary>
/// The Id is what ImportAsync passes to the importer.
/// </summary>
public record AccountOption(int Id, string Name);
