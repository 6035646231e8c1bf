using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace FinanceApp.UI.Views
{
    public partial class DashboardView : UserControl
    {
        private static class CategoryRowTemplate
        {
            public static object Build(IServiceProvider serviceProvider)
            {
                var row = new Border
                {
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Padding = new Thickness(10, 8, 10, 8)
                };
                row.Bind(Border.BackgroundProperty, row.GetResourceObservable("CardBackground"));
                row.Bind(Border.BorderBrushProperty, row.GetResourceObservable("BorderLight"));

                var layout = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("4,*,Auto")
                };
                row.Child = layout;

                var marker = new Border
                {
                    Width = 3,
                    CornerRadius = new CornerRadius(2),
                    Margin = new Thickness(0, 2, 0, 2)
                };
                Grid.SetColumn(marker, 0);
                marker.Bind(Border.BackgroundProperty, new Binding("Color"));
                layout.Children.Add(marker);

                var details = new StackPanel
                {
                    Margin = new Thickness(8, 0, 0, 0),
                    Spacing = 3
                };
                Grid.SetColumn(details, 1);
                layout.Children.Add(details);

                var header = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto")
                };
                details.Children.Add(header);

                var name = new TextBlock
                {
                    FontSize = 11,
                    FontWeight = FontWeight.SemiBold,
                    FontFamily = new FontFamily("Segoe UI"),
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                Grid.SetColumn(name, 0);
                name.Bind(TextBlock.TextProperty, new Binding("Name"));
                name.Bind(TextBlock.ForegroundProperty, name.GetResourceObservable("PrimaryText"));
                header.Children.Add(name);

                var amount = new TextBlock
                {
                    FontSize = 11,
                    FontWeight = FontWeight.Bold,
                    Foreground = new ImmutableSolidColorBrush(0xFFC0392B),
                    FontFamily = new FontFamily("Segoe UI")
                };
                Grid.SetColumn(amount, 1);
                amount.Bind(TextBlock.TextProperty, new Binding("AmountDisplay"));
                header.Children.Add(amount);

                var progress = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto")
                };
                details.Children.Add(progress);

                var bar = new ProgressBar
                {
                    Minimum = 0,
                    Maximum = 100,
                    Height = 3,
                    CornerRadius = new CornerRadius(2),
                    Background = new ImmutableSolidColorBrush(0xFFEDF2F7),
                    BorderThickness = new Thickness(0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(bar, 0);
                bar.Bind(RangeBase.ValueProperty, new Binding("Percentage"));
                bar.Bind(TemplatedControl.ForegroundProperty, new Binding("Color"));
                progress.Children.Add(bar);

                var percent = new TextBlock
                {
                    FontSize = 10,
                    FontFamily = new FontFamily("Segoe UI"),
                    Margin = new Thickness(8, 0, 0, 0)
                };
                Grid.SetColumn(percent, 1);
                percent.Bind(TextBlock.TextProperty, new Binding("Percentage") { StringFormat = "{0:N0}%" });
                percent.Bind(TextBlock.ForegroundProperty, percent.GetResourceObservable("LabelText"));
                progress.Children.Add(percent);

                return row;
            }
        }
    }
}
