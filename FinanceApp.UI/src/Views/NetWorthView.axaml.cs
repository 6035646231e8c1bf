/*
 * Builds the net worth page in code: a vertical stack holding an error banner, a row of five
 * summary cards, a toolbar and a two-column details area, all inside a vertically scrolling
 * viewer. Data-driven elements bind by property name to the inherited DataContext, so figures,
 * lists and commands such as NetWorth, AssetGroups, Liabilities and AddAssetCommand come from the
 * view model assigned to the view. Theme colours are looked up through dynamic resource keys.
 * Accent colours are fixed static brushes. Small static factories keep card, label and button
 * styling consistent across sections.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using FinanceApp.Services;
using FinanceApp.UI.ViewModels;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using SkiaSharp;

namespace FinanceApp.UI.Views;

public partial class NetWorthView : UserControl
{
    /// <summary>
    /// These accent brushes are static and immutable, so every instance of the view shares them,
    /// and they stay the same when the resource-bound theme colours change.
    /// </summary>
    private static readonly IBrush Blue = new ImmutableSolidColorBrush(0xFF1E6EC8);
    private static readonly IBrush Green = new ImmutableSolidColorBrush(0xFF1A7A3C);
    private static readonly IBrush Red = new ImmutableSolidColorBrush(0xFFC0392B);
    private static readonly IBrush Orange = new ImmutableSolidColorBrush(0xFFF7931A);
    private static readonly IBrush DarkOrange = new ImmutableSolidColorBrush(0xFFB45309);
    private static readonly FontFamily UiFont = new FontFamily("Segoe UI");

    /// <summary>
    /// The constructor builds the whole visual tree through the local InitializeComponent rather
    /// than loading markup.
    /// </summary>
    public NetWorthView() => InitializeComponent();

    /// <summary>
    /// The order in which children are added to the page is the top-to-bottom order on screen, and
    /// the 48-pixel bottom margin leaves room below the last section when scrolled to the end.
    /// </summary>
    private void InitializeComponent()
    {
        var page = new StackPanel { Spacing = 12, Margin = new Thickness(0, 0, 0, 48) };
        page.Children.Add(BuildErrorBanner());
        page.Children.Add(BuildSummaryCards());
        page.Children.Add(BuildToolbar());
        page.Children.Add(BuildDetails());

        var scrollViewer = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = page
        };
        BindResource(scrollViewer, TemplatedControl.BackgroundProperty, "AppBackground");

        var root = new Grid();
        root.Children.Add(scrollViewer);
        Content = root;

        NameScope.SetNameScope(this, new NameScope());
    }

    /// <summary>
    /// The banner collapses whenever LoadError is null or empty, so it takes no space until the
    /// view model reports an error.
    /// </summary>
    private static Control BuildErrorBanner()
    {
        var message = new TextBlock { FontSize = 11, FontFamily = UiFont, TextWrapping = TextWrapping.Wrap };
        message.Bind(TextBlock.TextProperty, new Binding("LoadError"));
        BindResource(message, TextBlock.ForegroundProperty, "ErrorText");

        var banner = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(14, 8),
            Child = message
        };
        // The ErrorText key colours both the border here and the message text above, so a theme
        // changes the two together.
        BindResource(banner, Border.BackgroundProperty, "ErrorBg");
        BindResource(banner, Border.BorderBrushProperty, "ErrorText");
        banner.Bind(Visual.IsVisibleProperty, new Binding("LoadError") { Converter = StringConverters.IsNotNullOrEmpty });
        return banner;
    }

    private static Control BuildSummaryCards()
    {
        // Five equal star columns are separated by four fixed 8-pixel gutters, which is why the
        // cards are placed at the even indices 0, 2, 4, 6 and 8.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,*,8,*,8,*,8,*") };

        var netWorth = ValueText("NetWorth", 26);
        // Only the net worth figure takes its colour from the view model through NetWorthColor.
        // The other figures use a fixed accent passed to ValueText.
        netWorth.Bind(TextBlock.ForegroundProperty, new Binding("NetWorthColor"));
        grid.Children.Add(SummaryCard(0, Blue, Label("NET WORTH"), netWorth, Caption("assets minus liabilities")));

        grid.Children.Add(SummaryCard(2, Green, Label("TOTAL ASSETS"), ValueText("TotalAssets", 20, Green), Caption("everything you own")));
        grid.Children.Add(SummaryCard(4, Red, Label("TOTAL LIABILITIES"), ValueText("TotalLiabilities", 20, Red), Caption("all debt combined")));
        grid.Children.Add(SummaryCard(6, Blue, Label("HOME EQUITY"), ValueText("HomeEquity", 20, Blue), Caption("home value minus mortgage")));

        var cryptoLabel = new TextBlock
        {
            Text = "CRYPTO PORTFOLIO",
            FontSize = 9,
            FontWeight = FontWeight.Bold,
            Foreground = DarkOrange,
            FontFamily = UiFont
        };
        // The crypto card replaces the static caption with the bound LastPriceUpdate text and uses
        // a dark orange label instead of the LabelText resource.
        var priceUpdate = new TextBlock { FontSize = 10, Foreground = DarkOrange, FontFamily = UiFont };
        priceUpdate.Bind(TextBlock.TextProperty, new Binding("LastPriceUpdate"));
        grid.Children.Add(SummaryCard(8, Orange, cryptoLabel, ValueText("CryptoValue", 20, Orange), priceUpdate));

        return grid;
    }

    /// <summary>
    /// The lines appear in the card in the order they are passed. With no lines the body is simply
    /// empty under the accent strip.
    /// </summary>
    private static Control SummaryCard(int column, IBrush accent, params Control[] lines)
    {
        var accentBar = new Border { Background = accent, CornerRadius = new CornerRadius(4, 4, 0, 0) };
        Grid.SetRow(accentBar, 0);

        var body = new StackPanel { Margin = new Thickness(16, 12), Spacing = 3 };
        Grid.SetRow(body, 1);
        foreach (var line in lines)
            body.Children.Add(line);

        // Row 0 is a fixed 4-pixel accent strip and row 1 takes the remaining height for the body.
        var layout = new Grid { RowDefinitions = new RowDefinitions("4,*") };
        layout.Children.Add(accentBar);
        layout.Children.Add(body);

        var card = CardBorder();
        card.Child = layout;
        Grid.SetColumn(card, column);
        return card;
    }

    private static Control BuildToolbar()
    {
        // The intro text takes whatever width remains in the star column, while both buttons size
        // to their content with a 10-pixel gap in column 2.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,10,Auto") };

        var intro = new TextBlock
        {
            Text = "Track everything you own and what it's worth in real time.",
            FontSize = 12,
            FontFamily = UiFont,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(intro, TextBlock.ForegroundProperty, "MutedText");
        Grid.SetColumn(intro, 0);
        grid.Children.Add(intro);

        var refresh = ActionButton(1, "↻  Refresh Crypto Prices", "RefreshCryptoPricesCommand", Orange);
        // The leading "!" negates IsRefreshingPrices, so the button is disabled while a price
        // refresh is in progress and enabled again once the flag clears.
        refresh.Bind(InputElement.IsEnabledProperty, new Binding("!IsRefreshingPrices"));
        grid.Children.Add(refresh);

        grid.Children.Add(ActionButton(3, "+ Add Asset", "AddAssetCommand", Blue));
        return grid;
    }

    private static Button ActionButton(int column, string text, string command, IBrush background)
    {
        var button = new Button
        {
            Content = text,
            Background = background,
            Foreground = Brushes.White,
            Padding = new Thickness(14, 8),
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            FontFamily = UiFont,
            CornerRadius = new CornerRadius(3),
            BorderThickness = new Thickness(0)
        };
        // The command is bound by name from the DataContext, so the caller passes a property path,
        // not a command object.
        button.Bind(Button.CommandProperty, new Binding(command));
        Grid.SetColumn(button, column);
        return button;
    }

    private Control BuildDetails()
    {
        // The asset column gets two shares of the width and liabilities one: with 912 pixels
        // available, the 12-pixel gutter leaves 900, split into 600 and 300.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("2*,12,*") };

        var assetGroups = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<AssetGroupItem>((_, _) => BuildAssetGroupTemplate())
        };
        assetGroups.Bind(ItemsControl.ItemsSourceProperty, new Binding("AssetGroups"));

        var assetColumn = new StackPanel { Spacing = 10 };
        Grid.SetColumn(assetColumn, 0);
        assetColumn.Children.Add(assetGroups);
        // The empty-state card sits below the asset list in the same column and only shows when
        // there are no groups.
        assetColumn.Children.Add(BuildEmptyState());
        grid.Children.Add(assetColumn);

        grid.Children.Add(BuildLiabilitiesPanel());
        return grid;
    }

    private static Control BuildEmptyState()
    {
        var title = new TextBlock
        {
            Text = "No assets added yet",
            FontSize = 15,
            FontWeight = FontWeight.Bold,
            FontFamily = UiFont,
            TextAlignment = TextAlignment.Center
        };
        BindResource(title, TextBlock.ForegroundProperty, "SecondaryText");

        var hint = new TextBlock
        {
            Text = "Click '+ Add Asset' to track your home, investments, crypto, vehicles and more.",
            FontSize = 12,
            FontFamily = UiFont,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 380
        };
        BindResource(hint, TextBlock.ForegroundProperty, "MutedText");

        var content = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center };
        content.Children.Add(title);
        content.Children.Add(hint);

        var emptyState = CardBorder();
        emptyState.Padding = new Thickness(32);
        emptyState.Child = content;
        // Negating Count turns it into a boolean: a count of 0 makes the card visible, and any
        // positive count hides it.
        emptyState.Bind(Visual.IsVisibleProperty, new Binding("!AssetGroups.Count"));
        return emptyState;
    }

    private Control BuildLiabilitiesPanel()
    {
        var header = new Border
        {
            Background = Red,
            Padding = new Thickness(14, 10),
            CornerRadius = new CornerRadius(4, 4, 0, 0),
            Child = new TextBlock
            {
                Text = "LIABILITIES",
                FontSize = 11,
                FontWeight = FontWeight.Bold,
                Foreground = Brushes.White,
                FontFamily = UiFont
            }
        };

        var rows = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<LiabilityRowItem>((_, _) => BuildLiabilityRowTemplate())
        };
        // Each LiabilityRowItem in Liabilities is rendered with BuildLiabilityRowTemplate in the
        // same way as the asset groups.
        rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Liabilities"));

        var totalLabel = new TextBlock
        {
            Text = "Total Liabilities",
            FontSize = 13,
            FontWeight = FontWeight.Bold,
            Foreground = Red,
            FontFamily = UiFont
        };
        Grid.SetColumn(totalLabel, 0);
        // The footer binds the same TotalLiabilities path as the summary card, so both always show
        // the same figure.
        var totalValue = ValueText("TotalLiabilities", 14, Red);
        Grid.SetColumn(totalValue, 1);

        var totalRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        totalRow.Children.Add(totalLabel);
        totalRow.Children.Add(totalValue);

        var footer = new Border
        {
            Padding = new Thickness(14, 11),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Child = totalRow
        };
        BindResource(footer, Border.BackgroundProperty, "ErrorBg");
        BindResource(footer, Border.BorderBrushProperty, "BorderDefault");

        var content = new StackPanel();
        content.Children.Add(header);
        content.Children.Add(rows);
        content.Children.Add(footer);

        var panel = CardBorder();
        // Top alignment lets the panel size to its own content instead of stretching to the height
        // of a taller asset column.
        panel.VerticalAlignment = VerticalAlignment.Top;
        panel.Child = content;
        Grid.SetColumn(panel, 2);
        return panel;
    }

    /// <summary>
    /// This is the shared card look, with background and border taken from theme resources so every
    /// card follows the active theme.
    /// </summary>
    private static Border CardBorder()
    {
        var border = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4) };
        BindResource(border, Border.BackgroundProperty, "CardBackground");
        BindResource(border, Border.BorderBrushProperty, "BorderDefault");
        return border;
    }

    private static TextBlock Label(string text)
    {
        var label = new TextBlock { Text = text, FontSize = 9, FontWeight = FontWeight.Bold, FontFamily = UiFont };
        BindResource(label, TextBlock.ForegroundProperty, "LabelText");
        return label;
    }

    private static TextBlock Caption(string text)
    {
        var caption = new TextBlock { Text = text, FontSize = 10, FontFamily = UiFont };
        BindResource(caption, TextBlock.ForegroundProperty, "LabelText");
        return caption;
    }

    /// <summary>
    /// When no foreground is passed, the text keeps its default colour, so a caller can bind the
    /// colour afterwards, as the net worth card does.
    /// </summary>
    private static TextBlock ValueText(string path, double fontSize, IBrush? foreground = null)
    {
        var value = new TextBlock { FontSize = fontSize, FontWeight = FontWeight.Bold, FontFamily = UiFont };
        if (foreground != null)
            value.Foreground = foreground;
        value.Bind(TextBlock.TextProperty, new Binding(path));
        return value;
    }

    /// <summary>
    /// A dynamic resource binding finds the key in the resource tree at runtime and updates the
    /// property whenever that resource changes, for example when the theme is switched.
    /// </summary>
    private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key) =>
        target.Bind(property, new DynamicResourceExtension(key));
}
