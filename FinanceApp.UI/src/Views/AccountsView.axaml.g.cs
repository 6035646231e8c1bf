#pragma warning disable 1591
namespace FinanceApp.UI.Views {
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
    
    
    /// <summary>
    /// AccountsView
    /// </summary>
    public partial class AccountsView : global::Avalonia.Controls.UserControl
    {
        private partial class XamlClosure_94
        {
            public static object Build(global::System.IServiceProvider param)
            {
                var row = new Border
                {
                    BorderThickness = new Thickness(0, 0, 0, 1)
                };
                row.Bind(Border.BackgroundProperty, new DynamicResourceExtension("CardBackground"));
                row.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderLight"));

                var hoverStyle = new Style(x => x.OfType<Border>().Class(":pointerover"));
                hoverStyle.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("TableHoverBg")));
                row.Styles.Add(hoverStyle);

                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,110,130,130,360"),
                    Margin = new Thickness(14, 10, 14, 10)
                };
                row.Child = grid;

                // Column 0: name, last four digits and institution
                var namePanel = new StackPanel
                {
                    Spacing = 2,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(namePanel, 0);
                grid.Children.Add(namePanel);

                var nameLine = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8
                };
                namePanel.Children.Add(nameLine);

                var nameText = new TextBlock
                {
                    FontSize = 13,
                    FontWeight = FontWeight.SemiBold,
                    FontFamily = new FontFamily("Segoe UI")
                };
                nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
                nameText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryText"));
                nameLine.Children.Add(nameText);

                var lastFourBadge = new Border
                {
                    Padding = new Thickness(5, 1, 5, 1),
                    CornerRadius = new CornerRadius(3, 3, 3, 3)
                };
                lastFourBadge.Bind(Border.BackgroundProperty, new DynamicResourceExtension("InfoBg"));
                lastFourBadge.Bind(Visual.IsVisibleProperty, new Binding("LastFour")
                {
                    Converter = StringConverters.IsNotNullOrEmpty
                });
                nameLine.Children.Add(lastFourBadge);

                var lastFourText = new TextBlock
                {
                    FontSize = 10,
                    Foreground = new ImmutableSolidColorBrush(4280184520u),
                    FontFamily = new FontFamily("Segoe UI")
                };
                lastFourText.Bind(TextBlock.TextProperty, new Binding("LastFour"));
                lastFourBadge.Child = lastFourText;

