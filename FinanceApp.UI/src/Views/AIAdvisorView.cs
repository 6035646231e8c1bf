/*
 * Builds, in code, one row of a monthly cash-flow table and binds every value to the row's data
 * context: month label, income and spending bars with amounts, and net. BuildCashFlowRow lays out
 * a four-column grid and calls BuildBarColumn twice to fill the two middle columns.
 * Theme-dependent brushes come from dynamic resources, while bar fills and amount colours are
 * fixed values passed in.
 */
#pragma warning disable CS0105
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinanceApp.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.Net.Http;
using System.Text.Json;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Platform.Storage;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media.Immutable;

#pragma warning restore CS0105

namespace FinanceApp.UI.Views;

public partial class AIAdvisorView : UserControl
{
    // One row of the monthly cash-flow table: month, income bar, spending bar, net.
    private static Control BuildCashFlowRow()
    {
        var row = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(14, 10, 14, 10)
        };
        row.Classes.Add("cashrow");
        // Adds the "current" class while IsCurrent is true, so styles can single out one row.
        row.BindClass("current", new Binding("IsCurrent"), null);
        // A dynamic resource re-resolves when the resource changes, unlike a one-time lookup.
        row.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderLight"));

        // Month gets 60 px and net gets 80 px; the two bar columns split the remaining width
        // equally.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("60,*,*,80") };
        row.Child = grid;

        var month = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily("Segoe UI")
        };
        Grid.SetColumn(month, 0);
        month.Bind(TextBlock.TextProperty, new Binding("Month"));
        month.Bind(TextBlock.FontWeightProperty, new Binding("MonthWeight"));
        month.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryText"));
        grid.Children.Add(month);

        grid.Children.Add(BuildBarColumn(1, "IncomeBarW", 0xFFA7D9B8u, "Income", 0xFF1A7A3Cu));
        grid.Children.Add(BuildBarColumn(2, "SpentBarW", 0xFFF5C6C2u, "Spent", 0xFFC0392Bu));

        var net = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.Bold,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily("Segoe UI")
        };
        Grid.SetColumn(net, 3);
        net.Bind(TextBlock.TextProperty, new Binding("Net"));
        // NetColor must be a brush or convertible to one, since it feeds Foreground directly.
        net.Bind(TextBlock.ForegroundProperty, new Binding("NetColor"));
        grid.Children.Add(net);

        return row;
    }

    /// <summary>
    /// Draws a full-width track with a partial bar over it, then the amount text below.
    /// </summary>
    private static StackPanel BuildBarColumn(int column, string barWidthPath, uint barColor, string amountPath, uint amountColor)
    {
        // Clipping keeps an oversized width inside the column: an IncomeBarW of 300 in a 200 px
        // column is cut at the panel edge.
        var panel = new StackPanel
        {
            Margin = new Thickness(8, 0, 0, 0),
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
            ClipToBounds = true
        };
        Grid.SetColumn(panel, column);

        var track = new Border
        {
            Height = 6,
            CornerRadius = new CornerRadius(3),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        track.Bind(Border.BackgroundProperty, new DynamicResourceExtension("TableHeaderBg"));

        var bar = new Border
        {
            Height = 6,
            Background = new ImmutableSolidColorBrush(barColor),
            CornerRadius = new CornerRadius(3),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // Width is in pixels taken straight from the data, not a fraction of the track.
        bar.Bind(Layoutable.WidthProperty, new Binding(barWidthPath));

        // With no row or column definitions, both children share one cell; the bar is added
        // second, so it draws over the track.
        var bars = new Grid();
        bars.Children.Add(track);
        bars.Children.Add(bar);
        panel.Children.Add(bars);

        var amount = new TextBlock
        {
            FontSize = 11,
            Foreground = new ImmutableSolidColorBrush(amountColor),
            FontFamily = new FontFamily("Segoe UI"),
            FontWeight = FontWeight.SemiBold
        };
        amount.Bind(TextBlock.TextProperty, new Binding(amountPath));
        panel.Children.Add(amount);

        return panel;
    }
}
