using Avalonia.Controls;
using Avalonia.Data;

namespace FinanceApp.UI.Views;

public partial class AccountsView
{
    /// <summary>
    /// The whole page is built in code by BuildLayout; there is no XAML to load.
    /// </summary>
    public AccountsView() => BuildLayout(this);

    // Personal and business rows are the same account row.
    private static Control BuildPersonalAccountRow() => (Control)AccountRowTemplate.Build(null!);

    private static Control BuildBusinessAccountRow() => (Control)AccountRowTemplate.Build(null!);

    /// <summary>A merge target is an Account, shown by its name.</summary>
    private static Control BuildMergeTargetItem() => new TextBlock { [!TextBlock.TextProperty] = new Binding("Name") };
}
