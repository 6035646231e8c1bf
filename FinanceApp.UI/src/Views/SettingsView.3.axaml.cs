/*
 * Builds one category row of the settings view in code and returns it, with every plain binding
 * resolving against that row's item. The row stacks two parts: a display grid shown while
 * IsEditing is false and an editor shown while it is true, so flipping that one property swaps
 * between them. Commands are looked up on the enclosing UserControl's DataContext through
 * FromUserControl. Each command receives the row item itself as its parameter, so the shared
 * commands can tell which category to toggle, edit, save, cancel or delete. Theme colours come
 * from dynamic resources, while several buttons use fixed brushes that ignore the theme.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using FinanceApp.UI.ViewModels;

namespace FinanceApp.UI.Views;

public partial class SettingsView : UserControl
{
    private partial class XamlClosure_228
    {
        /// <summary>
        /// Creates a new tree on every call. The serviceProvider is only passed on to the deferred
        /// factories for the parent-combo items and the colour presets. Child controls inherit the
        /// row's DataContext, so every Binding with a bare path here reads a member of the same row
        /// item.
        /// </summary>
        public static object Build(IServiceProvider serviceProvider)
        {
            var row = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            // Only the bottom edge has thickness, so this brush draws a single divider line under
            // each row. Because it is a dynamic resource, it updates if the resource is replaced.
            row.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderLight"));
            row.Bind(Border.BackgroundProperty, new Binding("RowBackground"));
            // ShouldShow hides the whole row, editor included. Rows hidden this way take no layout
            // space.
            row.Bind(Visual.IsVisibleProperty, new Binding("ShouldShow"));

            // Holds the display grid and the editor one above the other. Their visibilities are
            // bound to opposite values of IsEditing, and invisible children take no space, so only
            // one of them is laid out at a time.
            var content = new StackPanel();
            row.Child = content;

            // Display mode
            var displayGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("20,32,*,100,80"),
                Margin = new Thickness(14, 0, 0, 0),
                MinHeight = 40
            };
            // The leading "!" negates the bound value, making this the exact opposite of the
            // editor's IsEditing binding. Columns: a 20px dot, a 32px toggle, the name taking the
            // remaining width, 100px for the colour text and 80px for the actions, all after a
            // 14px left indent.
            displayGrid.Bind(Visual.IsVisibleProperty, new Binding("!IsEditing"));
            content.Children.Add(displayGrid);

            var dot = new Ellipse
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(dot, 0);
            // Width and height share DotSize, so the dot stays circular at any size. The same
            // Color value fills the dot and is shown as text in column 3.
            dot.Bind(Layoutable.WidthProperty, new Binding("DotSize"));
            dot.Bind(Layoutable.HeightProperty, new Binding("DotSize"));
            dot.Bind(Ellipse.FillProperty, new Binding("Color"));
            displayGrid.Children.Add(dot);

            // A CornerRadius of 13, half of the 26px width and height, turns the button into a
            // circle.
            var expandButton = new Button
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(13),
                Padding = new Thickness(0),
                Width = 26,
                Height = 26,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            Grid.SetColumn(expandButton, 1);
            // The command comes from the UserControl's view model, not from the row. The
            // empty-path Binding on the next line passes the row item itself as the parameter.
            expandButton.Bind(Button.CommandProperty, FromUserControl("ToggleCategoryGroupCommand"));
            expandButton.Bind(Button.CommandParameterProperty, new Binding());
            expandButton.Bind(Button.BackgroundProperty, new DynamicResourceExtension("InfoBg"));
            expandButton.Bind(Button.BorderBrushProperty, new DynamicResourceExtension("BorderDefault"));
            // Both the toggle and the count badge follow IsExpandable, so they appear and hide
            // together.
            expandButton.Bind(Visual.IsVisibleProperty, new Binding("IsExpandable"));
            ToolTip.SetTip(expandButton, "Show / hide sub-categories");

            // The comma-separated family list is a fallback chain: the first installed family
            // renders the glyph text supplied by ExpandIcon.
            var expandIcon = new TextBlock
            {
                FontFamily = new FontFamily("Segoe Fluent Icons,Segoe MDL2 Assets"),
                FontSize = 11,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            expandIcon.Bind(TextBlock.TextProperty, new Binding("ExpandIcon"));
            expandIcon.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("InfoText"));
            expandButton.Content = expandIcon;
            displayGrid.Children.Add(expandButton);

            var namePanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(namePanel, 2);
            displayGrid.Children.Add(namePanel);

            var nameText = new TextBlock
            {
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = new FontFamily("Segoe UI")
            };
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            // The weight is bound per row, so different rows can render their names at different
            // weights.
            nameText.Bind(TextBlock.FontWeightProperty, new Binding("NameFontWeight"));
            nameText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryText"));
            namePanel.Children.Add(nameText);

            // The 9px corner radius on a short, padded border gives the count badge a pill shape.
            var countBadge = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(7, 1, 7, 1),
                VerticalAlignment = VerticalAlignment.Center
            };
            countBadge.Bind(Border.BackgroundProperty, new DynamicResourceExtension("InfoBg"));
            countBadge.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderDefault"));
            countBadge.Bind(Visual.IsVisibleProperty, new Binding("IsExpandable"));

            var countText = new TextBlock
            {
                FontSize = 10,
                FontWeight = FontWeight.SemiBold,
                FontFamily = new FontFamily("Segoe UI")
            };
            countText.Bind(TextBlock.TextProperty, new Binding("ChildCountLabel"));
            countText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("InfoText"));
            countBadge.Child = countText;
            namePanel.Children.Add(countBadge);

            var colorText = new TextBlock
            {
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = new FontFamily("Segoe UI")
            };
            Grid.SetColumn(colorText, 3);
            colorText.Bind(TextBlock.TextProperty, new Binding("Color"));
            colorText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("LabelText"));
            displayGrid.Children.Add(colorText);

            var actionsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(actionsPanel, 4);
            displayGrid.Children.Add(actionsPanel);

            // These brushes are fixed colour values rather than dynamic resources, so they do not
            // change with the theme.
            var editButton = new Button
            {
                Content = "Edit",
                Background = new ImmutableSolidColorBrush(572419784u),
                Foreground = new ImmutableSolidColorBrush(4280184520u),
                BorderBrush = new ImmutableSolidColorBrush(4290631672u),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 4, 8, 4),
                FontSize = 11,
                FontFamily = new FontFamily("Segoe UI")
            };
            // Passes the row item to StartEditCommand, which is expected to move this row into
            // edit mode by setting IsEditing.
            editButton.Bind(Button.CommandProperty, FromUserControl("StartEditCommand"));
            editButton.Bind(Button.CommandParameterProperty, new Binding());
            actionsPanel.Children.Add(editButton);

            var deleteButton = new Button
            {
                Content = "✕",
                Background = new ImmutableSolidColorBrush(583022891u),
                Foreground = new ImmutableSolidColorBrush(4290787627u),
                BorderBrush = new ImmutableSolidColorBrush(4294297282u),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 4, 8, 4),
                FontSize = 11
            };
            // The row item is the parameter, so the shared delete command knows which category to
            // act on.
            deleteButton.Bind(Button.CommandProperty, FromUserControl("DeleteCategoryCommand"));
            deleteButton.Bind(Button.CommandParameterProperty, new Binding());
            ToolTip.SetTip(deleteButton, "Delete (only if not in use)");
            actionsPanel.Children.Add(deleteButton);

            // Edit mode
            var editor = new Border
            {
                Background = new ImmutableSolidColorBrush(572419784u),
                BorderBrush = new ImmutableSolidColorBrush(4280184520u),
                BorderThickness = new Thickness(0, 1, 0, 1),
                Padding = new Thickness(14, 10, 14, 10)
            };
            editor.Bind(Visual.IsVisibleProperty, new Binding("IsEditing"));
            content.Children.Add(editor);

            var editorPanel = new StackPanel
            {
                Spacing = 10
            };
            editor.Child = editorPanel;

            // The name box takes the remaining width, followed by a 12px gap, with the Save and
            // Cancel buttons sized to their content.
            var nameGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,12,Auto")
            };
            editorPanel.Children.Add(nameGrid);

            var nameBox = new TextBox
            {
                Padding = new Thickness(8, 6, 8, 6),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 13
            };
            Grid.SetColumn(nameBox, 0);
            nameBox.Bind(TextBox.BackgroundProperty, new DynamicResourceExtension("CardBackground"));
            // TextBox.Text binds two-way by default, so typing writes straight into EditName on
            // the row item. That same item is the parameter passed to Save and Cancel.
            nameBox.Bind(TextBox.TextProperty, new Binding("EditName"));
            nameGrid.Children.Add(nameBox);

            var editButtons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
            Grid.SetColumn(editButtons, 2);
            nameGrid.Children.Add(editButtons);

            var saveButton = new Button
            {
                Content = "Save",
                Background = new ImmutableSolidColorBrush(4280184520u),
                Foreground = new ImmutableSolidColorBrush(uint.MaxValue),
                Padding = new Thickness(14, 6, 14, 6),
                FontWeight = FontWeight.SemiBold,
                FontFamily = new FontFamily("Segoe UI")
            };
            // Save and Cancel both pass the row item, so the view model can read or discard that
            // row's Edit* values.
            saveButton.Bind(Button.CommandProperty, FromUserControl("SaveCategoryCommand"));
            saveButton.Bind(Button.CommandParameterProperty, new Binding());
            editButtons.Children.Add(saveButton);

            var cancelButton = new Button
            {
                Content = "Cancel",
                BorderBrush = new ImmutableSolidColorBrush(4291875024u),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 6, 12, 6),
                FontFamily = new FontFamily("Segoe UI")
            };
            cancelButton.Bind(Button.CommandProperty, FromUserControl("CancelEditCommand"));
            cancelButton.Bind(Button.CommandParameterProperty, new Binding());
            cancelButton.Bind(Button.BackgroundProperty, new DynamicResourceExtension("CardBackground"));
            cancelButton.Bind(Button.ForegroundProperty, new DynamicResourceExtension("PrimaryText"));
            editButtons.Children.Add(cancelButton);

            // Columns hold, in order: the Parent label, a 12px gap, a 200px combo, a 24px gap, the
            // Colour label, an 8px gap and the swatch.
            var optionsGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,12,200,24,Auto,8,Auto")
            };
            editorPanel.Children.Add(optionsGrid);

            var parentLabel = new TextBlock
            {
                Text = "Parent:",
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = new FontFamily("Segoe UI")
            };
            Grid.SetColumn(parentLabel, 0);
            parentLabel.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedText"));
            optionsGrid.Children.Add(parentLabel);

            // The item template is a deferred factory, so a visual for each ParentOption is built
            // only when the combo needs it.
            var parentCombo = new ComboBox
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(6, 4, 6, 4),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 12,
                ItemTemplate = new DataTemplate
                {
                    DataType = typeof(ParentOption),
                    Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<Control>(XamlClosure_230.Build, serviceProvider)
                }
            };
            Grid.SetColumn(parentCombo, 2);
            parentCombo.Bind(ComboBox.BackgroundProperty, new DynamicResourceExtension("CardBackground"));
            parentCombo.Bind(ItemsControl.ItemsSourceProperty, new Binding("ParentOptions"));
            // SelectedIndex binds two-way by default, so EditParentIndex is an index into
            // ParentOptions. A value of -1 means nothing is selected.
            parentCombo.Bind(ComboBox.SelectedIndexProperty, new Binding("EditParentIndex"));
            optionsGrid.Children.Add(parentCombo);

            var colorLabel = new TextBlock
            {
                Text = "Color:",
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = new FontFamily("Segoe UI")
            };
            Grid.SetColumn(colorLabel, 4);
            colorLabel.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedText"));
            optionsGrid.Children.Add(colorLabel);

            var colorSwatch = new Border
            {
                Width = 16,
                Height = 16,
                BorderBrush = new ImmutableSolidColorBrush(4291875024u),
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(colorSwatch, 6);
            // The swatch previews SelectedColor, so a preset pick shows here as soon as the bound
            // value changes.
            colorSwatch.Bind(Border.BackgroundProperty, new Binding("SelectedColor"));
            optionsGrid.Children.Add(colorSwatch);

            // Sits in editorPanel below the options grid rather than inside it. Its item template
            // is typed to string, so each preset is a string value.
            var colorPresets = new ItemsControl
            {
                ItemsPanel = new ItemsPanelTemplate
                {
                    Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<Control>(XamlClosure_231.Build, serviceProvider)
                },
                ItemTemplate = new DataTemplate
                {
                    DataType = typeof(string),
                    Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<Control>(XamlClosure_232.Build, serviceProvider)
                }
            };
            // The presets come from the UserControl's view model, so every row's editor shows the
            // same list.
            colorPresets.Bind(ItemsControl.ItemsSourceProperty, FromUserControl("ColorPresets"));
            editorPanel.Children.Add(colorPresets);

            // The caller receives only the outer Border; all the other controls are reached
            // through its child tree.
            return row;
        }

        /// <summary>
        /// Wraps a member name in a path on the nearest UserControl ancestor's DataContext; for
        /// example, "SaveCategoryCommand" becomes "DataContext.SaveCategoryCommand". The ancestor
        /// search starts from the bound control, so the value resolves only once the row is
        /// attached under a UserControl. If the row sits inside several UserControls, the closest
        /// one wins.
        /// </summary>
        private static Binding FromUserControl(string member)
        {
            return new Binding("DataContext." + member)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            };
        }
    }
}
