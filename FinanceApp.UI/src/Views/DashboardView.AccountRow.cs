/*
 * Builds, in code, the visual tree for one account row on the dashboard and returns its outer
 * border. Theme colours come from dynamic resources, so they follow resource changes at runtime,
 * while the text and accent colour are bound to the row's data context properties Name, TypeLabel,
 * BalanceDisplay and BalanceColor. A three-column grid places a narrow accent bar, a stacked name
 * and type label, and a right-hand balance.
 */
#pragma warning disable 1591
namespace FinanceApp.UI.Views
{
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Data;
    using Avalonia.Layout;
    using Avalonia.Markup.Xaml.MarkupExtensions;
    using Avalonia.Media;

    public partial class DashboardView : UserControl
    {
        private class AccountRowTemplate
        {
            /// <summary>
            /// Base URI against which the "Segoe UI" font family name is resolved for every text
            /// block below.
            /// </summary>
            private static readonly Uri BaseUri = new Uri("avares://FinanceApp.UI/Views/DashboardView.axaml");

            public static object Build(IServiceProvider sp)
            {
                var root = new Border();
                root.Bind(Border.BackgroundProperty, new DynamicResourceExtension("CardBackground"));
                root.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderLight"));
                // Only a bottom edge is drawn, so stacked rows show a single divider between them.
                root.BorderThickness = new Thickness(0, 0, 0, 1);
                root.Padding = new Thickness(10, 8, 10, 8);

                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("4,*,Auto")
                };
                root.Child = grid;

                var colorBar = new Border
                {
                    Width = 3,
                    CornerRadius = new CornerRadius(2)
                };
                Grid.SetColumn(colorBar, 0);
                // Uses the same BalanceColor binding as the balance text, so the bar and the
                // amount always share one colour.
                colorBar.Bind(Border.BackgroundProperty, new Binding("BalanceColor"));
                colorBar.Margin = new Thickness(0, 2, 0, 2);
                grid.Children.Add(colorBar);

                var namePanel = new StackPanel
                {
                    Margin = new Thickness(8, 0, 0, 0),
                    Spacing = 1
                };
                Grid.SetColumn(namePanel, 1);
                grid.Children.Add(namePanel);

                var nameText = new TextBlock();
                nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
                nameText.FontSize = 11;
                nameText.FontWeight = FontWeight.SemiBold;
                nameText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryText"));
                nameText.FontFamily = new FontFamily(BaseUri, "Segoe UI");
                // The star column caps the name's width, so a long name ends in an ellipsis
                // instead of pushing the balance aside.
                nameText.TextTrimming = TextTrimming.CharacterEllipsis;
                namePanel.Children.Add(nameText);

                var typeText = new TextBlock();
                typeText.Bind(TextBlock.TextProperty, new Binding("TypeLabel"));
                typeText.FontSize = 10;
                typeText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("LabelText"));
                typeText.FontFamily = new FontFamily(BaseUri, "Segoe UI");
                namePanel.Children.Add(typeText);

                var balanceText = new TextBlock();
                Grid.SetColumn(balanceText, 2);
                balanceText.Bind(TextBlock.TextProperty, new Binding("BalanceDisplay"));
                balanceText.FontSize = 11;
                balanceText.FontWeight = FontWeight.Bold;
                balanceText.Bind(TextBlock.ForegroundProperty, new Binding("BalanceColor"));
                balanceText.VerticalAlignment = VerticalAlignment.Center;
                balanceText.FontFamily = new FontFamily(BaseUri, "Segoe UI");
                grid.Children.Add(balanceText);

                // No DataContext is set here; the bindings resolve once the host assigns the row's
                // item.
                return root;
            }
        }
    }
}
#pragma warning restore 1591
