using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinanceApp.UI.Services;

namespace FinanceApp.UI.ViewModels;

/// <summary>
/// First-run window: the profile name and app mode the rest of the program reads first. Finishing
/// saves settings.json, which ends the first run, and hands over to the main window.
/// </summary>
public partial class SetupViewModel : ObservableObject
{
    [ObservableProperty] private string _profileName = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPersonalOnly))]
    [NotifyPropertyChangedFor(nameof(IsPersonalAndBusiness))]
    private string _appMode = "PersonalAndBusiness";

    public bool IsPersonalOnly        => AppMode == "Personal";
    public bool IsPersonalAndBusiness => AppMode == "PersonalAndBusiness";

    /// <summary>Set by the window; runs once the settings are saved.</summary>
    public Action? Completed { get; set; }

    [RelayCommand]
    private void SetAppMode(string mode) => AppMode = mode;

    [RelayCommand]
    private void Finish()
    {
        var s = UserSettingsService.Load();
        s.ProfileName = ProfileName.Trim();
        s.AppMode     = AppMode;
        UserSettingsService.Save(s);
        Completed?.Invoke();
    }
}
