using CommunityToolkit.Mvvm.ComponentModel;

namespace FinanceApp.UI.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    /// <summary>Raised by NotifyAiEnabledChanged; every main window view model re-reads the setting.</summary>
    private static event Action? AiEnabledChanged;

    [ObservableProperty] private bool _isAiEnabled;

    /// <summary>Settings calls this after saving IsAiEnabled, so the sidebar's AI section follows it.</summary>
    public static void NotifyAiEnabledChanged() => AiEnabledChanged?.Invoke();
}
