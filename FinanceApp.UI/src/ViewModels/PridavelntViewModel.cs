/*
 * Loads the profile settings and the first saved goal, shows the goal's figures for editing, and
 * re-runs the projection whenever one of them changes. Every recalculation builds a fresh goal
 * from the screen values through EnteredGoal, so the calculator never sees the tracked entity's
 * half-edited state. The _loading flag blocks recalculation while LoadAsync fills the figures, and
 * LoadAsync then recalculates once. Saving either adds the entered goal as new or copies its
 * values onto the tracked one.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinanceApp.Core.Services;
using FinanceApp.Data;
using FinanceApp.Data.Models;
using Microsoft.EntityFrameworkCore;
using System.Collections.ObjectModel;

namespace FinanceApp.UI.ViewModels;

public partial class PridavelntViewModel : ObservableObject
{
    private readonly PridavelntCalculatorService _calculator;
    /// <summary>
    /// The goal read through this context stays tracked by it, so SaveAsync's field copies are
    /// written as an update.
    /// </summary>
    private readonly AppDbContext _db;

    // The saved goal, or null until the first save
    private PridavelntGoal? _goal;
    /// <summary>
    /// Taken from the settings, or set to 30 years before now; both the target date and every age
    /// shown are derived from it.
    /// </summary>
    private DateTime _dateOfBirth;
    /// <summary>
    /// True only while LoadAsync copies the saved goal in. It makes Recalculate return, so the five
    /// change hooks do not project with half-loaded values.
    /// </summary>
    private bool _loading;

    // ── Goal figures (rates entered as percents) ──────────────
    [ObservableProperty] private decimal _currentSavings;
    [ObservableProperty] private decimal _monthlyContribution;
    /// <summary>
    /// These defaults stay on screen when no goal has been saved yet.
    /// </summary>
    [ObservableProperty] private decimal _targetNestEgg = 1_000_000m;
    [ObservableProperty] private decimal _expectedReturnPercent = 7m;
    [ObservableProperty] private decimal _employerMatchPercent;

    // ── From the settings ─────────────────────────────────────
    [ObservableProperty] private int _plannedPridavelntAge = 65;
    [ObservableProperty] private int _currentAge;
    [ObservableProperty] private string _targetDateDisplay = "";

    // ── Projection ────────────────────────────────────────────
    [ObservableProperty] private string _projectedBalanceDisplay = "$0";
    [ObservableProperty] private bool _isOnTrack;
    [ObservableProperty] private string _statusText = "";
    /// <summary>
    /// Starts as the "Behind" red until the first Recalculate sets it.
    /// </summary>
    [ObservableProperty] private string _statusColor = "#C0392B";
    [ObservableProperty] private string _shortfallDisplay = "";
    [ObservableProperty] private decimal _requiredExtra;
    [ObservableProperty] private string _requiredExtraDisplay = "";
    [ObservableProperty] private string _savedMessage = "";

    public ObservableCollection<PridavelntYearRow> ProjectionRows { get; } = new();

    public PridavelntViewModel(PridavelntCalculatorService calculator, AppDbContext db)
    {
        _calculator = calculator;
        _db = db;
        // A constructor cannot await, so the load is started and the figures fill in when it
        // completes.
        _ = LoadAsync();
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        _loading = true;
        // The date of birth and planned age come from the profile in Settings; with none saved
        // the age is 30, as Settings shows it.
        var s = Services.UserSettingsService.Load();
        _dateOfBirth = s.DateOfBirth ?? DateTime.Now.AddYears(-30);
        // A stored age of zero or less falls back to 65.
        PlannedPridavelntAge = s.PlannedPridavelntAge > 0 ? s.PlannedPridavelntAge : 65;
        CurrentAge = AgeOn(DateTime.Now);

        // Only the goal with the lowest Id is used; any others in the table are ignored.
        _goal = await _db.PridavelntGoals.OrderBy(g => g.Id).FirstOrDefaultAsync();
        if (_goal != null)
        {
            CurrentSavings        = _goal.CurrentSavings;
            MonthlyContribution   = _goal.MonthlyContribution;
            TargetNestEgg         = _goal.TargetNestEgg;
            // Rates are stored as fractions and shown as percents, so 0.07 becomes 7. EnteredGoal
            // divides by 100 to convert back.
            ExpectedReturnPercent = _goal.ExpectedAnnualReturn * 100;
            EmployerMatchPercent  = _goal.EmployerMatchPercent * 100;
        }
        // The flag must be cleared first, otherwise this Recalculate would return at once.
        _loading = false;
        Recalculate();
    }

    partial void OnCurrentSavingsChanged(decimal value) => Recalculate();
    partial void OnMonthlyContributionChanged(decimal value) => Recalculate();
    partial void OnTargetNestEggChanged(decimal value) => Recalculate();
    partial void OnExpectedReturnPercentChanged(decimal value) => Recalculate();
    partial void OnEmployerMatchPercentChanged(decimal value) => Recalculate();

    /// <summary>Saves the figures on screen as the goal, with the target date from the settings.</summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        // On the first save, the new object itself becomes the tracked goal, so later saves take
        // the update branch.
        var entered = EnteredGoal();
        if (_goal == null)
        {
            _goal = entered;
            _db.PridavelntGoals.Add(_goal);
        }
        else
        {
            // Values are copied field by field onto the tracked entity, so EF Core records them as
            // changes to the same row and its Id is kept.
            _goal.TargetPridavelntDate = entered.TargetPridavelntDate;
            _goal.TargetNestEgg        = entered.TargetNestEgg;
            _goal.CurrentSavings       = entered.CurrentSavings;
            _goal.MonthlyContribution  = entered.MonthlyContribution;
            _goal.ExpectedAnnualReturn = entered.ExpectedAnnualReturn;
            _goal.EmployerMatchPercent = entered.EmployerMatchPercent;
        }
        await _db.SaveChangesAsync();
        // Recalculate clears this message on the next edit, so it shows only while the screen
        // matches what was saved.
        SavedMessage = "Goal saved ✓";
    }

    // The goal as entered; a new object, so the tracked goal changes only when saved.
    private PridavelntGoal EnteredGoal() => new()
    {
        TargetPridavelntDate = _dateOfBirth.AddYears(PlannedPridavelntAge),
        TargetNestEgg        = TargetNestEgg,
        CurrentSavings       = CurrentSavings,
        MonthlyContribution  = MonthlyContribution,
        ExpectedAnnualReturn = ExpectedReturnPercent / 100m,
        EmployerMatchPercent = EmployerMatchPercent / 100m
    };

    /// <summary>
    /// The difference in years, minus one if that year's birthday has not yet come. For example,
    /// someone born in August is 33 on a May day 34 years later, and 34 from the August birthday
    /// on. A 29 February birthday moves to 28 February in other years.
    /// </summary>
    private int AgeOn(DateTime date) => date.Year - _dateOfBirth.Year
        - (date.Date < _dateOfBirth.Date.AddYears(date.Year - _dateOfBirth.Year) ? 1 : 0);

    private void Recalculate()
    {
        if (_loading) return;
        // The figures differ from the saved ones now, so the saved notice is removed.
        SavedMessage = "";
        var goal = EnteredGoal();
        TargetDateDisplay = goal.TargetPridavelntDate.ToString("MMMM yyyy");

        var projection = _calculator.Project(goal);
        IsOnTrack = projection.IsOnTrack;
        ProjectedBalanceDisplay = $"${projection.ProjectedBalance:N0}";
        StatusText  = IsOnTrack ? "On track" : "Behind";
        StatusColor = IsOnTrack ? "#1A7A3C" : "#C0392B";
        // A value of zero or more counts as above the goal. For example, -25000 shows "$25,000
        // short of your goal".
        ShortfallDisplay = projection.ShortfallOrSurplus >= 0
            ? $"${projection.ShortfallOrSurplus:N0} above your goal"
            : $"${Math.Abs(projection.ShortfallOrSurplus):N0} short of your goal";

        // When the required extra is zero or less, the "reach the goal" text is shown instead of
        // an amount.
        RequiredExtra = _calculator.CalculateRequiredExtraContribution(goal);
        RequiredExtraDisplay = RequiredExtra > 0
            ? $"Save ${RequiredExtra:N0}/mo more to reach ${goal.TargetNestEgg:N0}"
            : "Your contributions reach the goal";

        // One row per year to the target date, with progress toward the nest egg
        ProjectionRows.Clear();
        foreach (var p in projection.DataPoints)
        {
            // With a target of zero or less, the share is treated as 1, which avoids dividing by
            // zero and shows the goal as met. For example, 250,000 against 1,000,000 gives 0.25,
            // which shows "25%", a 60-wide bar and blue. A share over 1 still prints its full
            // percent, but the bar is capped at full width and turns green.
            decimal share = goal.TargetNestEgg > 0 ? p.Balance / goal.TargetNestEgg : 1;
            ProjectionRows.Add(new PridavelntYearRow
            {
                Age       = $"Age {AgeOn(p.Date)}",
                Year      = p.Date.Year,
                Balance   = $"${p.Balance:N0}",
                PctOfGoal = $"{share * 100:N0}%",
                PctWidth  = (double)Math.Min(1m, share) * PridavelntYearRow.BarMaxWidth,
                BarColor  = share >= 1 ? "#1A7A3C" : "#2E74B5"
            });
        }
    }
}

/// <summary>One year of the projection, as PridavelntView's row template binds it.</summary>
public class PridavelntYearRow
{
    /// <summary>
    /// The bar width that stands for 100% of the goal.
    /// </summary>
    public const double BarMaxWidth = 240;

    public string Age       { get; set; } = "";
    public int    Year      { get; set; }
    public string Balance   { get; set; } = "";
    public string PctOfGoal { get; set; } = "";
    public double PctWidth  { get; set; }
    public string BarColor  { get; set; } = "#2E74B5";
}
