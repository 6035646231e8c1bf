/*
 * Shows the license entry dialog by loading its XAML layout and binding it to a view model that
 * gets this window and an optional license gate.
 */
namespace FinanceApp.UI.Views.Dialogs;

using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using FinanceApp.Services.Licensing;
using FinanceApp.UI.ViewModels;

public partial class LicenseEntryWindow : Window
{
    /// <summary>
    /// The parameterless form passes a null gate to the view model.
    /// </summary>
    public LicenseEntryWindow() : this(null) { }

    public LicenseEntryWindow(LicenseGate? gate)
    {
        InitializeComponent();
        var vm = new LicenseEntryViewModel(this, gate);
        DataContext = vm;
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
