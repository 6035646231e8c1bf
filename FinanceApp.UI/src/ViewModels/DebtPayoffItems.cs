/*
 * Holds plain data for a debt payoff screen: each class carries values computed elsewhere and
 * exposes read-only properties that turn them into formatted text, hex colors and flags for
 * binding. DebtRowItem and DebtScenarioItem each describe one debt and use the same APR color
 * bands. Only DebtScenarioItem raises change notifications, and only for its four fields marked as
 * observable. The remaining classes carry preformatted payoff steps and the path strings, labels,
 * positions and milestones of a chart.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace FinanceApp.UI.ViewModels
{
    public class DebtRowItem
    {
        public int     Id          { get; set; }
        public string  Name        { get; set; } = string.Empty;
        public decimal Balance     { get; set; }
        public decimal Apr         { get; set; }
        public decimal MinPayment  { get; set; }
        public decimal ExtraAlloc  { get; set; }
        public bool    HasApr      { get; set; }
        public bool    IsAmortized { get; set; }
        public bool    IsMortgage  { get; set; }
        public int     Rank        { get; set; }

        public string BalanceDisplay => $"${Balance:N2}";
        /// <summary>
        /// When HasApr is false, the Apr value is ignored and "Not set" is shown, even if Apr holds
        /// a nonzero number.
        /// </summary>
        public string AprDisplay     => HasApr ? $"{Apr:N2}%" : "Not set";
        public string MinDisplay     => $"${MinPayment:N2}/mo";
        /// <summary>
        /// IsAmortized is checked first, so an amortized debt gets that label whatever HasApr says;
        /// only a debt with neither flag gets the 2% estimate label.
        /// </summary>
        public string PaymentTypeLabel => IsAmortized ? "Fixed amortized" : (HasApr ? "Minimum payment" : "Estimated (2%)");

        /// <summary>
        /// A missing APR returns gray before any band is tried; otherwise bands are tested from the
        /// top, so an Apr of 15 skips the 20 band and takes orange, while 9.99 falls through to
        /// green.
        /// </summary>
        public string AprColor => !HasApr ? "#A19F9D" : Apr switch
        {
            >= 20    => "#C00000",
            >= 10    => "#ED7D31",
            _        => "#1A7A3C"
        };
    }

    public partial class DebtScenarioItem : ObservableObject
    {
        public int     DebtId     { get; set; }
        public string  Name       { get; set; } = string.Empty;
        public decimal Balance    { get; set; }
        public decimal Apr        { get; set; }
        public decimal MinPayment { get; set; }
        public string  Color      { get; set; } = "#1C3A5F";
        public bool    IsMortgage { get; set; }

        /// <summary>
        /// The toolkit generates ExtraAmount, PayoffDisplay, MonthsDisplay and IsAccelerated from
        /// these fields, which is why the class must stay partial; the plain properties above
        /// notify no one when set.
        /// </summary>
        [ObservableProperty] private decimal _extraAmount;
        [ObservableProperty] private string  _payoffDisplay  = "";
        [ObservableProperty] private string  _monthsDisplay  = "";
        [ObservableProperty] private bool    _isAccelerated;

        public string BalanceDisplay => $"${Balance:N0}";
        public string AprDisplay     => $"{Apr:N2}%";
        public string MinDisplay     => $"${MinPayment:N0}/mo";

        public string AprColor => Apr switch
        {
            >= 20    => "#C00000",
            >= 10    => "#ED7D31",
            _        => "#1A7A3C"
        };

        /// <summary>
        /// The slider ceiling is a sixth of the balance but never below 5000: a 60000 balance gives
        /// 10000, while a 12000 balance gives 2000, so 5000 is used.
        /// </summary>
        public decimal MaxExtra  => Math.Max(5000, Balance / 6);
        public string  SliderMax => MaxExtra.ToString("N0");
        public string RowBackground => "Transparent";
    }

    public class PayoffStepItem
    {
        public int    Rank        { get; set; }
        public string Name        { get; set; } = string.Empty;
        public string Balance     { get; set; } = string.Empty;
        public string Apr         { get; set; } = string.Empty;
        public string MinPayment  { get; set; } = string.Empty;
        /// <summary>
        /// Every field is text formatted before it reaches this class, so no formatting happens
        /// here.
        /// </summary>
        public string TotalPayment{ get; set; } = string.Empty;
        public string Reason      { get; set; } = string.Empty;
        public string RankColor   { get; set; } = "#0078D4";
    }

    public class ChartLine
    {
        public string PathData   { get; set; } = string.Empty;
        public string FillData   { get; set; } = string.Empty;
        public string Color      { get; set; } = "#1C3A5F";
        public string FillColor  { get; set; } = "Transparent";
        public double StrokeWidth{ get; set; } = 1.5;
        public string Label      { get; set; } = string.Empty;
        public double Opacity    { get; set; } = 1.0;
        /// <summary>
        /// Both flags treat null and empty strings alike, so an unset label or fill hides that
        /// element.
        /// </summary>
        public bool   HasLabel   => !string.IsNullOrEmpty(Label);
        public bool   HasFill    => !string.IsNullOrEmpty(FillData);
    }

    public class ChartYLabel
    {
        public string Text { get; set; } = "";
        public double CX   { get; set; }
        public double CY   { get; set; }
    }

    public class ChartXLabel
    {
        public string Text     { get; set; } = "";
        public double CX       { get; set; }
        public double CY       { get; set; }
        public bool   IsNow    { get; set; }
        /// <summary>
        /// IsNow switches the color and the weight together, so the current-time label is the only
        /// one drawn bold.
        /// </summary>
        public string LabelColor => IsNow ? "#1C3A5F" : "#718096";
        public string FontWeight => IsNow ? "Bold" : "Normal";
    }

    public class ChartMilestone
    {
        public double X        { get; set; }
        public double Y        { get; set; }
        public double LabelY   { get; set; }
        public string Label    { get; set; } = string.Empty;
        public string Color    { get; set; } = "#1C3A5F";
        public string Date     { get; set; } = string.Empty;
        public string Tooltip  => Label + " — paid off " + Date;
    }
}
