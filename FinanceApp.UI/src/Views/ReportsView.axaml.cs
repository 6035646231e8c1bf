/*
 * Avalonia user control whose constructor only loads the layout defined in its paired markup.
 */
using Avalonia.Controls;

namespace FinanceApp.UI.Views
{
    public partial class ReportsView : UserControl
    {
        public ReportsView()
        {
            InitializeComponent();
        }
    }
}
