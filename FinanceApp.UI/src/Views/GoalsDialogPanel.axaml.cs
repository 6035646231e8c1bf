/*
 * Avalonia user control whose constructor loads its XAML-declared layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
namespace FinanceApp.UI.Views;
public partial class GoalsDialogPanel : UserControl
{
    public GoalsDialogPanel()
    {
        // Child controls exist only after this call returns.
        InitializeComponent();
    }
}
