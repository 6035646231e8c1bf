/*
 * Avalonia user control code-behind; the constructor loads the control's XAML-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace FinanceApp.UI.Views;

public partial class DebtPayoffView : UserControl
{
    public DebtPayoffView()
    {
        InitializeComponent();
    }
}
