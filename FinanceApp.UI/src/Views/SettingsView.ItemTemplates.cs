/*
 * Static, shared templates that lay items out in a wrapping panel, show each item as a
 * hover-dimmed colour swatch, or show its Name as text.
 */
namespace FinanceApp.UI.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Styling;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Each call builds a new WrapPanel, so items flow into rows that wrap.
    /// </summary>
    private static readonly ITemplate<Panel?> SwatchPanelTemplate =
        new FuncTemplate<Panel?>(() => new WrapPanel());

    private static readonly IDataTemplate SwatchItemTemplate =
        new FuncDataTemplate<object>((_, _) =>
        {
            var swatch = new Border
            {
                Width = 18d,
                Height = 18d,
                Margin = new Thickness(2d, 2d, 2d, 2d),
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            // A binding with no path takes the whole data item, so each item must convert to a
            // brush.
            swatch.Bind(Border.BackgroundProperty, new Binding());

            var hoverStyle = new Style(x => x.OfType<Border>().Class(":pointerover"));
            hoverStyle.Setters.Add(new Setter(Visual.OpacityProperty, 0.7d));
            // Added to this swatch only, so the dimming applies just while the pointer is over it.
            swatch.Styles.Add(hoverStyle);

            return swatch;
        });

    private static readonly IDataTemplate NameItemTemplate =
        new FuncDataTemplate<object>((_, _) =>
        {
            var text = new TextBlock
            {
                FontFamily = new FontFamily("Segoe UI")
            };
            // Items without a Name property show no text.
            text.Bind(TextBlock.TextProperty, new Binding("Name"));
            return text;
        });
}
