/*
 * Flat row models that carry report values already formatted as strings, along with hex color and
 * background strings, so a view can bind to them directly. Only the computed properties hold
 * logic: they turn a stored Type, Rank or IsCurrent into flags, colors or a font weight, so
 * setting that one field changes what they return.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinanceApp.Services;

namespace FinanceApp.UI.ViewModels;

// ── Row models ────────────────────────────────────────────────

public class ActionAlert
{
    public string Icon { get; set; } = "";
    public string Type { get; set; } = "";       // critical/warning/tip/positive/ok
    public string Title { get; set; } = "";
    public string Detail { get; set; } = "";
    public string Action { get; set; } = "";
    public string Background { get; set; } = "#F5F8FF";
    public string Border { get; set; } = "#D9E2EE";
    public string TitleColor { get; set; } = "#1A202C";
    /// <summary>
    /// Each flag compares Type exactly and case-sensitively, so a value outside the five listed, or
    /// differently cased, leaves all five false.
    /// </summary>
    public bool IsCritical => Type == "critical";
    public bool IsWarning => Type == "warning";
    public bool IsTip => Type == "tip";
    public bool IsPositive => Type == "positive";
    public bool IsOk => Type == "ok";
}

public class MonthlyReportRow
{
    public string Month { get; set; } = "";
    public string Income { get; set; } = "";
    public string Expense { get; set; } = "";
    public string Net { get; set; } = "";
    public string NetColor { get; set; } = "#1A7A3C";
    public string SavRate { get; set; } = "";
    public string SavRateColor { get; set; } = "#B45309";
    /// <summary>
    /// Bar widths are plain doubles with no range check here; whoever fills the row decides their
    /// scale.
    /// </summary>
    public double IncomeBarW { get; set; }
    public double ExpenseBarW { get; set; }
}

public class CategoryReportRow
{
    public string Name { get; set; } = "";
    public int Rank { get; set; }
    public string Total { get; set; } = "";
    public string Pct { get; set; } = "";
    public string MonthlyAvg { get; set; } = "";
    public int Count { get; set; }
    public double BarWidth { get; set; }
    public string BarColor { get; set; } = "#1E6EC8";
    public bool IsHotlight { get; set; }
    public bool IsWarnlight { get; set; }
    public string RowBg { get; set; } = "Transparent";
    public bool IsRank1 => Rank == 1;
    public bool IsRank2 => Rank == 2;
    /// <summary>
    /// Rank 1 and rank 2 get their own colors; any other rank, including 0 on a row whose Rank was
    /// never set, falls to the blue pair.
    /// </summary>
    public string RankColor => Rank == 1 ? "#C0392B" : Rank == 2 ? "#B45309" : "#1E6EC8";
    public string RankBg => Rank == 1 ? "#FDECEA" : Rank == 2 ? "#FEF3C7" : "#EBF3FF";
}

public class MerchantRow
{
    public string Name { get; set; } = "";
    public string Total { get; set; } = "";
    public string Count { get; set; } = "";
    public string Avg { get; set; } = "";
    public double BarWidth { get; set; }
}

public class YoyRow
{
    public string Year { get; set; } = "";
    public string Income { get; set; } = "";
    public string Expense { get; set; } = "";
    public string Net { get; set; } = "";
    public string NetColor { get; set; } = "#1A7A3C";
    public string SavRate { get; set; } = "";
    public string SavRateColor { get; set; } = "#B45309";
    public bool IsCurrent { get; set; }
    public string RowBg => "Transparent";
    /// <summary>
    /// Only the current year is bold; RowBg stays Transparent for every row.
    /// </summary>
    public string YearWeight => IsCurrent ? "Bold" : "Normal";
}
