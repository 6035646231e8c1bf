using Avalonia.Controls;

namespace FinanceApp.UI.Views;

public partial class TransactionDialog
{
    // Accounts and Categories hold Account and Category items, each shown by its Name.
    private static Control BuildAccountItem() => BuildNameItem();

    private static Control BuildCategoryItem() => BuildNameItem();

    private static Control BuildSplitAccountItem() => BuildNameItem();
}
