/*
 * Builds, entirely in code, the visual row used to show one projection entry in this view: a
 * bordered card with a hover highlight over a four-column grid of age, year, a progress bar with a
 * caption, and balance. Every displayed value comes from a binding by property name, so a row
 * shows data only once it has a data context carrying Age, Year, BarColor, PctWidth, PctOfGoal and
 * Balance. Colors come from dynamic resources, so they follow theme changes without rebuilding the
 * row.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;

namespace FinanceApp.UI.Views
{
    public partial class PridavelntView : UserControl
    {
        /// <summary>
        /// One shared template instance ignores the item and scope it is given and builds a new,
        /// independent row on each call, so rows never share controls.
        /// </summary>
        private static readonly IDataTemplate ProjectionRowTemplate =
            new FuncDataTemplate<object>((item, scope) => BuildProjectionRow());

        public PridavelntView()
        {
            InitializeComponent();
        }

        private static Control BuildProjectionRow()
        {
            var row = new Border
            {
                [!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderLight"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(14, 10, 14, 10)
            };
            // The background is bound at Style priority rather than set as a local value, because
            // a local value would outrank the hover setter below and the row would never change
            // color on hover.
            row.Bind(Border.BackgroundProperty, row.GetResourceObservable("CardBackground"), BindingPriority.Style);
            // The selector matches this Border itself while the pointer is over it.
            row.Styles.Add(new Style(x => x.OfType<Border>().Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, new DynamicResourceExtension("TableHoverBg"))
                }
            });

            // Columns are 80 and 60 pixels for age and year, the star column takes all remaining
            // width for the bar, and the last 80 pixels hold the balance.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("80,60,*,80")
            };
            row.Child = grid;

            var ageText = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Age"),
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("PrimaryText"),
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = new FontFamily("Segoe UI")
            };
            Grid.SetColumn(ageText, 0);
            grid.Children.Add(ageText);

            var yearText = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Year"),
                FontSize = 12,
                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("MutedText"),
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = new FontFamily("Segoe UI")
            };
            Grid.SetColumn(yearText, 1);
            grid.Children.Add(yearText);

            var progressPanel = new StackPanel
            {
                Margin = new Thickness(8, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 2
            };
            Grid.SetColumn(progressPanel, 2);
            grid.Children.Add(progressPanel);

            // Both bars share one grid cell and overlap: the first is the full-width track, and
            // the second is left-aligned with its width bound to PctWidth as an absolute pixel
            // width, so a value of 50 fills 50 pixels regardless of column size.
            var barGrid = new Grid();
            barGrid.Children.Add(new Border
            {
                Height = 8,
                [!Border.BackgroundProperty] = new DynamicResourceExtension("TableHeaderBg"),
                CornerRadius = new CornerRadius(4)
            });
            barGrid.Children.Add(new Border
            {
                Height = 8,
                [!Border.BackgroundProperty] = new Binding("BarColor"),
                CornerRadius = new CornerRadius(4),
                [!Layoutable.WidthProperty] = new Binding("PctWidth"),
                HorizontalAlignment = HorizontalAlignment.Left
            });
            progressPanel.Children.Add(barGrid);

            // StringFormat appends text to the bound value, so a PctOfGoal of 45 displays as "45
            // of goal".
            progressPanel.Children.Add(new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("PctOfGoal") { StringFormat = "{0} of goal" },
                FontSize = 9,
                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("MutedText"),
                FontFamily = new FontFamily("Segoe UI")
            });

            // Right alignment keeps balances lined up at the row's right edge inside the fixed
            // 80-pixel column.
            var balanceText = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Balance"),
                FontSize = 12,
                FontWeight = FontWeight.Bold,
                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("PrimaryText"),
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = new FontFamily("Segoe UI")
            };
            Grid.SetColumn(balanceText, 3);
            grid.Children.Add(balanceText);

            // The outer Border is returned so the hover style and background apply to the whole
            // row.
            return row;
        }
    }
}
