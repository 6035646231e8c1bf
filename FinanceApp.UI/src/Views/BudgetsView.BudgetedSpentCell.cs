/*
 * Builds one table cell control in code: a left-bordered two-column grid with the budgeted text on
 * the left and a bordered spent text on the right. Both texts bind to properties of whatever data
 * context the cell inherits. Three boolean properties switch classes on the spent border, and
 * local styles then pick its background and text colors. Colors come through dynamic resource
 * lookups, so they follow later changes to those resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;

namespace FinanceApp.UI.Views
{
    public partial class BudgetsView : UserControl
    {
        // Cell showing the budgeted amount next to the spent amount; the spent box is
        // tinted by the over / watch / under classes bound from the row.
        private static Control BuildBudgetedSpentCell()
        {
            var cell = new Border
            {
                BorderThickness = new Thickness(1, 0, 0, 0)
            };
            // The bang indexer turns the resource lookup into a binding. The brush resolves only
            // once the cell sits in a tree that defines "BorderLight", and it re-resolves if that
            // resource changes.
            cell[!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderLight");

            var grid = new Grid
            {
                MinWidth = 150,
                ColumnDefinitions = new ColumnDefinitions("75*,75*")
            };
            cell.Child = grid;

            var budgeted = new TextBlock
            {
                FontSize = 12,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = new FontFamily("Segoe UI")
            };
            Grid.SetColumn(budgeted, 0);
            budgeted[!TextBlock.TextProperty] = new Binding("BudgetedDisplay");
            budgeted[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("LabelText");
            grid.Children.Add(budgeted);

            var spentBox = new Border
            {
                Margin = new Thickness(4)
            };
            Grid.SetColumn(spentBox, 1);
            // Each class is added while its binding yields true and removed otherwise. With all
            // three false, only the first two styles below apply, giving a transparent box and
            // muted text.
            spentBox.BindClass("over", new Binding("IsOver"), null);
            spentBox.BindClass("watch", new Binding("IsWatch"), null);
            spentBox.BindClass("under", new Binding("IsUnder"), null);

            // Styles in this collection reach spentBox and its descendants. So the Border
            // selectors hit spentBox itself, and the Child selectors hit the spent TextBlock.
            spentBox.Styles.Add(new Style(x => x.OfType<Border>())
            {
                Setters = { new Setter(Border.BackgroundProperty, Brushes.Transparent) }
            });
            spentBox.Styles.Add(new Style(x => x.OfType<Border>().Child().OfType<TextBlock>())
            {
                Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedText")) }
            });
            spentBox.Styles.Add(new Style(x => x.OfType<Border>().Class("over"))
            {
                Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("ErrorBg")) }
            });
            spentBox.Styles.Add(new Style(x => x.OfType<Border>().Class("watch"))
            {
                Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("WarningBg")) }
            });
            spentBox.Styles.Add(new Style(x => x.OfType<Border>().Class("under"))
            {
                Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SuccessBg")) }
            });
            spentBox.Styles.Add(new Style(x => x.OfType<Border>().Class("over").Child().OfType<TextBlock>())
            {
                Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("ErrorText")) }
            });
            spentBox.Styles.Add(new Style(x => x.OfType<Border>().Class("watch").Child().OfType<TextBlock>())
            {
                Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("WarningText")) }
            });
            spentBox.Styles.Add(new Style(x => x.OfType<Border>().Class("under").Child().OfType<TextBlock>())
            {
                Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("SuccessText")) }
            });
            grid.Children.Add(spentBox);

            // Foreground is left unset on purpose, since a local value would outrank the style
            // setters and freeze the color.
            var spent = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = new FontFamily("Segoe UI"),
                Padding = new Thickness(0, 3, 0, 3)
            };
            spent[!TextBlock.TextProperty] = new Binding("SpentDisplay");
            spentBox.Child = spent;

            // None of the bindings name a source, so they resolve against the DataContext that the
            // row supplies to this returned border.
            return cell;
        }
    }
}
