/*
 * Avalonia user control whose content comes entirely from its XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace FinanceApp.UI.Views;

public partial class ImportPanel : UserControl
{
    public ImportPanel()
    {
        // Without this load, the control renders empty.
        AvaloniaXamlLoader.Load(this);
    }
}
