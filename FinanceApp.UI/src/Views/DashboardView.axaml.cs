/*
 * Code-behind for an Avalonia user control laid out in paired XAML.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using FinanceApp.UI.ViewModels;

namespace FinanceApp.UI.Views;
public partial class DashboardView : UserControl
{
    /// <summary>
    /// Loads the XAML markup to build the control's content.
    /// </summary>
    public DashboardView() => InitializeComponent();
}
