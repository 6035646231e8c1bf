/*
 * Lays out and drives the transactions list. On the first DataContext change the constructor finds
 * the ListBox, records every scroll position in a static field, restores it after a later layout
 * pass, and keeps the description column width in step with the list width by writing into the
 * view model. Double-tapping a grouped row uses the static TransactionsViewModel_.VM: a transfer
 * row switches to the destination account and ungroups, and any other grouped row selects its
 * group and restores the original grouping. The flag column shows a gradient only while the
 * hovered row is the one being edited. BuildTransactionRow creates a row in code, and its buttons
 * reach commands on the enclosing UserControl's DataContext through ParentCommand.
 */
using FinanceApp.UI.ViewModels;
using FinanceApp.Services;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;

namespace FinanceApp.UI.Views
{
    public partial class TransactionsView : UserControl
    {
        // Cached scroll position so it survives ViewModel re-creation (navigation away and back).
        private static double _savedScrollOffset = 0;

        /// <summary>
        /// Wiring waits for DataContextChanged rather than running right after InitializeComponent,
        /// so SizeColumns can read the TransactionsViewModel it needs from DataContext.
        /// </summary>
        public TransactionsView()
        {
            InitializeComponent();
            DataContextChanged += (_, _) =>
            {
                // Once TransactionsList is set, later DataContext changes return here, so each
                // handler is attached only once per view instance.
                if (TransactionsList != null) return;
                TransactionsList = this.FindControl<ListBox>("TransactionsList");
                if (TransactionsList == null) return;
                // Restore saved scroll once the list has loaded/bound data
                if (_savedScrollOffset > 0)
                    TransactionsList.LayoutUpdated += OnListLayoutRestored;
                // Every scroll writes the vertical offset into the static field, so the last
                // position is kept after this view is discarded and a new one is created.
                TransactionsList.AddHandler(ScrollViewer.ScrollChangedEvent, (_, _) =>
                {
                    if (TransactionsList.Scroll is ScrollViewer sv2)
                        _savedScrollOffset = sv2.Offset.Y;
                });
                // Column widths are recomputed on every resize of the list, and once here for its
                // current size.
                TransactionsList.SizeChanged += (_, _) => SizeColumns();
                SizeColumns();
            };
        }

        /// <summary>
        /// Runs once. It unsubscribes before doing anything else, so later layout passes cannot
        /// reset the offset while the user is scrolling.
        /// </summary>
        void OnListLayoutRestored(object? sender, System.EventArgs e)
        {
            if (TransactionsList == null) return;
            TransactionsList.LayoutUpdated -= OnListLayoutRestored;
            // ScrollBarMaximum.Y > 0 means the content is already taller than the viewport, so the
            // saved offset has somewhere to go.
            if (TransactionsList.Scroll is ScrollViewer sv && sv.ScrollBarMaximum.Y > 0)
                sv.Offset = new Avalonia.Vector(0, _savedScrollOffset);
        }

        /// <summary>
        /// Filled lazily in the DataContextChanged handler, not by InitializeComponent. It stays
        /// null if no control named "TransactionsList" is found.
        /// </summary>
        ListBox? TransactionsList;

        /// <summary>
        /// Gives the description column whatever width the fixed columns and gaps leave over and
        /// writes it into the view model. It does nothing until both the list and a
        /// TransactionsViewModel DataContext are present.
        /// </summary>
        void SizeColumns()
        {
            if (TransactionsList == null) return;
            var vm = DataContext as TransactionsViewModel;
            if (vm == null) return;

            // rowHPad is the horizontal padding of a row, innerGap the inset on each side of the
            // row content, and colGap the space between columns.
            const double rowHPad = 22;
            const double innerGap = 12;
            const double colGap = 20;
            const double flagW = 14;   // always reserve space for flag column
            const double indicatorColW = 12;

            // Example: a list 1000 wide gives contentW = 978.
            double contentW = TransactionsList.Bounds.Width - rowHPad;
            // Collapse indicator column in grouped modes (indentation implies grouping)
            double effectiveIndicatorW = vm.IsListMode ? 0 : indicatorColW;
            // 7 * 20 = 140, plus 12 + 14, gives 166 in list mode and 178 otherwise, because the
            // 12-wide indicator column then counts.
            double gaps = 7 * colGap + effectiveIndicatorW + innerGap + flagW;
            double fixedW = vm.DateColW + vm.AmountColW + vm.AccountColW + vm.CategoryColW + gaps;
            // Example: with Date 80, Amount 110, Account 140 and Category 130 in list mode, fixedW
            // = 460 + 166 = 626, so descWidth = 978 - 626 = 352. The value is not clamped, so a
            // list narrower than fixedW passes on a negative width.
            double descWidth = contentW - fixedW;

            vm.DescColW = descWidth;
            // Example: 978 - 24 = 954.
            vm.ColumnTotalW = contentW - 2 * innerGap; // other cols (excl. flag)
        }

