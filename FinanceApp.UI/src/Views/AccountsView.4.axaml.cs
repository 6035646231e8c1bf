/*
 * Code-behind for a user control whose constructor only loads its markup layout.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using FinanceApp.Core.Models;
using FinanceApp.UI.ViewModels;

namespace FinanceApp.UI.Views;

public partial class AccountsView : UserControl
{
    public AccountsView()
    {
        // Controls declared in markup exist only after this call.
        InitializeComponent();
    }
}
