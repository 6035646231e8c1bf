/*
 * Code-behind for an Avalonia user control whose layout comes from paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace FinanceApp.UI.Views;

public partial class AIPlannerView : UserControl
{
    public AIPlannerView()
    {
        // Loads the XAML-defined controls; without this call the view renders empty.
        InitializeComponent();
    }
}
