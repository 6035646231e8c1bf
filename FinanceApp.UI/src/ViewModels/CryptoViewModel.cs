/*
 * Plain data holders for a crypto screen: holdings, scenarios that sell crypto to pay down a debt,
 * price projections and net-worth chart points. Where a number matters, each type pairs a
 * display-ready string with a decimal raw field, so sorting or arithmetic can use the raw value
 * while the view shows the string. No code here keeps the two in step, so whoever fills these
 * objects must set both.
 */
namespace FinanceApp.UI.ViewModels;

public class CryptoHolding
{
    public string  Name            { get; set; } = "";
    public string  Symbol          { get; set; } = "";
    public string  Quantity        { get; set; } = "";
    public decimal QtyRaw          { get; set; }
    public string  CurrentValue    { get; set; } = "";
    public decimal ValueRaw        { get; set; }
    public string  PurchasePrice   { get; set; } = "";
    public decimal PurchaseRaw     { get; set; }
    public string  GainLoss        { get; set; } = "";
    public decimal GainRaw         { get; set; }
    public string  GainLossPct     { get; set; } = "";
    /// <summary>
    /// This defaults to a green hex colour and is not derived from GainRaw, so a loss must
    /// overwrite it.
    /// </summary>
    public string  GainLossColor   { get; set; } = "#1A7A3C";
    public string  LivePrice       { get; set; } = "";
    public decimal LivePriceRaw    { get; set; }
    /// <summary>
    /// This prefixes "@ " to LivePrice, so an unset LivePrice still shows "@ ".
    /// </summary>
    public string  LivePriceLabel  => "@ " + LivePrice;
}

public class CryptoDebtScenario
{
    public string CryptoName      { get; set; } = "";
    public string CryptoValue     { get; set; } = "";
    public string DebtName        { get; set; } = "";
    public string DebtBalance     { get; set; } = "";
    public string Apr             { get; set; } = "";
    /// <summary>
    /// FullyClears and Recommended are separate flags set by the builder and are not derived from
    /// the string fields.
    /// </summary>
    public bool   FullyClears     { get; set; }
    public string TaxNote         { get; set; } = "";
    public string AfterTax        { get; set; } = "";
    public string InterestSaved   { get; set; } = "";
    public string Verdict         { get; set; } = "";
    public string VerdictColor    { get; set; } = "#1A7A3C";
    public bool   Recommended     { get; set; }
    public string SellAmount      { get; set; } = "";
}

public class CryptoProjection
{
    public string Symbol         { get; set; } = "";
    public string Action         { get; set; } = "";
    public string ActionColor    { get; set; } = "#1E6EC8";
    public string ActionBg       { get; set; } = "#EBF3FF";
    public string Outlook        { get; set; } = "";
    public string OutlookColor   { get; set; } = "#B45309";
    public string TargetRange    { get; set; } = "";
    public string Timeframe      { get; set; } = "";
    public string Reasoning      { get; set; } = "";
    public string CurrentPrice   { get; set; } = "";
}

public class NetWorthPoint
{
    public string  Month      { get; set; } = "";
    public string  Value      { get; set; } = "";
    public decimal ValueRaw   { get; set; }
    /// <summary>
    /// The pixel height is supplied by the caller and is not computed from ValueRaw here.
    /// </summary>
    public double  BarHeight  { get; set; }
    public string  Color      { get; set; } = "#1A7A3C";
    public bool    IsPositive { get; set; }
}
