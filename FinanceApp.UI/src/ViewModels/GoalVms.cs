/*
 * Holds the view models for goals. GoalDialogVm carries the editable fields of the add/edit dialog
 * and keeps the allocation text box and slider value in step through paired change handlers.
 * GoalCardVm.FromGoal turns a Goal, its current amount and the full goal list into ready-to-bind
 * strings: progress percent, linked-account subtitle, deadline line, monthly plan and a
 * translucent background colour.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using FinanceApp.Data.Enums;
using FinanceApp.Data.Models;

namespace FinanceApp.UI.ViewModels;

/// <summary>Add / edit goal dialog model.</summary>
public partial class GoalDialogVm : ObservableObject
{
    [ObservableProperty] private bool _isEdit;
    [ObservableProperty] private int _id;
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private GoalType _goalType = GoalType.Savings;
    [ObservableProperty] private string _targetAmountText = "0";
    [ObservableProperty] private string _currentAmountText = "0";
    [ObservableProperty] private string _allocatedAmountText = "";
    [ObservableProperty] private double _allocatedAmountValue;
    [ObservableProperty] private decimal _accountBalance;
    [ObservableProperty] private decimal _allocatedByOthers;
    [ObservableProperty] private double _allocationMax;
    [ObservableProperty] private string _allocationHintText = string.Empty;
    [ObservableProperty] private string _targetDateText = "";
    [ObservableProperty] private int? _linkedAccountId;
    [ObservableProperty] private string _color = "#1E6EC8";
    [ObservableProperty] private string _notes = "";

    public bool HasLinkedAccount => LinkedAccountId.HasValue;

    public string Title => IsEdit ? "Edit goal" : "New goal";

    /// <summary>
    /// Title is computed from IsEdit, so the dialog header only refreshes because this handler
    /// raises its change.
    /// </summary>
    partial void OnIsEditChanged(bool value)
    {
        OnPropertyChanged(nameof(Title));
    }

    /// <summary>Keep slider and text box in sync without a feedback loop.</summary>
    partial void OnAllocatedAmountTextChanged(string value)
    {
        // The text is parsed with the current culture, and text that is unparseable or negative
        // counts as 0. For example, typing "abc" moves the slider to 0, and the value handler then
        // clears the text.
        double parsed = 0;
        if (decimal.TryParse(value, out var d) && d >= 0)
            parsed = (double)d;

        // The tolerance check skips the assignment when the slider already matches. Together with
        // the string comparison in the value handler, this ends the text-to-value-to-text round
        // trip after one pass.
        if (Math.Abs(AllocatedAmountValue - parsed) > 0.0001)
            AllocatedAmountValue = parsed;
    }

    partial void OnAllocatedAmountValueChanged(double value)
    {
        // The slider value is rounded to a whole number, so 1234.6 shows as "1235". Zero or below
        // shows as empty text rather than "0".
        string next = value <= 0
            ? ""
            : value.ToString("F0", System.Globalization.CultureInfo.CurrentCulture);
        if (AllocatedAmountText != next)
            AllocatedAmountText = next;
    }

    /// <summary>
    /// HasLinkedAccount is derived from LinkedAccountId, so bindings need an explicit change
    /// notice.
    /// </summary>
    partial void OnLinkedAccountIdChanged(int? value)
    {
        OnPropertyChanged(nameof(HasLinkedAccount));
    }
}

/// <summary>Pre-formatted card for a goal — XAML only needs to bind and offset the bar.</summary>
public class GoalCardVm
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
    public string Icon { get; init; } = "\uE7C1";
    public string Color { get; init; } = "#1E6EC8";     // bar fill, icon foreground
    public string BgColor { get; init; } = "#221E6EC8"; // icon background
    public decimal TargetAmount { get; init; }
    public decimal CurrentAmount { get; init; }
    public string TargetDisp { get; init; } = "";       // "$5,000"
    public string CurrentDisp { get; init; } = "";      // "$1,200"
    public string SubtitleLine { get; init; } = "";     // "Linked: Checking · $200 allocated"
    public double PctValue { get; init; }               // 0..100 for the progress bar
    public string PctDisp { get; init; } = "";          // "24%" or "Complete"
    public string RemainingDisp { get; init; } = "";    // "$3,800 to go" or ""
    public string TargetDateLine { get; init; } = "";   // "by Jun 2027" or "no deadline"
    public string MonthlyNeededLine { get; init; } = "";// "$190/mo for 20 months" or ""
    public bool IsComplete { get; init; }

    public static GoalCardVm FromGoal(Goal g, decimal current, IEnumerable<Goal> allGoals)
    {
        // A target of zero or below is replaced by 1 only for the division, and pct is capped at
        // 100. For example, 1200 of 5000 gives 24.
        var target = g.TargetAmount <= 0 ? 1 : g.TargetAmount;
        var pct    = Math.Min(100.0, (double)(current / target) * 100.0);
        // Completion requires a positive real target, so a zero-target goal is never shown as
        // complete even when pct reaches 100.
        var complete = current >= g.TargetAmount && g.TargetAmount > 0;

        // Linked-account and split-account context for the subtitle
        string linked;
        if (g.LinkedAccount is null)
        {
            linked = TypeLabel(g.GoalType);
        }
        else
        {
            // Counts the other goals sharing this goal's linked account, excluding debt-payoff
            // goals, to report how the account balance is split.
            var splitPeers = allGoals.Count(x =>
                x.Id != g.Id &&
                x.LinkedAccountId == g.LinkedAccountId &&
                x.GoalType != GoalType.DebtPayoff);
            // An explicit allocation takes precedence over the split message.
            if (g.AllocatedAmount is not null)
                linked = $"Linked: {g.LinkedAccount.Name} · ${g.AllocatedAmount:N0} allocated";
            else if (splitPeers > 0 && g.GoalType != GoalType.DebtPayoff)
                linked = $"Linked: {g.LinkedAccount.Name} · split with {splitPeers} other goal(s)";
            else
                linked = $"Linked: {g.LinkedAccount.Name}";
        }

        // Target-date line
        var targetDateLine = g.TargetDate is { } td
            ? $"by {td:MMM yyyy}"
            : "no deadline";

        // Monthly plan: spread remaining balance across months until deadline
        var monthlyNeeded = BuildMonthlyPlan(g.TargetAmount, current, g.TargetDate);

        return new GoalCardVm
        {
            Id = g.Id,
            Name = g.Name,
            Icon = string.IsNullOrEmpty(g.Icon) ? "\uE7C1" : g.Icon,
            Color = g.Color,
            BgColor = Tint(g.Color, 0x22),
            TargetAmount  = g.TargetAmount,
            CurrentAmount = current,
            TargetDisp    = $"${g.TargetAmount:N0}",
            CurrentDisp   = $"${current:N0}",
            SubtitleLine  = linked,
            PctValue  = pct,
            PctDisp   = complete ? "Complete" : $"{pct:F0}%",
            RemainingDisp = complete ? "" : $"${Math.Max(0, g.TargetAmount - current):N0} to go",
            TargetDateLine = targetDateLine,
            MonthlyNeededLine = monthlyNeeded,
            IsComplete = complete,
        };
    }

    private static string TypeLabel(GoalType t) => t switch
    {
        GoalType.Savings       => "Savings goal",
        GoalType.DebtPayoff    => "Debt payoff",
        GoalType.EmergencyFund => "Emergency fund",
        GoalType.Vacation      => "Vacation",
        GoalType.Loan          => "Loan",
        _                      => "Custom goal",
    };

    /// <summary>
    /// Returns an empty string when there is no deadline or the goal is already met, so the card
    /// shows no plan line.
    /// </summary>
    private static string BuildMonthlyPlan(decimal target, decimal current, DateTime? targetDate)
    {
        if (targetDate is null) return "";
        if (current >= target) return "";
        var today = DateTime.Today;
        // Counts calendar months only and ignores the day, so a deadline three months ahead gives
        // 3. A deadline in the current month gives 0, which is raised to 1 so the whole remainder
        // is due this month.
        var rawMonths = (targetDate.Value.Year - today.Year) * 12 + (targetDate.Value.Month - today.Month);
        if (rawMonths < 0) return "past deadline";
        var months = Math.Max(1, rawMonths);
        // For example, a target of 5000 with 1200 saved over 20 months gives 3800 / 20 = 190,
        // shown as "$190/mo for 20 months".
        var each = (target - current) / months;
        if (each <= 0) return "";
        return $"${each:N0}/mo for {months} {(months == 1 ? "month" : "months")}";
    }

    private static string Tint(string hexRgb, byte alpha)
    {
        // Only "#RRGGBB" input is tinted. Any other form falls back to a fixed colour with the
        // same alpha.
        if (string.IsNullOrEmpty(hexRgb) || hexRgb.Length != 7 || hexRgb[0] != '#')
            return "#" + alpha.ToString("X2") + "A0AEC0";
        // Prepends the alpha as two hex digits to form "#AARRGGBB", so 0x22 with "#1E6EC8" gives
        // "#221E6EC8".
        return "#" + alpha.ToString("X2") + hexRgb.Substring(1);
    }
}
