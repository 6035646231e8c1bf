/*
 * Forwards pointer movement over the budgets view to its BudgetsVM, so it can position the chart
 * tooltip, and hides the tooltip when the pointer leaves.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

using GridLength = Avalonia.Controls.GridLength;

namespace FinanceApp.UI.Views;

public partial class BudgetsView : UserControl
{
    public BudgetsView() { InitializeComponent(); }
    /// <summary>
    /// Coordinates are relative to the whole view, not the chart; does nothing while DataContext
    /// isn't a BudgetsVM.
    /// </summary>
    protected override void OnPointerMoved(PointerEventArgs e) { if (DataContext is ViewModels.AllViewModels.BudgetsVM vm) { var p = e.GetPosition(this); vm.UpdateChartTooltip(p.X, p.Y); } }
    /// <summary>
    /// Base handling still runs whether or not the tooltip was hidden.
    /// </summary>
    protected override void OnPointerExited(PointerEventArgs e) { if (DataContext is ViewModels.AllViewModels.BudgetsVM vm) vm.HideChartTooltip(); base.OnPointerExited(e); }
}
