using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace FinanceApp.UI.Views;

/// <summary>
/// The row templates DashboardView.axaml uses, each built by one of the row pieces beside this
/// file: category rows (DashboardWidget), account rows (the account row closure) and transaction
/// rows (BuildTransactionRow).
/// </summary>
public partial class DashboardView
{
    public static readonly IDataTemplate CategoryRow =
        new FuncDataTemplate<object>((_, _) => (Control)CategoryRowTemplate.Build(null!));

    public static readonly IDataTemplate AccountRow =
        new FuncDataTemplate<object>((_, _) => (Control)AccountRowTemplate.Build(null!));

    public static readonly IDataTemplate TransactionRow =
        new FuncDataTemplate<object>((_, _) => BuildTransactionRow());
}
