/*
 * Avalonia user control code-behind for its paired XAML view.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace FinanceApp.UI.Views
{
    public partial class BudgetsView : UserControl
    {
        public BudgetsView()
        {
            // Loads the markup layout; without this call the control shows nothing.
            InitializeComponent();
        }
    }
}
