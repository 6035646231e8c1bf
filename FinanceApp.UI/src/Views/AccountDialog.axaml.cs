/*
 * Code-behind for an Avalonia window whose layout comes from paired markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace FinanceApp.UI.Views;

public partial class AccountDialog : Window
{
    public AccountDialog()
    {
        // Named controls are usable only after this call.
        InitializeComponent();
    }
}
