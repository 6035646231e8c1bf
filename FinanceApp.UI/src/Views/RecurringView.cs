/*
 * Sets up a user control whose layout comes from its XAML, and supplies a static factory that
 * builds one row for a recurring entry entirely in code. The row reads DisplayName, CategoryName,
 * FrequencyLabel and AmountDisplay from whatever data context it inherits. Most of its brushes
 * come from theme resource keys. Its Dismiss button calls a DismissCommand on the data context of
 * the nearest enclosing UserControl, passing the row's own item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Collections;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Metadata;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;

namespace FinanceApp.UI.Views
{
    public partial class RecurringView : UserControl
    {
        /// <summary>
        /// Passing false skips loading the XAML, so the control gets no content from markup; the
        /// constructor passes the default true.
        /// </summary>
        private void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
            }
        }

        /// <summary>
        /// Loads the XAML during construction, so anything declared in markup exists before callers
        /// use the control.
        /// </summary>
        public RecurringView() 
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns a detached row with no data context of its own; the path bindings below resolve
        /// only after the row is placed where a data context flows down to it.
        /// </summary>
        private static Control BuildRecurringItem()
        {
            var row = new Border();
            // GetResourceObservable follows the key through the control's resource lookup, so the
            // brush tracks the theme resource and changes when it does rather than being fixed at
            // build time.
            row.Bind(Border.BorderBrushProperty, row.GetResourceObservable("BorderLight"));
            // Only the bottom edge is drawn, which gives a divider between stacked rows.
            row.BorderThickness = new Thickness(0, 0, 0, 1);
            row.Padding = new Thickness(14, 10, 8, 10);

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,110,170")
            };
            row.Child = grid;

            var namePanel = new StackPanel
            {
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(namePanel, 0);
            grid.Children.Add(namePanel);

            var nameText = new TextBlock();
            namePanel.Children.Add(nameText);
            nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            nameText.FontSize = 12;
            nameText.FontWeight = FontWeight.SemiBold;
            nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("PrimaryText"));
            nameText.FontFamily = new FontFamily("Segoe UI");
            // Long names end in an ellipsis to fit the star column; the category line has no
            // trimming.
            nameText.TextTrimming = TextTrimming.CharacterEllipsis;

            var categoryText = new TextBlock();
            namePanel.Children.Add(categoryText);
            categoryText.Bind(TextBlock.TextProperty, new Binding("CategoryName"));
            categoryText.FontSize = 10;
            categoryText.Bind(TextBlock.ForegroundProperty, categoryText.GetResourceObservable("MutedText"));
            categoryText.FontFamily = new FontFamily("Segoe UI");

            var frequencyBadge = new Border();
            grid.Children.Add(frequencyBadge);
            Grid.SetColumn(frequencyBadge, 1);
            frequencyBadge.Bind(Border.BackgroundProperty, frequencyBadge.GetResourceObservable("InfoBg"));
            frequencyBadge.Padding = new Thickness(8, 3, 8, 3);
            frequencyBadge.CornerRadius = new CornerRadius(4);
            frequencyBadge.Margin = new Thickness(8, 0, 8, 0);
            frequencyBadge.VerticalAlignment = VerticalAlignment.Center;

            var frequencyText = new TextBlock();
            frequencyBadge.Child = frequencyText;
            frequencyText.Bind(TextBlock.TextProperty, new Binding("FrequencyLabel"));
            frequencyText.FontSize = 10;
            frequencyText.FontWeight = FontWeight.SemiBold;
            frequencyText.Bind(TextBlock.ForegroundProperty, frequencyText.GetResourceObservable("InfoText"));
            frequencyText.FontFamily = new FontFamily("Segoe UI");

            var amountText = new TextBlock();
            grid.Children.Add(amountText);
            Grid.SetColumn(amountText, 2);
            amountText.Bind(TextBlock.TextProperty, new Binding("AmountDisplay"));
            amountText.FontSize = 13;
            amountText.FontWeight = FontWeight.Bold;
            // Unlike the other texts, the amount uses a fixed opaque brush, so it does not follow
            // the theme.
            amountText.Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFC0392B));
            amountText.TextAlignment = TextAlignment.Right;
            amountText.VerticalAlignment = VerticalAlignment.Center;
            amountText.FontFamily = new FontFamily("Segoe UI");

            var actionsPanel = new StackPanel();
            grid.Children.Add(actionsPanel);
            Grid.SetColumn(actionsPanel, 3);
            actionsPanel.Orientation = Orientation.Horizontal;
            actionsPanel.Spacing = 8;
            actionsPanel.HorizontalAlignment = HorizontalAlignment.Right;
            actionsPanel.VerticalAlignment = VerticalAlignment.Center;

            var dueBadge = new Border();
            actionsPanel.Children.Add(dueBadge);
            dueBadge.Bind(Border.BackgroundProperty, dueBadge.GetResourceObservable("ErrorBg"));
            dueBadge.Padding = new Thickness(8, 3, 8, 3);
            dueBadge.CornerRadius = new CornerRadius(4);
            dueBadge.VerticalAlignment = VerticalAlignment.Center;

            var dueText = new TextBlock();
            dueBadge.Child = dueText;
            // The text is constant and nothing here binds the badge's visibility, so the badge
            // appears on each row this method builds.
            dueText.Text = "Due soon";
            dueText.FontSize = 10;
            dueText.FontWeight = FontWeight.Bold;
            dueText.Bind(TextBlock.ForegroundProperty, dueText.GetResourceObservable("ErrorText"));
            dueText.FontFamily = new FontFamily("Segoe UI");

            var dismissButton = new Button();
            actionsPanel.Children.Add(dismissButton);
            dismissButton.Content = "Dismiss";
            // The row's data context is the item itself, so the command is looked up on the
            // DataContext of the nearest UserControl ancestor instead. Until the row sits under
            // one, the binding has no source and the button has no command.
            dismissButton.Bind(Button.CommandProperty, new Binding("DataContext.DismissCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            });
            // A binding with no path yields the row's data context itself, so the command receives
            // the whole item being dismissed.
            dismissButton.Bind(Button.CommandParameterProperty, new Binding());
            dismissButton.Bind(Button.BackgroundProperty, dismissButton.GetResourceObservable("InfoBg"));
            dismissButton.Bind(Button.BorderBrushProperty, dismissButton.GetResourceObservable("BorderDefault"));
            dismissButton.BorderThickness = new Thickness(1);
            dismissButton.Bind(Button.ForegroundProperty, dismissButton.GetResourceObservable("MutedText"));
            dismissButton.Padding = new Thickness(10, 3, 10, 3);
            dismissButton.FontSize = 10;
            dismissButton.FontFamily = new FontFamily("Segoe UI");
            dismissButton.CornerRadius = new CornerRadius(3);

            return row;
        }
    }
}
