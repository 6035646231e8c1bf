/*
 * Loads a NetWorthViewModel when it becomes the data context, then refreshes net worth through the
 * window's MainWindowViewModel, or raises the static notification when no such window is
 * reachable.
 */
using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using FinanceApp.UI.ViewModels;

namespace FinanceApp.UI.Views;

public partial class NetWorthView : UserControl
{
    public NetWorthView()
    {
        InitializeComponent();
    }

    protected override async void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is NetWorthViewModel vm)
        {
            await vm.LoadAsync();
            // VisualRoot is null until the view is attached to a window, so a context set before
            // attachment takes the else branch.
            if (this.VisualRoot is Window shell &&
                shell.DataContext is MainWindowViewModel main)
            {
                await main.RefreshNetWorthAsync();
            }
            else
            {
                NetWorthViewModel.NotifyAssetsChanged();
            }
        }
    }

    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
