/*
 * Holds one NormalisedName per row under an integer key.
 */
namespace FinanceApp.Data.Models;

public class DismissedRecurring
{
    public int Id { get; set; }
    public string NormalisedName { get; set; } = string.Empty;
}
