/*
 * Builds in code the visual tree for one transaction row: a bordered four-column grid showing the
 * date, a description with the account name beneath it, a colored category badge, and a
 * right-aligned amount. Brushes for the background, border and most text come from named theme
 * resources. Text, badge fill and amount color bind by path to the row's DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace FinanceApp.UI.Views
{
    public partial class DashboardView : UserControl
    {
        private static Control BuildTransactionRow()
        {
            // Only the bottom edge has thickness, so stacked rows are separated by a single
            // one-pixel divider.
            var row = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(14, 7, 14, 7)
            };
            // A resource observable pushes a new value whenever the keyed brush changes, so
            // existing rows repaint on a theme switch without being rebuilt.
            row.Bind(Border.BackgroundProperty, row.GetResourceObservable("CardBackground"));
            row.Bind(Border.BorderBrushProperty, row.GetResourceObservable("BorderLight"));

            // The date gets 52 pixels, the badge 120 and the amount 90, and the details take the
            // rest. For example, a 400-wide row minus 28 of side padding leaves 372 − 262 = 110
            // for the details column.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("52,*,120,90")
            };
            row.Child = grid;

            var date = new TextBlock
            {
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = new FontFamily("Segoe UI")
            };
            Grid.SetColumn(date, 0);
            date.Bind(TextBlock.TextProperty, new Binding("DateDisplay"));
            date.Bind(TextBlock.ForegroundProperty, date.GetResourceObservable("MutedText"));
            grid.Children.Add(date);

            var details = new StackPanel
            {
                Spacing = 1,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(details, 1);
            grid.Children.Add(details);

            // Long descriptions end in an ellipsis instead of wrapping, which keeps every row one
            // line tall.
            var description = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                FontFamily = new FontFamily("Segoe UI"),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            description.Bind(TextBlock.TextProperty, new Binding("Description"));
            description.Bind(TextBlock.ForegroundProperty, description.GetResourceObservable("PrimaryText"));
            details.Children.Add(description);

            var account = new TextBlock
            {
                FontSize = 10,
                FontFamily = new FontFamily("Segoe UI")
            };
            account.Bind(TextBlock.TextProperty, new Binding("AccountName"));
            account.Bind(TextBlock.ForegroundProperty, account.GetResourceObservable("LabelText"));
            details.Children.Add(account);

            // Left alignment makes the badge hug its text instead of stretching across the
            // 120-wide column.
            var badge = new Border
            {
                Padding = new Thickness(6, 2, 6, 2),
                CornerRadius = new CornerRadius(10),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(badge, 2);
            badge.Bind(Border.BackgroundProperty, new Binding("CategoryColor"));
            grid.Children.Add(badge);

            // The MaxWidth of 100 plus 12 of badge padding is 112, which keeps the pill inside its
            // 120-pixel column.
            var category = new TextBlock
            {
                FontSize = 10,
                Foreground = Brushes.White,
                FontFamily = new FontFamily("Segoe UI"),
                MaxWidth = 100,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            category.Bind(TextBlock.TextProperty, new Binding("CategoryName"));
            badge.Child = category;

            var amount = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeight.Bold,
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = new FontFamily("Segoe UI")
            };
            Grid.SetColumn(amount, 3);
            amount.Bind(TextBlock.TextProperty, new Binding("AmountDisplay"));
            // Unlike the other text, the amount's color is bound to the data item rather than to a
            // theme resource.
            amount.Bind(TextBlock.ForegroundProperty, new Binding("AmountColor"));
            grid.Children.Add(amount);

            return row;
        }
    }

}
