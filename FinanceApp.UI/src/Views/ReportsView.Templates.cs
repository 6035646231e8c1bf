using Avalonia.Controls.Templates;
using FinanceApp.UI.ViewModels;

namespace FinanceApp.UI.Views;

/// <summary>
/// The code-built row templates of ReportsView.MerchantRow, .CategoryRow and .YearRow, for ReportsView.axaml's lists.
/// </summary>
public partial class ReportsView
{
    public static IDataTemplate CategoryRowTemplate { get; } = new FuncDataTemplate<CategoryReportRow>((_, _) => BuildCategoryRow());
    public static IDataTemplate MerchantRowTemplate { get; } = new FuncDataTemplate<MerchantRow>((_, _) => BuildMerchantRow());
    public static IDataTemplate YearRowTemplate     { get; } = new FuncDataTemplate<YoyRow>((_, _) => BuildYearRow());
}