        /// <summary>
        /// A double-tap on a grouped row drills into it. Plain transaction rows are ignored.
        /// </summary>
        void OnRowDoubleTapped(object? sender, TappedEventArgs e)
        {
            // Taps that land on a row button, or on a text block directly inside one, are left to
            // that button so its command is not followed by navigation.
            if (e.Source is Button || e.Source is TextBlock tb && tb.Parent is Button) return;
            if (sender is Border border && border.DataContext is TransactionRow tr)
            {
                if (tr.IsGroupMode)
                {
                    // This uses the static view model instance rather than DataContext.
                    var vm = TransactionsViewModel_.VM;
                    // Navigate to the destination account when double-clicking a transfer row
                    if (tr.IsTransfer)
                    {
                        string? destName = CategoryHelper.GetDestinationAccountName(tr.Category, tr.IsIncome);
                        // The separators are three characters long (space, arrow, space), which is
                        // why the name is cut at dd + 3. " → " wins when both arrows occur.
                        // Example: "Checking → Savings" gives dd = 8 and the name "Savings".
                        int d0 = tr.Description.IndexOf(" → ", System.StringComparison.Ordinal);
                        int d1 = tr.Description.IndexOf(" ← ", System.StringComparison.Ordinal);
                        int dd = d0 >= 0 ? d0 : d1;
                        // The description is parsed only when CategoryHelper gives no destination
                        // name.
                        if (destName == null && dd >= 0)
                            destName = tr.Description[(dd + 3)..].Trim();
                        // Account names are compared case-insensitively, and the first match is
                        // used.
                        var destAcc = destName != null
                            ? TransactionsViewModel_.VM.Accounts.FirstOrDefault(a =>
                                System.String.Equals(a.AccountName, destName, System.StringComparison.OrdinalIgnoreCase))
                            : null;
                        if (destAcc == null) return; // no destination account or account not found — do nothing
                        // The date range must be made valid for the new account before GroupBy is
                        // set to "None", so the ungrouped list is built with that range.
                        vm.TargetAccount = destAcc;
                        // Clamp end date so a narrowed source range doesn't block switching to a wider dest range
                        if (vm.DateRange > vm.EndDate)
                            vm.EndDate = vm.DateRange;
                        else
                            vm.DateRange = vm.DateRange; // triggers ApplyDateFilter via setter
                        // Setting "None" ends group mode and shows the destination account's
                        // transactions as a flat list.
                        vm.GroupBy = "None";
                        return;
                    }
                    // For a grouped row, Id acts as the group key to drill into. Grouping then
                    // goes back to OriginalGroupBy.
                    vm.TargetGroupKey = tr.Id;
                    vm.GroupBy = vm.OriginalGroupBy;
                }
            }
        }

        /// <summary>
        /// Pointer handler for the flag column. It shows the colour only when the pointer is over
        /// the row and that row's transaction is open for editing; otherwise it leaves the current
        /// state alone.
        /// </summary>
        void FlagColGradient(object? sender, PointerEventArgs e)
        {
            if (sender is not Grid g || g.DataContext is not TransactionRow tr) return;
            // Only show on row hover AND when the panel is open for this transaction
            if (tr.IsRowHovered && FinanceApp.UI.ViewModels.TransactionsViewModel_.VM.EditingTransactionId == tr.Id)
            {
                // The gradient is derived from the row's AmountColor. If parsing or building the
                // brush throws, the flag gets a transparent brush instead of an exception reaching
                // the input handler.
                try { g.Resources["FlagBrush"] = FinanceApp.UI.ViewModels.TransactionsViewModel_.GradientForColor(FinanceApp.UI.ViewModels.TransactionsViewModel_.ParseForegroundColor(tr.AmountColor)); }
                catch { g.Resources["FlagBrush"] = Avalonia.Media.Brushes.Transparent; }
                g.Opacity = 1.0;
            }
        }

        /// <summary>
        /// Hides the flag column unconditionally, whatever the edit state, and resets its brush so
        /// no stale gradient appears the next time it becomes visible.
        /// </summary>
        void FlagColGradientClear(object? sender, PointerEventArgs e)
        {
            if (sender is not Grid g) return;
            g.Opacity = 0;
            g.Resources["FlagBrush"] = Avalonia.Media.Brushes.Transparent;
        }

