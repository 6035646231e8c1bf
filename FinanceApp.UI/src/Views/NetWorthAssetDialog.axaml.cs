/*
 * Avalonia user control with no logic beyond loading its XAML-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace FinanceApp.UI.Views;

public partial class NetWorthAssetDialog : UserControl
{
    public NetWorthAssetDialog() => InitializeComponent();
}
