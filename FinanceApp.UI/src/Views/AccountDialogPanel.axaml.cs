/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace FinanceApp.UI.Views
{
    public partial class AccountDialogPanel : UserControl
    {
        public AccountDialogPanel()
        {
            // Without this call, the panel's markup content never appears.
            InitializeComponent();
        }
    }
}
