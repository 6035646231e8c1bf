/*
 * Builds, entirely in code, the visual tree for one budget line: a bordered row holding a
 * six-column grid with a category colour dot, the category name, budgeted, actual and difference
 * amounts, and Edit and remove buttons. Every value comes from bindings against the row's
 * DataContext, the line item. The buttons route their commands to the DataContext of the nearest
 * enclosing UserControl and pass the line item as the parameter. An IsEditing flag on the line
 * item swaps the read-only cells for an inline amount editor with Save and cancel buttons. Theme
 * colours are taken as dynamic resources, so they follow resource changes after the row is built.
 */
#pragma warning disable CS0105
using global::System;
using global::Avalonia;
using global::Avalonia.Controls;
using global::Avalonia.Controls.Primitives;
using global::Avalonia.Controls.Shapes;
using global::Avalonia.Data;
using global::Avalonia.Interactivity;
using global::Avalonia.Layout;
using global::Avalonia.Markup.Xaml;
using global::Avalonia.Markup.Xaml.MarkupExtensions;
using global::Avalonia.Media;
using global::Avalonia.Media.Immutable;
using global::Avalonia.Media.TextFormatting;
using global::Avalonia.Metadata;
using global::Avalonia.Styling;
using FinanceApp.UI.Views;
namespace FinanceApp.UI.Views;

partial class BudgetsView : global::Avalonia.Controls.UserControl
{
    private partial class LineRowBuilder
    {
        /// <summary>
        /// Returns a new control tree on each call, with no DataContext of its own; all bindings
        /// resolve once the host assigns a line item as the row's DataContext.
        /// </summary>
        public static object Build(global::System.IServiceProvider provider)
        {
            var row = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            row.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderLight"));
            // The background is bound at Style priority rather than as a local value so that the
            // triggered :pointerover setter below, which ranks above plain style values, can
            // replace it while hovered; at local-value priority the hover colour would never
            // appear.
            row.Bind(Border.BackgroundProperty, row.GetResourceObservable("CardBackground"), BindingPriority.Style);

            // Added to the row's own Styles, so it applies while the pointer is over the row and
            // falls back to the CardBackground binding when the pointer leaves.
            var hoverStyle = new Style(x => x.OfType<Border>().Class(":pointerover"));
            hoverStyle.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("TableHoverBg")));
            row.Styles.Add(hoverStyle);

