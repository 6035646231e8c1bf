/*
 * Builds, in code, one table row for a budget line item: an outer Border holding a seven-column
 * Grid whose cells bind to properties of the row's inherited DataContext. View-mode cells (name,
 * progress bar, amounts, actions) and an edit-mode panel share columns, and IsEditing and its
 * negation decide which set is visible. Theme colours go through dynamic resource lookups so they
 * follow resource changes. Buttons take their commands from the DataContext of the nearest
 * ancestor UserControl and pass the row's own item as the parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using FinanceApp.UI.ViewModels;
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace FinanceApp.UI.Views
{
    /// <summary>
    /// Budgets screen. Each budget line row binds to its line item and invokes
    /// the view model's edit, save, cancel and remove commands.
    /// </summary>
    public partial class BudgetsView : UserControl
    {
        /// <summary>
        /// One static instance shared by every text element in every row built here.
        /// </summary>
        private static readonly FontFamily RowFont = new FontFamily("Segoe UI");

        public BudgetsView()
        {
            // Loads the control's XAML markup; it must run before any named part of that markup is
            // used.
            InitializeComponent();
        }

        /// <summary>
        /// Bindings here have no Source, so they resolve against whatever DataContext the returned
        /// Border inherits; the caller must give it a line item exposing CategoryColor,
        /// CategoryName, IsEditing, EditAmount, BarColor, BarWidth and the display properties.
        /// </summary>
        private static Control BuildBudgetLineRow()
        {
            var row = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            BindResource(row, Border.BorderBrushProperty, "BorderLight");
            BindResource(row, Border.BackgroundProperty, "TableAltBg");
            // The selector matches any Border in the row's subtree while it has the pointerover
            // pseudo-class, not only the row itself, since nested Borders are also Border.
            row.Styles.Add(new Style(x => x.OfType<Border>().Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, new DynamicResourceExtension("TableHoverBg"))
                }
            });

            // Fixed widths are dot 46, bar 130, budgeted 100, actual 100, diff 95, actions 80,
            // totalling 551; the name column takes the rest. For example, a 700 px row minus the
            // 24 px of side margins leaves 676, so the name column gets 125.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("46,*,130,100,100,95,80"),
                Margin = new Thickness(14, 0, 10, 0),
                MinHeight = 32
            };
            row.Child = grid;

            // Category colour dot
            var dot = new Ellipse
            {
                Width = 7,
                Height = 7,
                Opacity = 0.8
            };
            dot.Bind(Shape.FillProperty, new Binding("CategoryColor"));
            // Right alignment plus the 6 px right margin keeps the dot beside the start of the
            // name in column 1.
            var dotHost = new Border
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 6, 0),
                Child = dot
            };
            Grid.SetColumn(dotHost, 0);
            grid.Children.Add(dotHost);

            // Category name (view mode)
            var nameText = new TextBlock
            {
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = RowFont
            };
            Grid.SetColumn(nameText, 1);
            nameText.Bind(TextBlock.TextProperty, new Binding("CategoryName"));
            BindResource(nameText, TextBlock.ForegroundProperty, "SecondaryText");
            // The leading "!" negates IsEditing, so this text hides exactly when the edit panel in
            // the same column shows.
            nameText.Bind(Visual.IsVisibleProperty, new Binding("!IsEditing"));
            grid.Children.Add(nameText);

            // Edit mode: name, amount input, save and cancel
            var editPanel = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,5,Auto,5,Auto"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 2, 0, 2)
            };
            Grid.SetColumn(editPanel, 1);
            // Columns are name, amount input, 5 px gap, Save, 5 px gap, cancel; the literal 5
            // widths provide the spacing between buttons.
            editPanel.Bind(Visual.IsVisibleProperty, new Binding("IsEditing"));
            grid.Children.Add(editPanel);

            // Uses a fixed colour rather than a resource key, so unlike the other text it does not
            // change with the theme.
            var editName = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFB45309)),
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = RowFont
            };
            Grid.SetColumn(editName, 0);
            editName.Bind(TextBlock.TextProperty, new Binding("CategoryName"));
            editPanel.Children.Add(editName);

            // The spinner is hidden, so the box is typed into; values are limited to 0 through
            // 999999, N0 shows whole numbers with group separators, and Increment 25 is the step
            // for spin actions.
            var amountInput = new NumericUpDown
            {
                ShowButtonSpinner = false,
                Minimum = 0,
                Maximum = 999999,
                Increment = 25,
                FormatString = "N0",
                Width = 130,
                Padding = new Thickness(5, 3, 5, 3),
                FontSize = 12,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            BindResource(amountInput, NumericUpDown.BackgroundProperty, "CardBackground");
            Grid.SetColumn(amountInput, 1);
            // Edits in the box are written back to EditAmount on the item while the row is in edit
            // mode.
            amountInput.Bind(NumericUpDown.ValueProperty, new Binding("EditAmount"));
            editPanel.Children.Add(amountInput);

            var saveButton = new Button
            {
                Content = "Save",
                Background = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF1C3A5F)),
                Foreground = Brushes.White,
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(7, 4, 7, 4),
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                FontFamily = RowFont
            };
            Grid.SetColumn(saveButton, 3);
            // Save and cancel receive the line item as parameter, so the view model knows which
            // line to commit or revert.
            BindRowCommand(saveButton, "SaveLineCommand");
            editPanel.Children.Add(saveButton);

            var cancelButton = new Button
            {
                Content = "✕",
                CornerRadius = new CornerRadius(3),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(5, 4, 5, 4),
                FontSize = 11,
                FontFamily = RowFont
            };
            Grid.SetColumn(cancelButton, 5);
            BindRowCommand(cancelButton, "CancelEditCommand");
            BindResource(cancelButton, Button.BackgroundProperty, "CardBackground");
            BindResource(cancelButton, Button.BorderBrushProperty, "BorderDefault");
            editPanel.Children.Add(cancelButton);

            // Progress bar
            var barPanel = new Grid
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 10, 0)
            };
            // Column 2 is 130 px and the panel has 10 px margins each side, so the track stretches
            // to 110 px.
            Grid.SetColumn(barPanel, 2);
            barPanel.Bind(Visual.IsVisibleProperty, new Binding("!IsEditing"));
            grid.Children.Add(barPanel);

            var barTrack = new Border
            {
                Height = 6,
                CornerRadius = new CornerRadius(3)
            };
            BindResource(barTrack, Border.BackgroundProperty, "TableHeaderBg");
            barPanel.Children.Add(barTrack);

            var barFill = new Border
            {
                Height = 6,
                CornerRadius = new CornerRadius(3),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            barFill.Bind(Border.BackgroundProperty, new Binding("BarColor"));
            // BarWidth is used directly as pixels, not as a fraction; a BarWidth of 55 covers half
            // of the 110 px track.
            barFill.Bind(Layoutable.WidthProperty, new Binding("BarWidth"));
            barPanel.Children.Add(barFill);

            // Amounts
            var budgetedText = new TextBlock
            {
                FontSize = 11,
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = RowFont
            };
            Grid.SetColumn(budgetedText, 3);
            budgetedText.Bind(TextBlock.TextProperty, new Binding("BudgetedDisplay"));
            BindResource(budgetedText, TextBlock.ForegroundProperty, "LabelText");
            budgetedText.Bind(Visual.IsVisibleProperty, new Binding("!IsEditing"));
            grid.Children.Add(budgetedText);

            var actualText = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = RowFont
            };
            Grid.SetColumn(actualText, 4);
            actualText.Bind(TextBlock.TextProperty, new Binding("ActualDisplay"));
            BindResource(actualText, TextBlock.ForegroundProperty, "SecondaryText");
            actualText.Bind(Visual.IsVisibleProperty, new Binding("!IsEditing"));
            grid.Children.Add(actualText);

            var diffText = new TextBlock
            {
                FontSize = 12,
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = RowFont
            };
            Grid.SetColumn(diffText, 5);
            diffText.Bind(TextBlock.TextProperty, new Binding("DiffDisplay"));
            // The difference colour comes from the item rather than a resource key, so each line
            // can colour its own difference.
            diffText.Bind(TextBlock.ForegroundProperty, new Binding("DiffColor"));
            diffText.Bind(Visual.IsVisibleProperty, new Binding("!IsEditing"));
            grid.Children.Add(diffText);

            // Row actions
            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 3,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            Grid.SetColumn(actions, 6);
            // Edit and remove hide during editing, leaving only the edit panel's Save and cancel
            // buttons for that row.
            actions.Bind(Visual.IsVisibleProperty, new Binding("!IsEditing"));
            grid.Children.Add(actions);

            var editButton = new Button
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(7, 3, 7, 3),
                FontSize = 11,
                FontFamily = RowFont,
                Content = "Edit"
            };
            // StartEditCommand gets the line item as parameter, so the view model can set
            // IsEditing on that line, which swaps this row to the edit panel.
            BindRowCommand(editButton, "StartEditCommand");
            BindResource(editButton, Button.BackgroundProperty, "InfoBg");
            BindResource(editButton, Button.BorderBrushProperty, "BorderDefault");
            BindResource(editButton, Button.ForegroundProperty, "InfoText");
            actions.Children.Add(editButton);

            var removeButton = new Button
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(6, 3, 6, 3),
                FontSize = 11,
                FontFamily = RowFont,
                Content = "✕"
            };
            // Like the other row buttons, this sends the row's own item to the view model command.
            BindRowCommand(removeButton, "RemoveLineCommand");
            BindResource(removeButton, Button.BackgroundProperty, "ErrorBg");
            BindResource(removeButton, Button.BorderBrushProperty, "BorderDefault");
            BindResource(removeButton, Button.ForegroundProperty, "ErrorText");
            actions.Children.Add(removeButton);

            return row;
        }

        private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key)
        {
            // DynamicResourceExtension used as a binding looks the key up from the target's
            // position in the tree and re-resolves when resources change or the control is
            // attached, unlike a one-time lookup.
            target.Bind(property, new DynamicResourceExtension(key));
        }

        private static void BindRowCommand(Button button, string commandName)
        {
            // Commands live on the screen's view model, not on the line item, so the binding walks
            // up to the first UserControl ancestor and reads the named command from its
            // DataContext; it resolves only once the button is attached under such a control.
            button.Bind(Button.CommandProperty, new Binding("DataContext." + commandName)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            });
            // An empty Binding yields the button's own inherited DataContext, which is the row's
            // line item.
            button.Bind(Button.CommandParameterProperty, new Binding());
        }
    }
}
