/*
 * Builds the debt payoff view. The constructor loads the view's XAML markup. `BuildDebtRow`
 * creates one list row in code: a bordered six-column grid whose cells bind to properties of
 * whatever `DataContext` the row receives (Rank, Name, BalanceDisplay, AprDisplay, AprColor,
 * MinDisplay, PaymentTypeLabel). Theme colours are bound as dynamic resources, so they follow
 * resource changes after the row is attached.
 */
namespace FinanceApp.UI.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using FinanceApp.UI.ViewModels;

using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using FinanceApp.Core.Models;
using FinanceApp.UI.Controls;
using System.Linq;

public partial class DebtPayoffView : UserControl
{
    /// <summary>
    /// One static font instance is shared by every text block in every row built here.
    /// </summary>
    private static readonly FontFamily RowFont = new FontFamily("Segoe UI");

    public DebtPayoffView()
    {
        // Loads the markup compiled for this class, which must happen before any control declared
        // in it exists.
        AvaloniaXamlLoader.Load(this);
    }

    // Row shown for each debt in the payoff list.
    private static Control BuildDebtRow()
    {
        // Only the bottom edge has thickness, so stacked rows are divided by single lines rather
        // than boxed.
        var row = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(14, 11, 14, 11)
        };
        // Dynamic resource lookups resolve from the resource tree once the row is in the visual
        // tree, and they update when the resource changes.
        row.Bind(Border.BackgroundProperty, new DynamicResourceExtension("CardBackground"));
        row.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderLight"));
        // The selector targets the `:pointerover` pseudo-class, with the `TableHoverBg` resource
        // as its background value.
        row.Styles.Add(new Style(x => x.OfType<Border>().Class(":pointerover"))
        {
            Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("TableHoverBg")) }
        });

        // The first column is fixed at 36 pixels and the rest split the remainder by weight (1,
        // 1.2, 0.7, 1, 1, totalling 4.9). With a 554-pixel row, 28 pixels of padding and the badge
        // column leave 490, giving 100, 120, 70, 100 and 100 pixels.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("36,*,1.2*,0.7*,*,*") };
        row.Child = grid;

        // A corner radius of 12 on a 24x24 box makes the rank badge a circle.
        var rankBadge = new Border
        {
            Width = 24,
            Height = 24,
            CornerRadius = new CornerRadius(12),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        // A binding with no explicit source reads from the inherited `DataContext`, so the bound
        // item must expose `AprColor` in a form usable as a brush.
        rankBadge.Bind(Border.BackgroundProperty, new Binding("AprColor"));
        var rankText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = RowFont
        };
        rankText.Bind(TextBlock.TextProperty, new Binding("Rank"));
        rankBadge.Child = rankText;
        Grid.SetColumn(rankBadge, 0);
        grid.Children.Add(rankBadge);

        var nameText = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = RowFont
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        nameText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryText"));
        Grid.SetColumn(nameText, 1);
        grid.Children.Add(nameText);

        // The balance uses a fixed colour rather than a theme resource, so it stays the same
        // across themes.
        var balanceText = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Foreground = new SolidColorBrush(Color.FromUInt32(0xFFC0392B)).ToImmutable(),
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = RowFont
        };
        balanceText.Bind(TextBlock.TextProperty, new Binding("BalanceDisplay"));
        Grid.SetColumn(balanceText, 2);
        grid.Children.Add(balanceText);

        var aprText = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.Bold,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = RowFont
        };
        aprText.Bind(TextBlock.TextProperty, new Binding("AprDisplay"));
        // The APR text uses the same `AprColor` value as the rank badge fill, so the two always
        // match.
        aprText.Bind(TextBlock.ForegroundProperty, new Binding("AprColor"));
        Grid.SetColumn(aprText, 3);
        grid.Children.Add(aprText);

        var minText = new TextBlock
        {
            FontSize = 12,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = RowFont
        };
        minText.Bind(TextBlock.TextProperty, new Binding("MinDisplay"));
        minText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SecondaryText"));
        Grid.SetColumn(minText, 4);
        grid.Children.Add(minText);

        // The 8-pixel left margin keeps the payment-type tag clear of the minimum-payment column
        // to its left.
        var typeTag = new Border
        {
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8, 4, 8, 4),
            CornerRadius = new CornerRadius(3),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(8, 0, 0, 0)
        };
        typeTag.Bind(Border.BackgroundProperty, new DynamicResourceExtension("InfoBg"));
        typeTag.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderDefault"));
        var typeText = new TextBlock
        {
            FontSize = 11,
            FontFamily = RowFont
        };
        typeText.Bind(TextBlock.TextProperty, new Binding("PaymentTypeLabel"));
        typeText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("InfoText"));
        typeTag.Child = typeText;
        Grid.SetColumn(typeTag, 5);
        grid.Children.Add(typeTag);

        // No `DataContext` is set here, so every binding above stays empty until the caller
        // assigns one.
        return row;
    }
}
