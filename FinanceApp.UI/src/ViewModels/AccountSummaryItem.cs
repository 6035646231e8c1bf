namespace FinanceApp.UI.ViewModels;

// Account summary row with pre-formatted display fields for the view.
public class AccountSummaryItem
{
	public string Name { get; set; } = "";
	public string Institution { get; set; } = "";
	public decimal Balance { get; set; }
	/// <summary>
	/// Set separately from Balance; nothing here keeps the two in step.
	/// </summary>
	public string BalanceDisplay { get; set; } = "";
	/// <summary>
	/// Alone decides BalanceColor; the sign of Balance plays no part.
	/// </summary>
	public bool IsDebt { get; set; }
	public string TypeLabel { get; set; } = "";
	public string OwnerLabel { get; set; } = "";

	// Green for assets, red for debts — resolved here so the view only binds
	public string BalanceColor => IsDebt ? "#C0392B" : "#1A7A3C";
}
