/*
 * Projects a savings goal forward month by month up to its target date and reports whether the
 * balance reaches the target nest egg. ProjectAsync loads a goal by id and passes it to Project.
 * CalculateRequiredExtraContribution calls Project repeatedly on copies of the goal with raised
 * contributions, searching for the smallest extra monthly amount that reaches the target.
 */
using FinanceApp.Data;
using FinanceApp.Data.Models;
using Microsoft.EntityFrameworkCore;

namespace FinanceApp.Core.Services;

public class PridavelntCalculatorService
{
    private readonly AppDbContext _db;

    public PridavelntCalculatorService(AppDbContext db) => _db = db;

    // Project where pridavelnt savings will be at target pridavelnt date
    public async Task<PridavelntProjection> ProjectAsync(int goalId)
    {
        var goal = await _db.PridavelntGoals.FindAsync(goalId)
            ?? throw new ArgumentException($"Pridavelnt goal {goalId} not found.");

        return Project(goal);
    }

    public PridavelntProjection Project(PridavelntGoal goal)
    {
        // Converts the remaining days to months at 30.44 days each and rounds up, so 100 days
        // gives 3.29 and then 4 months. A target date that is now or past returns a projection
        // that is not on track, with ProjectedBalance left at 0.
        int monthsToPridavelnt = (int)Math.Ceiling((goal.TargetPridavelntDate - DateTime.Now).TotalDays / 30.44);
        if (monthsToPridavelnt <= 0)
            return new PridavelntProjection { Goal = goal, IsOnTrack = false };

        decimal balance = goal.CurrentSavings;
        decimal monthlyReturn = goal.ExpectedAnnualReturn / 12;
        decimal monthlyContribution = goal.MonthlyContribution;
        // The percent is multiplied as a fraction, so a contribution of 500 with 0.5 adds 250 a
        // month.
        decimal employerMonthly = monthlyContribution * goal.EmployerMatchPercent; // Employer match scales with the monthly contribution

        var dataPoints = new List<PridavelntDataPoint>();

        // Records a data point every twelfth month plus the final month, so 30 months yields
        // points at 12, 24 and 30.
        for (int m = 1; m <= monthsToPridavelnt; m++)
        {
            // Compound first, then add contributions (ordinary annuity)
            balance = balance * (1 + monthlyReturn) + monthlyContribution + employerMonthly;

            // Record yearly data points for charting
            if (m % 12 == 0 || m == monthsToPridavelnt)
                dataPoints.Add(new PridavelntDataPoint
                {
                    Date = DateTime.Now.AddMonths(m),
                    Balance = balance
                });
        }

        return new PridavelntProjection
        {
            Goal = goal,
            ProjectedBalance = balance,
            IsOnTrack = balance >= goal.TargetNestEgg,
            ShortfallOrSurplus = balance - goal.TargetNestEgg,
            DataPoints = dataPoints
        };
    }

    // How much additional monthly savings needed to hit the target
    public decimal CalculateRequiredExtraContribution(PridavelntGoal goal)
    {
        var projection = Project(goal);
        if (projection.IsOnTrack) return 0;

        // Binary search for the extra monthly contribution that reaches the target
        decimal lo = 0, hi = 10000m;

        // Each pass halves the 0 to 10000 range, so 30 passes narrow it far below one cent. Once
        // hi has moved, it always holds an amount that reaches the target. If even 10000 falls
        // short, 10000 is returned.
        for (int i = 0; i < 30; i++)
        {
            decimal mid = (lo + hi) / 2;
            // Builds a copy so the caller's goal is not changed during the search.
            var testGoal = new PridavelntGoal
            {
                TargetPridavelntDate = goal.TargetPridavelntDate,
                TargetNestEgg = goal.TargetNestEgg,
                CurrentSavings = goal.CurrentSavings,
                MonthlyContribution = goal.MonthlyContribution + mid,
                ExpectedAnnualReturn = goal.ExpectedAnnualReturn,
                EmployerMatchPercent = goal.EmployerMatchPercent
            };

            if (Project(testGoal).IsOnTrack) hi = mid;
            else lo = mid;
        }

        // Rounding up keeps the result on the side that reaches the target.
        return Math.Ceiling(hi);
    }
}

public class PridavelntProjection
{
    public PridavelntGoal Goal { get; set; } = null!;
    public decimal ProjectedBalance { get; set; }
    public bool IsOnTrack { get; set; }
    public decimal ShortfallOrSurplus { get; set; }
    public List<PridavelntDataPoint> DataPoints { get; set; } = new();
}

public class PridavelntDataPoint
{
    public DateTime Date { get; set; }
    public decimal Balance { get; set; }
}
