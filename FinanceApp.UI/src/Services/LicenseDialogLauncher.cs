using Avalonia.Controls.ApplicationLifetimes;
using FinanceApp.UI.ViewModels;
using FinanceApp.UI.Views.Dialogs;

namespace FinanceApp.UI.Services;

/// <summary>
/// Opens the license-entry dialog over the main window.
/// On successful activation the gate is re-validated so in-memory status
/// updates without a restart.
/// </summary>
public static class LicenseDialogLauncher
{
    public static async Task<bool> ShowAsync()
    {
        var lifetime = Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        // Returns false without showing anything outside a classic desktop lifetime or before the
        // main window exists.
        if (lifetime?.MainWindow is null) return false;

        var dialog = new LicenseEntryWindow(Program.LicenseGate);
        await dialog.ShowDialog(lifetime.MainWindow);

        // The result is read from the view model after the modal closes; closing the window any
        // other way counts as not activated.
        var activated = dialog.DataContext is LicenseEntryViewModel vm
            && vm.Result == ActivationResult.Activated;

        if (activated && Program.LicenseGate is not null)
        {
            // Re-validates and copies the current status so the rest of the app sees the new
            // licence without a restart.
            await Program.LicenseGate.EnsureValidAsync();
            Program.LicenseInfo = Program.LicenseGate.Current;
        }

        return activated;
    }
}
