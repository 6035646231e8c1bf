/*
 * Sizes the main window when it opens, either from saved dimensions limited by the primary screen
 * or from a default fitted to it. On closing it saves the current size and may run a backup. It
 * also links the transactions view model's overlay requests to the main view model.
 */
using Avalonia.Controls;
using System;
using FinanceApp.UI.ViewModels;

namespace FinanceApp.UI.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();

        DataContextChanged += OnDataContextChanged;

        Opened += (_, _) =>
        {
            var settings = FinanceApp.UI.Services.UserSettingsService.Load();

            // Saved sizes are used only when remembering is on and the saved width is over 800.
            // For example, a saved width of 1600 on a 1280-wide working area gives 1240.
            if (settings.RememberWindow && settings.WindowWidth > 800)
            {
                var screen = Screens.Primary?.WorkingArea;
                if (screen != null)
                {
                    Width  = Math.Min(settings.WindowWidth,  screen.Value.Width  - 40);
                    Height = Math.Min(settings.WindowHeight, screen.Value.Height - 40);
                }
                else
                {
                    Width  = settings.WindowWidth;
                    Height = settings.WindowHeight;
                }
            }
            else
            {
                var screen = Screens.Primary;
                if (screen == null) return;
                var scale        = screen.Scaling;
                // Dividing the working area by the scaling factor turns device pixels into window
                // units. For example, 2880 at scale 2 gives 1440, so Width = min(1440, 1360) =
                // 1360.
                var workingWidth = screen.WorkingArea.Width  / scale;
                var workingHeight= screen.WorkingArea.Height / scale;
                Width  = Math.Min(1440, workingWidth  - 80);
                Height = Math.Min(860,  workingHeight - 80);
            }
        };

        // Wire window-level settings save on close
        Closing += (_, _) =>
        {
            // Reloading the settings keeps their other fields when the new size is written back.
            var s = FinanceApp.UI.Services.UserSettingsService.Load();
            if (s.RememberWindow)
            {
                s.WindowWidth  = Width;
                s.WindowHeight = Height;
                FinanceApp.UI.Services.UserSettingsService.Save(s);
            }

            // Silent backup on exit if configured
            if (s.AutoBackupEnabled && s.AutoBackupOnExit)
            {
                try
                {
                    var dbPath  = Program.ResolveSqliteDbPath(s);
                    var logDir  = System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "Vaultly", "Backups");
                    // Any exception from the backup is swallowed, so closing still goes ahead.
                    FinanceApp.Services.AutoBackupService.ForceBackupNow(
                        s.DatabaseMode, dbPath, logDir, s.AutoBackupKeepCount);
                }
                catch { /* never block app close */ }
            }
        };
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (DataContext is not MainWindowViewModel mainVm) return;

        // Wire overlay to sub-viewmodels after navigation
        mainVm.PropertyChanged += (_, args) =>
        {
            // Only a change of CurrentView matters here. Each new transactions view gets overlay
            // delegates that forward to the main view model.
            if (args.PropertyName != nameof(mainVm.CurrentView)) return;
            if (mainVm.CurrentView is TransactionsViewModel txVm)
            {
                txVm.ShowOverlay = content => mainVm.ShowOverlay(content);
                txVm.HideOverlay = () => mainVm.HideOverlay();
            }
        };
    }
}
