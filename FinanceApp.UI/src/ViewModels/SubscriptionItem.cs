/*
 * One recurring charge, holding its display strings alongside AmountRaw for calculation, plus a
 * status colour and text chosen by whoever builds it.
 */
namespace FinanceApp.UI.ViewModels;

public class SubscriptionItem
{
    public string   Name         { get; set; } = "";
    public string   Amount       { get; set; } = "";
    public decimal  AmountRaw    { get; set; }
    /// <summary>
    /// This defaults to Monthly until the builder sets another frequency.
    /// </summary>
    public string   Frequency    { get; set; } = "Monthly";
    public string   LastCharged  { get; set; } = "";
    public string   AnnualCost   { get; set; } = "";
    public string   Category     { get; set; } = "";
    public int      TimesThisYear { get; set; }
    public string   StatusColor  { get; set; } = "#718096";
    public string   StatusText   { get; set; } = "";
}
