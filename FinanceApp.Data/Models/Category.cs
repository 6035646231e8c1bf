/*
 * A category. ParentCategoryId can nest it under another, and the seeded rows carry IsSystem set.
 */
using FinanceApp.Data.Enums;

namespace FinanceApp.Data.Models;

public class Category
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Color { get; set; }
    public int? ParentCategoryId { get; set; }
    public OwnerType OwnerType { get; set; }
    public bool IsSystem { get; set; }
}
