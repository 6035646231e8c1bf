/*
 * Connects this Avalonia view to its view model: when the data context becomes a
 * BankConnectionsViewModel, it gets a delegate that opens the platform file picker, and on unload
 * a disposable data context is disposed.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using FinanceApp.UI.ViewModels;

namespace FinanceApp.UI.Views;

public partial class BankConnectionsView : UserControl
{
    public BankConnectionsView()
    {
        InitializeComponent();

        Unloaded += OnUnloaded;

        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Other data contexts, including null, get no delegate.
        if (DataContext is not BankConnectionsViewModel vm)
            return;
        vm.PickFileAsync = async (string[] patterns) =>
        {
            var topLevel = TopLevel.GetTopLevel(this);
            // A control not yet attached to a window gives null, the same result as a cancelled
            // pick.
            if (topLevel == null) return null;
            var picker = topLevel.StorageProvider;
            var files = await picker.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = "Select bank statement file",
                AllowMultiple = false,
                FileTypeFilter = new Avalonia.Platform.Storage.FilePickerFileType[]
                {
                    new Avalonia.Platform.Storage.FilePickerFileType("Bank statements") { Patterns = patterns },
                    new Avalonia.Platform.Storage.FilePickerFileType("All files") { Patterns = new[] { "*.*" } }
                }
            });
            // A cancelled pick returns an empty list, so this gives null.
            return files.Count > 0 ? files[0].Path.LocalPath : null;
        };
    }

    private void OnUnloaded(object? sender, RoutedEventArgs e)
    {
        // The data context is disposed every time the view is unloaded.
        if (DataContext is IDisposable d)
            d.Dispose();
    }
}
