/*
 * Supplies static templates for the settings screen: a Segoe UI text item bound to each item's
 * Name, a wrap panel for laying out items, and an 18-pixel hand-cursor colour swatch.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Styling;

namespace FinanceApp.UI.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }

    private static readonly IDataTemplate NameItemTemplate = new FuncDataTemplate<object>((_, _) =>
        new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Name"),
            FontFamily = new FontFamily("Segoe UI")
        });

    private static readonly ITemplate<Panel> WrapItemsPanel = new FuncTemplate<Panel>(() => new WrapPanel());

    private static readonly IDataTemplate ColorSwatchTemplate = new FuncDataTemplate<object>((_, _) =>
    {
        var swatch = new Border
        {
            Width = 18,
            Height = 18,
            Margin = new Thickness(2),
            [!Border.BackgroundProperty] = new Binding(),
            Cursor = new Cursor(StandardCursorType.Hand),
            [!Control.TagProperty] = new Binding()
        };
        // This style sits on the swatch's own Styles, so it dims only this swatch to 0.7 opacity
        // while the pointer is over it.
        swatch.Styles.Add(new Style(x => x.OfType<Border>().Class(":pointerover"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 0.7) }
        });
        return swatch;
    });
}
