namespace FinanceApp.UI.ViewModels;

/// <summary>
/// The rows of the AI planner. The view model fills Text (and Number); the code-built page
/// (AIPlannerView.Layout) shows each row as a Title over a Detail line, so Title carries the text.
/// </summary>
public class CategoryBar
{
    public string Name   { get; set; } = "";
    public string Amount { get; set; } = "";
    public double BarPct { get; set; }
}

public class ActionItem
{
    public int    Number     { get; set; }
    public string Text       { get; set; } = "";
    public string Title      => $"{Number}. {Text}";
    public string Detail     => "";
    public string BgColor    => "#F0FDF4";
    public string TitleColor => "#1A7A3C";
}

public class WinItem
{
    public string Text   { get; set; } = "";
    public string Title  => Text;
    public string Detail => "";
}

public class ProblemItem
{
    public string Text       { get; set; } = "";
    public string Title      => Text;
    public string Detail     => "";
    public string BgColor    => "#FEF2F2";
    public string TitleColor => "#C0392B";
}
