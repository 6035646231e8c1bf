using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace FinanceApp.UI.Views;

public partial class BudgetsView
{
    // The row builders of the other pieces, as public templates the markup can reach with x:Static.
    public static readonly FuncDataTemplate<object> LineRowTemplate =
        new((_, _) => (Control)LineRowBuilder.Build(null!));

    public static readonly IDataTemplate ChartBarTemplate = BudgetRowTemplate;

    public static readonly FuncDataTemplate<object> MonthCellTemplate =
        new((_, _) => BuildBudgetedSpentCell());
}
