/*
 * Avalonia user control whose constructor loads its XAML markup through AvaloniaXamlLoader.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace FinanceApp.UI.Views;

public partial class PridavelntView : UserControl
{
    public PridavelntView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Passing false skips loading, so no markup-defined content is created.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
            AvaloniaXamlLoader.Load(this);
    }
}
