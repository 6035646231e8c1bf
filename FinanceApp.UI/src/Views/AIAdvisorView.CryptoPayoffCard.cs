/*
 * Builds, in code rather than markup, a bordered card that pairs a crypto holding with a debt and
 * shows the interest saved, a verdict, an after-tax amount and a tax note. Every text and every
 * verdict-coloured brush comes from a binding on the inherited DataContext, so one card layout
 * serves any item that has these property names. Theme colours come from dynamic resources and
 * follow resource changes, while the crypto badge and the APR text use fixed colours. The card is
 * a two-column grid with a narrow accent strip on the left, a header row and a footer row.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace FinanceApp.UI.Views;

public partial class AIAdvisorView : UserControl
{
    /// <summary>
    /// Static and stateless, so each call returns a new control tree. A new tree per item is needed
    /// because an Avalonia control can have only one parent at a time.
    /// </summary>
    private static Control BuildCryptoPayoffCard()
    {
        // One FontFamily instance is shared by every TextBlock on the card instead of being
        // created per text.
        var font = new FontFamily("Segoe UI");

        var card = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Margin = new Thickness(0, 0, 0, 8)
        };
        // VerdictColor is used as a brush in four places: the card border, the accent strip, the
        // savings badge background and the verdict text. Its value must therefore be a brush or
        // something that converts to one.
        card.Bind(Border.BorderBrushProperty, new Binding("VerdictColor"));
        // A dynamic resource is looked up through the element tree and re-resolved when the
        // resource changes, so the card background follows the active theme.
        card.Bind(Border.BackgroundProperty, new DynamicResourceExtension("CardBackground"));

        // Column 0 (Auto) holds only the 5-pixel accent strip, and column 1 (*) takes the rest of
        // the width for the header and footer rows.
        var layout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto")
        };
        card.Child = layout;

        // Coloured strip along the left edge of the card
        var accent = new Border();
        layout.Children.Add(accent);
        Grid.SetColumn(accent, 0);
        // Spanning both rows makes the strip run the full height of the card, past both the header
        // and the footer.
        Grid.SetRowSpan(accent, 2);
        accent.Bind(Border.BackgroundProperty, new Binding("VerdictColor"));
        // The outer radius is 6 and the border is 1, so the inner edge is rounded by 6 − 1 = 5.
        // Rounding only the left corners by 5 makes the strip sit flush inside the card's curve.
        accent.CornerRadius = new CornerRadius(5, 0, 0, 5);
        accent.Width = 5;

        // Header: crypto -> debt, with the interest saved on the right
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
            Margin = new Thickness(12, 10, 12, 6)
        };
        // The header columns are badge, arrow, debt details (*) and savings badge. Only the debt
        // column stretches, so the savings badge is pushed to the right edge.
        layout.Children.Add(header);
        Grid.SetColumn(header, 1);
        Grid.SetRow(header, 0);

        // A fixed colour with a white foreground, so the badge looks the same in every theme.
        var cryptoBadge = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFF1C3A5F),
            Padding = new Thickness(8, 4, 8, 4),
            CornerRadius = new CornerRadius(4),
            VerticalAlignment = VerticalAlignment.Center
        };
        header.Children.Add(cryptoBadge);
        Grid.SetColumn(cryptoBadge, 0);

        var cryptoName = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White,
            FontFamily = font
        };
        cryptoName.Bind(TextBlock.TextProperty, new Binding("CryptoName"));
        cryptoBadge.Child = cryptoName;

        var arrow = new TextBlock
        {
            Text = " → ",
            FontSize = 13,
            FontFamily = font,
            VerticalAlignment = VerticalAlignment.Center
        };
        arrow.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("LabelText"));
        header.Children.Add(arrow);
        Grid.SetColumn(arrow, 1);

        var debtInfo = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 1
        };
        header.Children.Add(debtInfo);
        Grid.SetColumn(debtInfo, 2);

        // The star column limits the debt name's width, so a long name is cut with an ellipsis
        // instead of pushing the savings badge off the card.
        var debtName = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            FontFamily = font,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        debtName.Bind(TextBlock.TextProperty, new Binding("DebtName"));
        debtName.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryText"));
        debtInfo.Children.Add(debtName);

        var debtDetails = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        debtInfo.Children.Add(debtDetails);

        // The APR uses a fixed colour, unlike the balance beside it, which follows the MutedText
        // theme resource.
        var apr = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            Foreground = new ImmutableSolidColorBrush(0xFFC0392B),
            FontFamily = font
        };
        apr.Bind(TextBlock.TextProperty, new Binding("Apr"));
        debtDetails.Children.Add(apr);

        var debtBalance = new TextBlock
        {
            FontSize = 11,
            FontFamily = font
        };
        debtBalance.Bind(TextBlock.TextProperty, new Binding("DebtBalance"));
        debtBalance.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedText"));
        debtDetails.Children.Add(debtBalance);

        var savingsBadge = new Border
        {
            Padding = new Thickness(10, 6, 10, 6),
            CornerRadius = new CornerRadius(4),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0)
        };
        header.Children.Add(savingsBadge);
        Grid.SetColumn(savingsBadge, 3);
        // The badge background is the verdict brush, and both texts inside it are white.
        savingsBadge.Bind(Border.BackgroundProperty, new Binding("VerdictColor"));

        var savingsStack = new StackPanel { Spacing = 0 };
        savingsBadge.Child = savingsStack;

        // This label is static. It is created inline because it needs no binding or later
        // reference.
        savingsStack.Children.Add(new TextBlock
        {
            Text = "Saves",
            FontSize = 8,
            Foreground = Brushes.White,
            FontFamily = font,
            TextAlignment = TextAlignment.Center,
            FontWeight = FontWeight.Bold,
            Opacity = 0.8
        });

        var interestSaved = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White,
            FontFamily = font,
            TextAlignment = TextAlignment.Center
        };
        interestSaved.Bind(TextBlock.TextProperty, new Binding("InterestSaved"));
        savingsStack.Children.Add(interestSaved);

        // Footer: verdict text with after-tax amount and tax note
        var footer = new Border
        {
            Padding = new Thickness(12, 7, 12, 9),
            CornerRadius = new CornerRadius(0, 0, 5, 0)
        };
        // The footer's radius (0, 0, 5, 0) rounds only its bottom-right corner. The bottom-left
        // corner is covered by the accent strip, which spans this row.
        layout.Children.Add(footer);
        Grid.SetColumn(footer, 1);
        Grid.SetRow(footer, 1);
        footer.Bind(Border.BackgroundProperty, new DynamicResourceExtension("TableHeaderBg"));

        // The verdict takes the star column, and the two pills take Auto columns sized to their
        // text.
        var footerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto")
        };
        footer.Child = footerGrid;

        // Wrapping lets a long verdict grow the footer's height rather than overlap the pills.
        var verdict = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            FontFamily = font,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        verdict.Bind(TextBlock.TextProperty, new Binding("Verdict"));
        verdict.Bind(TextBlock.ForegroundProperty, new Binding("VerdictColor"));
        footerGrid.Children.Add(verdict);
        Grid.SetColumn(verdict, 0);

        var afterTaxPill = new Border
        {
            Padding = new Thickness(7, 3, 7, 3),
            CornerRadius = new CornerRadius(3),
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        footerGrid.Children.Add(afterTaxPill);
        Grid.SetColumn(afterTaxPill, 1);
        afterTaxPill.Bind(Border.BackgroundProperty, new DynamicResourceExtension("TableHeaderBg"));

        var afterTax = new TextBlock
        {
            FontSize = 10,
            FontFamily = font,
            FontWeight = FontWeight.SemiBold
        };
        afterTax.Bind(TextBlock.TextProperty, new Binding("AfterTax"));
        afterTax.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SecondaryText"));
        afterTaxPill.Child = afterTax;

        var taxNotePill = new Border
        {
            Padding = new Thickness(7, 3, 7, 3),
            CornerRadius = new CornerRadius(3),
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        footerGrid.Children.Add(taxNotePill);
        Grid.SetColumn(taxNotePill, 2);
        taxNotePill.Bind(Border.BackgroundProperty, new DynamicResourceExtension("TableHeaderBg"));

        var taxNote = new TextBlock
        {
            FontSize = 10,
            FontFamily = font
        };
        taxNote.Bind(TextBlock.TextProperty, new Binding("TaxNote"));
        taxNote.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedText"));
        taxNotePill.Child = taxNote;

        // Returns the outer Border. No DataContext is set here, so the bindings resolve against
        // whatever data context the card inherits where it is placed.
        return card;
    }
}