        // Binds to a command on the view's own DataContext from inside a row template.
        static Binding ParentCommand(string commandName) => new Binding("DataContext." + commandName)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        };

        // Row layout for a single transaction in the list.
        static Control BuildTransactionRow()
        {
            // Each binding in this tree resolves against the row's DataContext, except the command
            // bindings, which go through ParentCommand.
            var row = new Border
            {
                [!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderLight"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                [!Border.BackgroundProperty] = new Binding("RowBackground"),
            };
            // Row hover colour comes from the theme resource TableHoverBg.
            row.Styles.Add(new Style(x => x.OfType<Border>().Class(":pointerover"))
            {
                Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("TableHoverBg")) }
            });

            // Columns in order: 4 stripe, 12 left empty, star description, 140 account, 130
            // category, 80 date, 110 amount, 220 actions. Only the description column stretches.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("4,12,*,140,130,80,110,220"),
                Margin = new Thickness(0, 9, 10, 9),
            };
            row.Child = grid;

            // Category colour stripe
            var stripe = new Border
            {
                [!Border.BackgroundProperty] = new Binding("CategoryColor"),
                CornerRadius = new CornerRadius(2),
            };
            Grid.SetColumn(stripe, 0);
            grid.Children.Add(stripe);

            // Description, source badge and notes
            var descPanel = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            // Holds the description and source badge on one line, with notes beneath that show
            // only when HasNotes is true.
            Grid.SetColumn(descPanel, 2);
            var titleLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
            titleLine.Children.Add(new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Description"),
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("PrimaryText"),
                FontFamily = new FontFamily("Segoe UI"),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            titleLine.Children.Add(new Border
            {
                [!Border.BackgroundProperty] = new Binding("SourceBadgeBg"),
                Padding = new Thickness(5, 1, 5, 1),
                CornerRadius = new CornerRadius(3),
                Child = new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("SourceBadge"),
                    FontSize = 9,
                    [!TextBlock.ForegroundProperty] = new Binding("SourceBadgeFg"),
                    FontFamily = new FontFamily("Segoe UI"),
                },
            });
            descPanel.Children.Add(titleLine);
            descPanel.Children.Add(new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Notes"),
                FontSize = 10,
                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("LabelText"),
                [!Visual.IsVisibleProperty] = new Binding("HasNotes"),
                FontFamily = new FontFamily("Segoe UI"),
            });
            grid.Children.Add(descPanel);

            // Account
            var account = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("AccountName"),
                FontSize = 11,
                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("MutedText"),
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = new FontFamily("Segoe UI"),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Grid.SetColumn(account, 3);
            grid.Children.Add(account);

            // Category (click to edit)
            var categoryButton = new Button
            {
                [!Button.CommandProperty] = ParentCommand("EditTransactionCommand"),
                [!Button.CommandParameterProperty] = new Binding(),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                [!ToolTip.TipProperty] = new Binding("SplitTooltip"),
            };
            // The category text acts as a button that opens the edit command. A new Binding() with
            // no path passes the whole row object as the parameter.
            Grid.SetColumn(categoryButton, 4);
            // Targets the ContentPresenter inside the button template so hovering shows no
            // background fill behind the category text.
            categoryButton.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover").Template().OfType<ContentPresenter>())
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent) }
            });
            var categoryContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
            // The dot reuses CategoryColor, so it matches the stripe in column 0.
            categoryContent.Children.Add(new Ellipse
            {
                Width = 7,
                Height = 7,
                [!Shape.FillProperty] = new Binding("CategoryColor"),
                VerticalAlignment = VerticalAlignment.Center,
            });
            categoryContent.Children.Add(new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("CategoryName"),
                FontSize = 11,
                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("InfoText"),
                FontFamily = new FontFamily("Segoe UI"),
                TextDecorations = TextDecorations.Underline,
            });
            // The split badge is visible only when HasSplits is true.
            categoryContent.Children.Add(new Border
            {
                [!Visual.IsVisibleProperty] = new Binding("HasSplits"),
                [!Border.BackgroundProperty] = new DynamicResourceExtension("WarningBg"),
                [!Border.BorderBrushProperty] = new DynamicResourceExtension("HighestAprBorder"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(4, 0, 4, 0),
                CornerRadius = new CornerRadius(3),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = "↯",
                    FontSize = 9,
                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("WarningText"),
                    FontFamily = new FontFamily("Segoe UI"),
                    VerticalAlignment = VerticalAlignment.Center,
                    [ToolTip.TipProperty] = "Split across multiple categories",
                },
            });
            categoryButton.Content = categoryContent;
            grid.Children.Add(categoryButton);

            // Date
            var date = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("DateDisplay"),
                FontSize = 11,
                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("LabelText"),
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = new FontFamily("Segoe UI"),
            };
            Grid.SetColumn(date, 5);
            grid.Children.Add(date);

            // Amount
            var amount = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("AmountDisplay"),
                FontSize = 13,
                FontWeight = FontWeight.Bold,
                [!TextBlock.ForegroundProperty] = new Binding("AmountColor"),
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = new FontFamily("Segoe UI"),
            };
            Grid.SetColumn(amount, 6);
            grid.Children.Add(amount);

            // Row actions
            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(16, 0, 0, 0),
            };
            Grid.SetColumn(actions, 7);

            // Shown only when NeedsReview is true. Its colours are fixed brushes, not theme
            // resources, so they do not change with the theme.
            actions.Children.Add(new Button
            {
                Content = "✓ Approve",
                [!Button.CommandProperty] = ParentCommand("ApproveTransactionCommand"),
                [!Button.CommandParameterProperty] = new Binding(),
                [!Visual.IsVisibleProperty] = new Binding("NeedsReview"),
                Background = Brush.Parse("#221A7A3C"),
                BorderBrush = Brush.Parse("#FFB7DFC8"),
                BorderThickness = new Thickness(1),
                Foreground = Brush.Parse("#FF1A7A3C"),
                Padding = new Thickness(7, 3, 7, 3),
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                FontFamily = new FontFamily("Segoe UI"),
                CornerRadius = new CornerRadius(3),
                [ToolTip.TipProperty] = "Mark this transaction as reviewed (no changes)",
            });

            // Opens the same EditTransactionCommand as the category button, with the row as its
            // parameter.
            actions.Children.Add(new Button
            {
                Content = "Edit",
                [!Button.CommandProperty] = ParentCommand("EditTransactionCommand"),
                [!Button.CommandParameterProperty] = new Binding(),
                [!Button.BackgroundProperty] = new DynamicResourceExtension("InfoBg"),
                [!Button.ForegroundProperty] = new DynamicResourceExtension("InfoText"),
                [!Button.BorderBrushProperty] = new DynamicResourceExtension("BorderDefault"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(7, 3, 7, 3),
                FontSize = 11,
                FontFamily = new FontFamily("Segoe UI"),
                CornerRadius = new CornerRadius(3),
            });

            var splitContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3 };
            splitContent.Children.Add(new TextBlock { Text = "↯", FontSize = 11, VerticalAlignment = VerticalAlignment.Center });
            splitContent.Children.Add(new TextBlock { Text = "Split", VerticalAlignment = VerticalAlignment.Center });
            // Content is a two-part panel of glyph and label, built above because a plain string
            // cannot hold both.
            actions.Children.Add(new Button
            {
                [!Button.CommandProperty] = ParentCommand("SplitTransactionCommand"),
                [!Button.CommandParameterProperty] = new Binding(),
                [!Button.BackgroundProperty] = new DynamicResourceExtension("WarningBg"),
                [!Button.ForegroundProperty] = new DynamicResourceExtension("WarningText"),
                [!Button.BorderBrushProperty] = new DynamicResourceExtension("HighestAprBorder"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(7, 3, 7, 3),
                FontSize = 11,
                FontFamily = new FontFamily("Segoe UI"),
                CornerRadius = new CornerRadius(3),
                [ToolTip.TipProperty] = "Split this transaction across multiple categories",
                Content = splitContent,
            });

            // Every action button passes the row itself as the command parameter, so the view
            // model command receives the row object.
            actions.Children.Add(new Button
            {
                Content = "✕",
                [!Button.CommandProperty] = ParentCommand("DeleteTransactionCommand"),
                [!Button.CommandParameterProperty] = new Binding(),
                [!Button.BackgroundProperty] = new DynamicResourceExtension("ErrorBg"),
                [!Button.ForegroundProperty] = new DynamicResourceExtension("ErrorText"),
                [!Button.BorderBrushProperty] = new DynamicResourceExtension("BorderDefault"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(6, 3, 6, 3),
                FontSize = 11,
                CornerRadius = new CornerRadius(3),
                [ToolTip.TipProperty] = "Delete transaction",
            });
            // The actions panel is right-aligned in the 220-wide last column, and its left margin
            // of 16 keeps it clear of the amount.
            grid.Children.Add(actions);

            // The outer Border is returned, so the hover style and bottom divider cover the whole
            // row.
            return row;
        }
    }
}
