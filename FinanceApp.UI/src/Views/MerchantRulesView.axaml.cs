/*
 * Code-behind whose constructor builds this user control from its Avalonia markup.
 */
using Avalonia.Controls;

namespace FinanceApp.UI.Views;

public partial class MerchantRulesView : UserControl
{
    public MerchantRulesView()
    {
        InitializeComponent();
    }
}
