/*
 * Builds the budgets view's controls, then binds them to a BudgetViewModel taken from the app's
 * service container.
 */
using Avalonia.Controls;
using FinanceApp.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace FinanceApp.UI.Views;

public partial class BudgetsView : UserControl
{
    public BudgetsView()
    {
        InitializeComponent();

        // GetRequiredService throws if no BudgetViewModel is registered, so the view cannot be
        // constructed without one.
        DataContext = App.ServiceProvider.GetRequiredService<BudgetViewModel>();
    }
}
