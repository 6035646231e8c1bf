/*
 * Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace FinanceApp.UI.Views;

public partial class RulesView : UserControl
{
    public RulesView()
    {
        InitializeComponent();
    }
}
