/*
 * Avalonia user control whose constructor builds its controls from paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace FinanceApp.UI.Views;

public partial class BankConnectionsView : UserControl
{
    public BankConnectionsView()
    {
        InitializeComponent();
    }
}
