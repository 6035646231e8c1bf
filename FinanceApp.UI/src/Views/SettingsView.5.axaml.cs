/*
 * Code-behind for the settings view that runs four maintenance actions: WAL cleanup, data export,
 * data import and a full data reset. Each handler passes the work to a command on the
 * SettingsViewModel bound as DataContext and shows the outcome in a small modal window built in
 * code. Every handler first checks that the DataContext is a SettingsViewModel and that the
 * control sits inside a Window, and returns silently otherwise, because that window owns the file
 * pickers and dialogs. Export and import first pick a file through the window's StorageProvider,
 * and the string their command returns becomes the dialog text. Reset asks for confirmation and
 * runs its command only from the confirm button.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using FinanceApp.Core.Interfaces;
using FinanceApp.UI.ViewModels;

namespace FinanceApp.UI.Views
{
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            // Builds the control tree from the paired markup, so it must run before anything
            // touches child controls.
            InitializeComponent();
        }

        private async void OnCleanupWal(object? sender, RoutedEventArgs e)
        {
            if (DataContext is not SettingsViewModel viewModel) return;
            // If the view is hosted in a top level that is not a Window, this pattern fails and
            // the cleanup command is never run, since there would be no owner for the result
            // dialog.
            if (TopLevel.GetTopLevel(this) is not Window window) return;

            // The command takes no argument, so null! is passed, and the returned string is
            // awaited before the dialog is built around it.
            var result = await viewModel.CleanupWalFilesCommand.ExecuteAsync(null!);

            var dialog = new Window
            {
                Title = "WAL Cleanup",
                Width = 420,
                Height = 180,
                MinWidth = 380,
                MinHeight = 160,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                CanResizeWithGrip = false,
                ShowInTaskbar = false,
                Content = new Border
                {
                    Padding = new Avalonia.Thickness(20),
                    Child = new TextBlock
                    {
                        Text = result,
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap
                    }
                }
            };

            // Passing the owner makes the dialog modal, and the handler finishes only when the
            // user closes it.
            await dialog.ShowDialog(window);
        }

        private async void OnExportData(object? sender, RoutedEventArgs e)
        {
            if (DataContext is not SettingsViewModel viewModel) return;
            if (TopLevel.GetTopLevel(this) is not Window window) return;

            var options = new FilePickerSaveOptions
            {
                Title = "Export Data",
                FileTypeChoices = new[]
                {
                    new FilePickerFileType("JSON") { Patterns = new[] { "*.json" } },
                    new FilePickerFileType("All Files") { Patterns = new[] { "*.*" } }
                },
                DefaultExtension = "json",
                SuggestedFileName = "financeapp_export"
            };

            // The picker returns null when the user cancels, and in that case nothing is exported.
            var file = await window.StorageProvider.SaveFilePickerAsync(options);
            if (file == null) return;

            var progress = 0;
            var progressDialog = new Window
            {
                Title = "Exporting Data",
                Width = 400,
                Height = 150,
                MinWidth = 380,
                MinHeight = 140,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                CanResizeWithGrip = false,
                ShowInTaskbar = false,
                Content = new Border
                {
                    Padding = new Avalonia.Thickness(20),
                    Child = new StackPanel
                    {
                        Spacing = 10,
                        Children =
                        {
                            new TextBlock { Text = "Exporting data, please wait..." },
                            new ProgressBar { Value = progress, Height = 20 }
                        }
                    }
                }
            };

            // Show, unlike ShowDialog, is not awaited and does not block, so the handler carries
            // on while this window stays open.
            progressDialog.Show(window);

            // This loop only spends time before the export starts. Each pass adds 5 to 19, because
            // Next's upper bound is exclusive, then waits 50 ms, with the total capped at 90. For
            // example, 12, 27, 45, 63, 80 and then 90 takes six passes, or about 300 ms.
            while (progress < 90)
            {
                progress += Random.Shared.Next(5, 20);
                if (progress > 90) progress = 90;
                await Task.Delay(50);
            }

            // The picked storage item's Uri is passed to the command as is.
            var result = await viewModel.ExportDataCommand.ExecuteAsync(file.Path);
            // The progress window is closed before the result is shown, so it does not stay open
            // behind the result dialog.
            progressDialog.Close();

            var resultDialog = new Window
            {
                Title = "Export Complete",
                Width = 420,
                Height = 150,
                MinWidth = 380,
                MinHeight = 140,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                CanResizeWithGrip = false,
                ShowInTaskbar = false,
                Content = new Border
                {
                    Padding = new Avalonia.Thickness(20),
                    Child = new TextBlock
                    {
                        Text = result,
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap
                    }
                }
            };

            await resultDialog.ShowDialog(window);
        }

        private async void OnImportData(object? sender, RoutedEventArgs e)
        {
            if (DataContext is not SettingsViewModel viewModel) return;
            if (TopLevel.GetTopLevel(this) is not Window window) return;

            var options = new FilePickerOpenOptions
            {
                Title = "Import Data",
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("JSON") { Patterns = new[] { "*.json" } },
                    new FilePickerFileType("All Files") { Patterns = new[] { "*.*" } }
                },
                AllowMultiple = false
            };

            var files = await window.StorageProvider.OpenFilePickerAsync(options);
            // An empty list means the user cancelled the picker. Because AllowMultiple is false,
            // at most the first entry is used.
            if (files.Count == 0) return;

            var file = files[0];
            // LocalPath turns the file Uri into a filesystem path string for the command.
            var result = await viewModel.ImportDataCommand.ExecuteAsync(file.Path.LocalPath);

            var dialog = new Window
            {
                Title = "Import Complete",
                Width = 420,
                Height = 150,
                MinWidth = 380,
                MinHeight = 140,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                CanResizeWithGrip = false,
                ShowInTaskbar = false,
                Content = new Border
                {
                    Padding = new Avalonia.Thickness(20),
                    Child = new TextBlock
                    {
                        Text = result,
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap
                    }
                }
            };

            await dialog.ShowDialog(window);
        }

        private async void OnResetAllData(object? sender, RoutedEventArgs e)
        {
            if (DataContext is not SettingsViewModel viewModel) return;
            if (TopLevel.GetTopLevel(this) is not Window window) return;

            var confirmDialog = new Window
            {
                Title = "Reset All Data",
                Width = 400,
                Height = 160,
                MinWidth = 380,
                MinHeight = 140,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                CanResizeWithGrip = false,
                ShowInTaskbar = false,
                Content = new Border
                {
                    Padding = new Avalonia.Thickness(20),
                    Child = new StackPanel
                    {
                        Spacing = 16,
                        Children =
                        {
                            new TextBlock
                            {
                                // The window has no close handling of its own, so both outcomes
                                // depend on the two button handlers wired below.
                                Text = "This will delete ALL your data and cannot be undone.",
                                TextWrapping = Avalonia.Media.TextWrapping.Wrap
                            },
                            new StackPanel
                            {
                                Orientation = Avalonia.Layout.Orientation.Horizontal,
                                Spacing = 10,
                                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                                Children =
                                {
                                    new Button { Content = "Cancel" },
                                    new Button { Content = "Reset All Data" }
                                }
                            }
                        }
                    }
                }
            };

            // The buttons are reached by casting through the tree just built, so these types and
            // indexes follow the order of the Children above. The text block is at index 0 and the
            // button row at 1, with Cancel first and Reset second in that row. Reordering or
            // wrapping those children breaks the casts.
            var stackPanel = (StackPanel)((Border)confirmDialog.Content!).Child!;
            var buttonPanel = (StackPanel)stackPanel.Children[1];
            var cancelButton = (Button)buttonPanel.Children[0];
            var confirmButton = (Button)buttonPanel.Children[1];

            // Cancel only closes the window, so the reset command is not run.
            cancelButton.Click += (_, _) => confirmDialog.Close();
            // The window stays open until the reset command finishes and only then closes, which
            // ends the await below.
            confirmButton.Click += async (_, _) =>
            {
                await viewModel.ResetAllDataCommand.ExecuteAsync(null!);
                confirmDialog.Close();
            };

            // Closing the window any other way, such as from the title bar, also returns here
            // without running the reset.
            await confirmDialog.ShowDialog(window);
        }
    }
}
