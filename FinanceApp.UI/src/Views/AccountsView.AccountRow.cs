/*
 * Builds in code the visual tree for one row of an accounts table. The row is a bordered card
 * whose grid shows name, last four digits and institution, then type, balance and interest, then a
 * strip of action buttons. Text and visibility bind by name to properties of the row's
 * DataContext, the account item. Most colors come from theme resources resolved dynamically, and a
 * few brushes are fixed colors. Each button reaches a command on the enclosing UserControl's
 * DataContext through ParentCommand and passes the row's own item as the command parameter.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace FinanceApp.UI.Views;

public partial class AccountsView : UserControl
{
    private partial class AccountRowTemplate
    {
        /// <summary>
        /// Each call creates a fresh, unshared control tree and returns its root Border, so it can
        /// be called once per displayed item.
        /// </summary>
        public static object Build(IServiceProvider serviceProvider)
        {
            // One FontFamily instance is shared by every text element in this row.
            var segoe = new FontFamily("Segoe UI");

            // Only the bottom edge has thickness, so stacked rows get a single divider line
            // between them instead of doubled borders.
            var row = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            // Bound at Style priority rather than as a local value so the :pointerover style added
            // below can override it. A local binding outranks style setters, and the hover color
            // would then never appear.
            row.Bind(Border.BackgroundProperty, row.GetResourceObservable("CardBackground"), BindingPriority.Style);
            // A dynamic resource is looked up again whenever the resource changes, so the divider
            // follows theme switches without rebuilding the row.
            row.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderLight"));
            // The :pointerover pseudoclass is set while the pointer is over the border. The row
            // background switches to TableHoverBg during hover and returns to CardBackground when
            // the pointer leaves.
            row.Styles.Add(new Style(x => x.OfType<Border>().Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, new DynamicResourceExtension("TableHoverBg"))
                }
            });

            // The star column takes whatever width the four fixed columns leave. With a 1000px
            // row, the 14px side margins leave 972, and the name column gets 972 -
            // (110+130+130+360) = 242.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,110,130,130,360"),
                Margin = new Thickness(14, 10, 14, 10)
            };
            // The grid is the border's only child, so the border's background and divider wrap the
            // whole row.
            row.Child = grid;

            // Name, last four digits and institution
            var nameColumn = new StackPanel
            {
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(nameColumn, 0);
            grid.Children.Add(nameColumn);

            // Name and badge sit side by side in a horizontal line, with the institution text
            // stacked beneath them in nameColumn.
            var nameLine = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            nameColumn.Children.Add(nameLine);

            var nameText = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
                FontFamily = segoe
            };
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            nameText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryText"));
            nameLine.Children.Add(nameText);

            var lastFourBadge = new Border
            {
                Padding = new Thickness(5, 1, 5, 1),
                CornerRadius = new CornerRadius(3)
            };
            lastFourBadge.Bind(Border.BackgroundProperty, new DynamicResourceExtension("InfoBg"));
            // The badge is hidden when LastFour is null or empty, so accounts without digits show
            // no empty pill.
            lastFourBadge.Bind(Visual.IsVisibleProperty, new Binding("LastFour") { Converter = StringConverters.IsNotNullOrEmpty });
            nameLine.Children.Add(lastFourBadge);

            // This is a fixed blue brush rather than a theme resource, so it stays the same color
            // under every theme.
            var lastFourText = new TextBlock
            {
                FontSize = 10,
                Foreground = new ImmutableSolidColorBrush(0xFF1E6EC8),
                FontFamily = segoe
            };
            lastFourText.Bind(TextBlock.TextProperty, new Binding("LastFour"));
            lastFourBadge.Child = lastFourText;

            var institutionText = new TextBlock
            {
                FontSize = 11,
                FontFamily = segoe
            };
            institutionText.Bind(TextBlock.TextProperty, new Binding("Institution"));
            institutionText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("LabelText"));
            nameColumn.Children.Add(institutionText);

            // Account type
            var typeText = new TextBlock
            {
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = segoe
            };
            Grid.SetColumn(typeText, 1);
            typeText.Bind(TextBlock.TextProperty, new Binding("TypeLabel"));
            typeText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SecondaryText"));
            grid.Children.Add(typeText);

            // Balance
            var balanceText = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.Bold,
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = segoe
            };
            // The balance column is right-aligned so amounts of different widths line up on their
            // last digit across rows.
            Grid.SetColumn(balanceText, 2);
            balanceText.Bind(TextBlock.TextProperty, new Binding("BalanceDisplay"));
            // The foreground color comes from the item's BalanceColor property rather than a theme
            // resource, so each account can pick its own color.
            balanceText.Bind(TextBlock.ForegroundProperty, new Binding("BalanceColor"));
            grid.Children.Add(balanceText);

            // Interest
            var interestText = new TextBlock
            {
                FontSize = 12,
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = segoe
            };
            Grid.SetColumn(interestText, 3);
            interestText.Bind(TextBlock.TextProperty, new Binding("InterestDisplay"));
            interestText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SecondaryText"));
            grid.Children.Add(interestText);

            // Actions
            var actions = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                ColumnDefinitions = new ColumnDefinitions("Auto,5,Auto,5,Auto,5,60,5,Auto")
            };
            // The button grid uses even columns 0 to 8 and 5px spacer columns between them. Column
            // 6 is a fixed 60px for Unlink, so the delete button keeps the same position in every
            // row whether or not Unlink is visible.
            Grid.SetColumn(actions, 4);
            grid.Children.Add(actions);

            var editButton = new Button
            {
                Content = "Edit",
                Background = new ImmutableSolidColorBrush(0xFFEBF3FF),
                Foreground = new ImmutableSolidColorBrush(0xFF1E6EC8),
                BorderBrush = new ImmutableSolidColorBrush(0xFFBDD7F8),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 4, 10, 4),
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                FontFamily = segoe,
                CornerRadius = new CornerRadius(3)
            };
            Grid.SetColumn(editButton, 0);
            // The row's DataContext is the account item, not the view model, so the command has to
            // be looked up on the enclosing view's DataContext.
            editButton.Bind(Button.CommandProperty, ParentCommand("EditAccountCommand"));
            // A Binding with no path yields the DataContext itself. The command therefore receives
            // the account item of the row that was clicked.
            editButton.Bind(Button.CommandParameterProperty, new Binding());
            actions.Children.Add(editButton);

            var clearButton = new Button
            {
                Content = "Clear txns",
                Background = new ImmutableSolidColorBrush(0xFFFEF3C7),
                Foreground = new ImmutableSolidColorBrush(0xFFB45309),
                BorderBrush = new ImmutableSolidColorBrush(0xFFF5D78A),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 4, 10, 4),
                FontSize = 11,
                FontFamily = segoe,
                CornerRadius = new CornerRadius(3)
            };
            Grid.SetColumn(clearButton, 2);
            clearButton.Bind(Button.CommandProperty, ParentCommand("ClearTransactionsCommand"));
            clearButton.Bind(Button.CommandParameterProperty, new Binding());
            // Tooltips are plain strings set directly; they are not bindings and do not vary per
            // item.
            ToolTip.SetTip(clearButton, "Delete all transactions for this account");
            actions.Children.Add(clearButton);

            var mergeButton = new Button
            {
                Content = "Merge",
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 4, 10, 4),
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                FontFamily = segoe,
                CornerRadius = new CornerRadius(3)
            };
            Grid.SetColumn(mergeButton, 4);
            mergeButton.Bind(Button.CommandProperty, ParentCommand("StartMergeCommand"));
            mergeButton.Bind(Button.CommandParameterProperty, new Binding());
            // Merge and Unlink take their colors from theme resources, while Edit, Clear and
            // Delete use fixed brushes.
            mergeButton.Bind(Button.BackgroundProperty, new DynamicResourceExtension("InfoBg"));
            mergeButton.Bind(Button.ForegroundProperty, new DynamicResourceExtension("InfoText"));
            mergeButton.Bind(Button.BorderBrushProperty, new DynamicResourceExtension("BorderDefault"));
            ToolTip.SetTip(mergeButton, "Merge this account into another to consolidate duplicates");
            actions.Children.Add(mergeButton);

            // Stretch makes the button fill its fixed 60px column, so its width does not depend on
            // the text.
            var unlinkButton = new Button
            {
                Content = "Unlink",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(6, 4, 6, 4),
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                FontFamily = segoe,
                CornerRadius = new CornerRadius(3)
            };
            Grid.SetColumn(unlinkButton, 6);
            unlinkButton.Bind(Button.CommandProperty, ParentCommand("UnlinkFromSyncCommand"));
            unlinkButton.Bind(Button.CommandParameterProperty, new Binding());
            // The button shows only when IsSynced is true. Its column keeps its 60px width even
            // when it is hidden.
            unlinkButton.Bind(Visual.IsVisibleProperty, new Binding("IsSynced"));
            unlinkButton.Bind(Button.BackgroundProperty, new DynamicResourceExtension("WarningBg"));
            unlinkButton.Bind(Button.ForegroundProperty, new DynamicResourceExtension("WarningText"));
            unlinkButton.Bind(Button.BorderBrushProperty, new DynamicResourceExtension("BorderDefault"));
            ToolTip.SetTip(unlinkButton, "Stop auto-syncing this account from SimpleFIN — keeps all existing data but makes it manual-only");
            actions.Children.Add(unlinkButton);

            // The delete button has no FontFamily set, so the ✕ glyph uses the inherited or
            // default font.
            var deleteButton = new Button
            {
                Content = "✕",
                Background = new ImmutableSolidColorBrush(0xFFFDECEA),
                Foreground = new ImmutableSolidColorBrush(0xFFC0392B),
                BorderBrush = new ImmutableSolidColorBrush(0xFFF5C6C2),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 4, 8, 4),
                FontSize = 11,
                CornerRadius = new CornerRadius(3)
            };
            Grid.SetColumn(deleteButton, 8);
            deleteButton.Bind(Button.CommandProperty, ParentCommand("DeleteAccountCommand"));
            deleteButton.Bind(Button.CommandParameterProperty, new Binding());
            ToolTip.SetTip(deleteButton, "Remove account");
            actions.Children.Add(deleteButton);

            return row;
        }

        /// <summary>
        /// The command name is appended to the path "DataContext." so it resolves on the nearest
        /// UserControl ancestor of the bound button; "EditAccountCommand" becomes
        /// "DataContext.EditAccountCommand". If another UserControl lies between the row and the
        /// view, the lookup stops at that nearer one.
        /// </summary>
        private static Binding ParentCommand(string commandName) =>
            new Binding("DataContext." + commandName)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            };
    }
}
