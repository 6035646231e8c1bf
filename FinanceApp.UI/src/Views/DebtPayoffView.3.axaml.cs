/*
 * Builds the debt payoff view: the constructor loads its XAML markup, and BuildDebtRow creates one
 * table row in code for a single debt. The row is a bordered six-column grid: a rank badge, the
 * name with a reason under it, the balance, the APR, the minimum payment and the total payment.
 * Each cell binds by property name to whatever DataContext the row inherits. Themed colors come
 * from dynamic resources, while several text colors are fixed brushes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace FinanceApp.UI.Views;

public partial class DebtPayoffView : UserControl
{
    public DebtPayoffView()
    {
        // Fills this control from its paired XAML markup, so it must run before the view is shown.
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Holds no state, so each call returns a fresh, independent row tree that can be reused as a
    /// template for any number of debts.
    /// </summary>
    private static Control BuildDebtRow()
    {
        // Only the bottom edge is drawn, so stacked rows are split by single one-pixel lines and
        // get no double borders.
        var row = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(14, 12, 14, 12)
        };
        // Dynamic resources are looked up again when the theme's resources change, so this row
        // follows theme switches without being rebuilt.
        row.Bind(Border.BackgroundProperty, new DynamicResourceExtension("CardBackground"));
        row.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderLight"));
        // This style sits in the row's own Styles, so it reaches only this row's subtree. Its
        // Border selector matches both the row and the rank badge while they are under the
        // pointer.
        row.Styles.Add(new Style(x => x.OfType<Border>().Class(":pointerover"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("TableHoverBg"))
            }
        });

        // The 36-pixel badge column is fixed, and the other five share the rest in a 1 : 1.2 : 0.7
        // : 1 : 1 ratio (4.9 in total). For example, 490 spare pixels give 100, 120, 70, 100 and
        // 100.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("36,*,1.2*,0.7*,*,*")
        };
        row.Child = grid;

        // A 24 by 24 box with a corner radius of 12 draws as a circle. Its fill comes from the
        // bound RankColor value, not from a theme.
        var rankBadge = new Border
        {
            Width = 24,
            Height = 24,
            CornerRadius = new CornerRadius(12),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        rankBadge.Bind(Border.BackgroundProperty, new Binding("RankColor"));
        Grid.SetColumn(rankBadge, 0);

        var rankText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily("Segoe UI")
        };
        rankText.Bind(TextBlock.TextProperty, new Binding("Rank"));
        rankBadge.Child = rankText;
        grid.Children.Add(rankBadge);

        // Stacks the name above its reason in column 1, with 2 pixels between them.
        var nameStack = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2
        };
        Grid.SetColumn(nameStack, 1);

        var nameText = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            FontFamily = new FontFamily("Segoe UI")
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        nameText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryText"));
        nameStack.Children.Add(nameText);

        var reasonText = new TextBlock
        {
            FontSize = 10,
            FontFamily = new FontFamily("Segoe UI")
        };
        reasonText.Bind(TextBlock.TextProperty, new Binding("Reason"));
        reasonText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedText"));
        nameStack.Children.Add(reasonText);
        grid.Children.Add(nameStack);

        // This fixed brush and the ones on the APR and total payment cells do not change with the
        // theme, unlike the MutedText and PrimaryText cells.
        var balanceText = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Foreground = new ImmutableSolidColorBrush(0xFFC0392B),
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily("Segoe UI")
        };
        balanceText.Bind(TextBlock.TextProperty, new Binding("Balance"));
        Grid.SetColumn(balanceText, 2);
        grid.Children.Add(balanceText);

        var aprText = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.Bold,
            Foreground = new ImmutableSolidColorBrush(0xFFB45309),
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily("Segoe UI")
        };
        aprText.Bind(TextBlock.TextProperty, new Binding("Apr"));
        Grid.SetColumn(aprText, 3);
        grid.Children.Add(aprText);

        var minPaymentText = new TextBlock
        {
            FontSize = 12,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily("Segoe UI")
        };
        minPaymentText.Bind(TextBlock.TextProperty, new Binding("MinPayment"));
        minPaymentText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedText"));
        Grid.SetColumn(minPaymentText, 4);
        grid.Children.Add(minPaymentText);

        var totalPaymentText = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.Bold,
            Foreground = new ImmutableSolidColorBrush(0xFF1E6EC8),
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily("Segoe UI")
        };
        totalPaymentText.Bind(TextBlock.TextProperty, new Binding("TotalPayment"));
        Grid.SetColumn(totalPaymentText, 5);
        grid.Children.Add(totalPaymentText);

        // The outer Border is returned, not the grid, so the caller gets the row's separator,
        // padding and style along with its cells.
        return row;
    }
}
