/*
 * Starts the desktop app by applying the saved theme, checking the licence and choosing the first
 * window. The saved setting sets the theme before any window exists. The licence check runs
 * synchronously, and both the gate and its result are stored on Program. Without a launchable
 * licence, a licence entry window opens, and its Closed handler either opens setup or the main
 * window or ends the app. With one, setup opens on first run and the main window otherwise.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using FinanceApp.Services;
using FinanceApp.Services.Licensing;
using FinanceApp.UI.Services;
using FinanceApp.UI.ViewModels;
using FinanceApp.UI.Views;
using FinanceApp.UI.Views.Dialogs;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace FinanceApp.UI;

public partial class App : Application
{
    public static bool IsDarkModeActive { get; private set; }
    public static event Action? ThemeChanged;

    /// <summary>
    /// The flag is updated before ThemeChanged fires, so handlers reading IsDarkModeActive see the
    /// new value; the variant is applied only when an Application instance exists.
    /// </summary>
    public static void SetDarkMode(bool dark)
    {
        IsDarkModeActive = dark;
        if (Current != null)
            Current.RequestedThemeVariant = dark ? ThemeVariant.Dark : ThemeVariant.Light;
        ThemeChanged?.Invoke();
    }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        var cfg = UserSettingsService.Load();
        // Set directly rather than through SetDarkMode, so ThemeChanged is not raised at startup.
        IsDarkModeActive = cfg.IsDarkMode;
        RequestedThemeVariant = cfg.IsDarkMode ? ThemeVariant.Dark : ThemeVariant.Light;
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Licence gate runs first. If invalid we show the entry window
            // (which replaces MainWindow once a key or trial is accepted). The
            // setup wizard + main window are only shown once a valid licence
            // is in place.
            var gate = new LicenseGate();
            // Blocks until the check completes, because the choice of first window depends on its
            // result.
            var info = gate.EnsureValidAsync().GetAwaiter().GetResult();
            Program.LicenseGate = gate;
            Program.LicenseInfo = info;

            if (!info.CanLaunch)
            {
                // The entry window is the only window, so closing it could otherwise end the app
                // before the handler opens its replacement.
                desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

                // The window gets the gate checked above, so a trial start or an activation
                // changes the state this launch reads.
                var entry = new LicenseEntryWindow(gate);
                entry.Closed += (_, __) =>
                {
                    try
                    {
                        var vm = entry.DataContext as FinanceApp.UI.ViewModels.LicenseEntryViewModel;
                        if (vm?.Result == FinanceApp.UI.ViewModels.ActivationResult.Activated)
                        {
                            // Reread from the gate because an activation in the window changed its
                            // state after info was taken.
                            Program.LicenseInfo = gate.Current;
                            // A first run goes through setup before the main window, as it does
                            // when a licence is already in place.
                            Window mainWindow = UserSettingsService.IsFirstRun()
                                ? new SetupWindow { DataContext = Program.Services.GetRequiredService<SetupViewModel>() }
                                : new MainWindow { DataContext = Program.Services.GetRequiredService<FinanceApp.UI.ViewModels.MainWindowViewModel>() };
                            desktop.MainWindow = mainWindow;
                            mainWindow.Show();
                            // Restored only after the new window is shown, so closing the main
                            // window ends the app again.
                            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
                        }
                        else
                        {
                            // Any result other than Activated, including a missing view model,
                            // ends the app.
                            desktop.Shutdown();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Shutdown is explicit here too, or the process would stay alive with no
                        // window.
                        Program.LogCrash($"App.entry.Closed handler threw:\n{ex}");
                        desktop.Shutdown();
                    }
                };
                desktop.MainWindow = entry;
            }
            else
            {
            if (UserSettingsService.IsFirstRun())
            {
                var vm = Program.Services.GetRequiredService<SetupViewModel>();
                desktop.MainWindow = new SetupWindow { DataContext = vm };
            }
            else
            {
                var vm = Program.Services.GetRequiredService<MainWindowViewModel>();
                desktop.MainWindow = new MainWindow { DataContext = vm };
            }
            }
        }

        base.OnFrameworkInitializationCompleted();
    }
}
