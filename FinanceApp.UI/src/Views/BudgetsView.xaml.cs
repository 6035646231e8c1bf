/*
 * Builds, in code, the visual tree for one budget category row. The row is a Border with a bottom
 * rule whose background changes for sub-categories and on hover. Inside it, a two-column grid
 * holds a colored dot and name on the left and a horizontal list of month cells on the right.
 * Every value comes from bindings against the row's data context, so each Build call returns a
 * fresh tree ready to be bound. The services argument is passed down unchanged to the nested panel
 * and cell templates.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using FinanceApp.UI.ViewModels;

namespace FinanceApp.UI.Views;

public partial class BudgetsView : Avalonia.Controls.UserControl
{
    private List<BudgetCategoryGroup>? _groups;
    public BudgetsView() { InitializeComponent(); }

    private partial class CategoryRowTemplate
    {
        /// <summary>
        /// Returns object rather than Control, so callers cast the result, as the month item
        /// template does for its cells.
        /// </summary>
        public static object Build(IServiceProvider? services)
        {
            var row = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            row.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderDefault"));
            // Toggles the "sub" class from IsSubCategory, which the second style below uses to
            // pick its background.
            row.BindClass("sub", new Binding("IsSubCategory"), null);

            row.Styles.Add(new Style(x => x.OfType<Border>())
            {
                Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("CardBackground")) }
            });
            row.Styles.Add(new Style(x => x.OfType<Border>().Class("sub"))
            {
                Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("TableAltBg")) }
            });
            // Among these equally specific styles, the later matching one wins, so a hovered
            // sub-category row gets TableHoverBg, not TableAltBg.
            row.Styles.Add(new Style(x => x.OfType<Border>().Class(":pointerover"))
            {
                Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("TableHoverBg")) }
            });

            var grid = new Grid
            {
                MinHeight = 44,
                ColumnDefinitions = new ColumnDefinitions("220,*")
            };
            row.Child = grid;

            var nameStack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(nameStack, 0);
            nameStack.Bind(Layoutable.MarginProperty, new Binding("NameMargin"));
            grid.Children.Add(nameStack);

            var dot = new Ellipse
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            dot.Bind(Shape.FillProperty, new Binding("CategoryColor"));
            dot.Bind(Layoutable.WidthProperty, new Binding("DotSize"));
            dot.Bind(Layoutable.HeightProperty, new Binding("DotSize"));
            nameStack.Children.Add(dot);

            var name = new TextBlock
            {
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = new FontFamily("Segoe UI"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 155
            };
            name.Bind(TextBlock.TextProperty, new Binding("CategoryName"));
            name.Bind(TextBlock.FontWeightProperty, new Binding("NameFontWeight"));
            name.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryText"));
            nameStack.Children.Add(name);

            var months = new ItemsControl();
            Grid.SetColumn(months, 1);
            months.Bind(ItemsControl.ItemsSourceProperty, new Binding("MonthValues"));
            // The factory runs per ItemsControl, so each row gets its own panel instance.
            months.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)MonthsPanelTemplate.Build(services));
            // Both template arguments are ignored, so each cell receives its MonthValue only
            // through its data context.
            months.ItemTemplate = new FuncDataTemplate<MonthValue>((_, _) => (Control)MonthValueCellTemplate.Build(services));
            grid.Children.Add(months);

            return row;
        }

        private class MonthsPanelTemplate
        {
            public static object Build(IServiceProvider? services)
            {
                // A horizontal StackPanel lines the month cells up left to right in item order.
                return new StackPanel
                {
                    Orientation = Orientation.Horizontal
                };
            }
        }
    }
}
