/*
 * A user of the app with a role, an optional PIN hash and avatar display details.
 */
namespace FinanceApp.Data.Models;

public class AppUser
{
    public int Id { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    /// <summary>"Owner", "Editor" or "Viewer".</summary>
    public string Role { get; set; } = "Viewer";
    public string? PinHash { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public string AvatarColor { get; set; } = "#1E6EC8";

    /// <summary>
    /// Takes the first letter of at most two space-separated words, upper-cased: "ann marie lee"
    /// gives "AM", and an empty name gives "".
    /// </summary>
    public string Initials => string.Concat(FullName
        .Split(' ', StringSplitOptions.RemoveEmptyEntries)
        .Take(2)
        .Select(w => char.ToUpperInvariant(w[0])));
}
