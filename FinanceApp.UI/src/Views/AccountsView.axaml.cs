/*
 * Builds the accounts screen entirely in code: BuildLayout stacks a merge panel, three summary
 * cards, a toolbar and the personal and business account sections, then puts that stack inside a
 * Grid and makes the Grid the view's Content. Every control takes its data through Bindings whose
 * paths resolve against the DataContext it inherits from the view, such as IsMergeMode,
 * PersonalAccounts and NetWorthDisplay. Theme-dependent colours come through SetResource as
 * dynamic resource lookups. Fixed accent colours come from static immutable brushes that all
 * instances share. Each builder returns a new subtree, and the order of the Children.Add calls
 * sets the top-to-bottom order on screen.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using FinanceApp.UI.ViewModels;

namespace FinanceApp.UI.Views;

public partial class AccountsView : Avalonia.Controls.UserControl
{
    /// <summary>
    /// Colours are packed ARGB values in a uint. Immutable brushes have no mutable state, so one
    /// static instance can be shared by every control in every AccountsView.
    /// </summary>
    private static readonly IBrush HeaderBrush = new ImmutableSolidColorBrush(0xFF1C3A5Fu);
    private static readonly IBrush AssetsBrush = new ImmutableSolidColorBrush(0xFF1A7A3Cu);
    private static readonly IBrush DebtBrush = new ImmutableSolidColorBrush(0xFFC0392Bu);
    private static readonly IBrush NetWorthBrush = new ImmutableSolidColorBrush(0xFF1E6EC8u);
    private static readonly IBrush BadgeBrush = new ImmutableSolidColorBrush(0xFF26507Fu);
    private static readonly IBrush BadgeTextBrush = new ImmutableSolidColorBrush(0xFF9CC5F0u);
    private static readonly IBrush WhiteBrush = new ImmutableSolidColorBrush(0xFFFFFFFFu);
    /// <summary>
    /// The leading 00 alpha byte makes this brush fully transparent. The Cancel button uses it so
    /// that only its themed border and text show.
    /// </summary>
    private static readonly IBrush TransparentBrush = new ImmutableSolidColorBrush(0x00FFFFFFu);

    /// <summary>
    /// Shared by most text built here. The Confirm merge and Cancel buttons do not set it, so they
    /// keep the font they inherit.
    /// </summary>
    private static readonly FontFamily SegoeUi = new FontFamily("Segoe UI");

    /// <summary>
    /// Replaces view.Content with a newly built tree each time it runs, so calling it twice
    /// discards the earlier controls and their bindings. The view's DataContext must expose the
    /// bound property names for the content to fill in.
    /// </summary>
    internal static void BuildLayout(AccountsView view)
    {
        // The 48-pixel bottom margin leaves space below the last section when the content is
        // scrolled or stretched.
        var content = new StackPanel
        {
            Spacing = 14,
            Margin = new Thickness(0, 0, 0, 48)
        };

        content.Children.Add(BuildMergePanel());
        content.Children.Add(BuildSummaryCards());
        content.Children.Add(BuildToolbar());

        // The personal empty state has a title and a hint line, while the business one passes only
        // a title. Either works because BuildAccountSection accepts any Control.
        var personalEmpty = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 4
        };
        personalEmpty.Children.Add(BuildEmptyTitle("No personal accounts yet"));
        var personalHint = new TextBlock
        {
            Text = "Add your checking, savings, credit cards and mortgage above.",
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center,
            FontFamily = SegoeUi
        };
        SetResource(personalHint, TextBlock.ForegroundProperty, "LabelText");
        personalEmpty.Children.Add(personalHint);

        // The row builder is passed as a method group. BuildAccountSection calls it once for each
        // item, so every row gets its own control tree.
        content.Children.Add(BuildAccountSection(
            "PERSONAL ACCOUNTS",
            "PersonalAccounts",
            personalEmpty,
            BuildPersonalAccountRow));

        var businessSection = BuildAccountSection(
            "BUSINESS ACCOUNTS",
            "BusinessAccounts",
            BuildEmptyTitle("No business accounts yet"),
            BuildBusinessAccountRow);
        // This hides the whole business section, including its header and empty state, and not
        // just the rows. Hidden controls take no space in the StackPanel.
        businessSection.Bind(Visual.IsVisibleProperty, new Binding("ShowBusinessAccounts"));
        content.Children.Add(businessSection);

        var root = new Grid();
        root.Children.Add(content);
        view.Content = root;
    }

    private static Border BuildMergePanel()
    {
        var panel = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(16, 12, 16, 12)
        };
        // The panel stays collapsed unless IsMergeMode is true, so the rest of the page moves up
        // when no merge is in progress.
        panel.Bind(Visual.IsVisibleProperty, new Binding("IsMergeMode"));
        SetResource(panel, Border.BackgroundProperty, "InfoBg");
        SetResource(panel, Border.BorderBrushProperty, "InfoText");

        var stack = new StackPanel { Spacing = 8 };

        var sourceName = new Run { FontWeight = FontWeight.Bold };
        sourceName.Bind(Run.TextProperty, new Binding("MergeSource.Name"));

        // The spaces are separate inlines so the bold, bound source name stays apart from the
        // regular words around it. For a source named Savings the title reads "Merge Savings into
        // another account".
        var title = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            FontFamily = SegoeUi,
            Inlines = new InlineCollection
            {
                new Run("Merge"),
                " ",
                sourceName,
                " ",
                new Run("into another account")
            }
        };
        SetResource(title, TextBlock.ForegroundProperty, "PrimaryText");
        stack.Children.Add(title);

        var explanation = new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = SegoeUi,
            Text = "All transactions move to the target. The source is removed. If this is the SimpleFIN-synced duplicate of a manual account, merging it into the manual account transfers the sync link so future syncs update the right one."
        };
        SetResource(explanation, TextBlock.ForegroundProperty, "SecondaryText");
        stack.Children.Add(explanation);

        // Columns 1 and 3 are fixed 10- and 6-pixel gaps. The combo box in column 0 takes the
        // remaining width, and the two buttons in columns 2 and 4 size to their content.
        var actions = new Grid { ColumnDefinitions = new ColumnDefinitions("*,10,Auto,6,Auto") };

        var targets = new ComboBox
        {
            PlaceholderText = "Select target account…",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(10, 8, 10, 8),
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildMergeTargetItem())
        };
        Grid.SetColumn(targets, 0);
        targets.Bind(ItemsControl.ItemsSourceProperty, new Binding("MergeTargets"));
        // SelectedItem binds two-way by default, so choosing a target writes it back to
        // MergeTargetSelected. Clearing that property also clears the selection.
        targets.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("MergeTargetSelected"));
        SetResource(targets, TemplatedControl.BackgroundProperty, "CardBackground");
        actions.Children.Add(targets);

        var confirm = new Button
        {
            Content = "Confirm merge",
            Background = HeaderBrush,
            Foreground = WhiteBrush,
            Padding = new Thickness(14, 8, 14, 8),
            FontSize = 12,
            FontWeight = FontWeight.SemiBold
        };
        Grid.SetColumn(confirm, 2);
        confirm.Bind(Button.CommandProperty, new Binding("ConfirmMergeCommand"));
        // IsNotNull turns the selection into a bool. With no target chosen (null) the button is
        // disabled, and it becomes enabled as soon as any item is selected.
        confirm.Bind(InputElement.IsEnabledProperty, new Binding("MergeTargetSelected")
        {
            Converter = ObjectConverters.IsNotNull
        });
        actions.Children.Add(confirm);

        var cancel = new Button
        {
            Content = "Cancel",
            Background = TransparentBrush,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14, 8, 14, 8),
            FontSize = 12,
            FontWeight = FontWeight.SemiBold
        };
        Grid.SetColumn(cancel, 4);
        cancel.Bind(Button.CommandProperty, new Binding("CancelMergeCommand"));
        SetResource(cancel, TemplatedControl.ForegroundProperty, "SecondaryText");
        SetResource(cancel, TemplatedControl.BorderBrushProperty, "BorderDefault");
        actions.Children.Add(cancel);

        stack.Children.Add(actions);
        panel.Child = stack;
        return panel;
    }

    private static Grid BuildSummaryCards()
    {
        // Three equal star columns, with 10-pixel gutters in columns 1 and 3, so the cards go into
        // columns 0, 2 and 4.
        var cards = new Grid { ColumnDefinitions = new ColumnDefinitions("*,10,*,10,*") };
        cards.Children.Add(BuildSummaryCard(0, AssetsBrush, "TOTAL ASSETS", "TotalAssetsDisplay", "Positive account balances"));
        cards.Children.Add(BuildSummaryCard(2, DebtBrush, "TOTAL DEBT", "TotalDebtDisplay", "Cards + loans + mortgage"));
        cards.Children.Add(BuildSummaryCard(4, NetWorthBrush, "NET WORTH", "NetWorthDisplay", "Assets minus liabilities"));
        return cards;
    }

    /// <summary>
    /// column must be one of the star columns from BuildSummaryCards. The accent brush colours both
    /// the top stripe and the value text, so each card has one consistent colour.
    /// </summary>
    private static Border BuildSummaryCard(int column, IBrush accent, string label, string valuePath, string caption)
    {
        var card = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4)
        };
        Grid.SetColumn(card, column);
        SetResource(card, Border.BackgroundProperty, "CardBackground");
        SetResource(card, Border.BorderBrushProperty, "BorderDefault");

        // The first row is a fixed 3 pixels for the accent stripe. Its top corners are rounded to
        // 4 to match the card border.
        var layout = new Grid { RowDefinitions = new RowDefinitions("3,*") };

        var stripe = new Border
        {
            Background = accent,
            CornerRadius = new CornerRadius(4, 4, 0, 0)
        };
        Grid.SetRow(stripe, 0);
        layout.Children.Add(stripe);

        var stack = new StackPanel
        {
            Margin = new Thickness(18, 13, 18, 13),
            Spacing = 3
        };
        Grid.SetRow(stack, 1);

        var labelText = new TextBlock
        {
            Text = label,
            FontSize = 9,
            FontWeight = FontWeight.Bold,
            FontFamily = SegoeUi
        };
        SetResource(labelText, TextBlock.ForegroundProperty, "LabelText");
        stack.Children.Add(labelText);

        var valueText = new TextBlock
        {
            FontSize = 24,
            FontWeight = FontWeight.Bold,
            Foreground = accent,
            FontFamily = SegoeUi
        };
        // valuePath is a property name on the DataContext, such as TotalAssetsDisplay. The text
        // shows whatever that property returns.
        valueText.Bind(TextBlock.TextProperty, new Binding(valuePath));
        stack.Children.Add(valueText);

        var captionText = new TextBlock
        {
            Text = caption,
            FontSize = 10,
            FontFamily = SegoeUi
        };
        SetResource(captionText, TextBlock.ForegroundProperty, "LabelText");
        stack.Children.Add(captionText);

        layout.Children.Add(stack);
        card.Child = layout;
        return card;
    }

    private static Grid BuildToolbar()
    {
        var toolbar = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        var intro = new TextBlock
        {
            Text = "All your personal and business accounts in one place.",
            FontSize = 12,
            FontFamily = SegoeUi,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(intro, 0);
        SetResource(intro, TextBlock.ForegroundProperty, "MutedText");
        toolbar.Children.Add(intro);

        var addAccount = new Button
        {
            Content = "+ Add Account",
            Background = NetWorthBrush,
            Foreground = WhiteBrush,
            Padding = new Thickness(16, 8, 16, 8),
            FontWeight = FontWeight.SemiBold,
            FontSize = 12,
            FontFamily = SegoeUi,
            CornerRadius = new CornerRadius(3),
            BorderThickness = new Thickness(0)
        };
        // The button sits in the Auto column, so it keeps its natural width while the intro text
        // takes the rest of the row.
        Grid.SetColumn(addAccount, 1);
        addAccount.Bind(Button.CommandProperty, new Binding("AddAccountCommand"));
        toolbar.Children.Add(addAccount);

        return toolbar;
    }

    /// <summary>
    /// accountsPath drives three bindings: the rows' ItemsSource, the badge through accountsPath +
    /// ".Count", and the empty state through "!" + accountsPath + ".Count". For "PersonalAccounts"
    /// these are PersonalAccounts, PersonalAccounts.Count and !PersonalAccounts.Count.
    /// </summary>
    private static Border BuildAccountSection(string title, string accountsPath, Control emptyContent, Func<Control> buildRow)
    {
        var section = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4)
        };
        SetResource(section, Border.BackgroundProperty, "CardBackground");
        SetResource(section, Border.BorderBrushProperty, "BorderDefault");

        var stack = new StackPanel();
        // The header and column headers are added before the rows, so they stay visible even when
        // the list is empty.
        stack.Children.Add(BuildSectionHeader(title, accountsPath + ".Count"));
        stack.Children.Add(BuildColumnHeaders());

        var rows = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<AccountRowItem>((_, _) => buildRow())
        };
        rows.Bind(ItemsControl.ItemsSourceProperty, new Binding(accountsPath));
        stack.Children.Add(rows);

        var empty = new Border
        {
            Padding = new Thickness(24, 20, 24, 20),
            Child = emptyContent
        };
        // The negation operator turns the count into a bool. A count of 0 becomes true, which
        // shows the empty state, and a count of 3 becomes false, which hides it while the rows
        // show.
        empty.Bind(Visual.IsVisibleProperty, new Binding("!" + accountsPath + ".Count"));
        stack.Children.Add(empty);

        section.Child = stack;
        return section;
    }

    private static Border BuildSectionHeader(string title, string countPath)
    {
        var header = new Border
        {
            Background = HeaderBrush,
            Padding = new Thickness(14, 10, 14, 10),
            CornerRadius = new CornerRadius(4, 4, 0, 0)
        };

        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        var titleText = new TextBlock
        {
            Text = title,
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            Foreground = WhiteBrush,
            FontFamily = SegoeUi
        };
        Grid.SetColumn(titleText, 0);
        layout.Children.Add(titleText);

        var badge = new Border
        {
            Background = BadgeBrush,
            Padding = new Thickness(8, 2, 8, 2),
            CornerRadius = new CornerRadius(10)
        };
        Grid.SetColumn(badge, 1);

        var countText = new TextBlock
        {
            FontSize = 10,
            Foreground = BadgeTextBrush,
            FontFamily = SegoeUi
        };
        // The StringFormat puts the bound count into the text, so a collection with 3 items shows
        // "3 accounts".
        countText.Bind(TextBlock.TextProperty, new Binding(countPath) { StringFormat = "{0} accounts" });
        badge.Child = countText;
        layout.Children.Add(badge);

        header.Child = layout;
        return header;
    }

    private static Border BuildColumnHeaders()
    {
        var header = new Border
        {
            Padding = new Thickness(14, 8, 14, 8),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        SetResource(header, Border.BackgroundProperty, "TableHeaderBg");
        SetResource(header, Border.BorderBrushProperty, "BorderLight");

        // The ACCOUNT column takes the remaining width. TYPE, BALANCE, APR and ACTIONS have fixed
        // widths of 110, 130, 130 and 360 pixels.
        var columns = new Grid { ColumnDefinitions = new ColumnDefinitions("*,110,130,130,360") };
        columns.Children.Add(BuildColumnHeader("ACCOUNT", 0, null));
        columns.Children.Add(BuildColumnHeader("TYPE", 1, null));
        columns.Children.Add(BuildColumnHeader("BALANCE", 2, TextAlignment.Right));
        columns.Children.Add(BuildColumnHeader("APR", 3, TextAlignment.Right));
        columns.Children.Add(BuildColumnHeader("ACTIONS", 4, TextAlignment.Center));

        header.Child = columns;
        return header;
    }

    /// <summary>
    /// A null alignment leaves TextAlignment at its default, which is how the ACCOUNT and TYPE
    /// headers are built.
    /// </summary>
    private static TextBlock BuildColumnHeader(string text, int column, TextAlignment? alignment)
    {
        var cell = new TextBlock
        {
            Text = text,
            FontSize = 10,
            FontWeight = FontWeight.SemiBold,
            FontFamily = SegoeUi
        };
        Grid.SetColumn(cell, column);
        SetResource(cell, TextBlock.ForegroundProperty, "MutedText");
        if (alignment.HasValue)
        {
            cell.TextAlignment = alignment.Value;
        }
        return cell;
    }

    private static TextBlock BuildEmptyTitle(string text)
    {
        var title = new TextBlock
        {
            Text = text,
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            FontFamily = SegoeUi
        };
        SetResource(title, TextBlock.ForegroundProperty, "SecondaryText");
        return title;
    }

    /// <summary>
    /// Binds the property to a dynamic resource lookup by key. The value is found in the resource
    /// dictionaries above the control and updates when those resources change, for example on a
    /// theme switch. A fixed brush would not update.
    /// </summary>
    private static void SetResource(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        target.Bind(property, new DynamicResourceExtension(key));
    }
}
