/*
 * One scored health metric, shown as a points label and a bar whose width follows the score.
 */
using System;

namespace FinanceApp.UI.ViewModels;

public class HealthScoreItem
{
    public string Label    { get; set; } = "";
    public string Value    { get; set; } = "";
    public int    Score    { get; set; }
    public int    MaxScore { get; set; }
    public string Color    { get; set; } = "#1E6EC8";
    public string Icon     { get; set; } = "●";
    public string Tip      { get; set; } = "";
    public string ScoreLabel => $"{Score}pts";
    /// <summary>
    /// This scales Score/MaxScore to 200 with a floor of 2, so 15 of 20 gives 150. A MaxScore of 0
    /// gives infinity, or NaN for a zero score, because double division does not throw.
    /// </summary>
    public double BarWidth   => Math.Max(2, (double)Score / MaxScore * 200);
}
