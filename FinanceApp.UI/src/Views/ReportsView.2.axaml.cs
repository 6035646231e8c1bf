/*
 * Builds in code the row template for a monthly income/expense table, and declares the data
 * classes a reports view binds to. BuildMonthlyStatRow makes a bordered five-column grid holding a
 * month label, two bar columns from BuildBarColumn, a net amount and a savings rate. Themed
 * brushes come from dynamic resources, so they follow resource changes. The net and savings-rate
 * colours use BindForegroundKey, which looks up a brush named by the bound MonthlyStat each time
 * the row's data context changes, so rows expect a MonthlyStat as DataContext.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.Input;
using FinanceApp.Data.Models;
using FinanceApp.Services;

namespace FinanceApp.UI.Views;

public partial class ReportsView : UserControl
{
    /// <summary>
    /// Plain auto-properties with no change notification, so bound controls show only the values
    /// present when the item is bound.
    /// </summary>
    public class CatSegment
    {
        public string Name       { get; set; } = "";
        public string Pct        { get; set; } = "0.0%";
        public double MinPct     { get; set; }
        public double ValPct     { get; set; }
        public double MinBarWidth { get; set; }
        public double ValBarWidth { get; set; }
        public double DisplayVal { get; set; }
        public string DisplayStr { get; set; } = "";
    }

    public class MonthlyStat
    {
        public string  Month      { get; set; } = "";
        public decimal Income     { get; set; }
        public decimal Expense    { get; set; }
        public decimal Net        { get; set; }
        public double  IncomeBarW  { get; set; }
        public double  ExpenseBarW { get; set; }
        /// <summary>
        /// NetColor and SavRateColor hold resource keys, not colours. BindForegroundKey passes them
        /// to DynamicResourceExtension, so each must name a brush resource the app defines.
        /// </summary>
        public string NetColor    { get; set; } = "TablePositiveAmount";
        public string SavRate     { get; set; } = "—";
        public string SavRateColor { get; set; } = "RatingWeak";
    }

    public class FinSummary
    {
        /// <summary>
        /// Defaults are preformatted display strings with the currency suffix, not numeric amounts.
        /// </summary>
        public string Total    { get; set; } = "0.00 лв.";
        public string Income   { get; set; } = "0.00 лв.";
        public string Expense  { get; set; } = "0.00 лв.";
        public string IntIncome { get; set; } = "0.00 лв.";
    }

    public ReportsView() => AvaloniaXamlLoader.Load(this);

    private static Control BuildMonthlyStatRow()
    {
        var row = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(14, 10, 14, 10)
        };
        // Dynamic resources rather than fixed brushes let the row recolour when theme resources
        // change.
        row.Bind(Border.BackgroundProperty, new DynamicResourceExtension("CardBackground"));
        row.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderLight"));
        // The pointerover style sits in the row's own Styles, so every built row carries its own
        // hover rule that swaps in TableHoverBg.
        row.Styles.Add(new Style(x => x.OfType<Border>().Class(":pointerover"))
        {
            Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("TableHoverBg")) }
        });

        // Widths: 56 px month, two equal star columns sharing the rest for the bars, 68 px net, 56
        // px savings rate.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("56,*,*,68,56") };
        row.Child = grid;

        var month = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily("Segoe UI")
        };
        Grid.SetColumn(month, 0);
        month.Bind(TextBlock.TextProperty, new Binding("Month"));
        month.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryText"));
        grid.Children.Add(month);

        // Bar and value colours are fixed ARGB values, so unlike the rest of the row they ignore
        // theme resources.
        grid.Children.Add(BuildBarColumn(1, "IncomeBarW", 0xFFA7D9B8u, "Income", 0xFF1A7A3Cu));
        grid.Children.Add(BuildBarColumn(2, "ExpenseBarW", 0xFFF5C6C2u, "Expense", 0xFFC0392Bu));

        var net = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.Bold,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily("Segoe UI")
        };
        Grid.SetColumn(net, 3);
        // Net is a decimal bound straight to Text with no format string.
        net.Bind(TextBlock.TextProperty, new Binding("Net"));
        BindForegroundKey(net, s => s.NetColor);
        grid.Children.Add(net);

        var savRate = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily("Segoe UI")
        };
        Grid.SetColumn(savRate, 4);
        savRate.Bind(TextBlock.TextProperty, new Binding("SavRate"));
        BindForegroundKey(savRate, s => s.SavRateColor);
        grid.Children.Add(savRate);

        return row;
    }

    private static void BindForegroundKey(TextBlock text, Func<MonthlyStat, string> key)
    {
        // The key is read once per DataContext change and not tracked, so a later change to
        // NetColor on the same item leaves the old brush. Each change binds again and replaces the
        // previous binding. If the new context is not a MonthlyStat, the earlier brush stays. For
        // example, SavRateColor "RatingWeak" binds Foreground to the RatingWeak resource.
        text.DataContextChanged += (_, _) =>
        {
            if (text.DataContext is MonthlyStat stat)
                text.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension(key(stat)));
        };
    }

    private static Control BuildBarColumn(int column, string barWidthPath, uint barColor, string valuePath, uint valueColor)
    {
        var panel = new StackPanel
        {
            Margin = new Thickness(8, 0, 0, 0),
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
            ClipToBounds = true
        };
        Grid.SetColumn(panel, column);

        // The Grid stacks track and fill in one cell. The track stretches across the full width
        // while the left-aligned fill takes its width from the binding, so IncomeBarW 40 draws a
        // 40-unit fill over the track.
        var barHost = new Grid();
        var track = new Border
        {
            Height = 6,
            CornerRadius = new CornerRadius(3),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        track.Bind(Border.BackgroundProperty, new DynamicResourceExtension("TableHeaderBg"));
        barHost.Children.Add(track);

        var fill = new Border
        {
            Height = 6,
            Background = new ImmutableSolidColorBrush(barColor),
            CornerRadius = new CornerRadius(3),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // The bound value is an absolute width in layout units, not a fraction, so the data must
        // already be scaled to the column.
        fill.Bind(Layoutable.WidthProperty, new Binding(barWidthPath));
        barHost.Children.Add(fill);
        panel.Children.Add(barHost);

        var value = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Foreground = new ImmutableSolidColorBrush(valueColor),
            FontFamily = new FontFamily("Segoe UI")
        };
        value.Bind(TextBlock.TextProperty, new Binding(valuePath));
        panel.Children.Add(value);

        return panel;
    }
}
