/*
 * Avalonia user control that loads its markup when constructed, with static helpers that bind a
 * button's command parameter or build a text block showing a bound Name.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;

namespace FinanceApp.UI.Views;

public partial class BankConnectionsView : UserControl
{
    public BankConnectionsView()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private static void SetCommandParameter(Button button, Binding? binding)
    {
        if (binding != null)
        {
            button.Bind(Button.CommandParameterProperty, binding);
            return;
        }
        // With no binding given, the parameter is set to null.
        button.CommandParameter = null;
    }

    private static object BuildNameText()
    {
        var text = new TextBlock();
        // The path resolves against the text block's data context.
        text.Bind(TextBlock.TextProperty, new Binding("Name"));
        return text;
    }
}
