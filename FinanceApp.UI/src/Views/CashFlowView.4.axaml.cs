/*
 * Builds one row of a cash-flow table in code, as a four-column grid of month, income, expense and
 * net. Each cell binds by property name to the row's data context, so the row item supplies the
 * text, weights, colors and bar widths. Theme colors come from resource lookups, while the income
 * and expense colors are fixed brushes. The income and expense cells share one builder.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;

namespace FinanceApp.UI.Views;

public partial class CashFlowView : UserControl
{
    /// <summary>
    /// The label text and the bar in a column both use the same brush.
    /// </summary>
    private static readonly IBrush IncomeBrush = new SolidColorBrush(Color.Parse("#1A7A3C"));
    private static readonly IBrush ExpenseBrush = new SolidColorBrush(Color.Parse("#C0392B"));

    public CashFlowView() => InitializeComponent();

    private static Control BuildCashFlowRow()
    {
        // Month is 60 px wide and net is 110 px wide. Income and expense split the remaining width
        // equally.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("60,*,*,110")
        };
        row.Bind(Panel.BackgroundProperty, new Binding("RowBg"));

        var separator = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        // Added first, so later children draw above it.
        row.Children.Add(separator);
        Grid.SetColumn(separator, 0);
        // It spans all four columns and has only a bottom edge, so it forms a line under the whole
        // row.
        Grid.SetColumnSpan(separator, 4);
        // The resource is looked up once the control is in a tree, and the brush follows any later
        // change to that resource.
        separator.Bind(Border.BorderBrushProperty, separator.GetResourceObservable("BorderDefault"));

        var month = new TextBlock
        {
            FontSize = 12,
            FontFamily = new FontFamily("Segoe UI"),
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(16, 10, 0, 10)
        };
        row.Children.Add(month);
        Grid.SetColumn(month, 0);
        month.Bind(TextBlock.TextProperty, new Binding("Month"));
        month.Bind(TextBlock.FontWeightProperty, new Binding("MonthWeight"));
        month.Bind(TextBlock.ForegroundProperty, month.GetResourceObservable("PrimaryText"));

        row.Children.Add(BuildAmountColumn(1, "IncomeLabel", "IncomeBarW", IncomeBrush));
        row.Children.Add(BuildAmountColumn(2, "ExpenseLabel", "ExpenseBarW", ExpenseBrush));

        var net = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            FontFamily = new FontFamily("Segoe UI"),
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(0, 0, 16, 0)
        };
        row.Children.Add(net);
        Grid.SetColumn(net, 3);
        net.Bind(TextBlock.TextProperty, new Binding("NetLabel"));
        // The net color is taken from the data rather than from a fixed brush.
        net.Bind(TextBlock.ForegroundProperty, new Binding("NetColor"));

        return row;
    }

    private static Control BuildAmountColumn(int column, string labelPath, string barWidthPath, IBrush brush)
    {
        var panel = new StackPanel
        {
            Margin = new Thickness(12, 10, 12, 10),
            Spacing = 3
        };
        // The caller adds the panel straight to the grid, so the column is set here.
        Grid.SetColumn(panel, column);

        var label = new TextBlock
        {
            FontSize = 11,
            Foreground = brush,
            FontFamily = new FontFamily("Segoe UI")
        };
        label.Bind(TextBlock.TextProperty, new Binding(labelPath));
        panel.Children.Add(label);

        var bar = new Border
        {
            Background = brush,
            Height = 4,
            HorizontalAlignment = HorizontalAlignment.Left,
            CornerRadius = new CornerRadius(2)
        };
        // The bar width comes from the data. Left alignment anchors the bar at the column's left
        // edge.
        bar.Bind(Layoutable.WidthProperty, new Binding(barWidthPath));
        panel.Children.Add(bar);

        return panel;
    }
}
