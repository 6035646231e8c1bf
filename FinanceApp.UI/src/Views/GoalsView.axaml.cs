/*
 * Avalonia user control that builds its layout from paired XAML markup when constructed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Layout;
using Avalonia.Media;

namespace FinanceApp.UI.Views;

public partial class GoalsView : UserControl
{
    public GoalsView()
    {
        InitializeComponent();
    }
}
