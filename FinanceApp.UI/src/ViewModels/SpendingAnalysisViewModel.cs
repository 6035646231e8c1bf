/*
 * Row models for a spending-analysis view: category bars, monthly cash-flow rows, debt rows with
 * risk styling, and typed insight cards. Their values arrive as preformatted strings, with bar
 * widths as doubles, from whoever builds them. The only computed properties turn a flag into
 * bindable text such as a font weight, or classify an insight by its Type string.
 */
namespace FinanceApp.UI.ViewModels;

public class SpendingBar
{
    public string Category  { get; set; } = "";
    public string Amount    { get; set; } = "";
    public string Pct       { get; set; } = "";
    public double BarWidth  { get; set; }
    public string BarColor  { get; set; } = "#1E6EC8";
}

public class CashFlowRow
{
    public string Month       { get; set; } = "";
    public string Income      { get; set; } = "";
    public string Spent       { get; set; } = "";
    public string Net         { get; set; } = "";
    public string NetColor    { get; set; } = "#1A7A3C";
    public double IncomeBarW  { get; set; }
    public double SpentBarW   { get; set; }
    public bool   IsCurrent   { get; set; }
    /// <summary>
    /// This returns the font-weight name Bold only for the current month's row.
    /// </summary>
    public string MonthWeight => IsCurrent ? "Bold" : "Normal";
    public string RowBg       => "Transparent";
}

public class DebtHealthRow
{
    public string Name       { get; set; } = "";
    public string Balance    { get; set; } = "";
    public string Apr        { get; set; } = "";
    public string AprColor   { get; set; } = "#718096";
    public string MinPayment { get; set; } = "";
    public string Payoff     { get; set; } = "";
    public string RiskColor  { get; set; } = "Transparent";
    public string RiskBorder { get; set; } = "Transparent";
    /// <summary>
    /// The three risk flags are independent setters, so any number of them, including none, can be
    /// true at once.
    /// </summary>
    public bool IsHighRisk { get; set; }
    public bool IsMedRisk  { get; set; }
    public bool IsLowRisk  { get; set; }
}

public class AiInsight
{
    public string Title     { get; set; } = "";
    public string Body      { get; set; } = "";
    public string Type      { get; set; } = "tip";
    public string IconText  { get; set; } = "💡";
    public string IconColor  { get; set; } = "#B45309";
    public string TitleColor { get; set; } = "#B45309";
    public string Background  { get; set; } = "Transparent";
    public string BorderColor { get; set; } = "Transparent";
    public bool IsWarning  => Type == "warning";
    public bool IsPositive => Type == "positive";
    public bool IsAction   => Type == "action";
    /// <summary>
    /// Any Type other than the three exact strings counts as a tip, including empty or differently
    /// cased values such as "Warning". This means exactly one of the four Is flags is true.
    /// </summary>
    public bool IsTip      => Type != "warning" && Type != "positive" && Type != "action";
}
