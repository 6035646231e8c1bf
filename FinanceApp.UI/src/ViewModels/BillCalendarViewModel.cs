/*
 * Turns the recurring items returned by RecurringDetectionService into a six-week bill calendar,
 * month summary figures and a fourteen-day upcoming list. LoadAsync fetches the items into
 * _allItems, and Project rebuilds every bound collection and label from that cached list. Month
 * navigation therefore reprojects without querying again, while Refresh fetches anew.
 * ProjectOccurrences generates each item's dates by stepping from its LastSeen date by its
 * frequency. Project calls it three times with different windows: the grid, the selected month and
 * the days from today onward. SelectedYear and SelectedMonth must be set before Project runs,
 * because every window except the upcoming one is derived from them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinanceApp.Services;

namespace FinanceApp.UI.ViewModels;

/// <summary>
/// Bill Pay Calendar — projects each recurring pattern from
/// RecurringDetectionService FORWARD into the visible month. For each
/// pattern we apply its Frequency interval starting at LastSeen until
/// the visible window is filled.
///
/// Cells show up to 3 stacked bill chips plus a "+N more" badge when a
/// day has more.
/// </summary>
public partial class BillCalendarViewModel : ObservableObject
{
    private readonly RecurringDetectionService _svc;
    /// <summary>
    /// Cached detection results, replaced wholesale on each load and read by every projection.
    /// </summary>
    private List<RecurringItem> _allItems = new();

    [ObservableProperty] private int    _selectedYear;
    [ObservableProperty] private int    _selectedMonth;
    [ObservableProperty] private bool   _isLoading;
    [ObservableProperty] private string _monthLabel = "";

    // header stats
    [ObservableProperty] private string _totalUpcoming     = "$0";
    [ObservableProperty] private string _upcomingCountLbl  = "0 bills";
    [ObservableProperty] private string _dueThisWeek       = "$0";
    [ObservableProperty] private string _dueThisWeekCount  = "0 bills";
    [ObservableProperty] private string _nextBillLabel     = "None";
    [ObservableProperty] private string _nextBillAmount    = "";
    [ObservableProperty] private string _nextBillDate      = "";

    public ObservableCollection<BillDayCell> DayCells { get; } = new();
    public ObservableCollection<UpcomingBillRow> Upcoming { get; } = new();
    public ObservableCollection<string> DayHeaders { get; } = new();

    [ObservableProperty] private bool _hasAnyBills;
    [ObservableProperty] private bool _hasUpcoming;

    public BillCalendarViewModel(RecurringDetectionService svc)
    {
        _svc = svc;
        var today = DateTime.Today;
        SelectedYear  = today.Year;
        SelectedMonth = today.Month;
        var dtf = CultureInfo.CurrentCulture.DateTimeFormat;
        // DayOfWeek numbers Sunday as 0, so adding i modulo 7 rotates the names to begin at the
        // culture's first day; with Monday first (1), i = 6 gives 0 and puts Sunday last.
        int firstDay = (int)dtf.FirstDayOfWeek;
        for (int i = 0; i < 7; i++)
        {
            DayOfWeek d = (DayOfWeek)((firstDay + i) % 7);
            DayHeaders.Add(dtf.AbbreviatedDayNames[(int)d].ToUpperInvariant());
        }
        // Not awaited, so the constructor returns before detection finishes; the grid fills in
        // when Project runs at the end of the load.
        _ = LoadAsync();
    }

    [RelayCommand]
    private async Task PrevMonth()
    {
        // Stepping from the first of the month avoids day overflow and rolls the year, so January
        // 2025 minus one month gives December 2024.
        var d = new DateTime(SelectedYear, SelectedMonth, 1).AddMonths(-1);
        SelectedYear  = d.Year;
        SelectedMonth = d.Month;
        // Reuses the cached items; only Refresh calls the service again.
        Project();
        await Task.CompletedTask;
    }

    [RelayCommand]
    private async Task NextMonth()
    {
        var d = new DateTime(SelectedYear, SelectedMonth, 1).AddMonths(1);
        SelectedYear  = d.Year;
        SelectedMonth = d.Month;
        Project();
        await Task.CompletedTask;
    }

    [RelayCommand]
    private async Task ThisMonth()
    {
        var today = DateTime.Today;
        SelectedYear  = today.Year;
        SelectedMonth = today.Month;
        Project();
        await Task.CompletedTask;
    }

    [RelayCommand]
    private async Task Refresh() => await LoadAsync();

    private async Task LoadAsync()
    {
        try
        {
            // IsLoading is cleared in the finally block even when DetectAsync throws, so the
            // loading state cannot stick.
            IsLoading = true;
            _allItems = await _svc.DetectAsync();
            Project();
        }
        finally { IsLoading = false; }
    }

    private void Project()
    {
        var start = new DateTime(SelectedYear, SelectedMonth, 1);
        // end is the month's last day at midnight, and ProjectOccurrences treats it as inclusive.
        var end = start.AddMonths(1).AddDays(-1);
        MonthLabel = start.ToString("MMMM yyyy");

        // Build a 42-cell window covering the calendar grid.
        var firstDay = CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
        // Walks back to the culture's first weekday so the grid starts under the first header
        // column; a month opening on Wednesday with Sunday first starts three days earlier.
        DateTime gridStart = start;
        while (gridStart.DayOfWeek != firstDay) gridStart = gridStart.AddDays(-1);
        // 42 cells are six full weeks, enough for any month whatever its first weekday; gridEnd is
        // the inclusive last cell.
        DateTime gridEnd = gridStart.AddDays(41);

        // Project upcoming occurrences for each item only in the window we need.
        var dayBuckets = new Dictionary<DateTime, List<BillOccurrence>>();
        foreach (var r in _allItems)
        {
            foreach (var d in ProjectOccurrences(r, gridStart, gridEnd))
            {
                // Occurrences are midnight dates, so they match the gridStart.AddDays(i) keys
                // looked up below.
                if (!dayBuckets.TryGetValue(d, out var list))
                    dayBuckets[d] = list = new List<BillOccurrence>();
                list.Add(new BillOccurrence(r.DisplayName, r.TypicalAmount, r.CategoryColor, r.CategoryName, d));
            }
        }

        // Build the 42 day cells.
        DayCells.Clear();
        var today = DateTime.Today;
        for (int i = 0; i < 42; i++)
        {
            DateTime d = gridStart.AddDays(i);
            // Days without bills leave bills null, which the check below handles.
            dayBuckets.TryGetValue(d, out var bills);
            var cell = new BillDayCell
            {
                Date      = d,
                DayNumber = d.Day.ToString(),
                IsInMonth = (d.Month == SelectedMonth && d.Year == SelectedYear),
                IsToday   = d == today
            };
            if (bills != null && bills.Count > 0)
            {
                cell.Total     = bills.Sum(b => b.Amount);
                cell.TotalDisp = $"${cell.Total:N0}";
                // Chips follow the order of _allItems; a day with five bills shows three chips and
                // "+2 more".
                foreach (var b in bills.Take(3))
                {
                    cell.Chips.Add(new BillChip
                    {
                        Color     = b.Color,
                        BgColor   = Tint(b.Color, 0x55),
                        Name      = b.Name,
                        Amount    = $"${b.Amount:N0}",
                        Tooltip   = $"{b.Name}\n${b.Amount:N2}  ·  {b.Category}"
                    });
                }
                if (bills.Count > 3)
                    cell.MoreLabel = $"+{bills.Count - 3} more";
            }
            DayCells.Add(cell);
        }

        // Month totals.
        var allOccThisMonth = new List<BillOccurrence>();
        // The month figures use the month's own dates rather than the grid, so spill-over days
        // from neighbouring months are not counted.
        foreach (var r in _allItems)
            foreach (var d in ProjectOccurrences(r, start, end))
                allOccThisMonth.Add(new BillOccurrence(r.DisplayName, r.TypicalAmount, r.CategoryColor, r.CategoryName, d));
        HasAnyBills = allOccThisMonth.Count > 0;
        TotalUpcoming  = $"${allOccThisMonth.Sum(b => b.Amount):N0}";
        UpcomingCountLbl = allOccThisMonth.Count == 1 ? "1 bill" : $"{allOccThisMonth.Count} bills";

        var weekEnd = today.AddDays(6);
        // The seven days from today are filtered from the selected month's occurrences, so this
        // total only covers days that also fall inside the viewed month.
        var week = allOccThisMonth.Where(b => b.Date >= today && b.Date <= weekEnd).ToList();
        DueThisWeek      = $"${week.Sum(b => b.Amount):N0}";
        DueThisWeekCount = week.Count == 1 ? "1 bill" : $"{week.Count} bills";

        // When the viewed month lies wholly before today, nothing qualifies and the else branch
        // shows "Nothing scheduled".
        var next = allOccThisMonth.Where(b => b.Date >= today).OrderBy(b => b.Date).FirstOrDefault();
        if (next != null)
        {
            NextBillLabel  = next.Name;
            NextBillAmount = $"${next.Amount:N2}";
            NextBillDate   = FriendlyDate(next.Date, today);
        }
        else
        {
            NextBillLabel  = "Nothing scheduled";
            NextBillAmount = "";
            NextBillDate   = "";
        }

        // Upcoming list — next 14 days from today.
        Upcoming.Clear();
        // This window is anchored on today rather than the selected month, so the list stays the
        // same while navigating; both ends are inclusive, giving fifteen days.
        var horizon = today.AddDays(14);
        var all = new List<BillOccurrence>();
        foreach (var r in _allItems)
            foreach (var d in ProjectOccurrences(r, today, horizon))
                all.Add(new BillOccurrence(r.DisplayName, r.TypicalAmount, r.CategoryColor, r.CategoryName, d));
        // Same-day rows are ordered by name.
        foreach (var b in all.OrderBy(b => b.Date).ThenBy(b => b.Name))
        {
            Upcoming.Add(new UpcomingBillRow
            {
                Name      = b.Name,
                Category  = b.Category,
                Color     = b.Color,
                AmountDisp = $"${b.Amount:N2}",
                DateLabel  = FriendlyDate(b.Date, today),
                DayOfWeek  = b.Date.ToString("ddd")
            });
        }
        HasUpcoming = Upcoming.Count > 0;
    }

    /// <summary>Walks from item.LastSeen forward through its Frequency,
    /// yielding every occurrence in [start, end].</summary>
    private static IEnumerable<DateTime> ProjectOccurrences(RecurringItem item, DateTime start, DateTime end)
    {
        // Monthly, quarterly and annual steps reset the day to LastSeen's day. A bill last seen on
        // January 31 goes to February 28 in a non-leap year and then back to March 31, rather than
        // drifting to the 28th. Unrecognised frequencies are stepped monthly.
        Func<DateTime, DateTime> step = item.Frequency switch
        {
            RecurringFrequency.Weekly       => f => f.AddDays(7),
            RecurringFrequency.BiWeekly     => f => f.AddDays(14),
            RecurringFrequency.Monthly      => f => ClampDay(f.AddMonths(1), item.LastSeen.Day),
            RecurringFrequency.Quarterly    => f => ClampDay(f.AddMonths(3), item.LastSeen.Day),
            RecurringFrequency.Annual       => f => ClampDay(f.AddYears(1), item.LastSeen.Day),
            _                               => f => ClampDay(f.AddMonths(1), item.LastSeen.Day)
        };
        DateTime current = item.LastSeen.Date;
        // Step forward until we reach `start`, with a cap on the number of steps.
        int safety = 120;
        while (current < start && safety-- > 0) current = step(current);
        // Yields nothing when the first date reached already lies after end; an item whose
        // LastSeen is after start begins at LastSeen, so no dates before it are produced.
        while (current <= end)
        {
            yield return current;
            current = step(current);
        }
    }

    /// <summary>
    /// Caps the day at the month's length, so day 31 in April becomes 30.
    /// </summary>
    private static DateTime ClampDay(DateTime d, int day) =>
        new DateTime(d.Year, d.Month, Math.Min(day, DateTime.DaysInMonth(d.Year, d.Month)));

    /// <summary>
    /// Returns #AARRGGBB with the alpha in front; any input that is not a seven-character "#RRGGBB"
    /// string gets a fixed fallback colour with the same alpha.
    /// </summary>
    private static string Tint(string hexRgb, byte alpha)
    {
        if (string.IsNullOrEmpty(hexRgb) || hexRgb.Length != 7 || hexRgb[0] != '#')
            return $"#{alpha:X2}A0AEC0";
        return $"#{alpha:X2}{hexRgb.Substring(1)}";
    }

    private static string FriendlyDate(DateTime date, DateTime today)
    {
        // Days counts whole days between midnight dates. Past dates give negative values that fall
        // to the last arm. With today a Monday, a Thursday gives 3 and shows "Thursday", while
        // nine days ahead shows the "MMM d" form.
        var diff = (date - today).Days;
        return diff switch
        {
            0 => "Today",
            1 => "Tomorrow",
            >1 and <=6 => date.ToString("dddd"),
            _ => date.ToString("MMM d")
        };
    }
}