                var institutionText = new TextBlock
                {
                    FontSize = 11,
                    FontFamily = new FontFamily("Segoe UI")
                };
                institutionText.Bind(TextBlock.TextProperty, new Binding("Institution"));
                institutionText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("LabelText"));
                namePanel.Children.Add(institutionText);

                // Column 1: account type
                var typeText = new TextBlock
                {
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontFamily = new FontFamily("Segoe UI")
                };
                Grid.SetColumn(typeText, 1);
                typeText.Bind(TextBlock.TextProperty, new Binding("TypeLabel"));
                typeText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SecondaryText"));
                grid.Children.Add(typeText);

                // Column 2: balance
                var balanceText = new TextBlock
                {
                    FontSize = 13,
                    FontWeight = FontWeight.Bold,
                    TextAlignment = TextAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontFamily = new FontFamily("Segoe UI")
                };
                Grid.SetColumn(balanceText, 2);
                balanceText.Bind(TextBlock.TextProperty, new Binding("BalanceDisplay"));
                balanceText.Bind(TextBlock.ForegroundProperty, new Binding("BalanceColor"));
                grid.Children.Add(balanceText);

                // Column 3: interest
                var interestText = new TextBlock
                {
                    FontSize = 12,
                    TextAlignment = TextAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontFamily = new FontFamily("Segoe UI")
                };
                Grid.SetColumn(interestText, 3);
                interestText.Bind(TextBlock.TextProperty, new Binding("InterestDisplay"));
                interestText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SecondaryText"));
                grid.Children.Add(interestText);

                // Column 4: row actions
                var actions = new Grid
                {
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                    ColumnDefinitions = new ColumnDefinitions("Auto,5,Auto,5,Auto,5,60,5,Auto")
                };
                Grid.SetColumn(actions, 4);
                grid.Children.Add(actions);

                var editButton = new Button
                {
                    Content = "Edit",
                    Background = new ImmutableSolidColorBrush(4293653503u),
                    Foreground = new ImmutableSolidColorBrush(4280184520u),
                    BorderBrush = new ImmutableSolidColorBrush(4290631672u),
                    BorderThickness = new Thickness(1, 1, 1, 1),
                    Padding = new Thickness(10, 4, 10, 4),
                    FontSize = 11,
                    FontWeight = FontWeight.SemiBold,
                    FontFamily = new FontFamily("Segoe UI"),
                    CornerRadius = new CornerRadius(3, 3, 3, 3)
                };
                Grid.SetColumn(editButton, 0);
                editButton.Bind(Button.CommandProperty, new Binding("DataContext.EditAccountCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
                });
                editButton.Bind(Button.CommandParameterProperty, new Binding());
                actions.Children.Add(editButton);

                var clearButton = new Button
                {
                    Content = "Clear txns",
                    Background = new ImmutableSolidColorBrush(4294898631u),
                    Foreground = new ImmutableSolidColorBrush(4290007817u),
                    BorderBrush = new ImmutableSolidColorBrush(4294301578u),
                    BorderThickness = new Thickness(1, 1, 1, 1),
                    Padding = new Thickness(10, 4, 10, 4),
                    FontSize = 11,
                    FontFamily = new FontFamily("Segoe UI"),
                    CornerRadius = new CornerRadius(3, 3, 3, 3)
                };
                Grid.SetColumn(clearButton, 2);
                clearButton.Bind(Button.CommandProperty, new Binding("DataContext.ClearTransactionsCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
                });
                clearButton.Bind(Button.CommandParameterProperty, new Binding());
                ToolTip.SetTip(clearButton, "Delete all transactions for this account");
                actions.Children.Add(clearButton);

                var mergeButton = new Button
                {
                    Content = "Merge",
                    BorderThickness = new Thickness(1, 1, 1, 1),
                    Padding = new Thickness(10, 4, 10, 4),
                    FontSize = 11,
                    FontWeight = FontWeight.SemiBold,
                    FontFamily = new FontFamily("Segoe UI"),
                    CornerRadius = new CornerRadius(3, 3, 3, 3)
                };
                Grid.SetColumn(mergeButton, 4);
                mergeButton.Bind(Button.CommandProperty, new Binding("DataContext.StartMergeCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
                });
                mergeButton.Bind(Button.CommandParameterProperty, new Binding());
                mergeButton.Bind(Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, new DynamicResourceExtension("InfoBg"));
                mergeButton.Bind(Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, new DynamicResourceExtension("InfoText"));
                mergeButton.Bind(Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("BorderDefault"));
                ToolTip.SetTip(mergeButton, "Merge this account into another to consolidate duplicates");
                actions.Children.Add(mergeButton);

                var unlinkButton = new Button
                {
                    Content = "Unlink",
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    BorderThickness = new Thickness(1, 1, 1, 1),
                    Padding = new Thickness(6, 4, 6, 4),
                    FontSize = 11,
                    FontWeight = FontWeight.SemiBold,
                    FontFamily = new FontFamily("Segoe UI"),
                    CornerRadius = new CornerRadius(3, 3, 3, 3)
                };
                Grid.SetColumn(unlinkButton, 6);
                unlinkButton.Bind(Button.CommandProperty, new Binding("DataContext.UnlinkFromSyncCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
                });
                unlinkButton.Bind(Button.CommandParameterProperty, new Binding());
                unlinkButton.Bind(Visual.IsVisibleProperty, new Binding("IsSynced"));
                unlinkButton.Bind(Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, new DynamicResourceExtension("WarningBg"));
                unlinkButton.Bind(Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, new DynamicResourceExtension("WarningText"));
                unlinkButton.Bind(Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("BorderDefault"));
                ToolTip.SetTip(unlinkButton, "Stop auto-syncing this account from SimpleFIN — keeps all existing data but makes it manual-only");
                actions.Children.Add(unlinkButton);

                var deleteButton = new Button
                {
                    Content = "✕",
                    Background = new ImmutableSolidColorBrush(4294831338u),
                    Foreground = new ImmutableSolidColorBrush(4290787627u),
                    BorderBrush = new ImmutableSolidColorBrush(4294297282u),
                    BorderThickness = new Thickness(1, 1, 1, 1),
                    Padding = new Thickness(8, 4, 8, 4),
                    FontSize = 11,
                    CornerRadius = new CornerRadius(3, 3, 3, 3)
                };
                Grid.SetColumn(deleteButton, 8);
                deleteButton.Bind(Button.CommandProperty, new Binding("DataContext.DeleteAccountCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
                });
                deleteButton.Bind(Button.CommandParameterProperty, new Binding());
                ToolTip.SetTip(deleteButton, "Remove account");
                actions.Children.Add(deleteButton);

                return row;
            }
        }
    }
}
