/*
 * Loads the budgets view's XAML and handles editing a budget category: a dialog is prefilled from
 * the clicked row and, if it returns values, they go to the view model's update method.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using FinanceApp.UI.ViewModels;

namespace FinanceApp.UI.Views
{
    public partial class BudgetsView : UserControl
    {
        /// <summary>
        /// Shared static template; each use builds a new TextBlock bound to the item's Name.
        /// </summary>
        private static IDataTemplate NameTemplate { get; } =
            new FuncDataTemplate<object>((_, _) =>
            {
                var text = new TextBlock
                {
                    FontFamily = new FontFamily("Segoe UI")
                };

                text.Bind(TextBlock.TextProperty, new Binding("Name"));

                return text;
            });

        public BudgetsView()
        {
            InitializeComponent();
        }

        private async void EditCategory_Click(object? sender, RoutedEventArgs e)
        {
            // The row comes from the button's DataContext; other senders are ignored.
            if (sender is Button { DataContext: BudgetRow row })
            {
                var dialog = new BudgetCategoryDialog();

                dialog.SetValues(
                    row.CategoryName,
                    row.Budget,
                    row.ChatGPTBudget
                );

                // The dialog needs an owner Window, so without one the edit is abandoned.
                var window = TopLevel.GetTopLevel(this) as Window;

                if (window is null)
                    return;

                var result = await dialog.ShowDialog<BudgetCategoryDialogResult?>(window);

                // Null means the dialog closed without values, so nothing changes.
                if (result is null)
                    return;

                if (DataContext is BudgetsViewModel vm)
                {
                    await vm.UpdateCategoryAsync(
                        row,
                        result.CategoryName,
                        result.Budget,
                        result.ChatGPTBudget
                    );
                }
            }
        }

        public void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
