/*
 * Plain data holders for the bill-schedule view: calendar day cells carrying their bill chips and
 * display strings, dated bill occurrences, and rows for the upcoming-bills list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinanceApp.Services;

namespace FinanceApp.UI.ViewModels;

/// <summary>
/// Calendar cell for one day of the bill-schedule month.
/// </summary>
public class BillDayCell
{
    public DateTime Date { get; set; }
    public string DayNumber { get; set; } = "";
    public bool IsInMonth { get; set; }
    public bool IsToday { get; set; }
    public decimal Total { get; set; }
    public string TotalDisp { get; set; } = "";
    public string MoreLabel { get; set; } = "";
    public List<BillChip> Chips { get; } = new();
    /// <summary>
    /// Derived from Chips on every read, so there is no separate flag to keep in sync.
    /// </summary>
    public bool HasBills => Chips.Count > 0;
    /// <summary>
    /// A null or empty MoreLabel hides the overflow label.
    /// </summary>
    public bool HasMore => !string.IsNullOrEmpty(MoreLabel);

    // Avalonia-ready styling strings
    public string DayOpacity => IsInMonth ? "1.0" : "0.35";
    public string DayFontWeight => IsToday ? "Bold" : "SemiBold";
}

public class BillChip
{
    public string Color { get; set; } = "#A0AEC0";
    /// <summary>
    /// Same RGB as the Color default, with a low alpha prefix, so the chip background is a faint
    /// tint of its text colour.
    /// </summary>
    public string BgColor { get; set; } = "#1AA0AEC0";
    public string Name { get; set; } = "";
    public string Amount { get; set; } = "";
    public string Tooltip { get; set; } = "";
}

/// <summary>
/// As a record it compares by value, so two occurrences with equal fields count as equal.
/// </summary>
internal sealed record BillOccurrence(
    string Name, decimal Amount, string Color, string Category, DateTime Date);

public class UpcomingBillRow
{
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public string Color { get; set; } = "#A0AEC0";
    public string AmountDisp { get; set; } = "";
    public string DateLabel { get; set; } = "";
    public string DayOfWeek { get; set; } = "";
}
