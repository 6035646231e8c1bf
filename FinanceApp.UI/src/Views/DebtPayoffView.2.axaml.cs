/*
 * Builds one row of a debt payoff scenario list in code and binds every part of it to the row's
 * data context: a color marker, name, balance, APR and payoff text on top, and an editable extra
 * monthly payment below. BuildScenarioRow assembles the controls, and BindResource attaches theme
 * brushes by resource key. The bound property names must exist on whatever object becomes the
 * row's DataContext, since no source is set on any binding.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace FinanceApp.UI.Views;

public partial class DebtPayoffView : UserControl
{
    /// <summary>
    /// Loads the XAML markup paired with this partial class into this instance.
    /// </summary>
    public DebtPayoffView() => AvaloniaXamlLoader.Load(this);

    private static Control BuildScenarioRow()
    {
        var row = new Border
        {
            Padding = new Thickness(12, 9, 12, 9),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        row.Classes.Add("scenariorow");
        // Adds the "accelerated" style class while IsAccelerated is true and removes it otherwise,
        // so styles for that class can restyle the row.
        row.BindClass("accelerated", new Binding("IsAccelerated"), null!);
        BindResource(row, Border.BorderBrushProperty, "BorderLight");

        var content = new StackPanel { Spacing = 6 };
        row.Child = content;

        // Columns are marker, details and payoff text; the fixed 4 matches the marker's Width so
        // the marker fills its column exactly.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("4,*,Auto") };
        content.Children.Add(header);

        var marker = new Border
        {
            Width = 4,
            CornerRadius = new CornerRadius(2),
            Margin = new Thickness(0, 1, 0, 1)
        };
        Grid.SetColumn(marker, 0);
        marker.Bind(Border.BackgroundProperty, new Binding("Color"));
        header.Children.Add(marker);

        var details = new StackPanel { Margin = new Thickness(10, 0, 0, 0), Spacing = 1 };
        Grid.SetColumn(details, 1);
        header.Children.Add(details);

        var name = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.Bold,
            FontFamily = new FontFamily("Segoe UI")
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        BindResource(name, TextBlock.ForegroundProperty, "PrimaryText");
        details.Children.Add(name);

        var figures = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        details.Children.Add(figures);

        var balance = new TextBlock
        {
            FontSize = 10,
            FontFamily = new FontFamily("Segoe UI")
        };
        balance.Bind(TextBlock.TextProperty, new Binding("BalanceDisplay"));
        BindResource(balance, TextBlock.ForegroundProperty, "SecondaryText");
        figures.Children.Add(balance);

        var apr = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.Bold,
            FontFamily = new FontFamily("Segoe UI")
        };
        apr.Bind(TextBlock.TextProperty, new Binding("AprDisplay"));
        // Foreground comes from the item's AprColor rather than a theme resource, so each debt can
        // color its rate on its own.
        apr.Bind(TextBlock.ForegroundProperty, new Binding("AprColor"));
        figures.Children.Add(apr);

        var payoff = new TextBlock
        {
            FontSize = 9,
            FontFamily = new FontFamily("Segoe UI"),
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(payoff, 2);
        payoff.Bind(TextBlock.TextProperty, new Binding("PayoffDisplay"));
        BindResource(payoff, TextBlock.ForegroundProperty, "SecondaryText");
        // When PayoffDisplay is null or empty the block is hidden, so the Auto column shrinks to
        // zero and the details column takes the freed width.
        payoff.Bind(Visual.IsVisibleProperty, new Binding("PayoffDisplay") { Converter = StringConverters.IsNotNullOrEmpty });
        header.Children.Add(payoff);

        var extra = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        content.Children.Add(extra);

        var prefix = new TextBlock
        {
            Text = "+ $",
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0),
            FontFamily = new FontFamily("Segoe UI")
        };
        Grid.SetColumn(prefix, 0);
        BindResource(prefix, TextBlock.ForegroundProperty, "SecondaryText");
        extra.Children.Add(prefix);

        // Limits the extra payment to 0 through 5000 in steps of 25; "N0" shows whole numbers with
        // group separators, for example 1250 as 1,250 in an English culture.
        var amount = new NumericUpDown
        {
            Minimum = 0m,
            Maximum = 5000m,
            Increment = 25m,
            FormatString = "N0",
            ShowButtonSpinner = false,
            BorderThickness = new Thickness(1),
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            FontFamily = new FontFamily("Segoe UI"),
            Padding = new Thickness(6, 4, 6, 4)
        };
        BindResource(amount, NumericUpDown.BackgroundProperty, "CardBackground");
        BindResource(amount, NumericUpDown.ForegroundProperty, "PrimaryText");
        BindResource(amount, NumericUpDown.BorderBrushProperty, "BorderDefault");
        Grid.SetColumn(amount, 1);
        // The control's Value property binds two-way by default, so edits flow back into
        // ExtraAmount on the item.
        amount.Bind(NumericUpDown.ValueProperty, new Binding("ExtraAmount"));
        extra.Children.Add(amount);

        var suffix = new TextBlock
        {
            Text = "/mo",
            FontSize = 10,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 0, 0),
            FontFamily = new FontFamily("Segoe UI")
        };
        Grid.SetColumn(suffix, 2);
        BindResource(suffix, TextBlock.ForegroundProperty, "LabelText");
        extra.Children.Add(suffix);

        return row;
    }

    /// <summary>
    /// Uses a resource observable instead of a one-time lookup, so the brush follows the control's
    /// resource tree. The row is not yet in a tree when it is built, and the value resolves once it
    /// is attached and updates when the resources change, for example on a theme switch.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key)
    {
        target.Bind(property, target.GetResourceObservable(key));
    }
}
