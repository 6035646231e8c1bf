using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using FinanceApp.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace FinanceApp.UI.Views;

/// <summary>
/// The first-run window. Once its view model has saved the settings, the main window replaces it.
/// </summary>
public partial class SetupWindow : Window
{
    public SetupWindow()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is SetupViewModel vm)
            vm.Completed = OpenMainWindow;
    }

    private void OpenMainWindow()
    {
        var main = new MainWindow { DataContext = Program.Services!.GetRequiredService<MainWindowViewModel>() };
        // The main window becomes the lifetime's MainWindow before this one closes, so closing the
        // setup window does not end the app.
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = main;
        main.Show();
        Close();
    }
}
