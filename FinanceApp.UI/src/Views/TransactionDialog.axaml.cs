/*
 * Builds the transaction-entry form entirely in code and binds every input, button, visibility
 * flag and many colours to properties and commands found on whatever DataContext the control
 * receives. InitializeComponent stacks a fixed header, a scrollable body and a fixed footer, and
 * the body rows are composed from a few shared factory helpers (CreateField, CreateFieldLabel,
 * CreateTextBox, CreateComboBox). Two layouts coexist in the body: a single-category row shown
 * when IsSplitMode is false, and a split header plus split editor shown when it is true. Both
 * account pickers bind to the same Accounts and SelectedAccountIndex, so switching modes keeps the
 * chosen account. Theme colours come from dynamic resource keys, while the header background and
 * Save button use fixed brushes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using FinanceApp.UI.ViewModels;


namespace FinanceApp.UI.Views;

public partial class TransactionDialog : UserControl
{
    /// <summary>
    /// Shared by every text element in the dialog so the typeface is set in one place; one static
    /// instance serves all dialogs.
    /// </summary>
    private static readonly FontFamily UiFont = new("Segoe UI");

    public TransactionDialog() { InitializeComponent(); }

    /// <summary>
    /// Order of the three Add calls fixes the vertical layout: header on top, body in the middle,
    /// footer at the bottom. Only the body scrolls, so the title bar and the Cancel/Save buttons
    /// stay visible however long the form grows.
    /// </summary>
    private void InitializeComponent()
    {
        var root = new StackPanel { ClipToBounds = true };
        BindResource(root, Panel.BackgroundProperty, "CardBackground");
        Content = root;

        root.Children.Add(CreateHeader());
        root.Children.Add(CreateBody());
        root.Children.Add(CreateFooter());
    }

    /// <summary>
    /// Uses a dynamic resource rather than a one-time lookup, so the property is re-resolved from
    /// the nearest resource dictionary up the tree and follows theme changes while the dialog is
    /// open.
    /// </summary>
    private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key)
        => target.Bind(property, new DynamicResourceExtension(key));

    /// <summary>
    /// Path is resolved against the control's DataContext, inherited from the dialog; a path the
    /// DataContext lacks simply leaves the property at its default.
    /// </summary>
    private static void BindPath(AvaloniaObject target, AvaloniaProperty property, string path)
        => target.Bind(property, new Binding(path));

    private static Border CreateHeader()
    {
        // Background is a fixed brush, not a resource key, so the header colour stays the same
        // under any theme; only the top corners are rounded.
        var header = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFF1C3A5F),
            Padding = new Thickness(16, 12),
            CornerRadius = new CornerRadius(6, 6, 0, 0)
        };

        // The star column takes all width left after the close button's Auto column, pushing the
        // close glyph to the right edge.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        var title = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White,
            FontFamily = UiFont
        };
        Grid.SetColumn(title, 0);
        BindPath(title, TextBlock.TextProperty, "Title");
        grid.Children.Add(title);

        var close = new Button
        {
            Content = "✕",
            Background = Brushes.Transparent,
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            FontSize = 14,
            Padding = new Thickness(4)
        };
        Grid.SetColumn(close, 1);
        // Same CancelCommand as the footer's Cancel button, so both dismiss the dialog the same
        // way.
        BindPath(close, Button.CommandProperty, "CancelCommand");
        grid.Children.Add(close);

        header.Child = grid;
        return header;
    }

    /// <summary>
    /// Instance method because it calls the instance row builders for the category, split header
    /// and split editor rows.
    /// </summary>
    private ScrollViewer CreateBody()
    {
        // Caps the body at 580 units; any taller content scrolls inside this viewer instead of
        // stretching the dialog.
        var scroll = new ScrollViewer { MaxHeight = 580 };
        BindResource(scroll, ScrollViewer.BackgroundProperty, "CardBackground");

        var body = new StackPanel { Margin = new Thickness(18, 14, 18, 8), Spacing = 13 };
        scroll.Content = body;

        // Row order here is the on-screen order; the single-category row and the two split rows
        // share this list, and their IsSplitMode bindings keep only one layout visible at a time.
        body.Children.Add(CreateTypeToggle());
        body.Children.Add(CreateDescriptionRow());
        body.Children.Add(CreateSingleCategoryRow());
        body.Children.Add(CreateSplitHeaderRow());
        body.Children.Add(CreateSplitEditor());
        body.Children.Add(CreateDateRow());
        body.Children.Add(CreateMerchantRow());
        body.Children.Add(CreateErrorBanner());

        return scroll;
    }

    private static Grid CreateTypeToggle()
    {
        // Two equal star halves with a 1-unit middle column that holds the divider, so Expense and
        // Income each get exactly half of the remaining width.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,1,*") };

        var divider = new Border();
        Grid.SetColumn(divider, 1);
        BindResource(divider, Border.BackgroundProperty, "BorderDefault");
        grid.Children.Add(divider);

        grid.Children.Add(CreateTypeButton("− Expense", 0, "SetExpenseCommand", "ExpenseBtnBg", "ExpenseBtnFg"));
        grid.Children.Add(CreateTypeButton("+ Income", 2, "SetIncomeCommand", "IncomeBtnBg", "IncomeBtnFg"));

        return grid;
    }

    /// <summary>
    /// Background and foreground are bound to view-model properties rather than theme keys, so the
    /// view model decides how the Expense and Income buttons look, for example to mark which type
    /// is selected.
    /// </summary>
    private static Button CreateTypeButton(string text, int column, string commandPath, string backgroundPath, string foregroundPath)
    {
        var button = new Button { Content = text };
        Grid.SetColumn(button, column);
        BindPath(button, Button.CommandProperty, commandPath);
        BindPath(button, Button.BackgroundProperty, backgroundPath);
        BindPath(button, Button.ForegroundProperty, foregroundPath);
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Center;
        button.Padding = new Thickness(0, 10);
        button.FontWeight = FontWeight.SemiBold;
        button.FontSize = 13;
        button.BorderThickness = new Thickness(0);
        button.FontFamily = UiFont;
        return button;
    }

    private static Grid CreateDescriptionRow()
    {
        // Description fills the star column while Amount is fixed at 130 with a 14 gap; at a body
        // width of 500 the description gets 500 − 14 − 130 = 356.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,14,130") };
        grid.Children.Add(CreateField(0,
            CreateFieldLabel("Description *"),
            CreateTextBox("Description", "e.g. Whole Foods Market")));
        grid.Children.Add(CreateField(2,
            CreateFieldLabel("Amount *"),
            CreateTextBox("Amount", "0.00")));
        return grid;
    }

    private Grid CreateSingleCategoryRow()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,14,*") };
        // The leading "!" negates the bound boolean, so this row is shown exactly when IsSplitMode
        // is false and the split rows below are hidden.
        BindPath(grid, Visual.IsVisibleProperty, "!IsSplitMode");

        var accounts = CreateComboBox("Accounts", "SelectedAccountIndex");
        // The template ignores the item and namescope arguments; the control it builds receives
        // the item through the container's DataContext.
        accounts.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildAccountItem());
        grid.Children.Add(CreateField(0, CreateFieldLabel("Account *"), accounts));

        // Puts the category combo box in the star column and the Split button in the Auto column
        // with an 8 gap, so the button keeps its natural width.
        var categoryGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,Auto") };

        var categories = CreateComboBox("Categories", "SelectedCategoryIndex");
        Grid.SetColumn(categories, 0);
        categories.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildCategoryItem());
        categoryGrid.Children.Add(categories);

        var split = new Button();
        Grid.SetColumn(split, 2);
        // Same command as the Single category button in the split header, so the two buttons flip
        // IsSplitMode back and forth.
        BindPath(split, Button.CommandProperty, "ToggleSplitModeCommand");
        BindResource(split, Button.BackgroundProperty, "WarningBg");
        BindResource(split, Button.ForegroundProperty, "WarningText");
        BindResource(split, Button.BorderBrushProperty, "HighestAprBorder");
        split.BorderThickness = new Thickness(1);
        split.Padding = new Thickness(12, 7);
        split.FontSize = 12;
        split.FontWeight = FontWeight.SemiBold;
        split.FontFamily = UiFont;
        split.CornerRadius = new CornerRadius(4);
        ToolTip.SetTip(split, "Attribute this transaction to multiple categories");

        var splitContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        splitContent.Children.Add(new TextBlock { Text = "↯", FontSize = 14, VerticalAlignment = VerticalAlignment.Center });
        splitContent.Children.Add(new TextBlock { Text = "Split", VerticalAlignment = VerticalAlignment.Center });
        split.Content = splitContent;
        categoryGrid.Children.Add(split);

        grid.Children.Add(CreateField(2, CreateFieldLabel("Category"), categoryGrid));
        return grid;
    }

    /// <summary>
    /// Shown only while IsSplitMode is true, together with the split editor.
    /// </summary>
    private Grid CreateSplitHeaderRow()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,14,*") };
        BindPath(grid, Visual.IsVisibleProperty, "IsSplitMode");

        // Binds to the same Accounts and SelectedAccountIndex as the single-category row, so the
        // chosen account carries across a mode switch; only the item template differs.
        var accounts = CreateComboBox("Accounts", "SelectedAccountIndex");
        accounts.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildSplitAccountItem());
        grid.Children.Add(CreateField(0, CreateFieldLabel("Account *"), accounts));

        var titleGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        var splitsLabel = CreateFieldLabel("Splits");
        Grid.SetColumn(splitsLabel, 0);
        splitsLabel.VerticalAlignment = VerticalAlignment.Center;
        titleGrid.Children.Add(splitsLabel);

        var single = new Button();
        Grid.SetColumn(single, 1);
        BindPath(single, Button.CommandProperty, "ToggleSplitModeCommand");
        BindResource(single, Button.BackgroundProperty, "CardBackground");
        BindResource(single, Button.BorderBrushProperty, "BorderDefault");
        single.BorderThickness = new Thickness(1);
        BindResource(single, Button.ForegroundProperty, "PrimaryText");
        single.Padding = new Thickness(10, 4);
        single.FontSize = 11;
        single.FontFamily = UiFont;
        single.CornerRadius = new CornerRadius(3);

        var singleContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        singleContent.Children.Add(new TextBlock { Text = "←", FontSize = 11, VerticalAlignment = VerticalAlignment.Center });
        singleContent.Children.Add(new TextBlock { Text = "Single category", VerticalAlignment = VerticalAlignment.Center });
        single.Content = singleContent;
        titleGrid.Children.Add(single);

        var remainingBox = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(8, 4)
        };
        BindResource(remainingBox, Border.BackgroundProperty, "TableAltBg");
        BindResource(remainingBox, Border.BorderBrushProperty, "BorderDefault");

        // Two runs inside one TextBlock: a muted static label and a bold value whose text and
        // colour both come from the view model.
        var remainingLabel = new Run { Text = "Remaining: " };
        BindResource(remainingLabel, TextElement.ForegroundProperty, "MutedText");

        var remainingValue = new Run { FontWeight = FontWeight.SemiBold };
        BindPath(remainingValue, Run.TextProperty, "RemainingDisplay");
        BindPath(remainingValue, TextElement.ForegroundProperty, "RemainingColor");

        var remaining = new TextBlock { FontSize = 11, FontFamily = UiFont };
        // The middle string is added as its own inline between the label and the value.
        remaining.Inlines = new InlineCollection { remainingLabel, " ", remainingValue };
        remainingBox.Child = remaining;

        grid.Children.Add(CreateField(2, titleGrid, remainingBox));
        return grid;
    }

    /// <summary>
    /// Holds the per-split rows plus the add/even/remove actions; visible only in split mode.
    /// </summary>
    private Border CreateSplitEditor()
    {
        var border = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(10, 8)
        };
        BindPath(border, Visual.IsVisibleProperty, "IsSplitMode");
        BindResource(border, Border.BackgroundProperty, "TableAltBg");
        BindResource(border, Border.BorderBrushProperty, "BorderDefault");

        var panel = new StackPanel { Spacing = 6 };
        border.Child = panel;

        var rows = new ItemsControl();
        // Rows are generated from the Splits collection, so adding or removing splits in the view
        // model updates the list when that collection raises change notifications.
        BindPath(rows, ItemsControl.ItemsSourceProperty, "Splits");
        // The typed template matches only SplitItemRow items; other item types in Splits do not
        // use it.
        rows.ItemTemplate = new FuncDataTemplate<SplitItemRow>((_, _) => BuildSplitRow());
        panel.Children.Add(rows);

        // Add sits in column 0 and Even split in column 2 with an 8 gap; the star column 3 absorbs
        // spare width so Remove all is pushed to the right edge in column 4.
        var actions = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,8,Auto,*,Auto") };

        var add = new Button { Content = "+ Add split" };
        Grid.SetColumn(add, 0);
        BindPath(add, Button.CommandProperty, "AddSplitCommand");
        BindResource(add, Button.BackgroundProperty, "InfoBg");
        BindResource(add, Button.ForegroundProperty, "InfoText");
        BindResource(add, Button.BorderBrushProperty, "BorderDefault");
        add.BorderThickness = new Thickness(1);
        add.Padding = new Thickness(10, 4);
        add.FontSize = 11;
        add.FontWeight = FontWeight.SemiBold;
        add.FontFamily = UiFont;
        add.CornerRadius = new CornerRadius(3);
        actions.Children.Add(add);

        actions.Children.Add(CreateLinkButton("Even split", 2, "EvenSplitCommand", "InfoText"));
        actions.Children.Add(CreateLinkButton("Remove all", 4, "RemoveAllSplitsCommand", "ErrorText"));

        panel.Children.Add(actions);
        return border;
    }

    /// <summary>
    /// Flat, borderless, transparent-background button; only the text colour comes from the given
    /// theme key, so it reads as a link.
    /// </summary>
    private static Button CreateLinkButton(string text, int column, string commandPath, string foregroundKey)
    {
        var button = new Button { Content = text };
        Grid.SetColumn(button, column);
        BindPath(button, Button.CommandProperty, commandPath);
        button.Background = Brushes.Transparent;
        BindResource(button, Button.ForegroundProperty, foregroundKey);
        button.BorderThickness = new Thickness(0);
        button.Padding = new Thickness(6, 4);
        button.FontSize = 11;
        button.FontFamily = UiFont;
        return button;
    }

    private static Grid CreateDateRow()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,14,*") };

        // Static hint shown beneath the date box; it only describes the expected text, parsing of
        // TransactionDateText is left to the bound view model.
        var hint = new TextBlock
        {
            Text = "Format: MM/DD/YYYY (e.g. 03/25/2026)",
            FontSize = 10,
            FontFamily = UiFont
        };
        BindResource(hint, TextBlock.ForegroundProperty, "LabelText");

        // Three children stack in one field: label, text box, hint.
        grid.Children.Add(CreateField(0,
            CreateFieldLabel("Date *"),
            CreateTextBox("TransactionDateText", "MM/DD/YYYY"),
            hint));
        grid.Children.Add(CreateField(2,
            CreateFieldLabel("Type"),
            CreateComboBox("Types", "SelectedTypeIndex")));
        return grid;
    }

    private static Grid CreateMerchantRow()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,14,*") };
        grid.Children.Add(CreateField(0,
            CreateFieldLabel("Merchant"),
            CreateTextBox("MerchantName", "Optional")));
        grid.Children.Add(CreateField(2,
            CreateFieldLabel("Notes"),
            CreateTextBox("Notes", "Optional")));
        return grid;
    }

    private static Border CreateErrorBanner()
    {
        var banner = new Border { BorderThickness = new Thickness(1), Padding = new Thickness(10, 8) };
        BindResource(banner, Border.BackgroundProperty, "ErrorBg");
        BindResource(banner, Border.BorderBrushProperty, "ErrorText");
        // The converter turns the message into a visibility flag: the banner appears only when
        // ErrorMessage is neither null nor empty, and clearing it hides the banner again.
        banner.Bind(Visual.IsVisibleProperty, new Binding("ErrorMessage") { Converter = StringConverters.IsNotNullOrEmpty });

        // Wrapping lets long messages grow the banner downward instead of being cut off at the
        // body width.
        var message = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, FontFamily = UiFont };
        BindPath(message, TextBlock.TextProperty, "ErrorMessage");
        BindResource(message, TextBlock.ForegroundProperty, "ErrorText");
        banner.Child = message;

        return banner;
    }

    private static Border CreateFooter()
    {
        var footer = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(18, 12)
        };
        BindResource(footer, Border.BackgroundProperty, "TableHeaderBg");
        BindResource(footer, Border.BorderBrushProperty, "BorderDefault");

        // The star column pushes Cancel and Save to the right, with 8-unit gaps between them.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,Auto,8,Auto") };

        var cancel = new Button { Content = "Cancel" };
        Grid.SetColumn(cancel, 2);
        BindPath(cancel, Button.CommandProperty, "CancelCommand");
        BindResource(cancel, Button.BackgroundProperty, "TableAltBg");
        BindResource(cancel, Button.BorderBrushProperty, "BorderDefault");
        cancel.BorderThickness = new Thickness(1);
        BindResource(cancel, Button.ForegroundProperty, "PrimaryText");
        cancel.Padding = new Thickness(16, 8);
        cancel.FontFamily = UiFont;
        grid.Children.Add(cancel);

        var save = new Button();
        Grid.SetColumn(save, 4);
        // Button text is supplied by the view model rather than fixed, so the same dialog can
        // label its confirm action differently.
        BindPath(save, ContentControl.ContentProperty, "SaveButtonLabel");
        BindPath(save, Button.CommandProperty, "SaveCommand");
        // Fixed brush like the header's, so the Save button keeps its colour under any theme.
        save.Background = new ImmutableSolidColorBrush(0xFF1E6EC8);
        save.Foreground = Brushes.White;
        save.Padding = new Thickness(16, 8);
        save.FontWeight = FontWeight.SemiBold;
        save.FontFamily = UiFont;
        grid.Children.Add(save);

        footer.Child = grid;
        return footer;
    }

    /// <summary>
    /// Stacks a label, its input and any extra controls vertically with 5 spacing, then places the
    /// whole stack in the given grid column; with no children it yields an empty column.
    /// </summary>
    private static StackPanel CreateField(int column, params Control[] children)
    {
        var field = new StackPanel { Spacing = 5 };
        Grid.SetColumn(field, column);
        foreach (var child in children)
            field.Children.Add(child);
        return field;
    }

    private static TextBlock CreateFieldLabel(string text)
    {
        var label = new TextBlock
        {
            Text = text,
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            FontFamily = UiFont
        };
        BindResource(label, TextBlock.ForegroundProperty, "PrimaryText");
        return label;
    }

    /// <summary>
    /// TextBox.Text binds two-way by default, so typed text flows back to the named view-model
    /// property; the watermark appears only while the box is empty.
    /// </summary>
    private static TextBox CreateTextBox(string textPath, string watermark)
    {
        var textBox = new TextBox();
        BindResource(textBox, TextBox.BackgroundProperty, "CardBackground");
        BindPath(textBox, TextBox.TextProperty, textPath);
        textBox.Watermark = watermark;
        textBox.Padding = new Thickness(8, 7);
        textBox.FontFamily = UiFont;
        return textBox;
    }

    /// <summary>
    /// Selection is bound by index, not by item, so the view model reads and writes positions in
    /// the bound list; with SelectedIndex -1 nothing is selected.
    /// </summary>
    private static ComboBox CreateComboBox(string itemsPath, string selectedIndexPath)
    {
        var comboBox = new ComboBox();
        BindResource(comboBox, ComboBox.BackgroundProperty, "CardBackground");
        BindPath(comboBox, ItemsControl.ItemsSourceProperty, itemsPath);
        BindPath(comboBox, ComboBox.SelectedIndexProperty, selectedIndexPath);
        // Stretch makes the combo box fill its field column rather than size to the widest item.
        comboBox.HorizontalAlignment = HorizontalAlignment.Stretch;
        comboBox.Padding = new Thickness(8, 7);
        comboBox.FontFamily = UiFont;
        return comboBox;
    }
}
