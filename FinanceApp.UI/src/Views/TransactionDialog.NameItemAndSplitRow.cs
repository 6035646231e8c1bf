/*
 * Builds in code two Avalonia data templates for the transaction dialog: one shows an item's Name
 * as text, the other lays out a split row with a category picker, amount box, notes box and remove
 * button. Both templates ignore the item they are given and rely on bindings that resolve against
 * the row's data context. The split row's picker reuses the name template for its entries. The
 * remove button reaches up to the enclosing UserControl for its command.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace FinanceApp.UI.Views;

public partial class TransactionDialog : UserControl
{
    private const string DialogFontFamily = "Segoe UI";

    /// <summary>
    /// Static, so one template instance serves every list that uses it.
    /// </summary>
    internal static IDataTemplate NameItemTemplate { get; } =
        new FuncDataTemplate<object>((item, scope) => BuildNameItem());

    internal static IDataTemplate SplitRowTemplate { get; } =
        new FuncDataTemplate<object>((item, scope) => BuildSplitRow());

    private static Control BuildNameItem()
    {
        var text = new TextBlock
        {
            FontFamily = new FontFamily(DialogFontFamily)
        };
        text.Bind(TextBlock.TextProperty, new Binding("Name"));
        return text;
    }

    private static Control BuildSplitRow()
    {
        // Category and notes share the leftover width equally, amount is fixed at 110, columns 1,
        // 3 and 5 are 8-wide gaps, and the button sizes to its content.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,8,110,8,*,8,Auto"),
            Margin = new Thickness(0, 0, 0, 4)
        };

        var categoryBox = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(8, 5),
            FontFamily = new FontFamily(DialogFontFamily),
            FontSize = 12,
            ItemTemplate = NameItemTemplate
        };
        Grid.SetColumn(categoryBox, 0);
        // A dynamic resource keeps the background following CardBackground if that resource is
        // replaced at run time.
        categoryBox.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("CardBackground"));
        categoryBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("Categories"));
        categoryBox.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("SelectedCategoryIndex"));
        grid.Children.Add(categoryBox);

        var amountBox = new TextBox
        {
            Watermark = "0.00",
            Padding = new Thickness(6, 5),
            FontFamily = new FontFamily(DialogFontFamily),
            FontSize = 12
        };
        Grid.SetColumn(amountBox, 2);
        amountBox.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("CardBackground"));
        // TextBox.Text binds two-way by default, so typed text flows back to Amount.
        amountBox.Bind(TextBox.TextProperty, new Binding("Amount"));
        grid.Children.Add(amountBox);

        var notesBox = new TextBox
        {
            Watermark = "optional note",
            Padding = new Thickness(6, 5),
            FontFamily = new FontFamily(DialogFontFamily),
            FontSize = 12
        };
        Grid.SetColumn(notesBox, 4);
        notesBox.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("CardBackground"));
        notesBox.Bind(TextBox.TextProperty, new Binding("Notes"));
        grid.Children.Add(notesBox);

        var removeButton = new Button
        {
            Content = "✕",
            BorderThickness = new Thickness(1),
            Padding = new Thickness(6, 3),
            FontSize = 11,
            CornerRadius = new CornerRadius(3)
        };
        Grid.SetColumn(removeButton, 6);
        // The row's own data context is the split item, so the command is taken from the nearest
        // UserControl ancestor's data context instead.
        removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveSplitCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        });
        // An empty binding yields the row's data context itself, telling the command which split
        // to remove.
        removeButton.Bind(Button.CommandParameterProperty, new Binding());
        removeButton.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("ErrorBg"));
        removeButton.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("ErrorText"));
        removeButton.Bind(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("BorderDefault"));
        ToolTip.SetTip(removeButton, "Remove split");
        grid.Children.Add(removeButton);

        return grid;
    }
}