            // Columns are dot, name or editor, budgeted, actual, difference and actions. Only the
            // name column stretches; the fixed widths keep their space in edit mode, when their
            // cells are hidden and the editor fills only column 1.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("26,*,100,100,95,80"),
                Margin = new Thickness(14, 0, 10, 0),
                MinHeight = 36
            };
            row.Child = grid;

            // Category colour dot
            var dotHost = new Border
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            Grid.SetColumn(dotHost, 0);
            var dot = new Ellipse
            {
                Width = 9,
                Height = 9
            };
            // The fill comes from the line item's CategoryColor, not a theme resource; the dot has
            // no IsEditing binding, so it shows in both modes.
            dot.Bind(Shape.FillProperty, new Binding("CategoryColor"));
            dotHost.Child = dot;
            grid.Children.Add(dotHost);

            // Category name (read mode)
            var nameText = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = new FontFamily("Segoe UI")
            };
            Grid.SetColumn(nameText, 1);
            nameText.Bind(TextBlock.TextProperty, new Binding("CategoryName"));
            nameText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryText"));
            // Read-mode cells bind IsVisible to the negated IsEditing and the editor binds to
            // IsEditing itself, so exactly one of the two fills column 1 at any time.
            nameText.Bind(Visual.IsVisibleProperty, new Binding("!IsEditing"));
            grid.Children.Add(nameText);

            // Inline editor (edit mode)
            var editGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,5,Auto,5,Auto"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 3, 0, 3)
            };
            // Editor columns are name, amount box, 5-pixel gap, Save, 5-pixel gap, cancel; the
            // name takes the leftover width and the other cells size to their content.
            Grid.SetColumn(editGrid, 1);
            editGrid.Bind(Visual.IsVisibleProperty, new Binding("IsEditing"));
            grid.Children.Add(editGrid);

            var editName = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                Foreground = new ImmutableSolidColorBrush(0xFF1A7A3C),
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = new FontFamily("Segoe UI")
            };
            Grid.SetColumn(editName, 0);
            editName.Bind(TextBlock.TextProperty, new Binding("CategoryName"));
            editGrid.Children.Add(editName);

            // No spinner buttons are shown, so the amount is typed; the value is kept within 0 to
            // 999999 and shown with N0, so 2500.4 displays as a whole number with group
            // separators, for example 2,500 in an English culture.
            var amountInput = new NumericUpDown
            {
                ShowButtonSpinner = false,
                Minimum = 0m,
                Maximum = 999999m,
                Increment = 100m,
                FormatString = "N0",
                Width = 130,
                Padding = new Thickness(6, 4, 6, 4),
                FontSize = 12,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(amountInput, 1);
            amountInput.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("CardBackground"));
            // NumericUpDown's Value binds two-way by default, so the typed amount is written to
            // EditAmount on the line item, the same object the Save button passes as its
            // parameter.
            amountInput.Bind(NumericUpDown.ValueProperty, new Binding("EditAmount"));
            editGrid.Children.Add(amountInput);

            var saveButton = new Button
            {
                Content = "Save",
                Background = new ImmutableSolidColorBrush(0xFF1A7A3C),
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(8, 4, 8, 4),
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                FontFamily = new FontFamily("Segoe UI")
            };
            Grid.SetColumn(saveButton, 3);
            // The row's DataContext is the line item, so the command is looked up on the
            // DataContext of the nearest UserControl ancestor; the empty Binding on the next line
            // passes the line item itself as CommandParameter, which tells the shared command
            // which line to act on.
            saveButton.Bind(Button.CommandProperty, new Binding("DataContext.SaveLineCommand") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) } });
            saveButton.Bind(Button.CommandParameterProperty, new Binding());
            editGrid.Children.Add(saveButton);

            var cancelButton = new Button
            {
                Content = "✕",
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(6, 4, 6, 4),
                FontSize = 11,
                FontFamily = new FontFamily("Segoe UI")
            };
            Grid.SetColumn(cancelButton, 5);
            // Cancel uses the same ancestor lookup and line-item parameter as Save, so one command
            // instance serves every row.
            cancelButton.Bind(Button.CommandProperty, new Binding("DataContext.CancelEditCommand") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) } });
            cancelButton.Bind(Button.CommandParameterProperty, new Binding());
            cancelButton.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("CardBackground"));
            cancelButton.Bind(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("BorderDefault"));
            editGrid.Children.Add(cancelButton);

            // Budgeted amount
            var budgetedText = new TextBlock
            {
                FontSize = 12,
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = new FontFamily("Segoe UI")
            };
            Grid.SetColumn(budgetedText, 2);
            // Budgeted, actual and difference cells show ready-made strings from the line item;
            // outside the editor the row does no number formatting of its own.
            budgetedText.Bind(TextBlock.TextProperty, new Binding("BudgetedDisplay"));
            budgetedText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedText"));
            budgetedText.Bind(Visual.IsVisibleProperty, new Binding("!IsEditing"));
            grid.Children.Add(budgetedText);

            // Actual amount
            var actualText = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Foreground = new ImmutableSolidColorBrush(0xFF1A7A3C),
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = new FontFamily("Segoe UI")
            };
            Grid.SetColumn(actualText, 3);
            actualText.Bind(TextBlock.TextProperty, new Binding("ActualDisplay"));
            actualText.Bind(Visual.IsVisibleProperty, new Binding("!IsEditing"));
            grid.Children.Add(actualText);

            // Difference
            var diffText = new TextBlock
            {
                FontSize = 12,
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = new FontFamily("Segoe UI")
            };
            Grid.SetColumn(diffText, 4);
            diffText.Bind(TextBlock.TextProperty, new Binding("DiffDisplay"));
            // Foreground comes from the line item's DiffColor rather than a theme resource, so the
            // item chooses the colour for each value.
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
            // Both action buttons share the last 80-pixel column and hide together while editing,
            // so Edit cannot be pressed on a row that is already in edit mode.
            Grid.SetColumn(actions, 5);
            actions.Bind(Visual.IsVisibleProperty, new Binding("!IsEditing"));
            grid.Children.Add(actions);

            var editButton = new Button
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(7, 3, 7, 3),
                FontSize = 11,
                FontFamily = new FontFamily("Segoe UI"),
                Content = "Edit"
            };
            // The row switches to the editor only when IsEditing on the line item becomes true;
            // this button hands the item to StartEditCommand on the view's DataContext.
            editButton.Bind(Button.CommandProperty, new Binding("DataContext.StartEditCommand") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) } });
            editButton.Bind(Button.CommandParameterProperty, new Binding());
            editButton.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("InfoBg"));
            editButton.Bind(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("BorderDefault"));
            editButton.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("InfoText"));
            actions.Children.Add(editButton);

            var removeButton = new Button
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(6, 3, 6, 3),
                FontSize = 11,
                FontFamily = new FontFamily("Segoe UI"),
                Content = "✕"
            };
            // Removal goes through RemoveLineCommand with the line item as parameter; the row
            // itself never detaches anything from its parent.
            removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveLineCommand") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) } });
            removeButton.Bind(Button.CommandParameterProperty, new Binding());
            removeButton.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("ErrorBg"));
            removeButton.Bind(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("BorderDefault"));
            removeButton.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("ErrorText"));
            actions.Children.Add(removeButton);

            // The grid and all its children hang off row.Child, so the caller needs only this root
            // Border.
            return row;
        }
    }
}
