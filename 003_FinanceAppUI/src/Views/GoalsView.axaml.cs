using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Layout;
using Avalonia.Media;

namespace FinanceApp.UI.Views;

public class GoalsView : UserControl
{
    /// <summary>
    /// Filled by name lookup so item templates can reach the root DataContext via #GoalsRoot
    /// bindings.
    /// </summary>
    internal UserControl GoalsRoot;

    public GoalsView()
    {
        InitializeComponent();
    }

    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
            AvaloniaXamlLoader.Load(this);
        GoalsRoot = this.FindNameScope()?.Find<UserControl>("GoalsRoot");
    }
}
