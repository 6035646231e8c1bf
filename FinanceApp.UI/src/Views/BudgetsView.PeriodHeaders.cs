/*
 * Builds, in code, the header cells for the budget period columns: a data-bound header for each
 * period, a horizontal panel that lays periods side by side, and a fixed Budget/Actual sub-header.
 * The templates are static fields, so one template instance is shared by all views, but each time
 * a template runs it creates new controls. The period header reads Label, FontWeight, CurrentTag,
 * IsCurrent and HeaderBackground from whatever data context it receives, because the template is
 * typed object and discards both of its arguments.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using FinanceApp.Services;
using FinanceApp.UI.ViewModels;

namespace FinanceApp.UI.Views
{
    public partial class BudgetsView : UserControl
    {
        /// <summary>
        /// Both lambda arguments are discarded, so the header cannot see its item directly and
        /// relies on bindings resolving against the data context of the returned control.
        /// </summary>
        public static readonly FuncDataTemplate<object> PeriodHeaderTemplate =
            new FuncDataTemplate<object>((_, _) => BuildPeriodHeader());

        /// <summary>
        /// Every call returns a new horizontal StackPanel, so items flow left to right in one row
        /// with no wrapping.
        /// </summary>
        public static readonly FuncTemplate<Panel?> PeriodItemsPanel =
            new FuncTemplate<Panel?>(BuildPeriodItemsPanel);

        /// <summary>
        /// This sub-header has no item bindings, so it looks the same for every item it is applied
        /// to.
        /// </summary>
        public static readonly FuncDataTemplate<object> BudgetActualHeaderTemplate =
            new FuncDataTemplate<object>((_, _) => BuildBudgetActualHeader());

        public BudgetsView()
        {
            // Static field initialisers run before the first instance constructor, so the
            // templates above already exist when the markup loads.
            InitializeComponent();
        }

        // Header cell of a period column: label, tag and current-period marker.
        private static Control BuildPeriodHeader()
        {
            var label = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Label"),
                FontSize = 12,
                [!TextBlock.FontWeightProperty] = new Binding("FontWeight"),
                Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFFFFFFF)),
                TextAlignment = TextAlignment.Center,
                FontFamily = new FontFamily("Segoe UI")
            };

            // The small tag is hidden unless the item's IsCurrent binding yields true.
            var tag = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("CurrentTag"),
                FontSize = 9,
                Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF9DC3E6)),
                TextAlignment = TextAlignment.Center,
                FontFamily = new FontFamily("Segoe UI"),
                [!Visual.IsVisibleProperty] = new Binding("IsCurrent")
            };

            var content = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center
            };
            content.Children.Add(label);
            content.Children.Add(tag);

            // A MinWidth of 150 equals the two 75-pixel columns of the Budget/Actual sub-header,
            // so the two header rows line up. The left-only border separates neighbouring periods.
            return new Border
            {
                MinWidth = 150,
                Padding = new Thickness(0, 10, 0, 10),
                BorderBrush = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF2E4D7B)),
                BorderThickness = new Thickness(1, 0, 0, 0),
                [!Border.BackgroundProperty] = new Binding("HeaderBackground"),
                Child = content
            };
        }

        private static Panel? BuildPeriodItemsPanel()
        {
            return new StackPanel
            {
                Orientation = Orientation.Horizontal
            };
        }

        // Sub-header with the "Budget" and "Actual" columns of a period.
        private static Control BuildBudgetActualHeader()
        {
            // Fixed pixel columns keep Budget and Actual at 75 each and do not stretch with the
            // content.
            var grid = new Grid
            {
                MinWidth = 150,
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(75, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(75, GridUnitType.Pixel))
                }
            };

            var budget = new TextBlock
            {
                Text = "Budget",
                FontSize = 10,
                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("MutedText"),
                TextAlignment = TextAlignment.Center,
                FontFamily = new FontFamily("Segoe UI"),
                Padding = new Thickness(0, 2, 0, 2)
            };
            // Without SetColumn, both labels would default to column 0 and overlap.
            Grid.SetColumn(budget, 0);
            grid.Children.Add(budget);

            var actual = new TextBlock
            {
                Text = "Actual",
                FontSize = 10,
                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("MutedText"),
                TextAlignment = TextAlignment.Center,
                FontFamily = new FontFamily("Segoe UI"),
                Padding = new Thickness(0, 2, 0, 2)
            };
            Grid.SetColumn(actual, 1);
            grid.Children.Add(actual);

            // The border brush comes from the BorderDefault resource, while the period header uses
            // a fixed colour.
            return new Border
            {
                [!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderDefault"),
                BorderThickness = new Thickness(1, 0, 0, 0),
                Child = grid
            };
        }
    }
}
