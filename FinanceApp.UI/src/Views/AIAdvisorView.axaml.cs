/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace FinanceApp.UI.Views
{
    public partial class AIAdvisorView : UserControl
    {
        public AIAdvisorView()
        {
            InitializeComponent();
        }
    }
}
