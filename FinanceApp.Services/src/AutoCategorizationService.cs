/*
 * Assigns categories to transactions that have none by matching each description against a fixed
 * keyword table. CategorizeAllAsync loads every uncategorized transaction and all categories
 * through one context. For each description it asks FindCategory for a category name, then sets
 * CategoryId when a category of that name exists, ignoring case. FindCategory is static and can be
 * called on its own; it picks the longest keyword found in the upper-cased description.
 */
using Microsoft.EntityFrameworkCore;
using FinanceApp.Data;

namespace FinanceApp.Services;

public class AutoCategorizationService
{
    /// <summary>
    /// Each call creates and disposes its own context from this factory, so the service keeps no
    /// context between calls.
    /// </summary>
    private readonly IDbContextFactory<AppDbContext> _dbFactory;

    public AutoCategorizationService(IDbContextFactory<AppDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <summary>
    /// Run auto-categorization on all transactions that have CategoryId == null.
    /// Returns the count of transactions that were categorized.
    /// </summary>
    public async Task<int> CategorizeAllAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // The transactions are loaded into memory and tracked, so changing CategoryId below is
        // picked up by SaveChangesAsync.
        var uncategorized = await db.Transactions
            .Where(t => t.CategoryId == null)
            .ToListAsync();

        if (uncategorized.Count == 0) return 0;

        // All categories are loaded once and searched in memory for each transaction, instead of
        // querying the database per row.
        var categories = await db.Categories.ToListAsync();
        int count = 0;

        foreach (var tx in uncategorized)
        {
            var catName = FindCategory(tx.Description);
            // A description that matches no keyword leaves the transaction uncategorized.
            if (catName == null) continue;

            // A rule name with no matching Categories row, such as "Credit Card Payment" when no
            // such category exists, leaves the transaction unchanged and uncounted.
            var cat = categories.FirstOrDefault(c =>
                c.Name.Equals(catName, StringComparison.OrdinalIgnoreCase));
            if (cat != null)
            {
                tx.CategoryId = cat.Id;
                count++;
            }
        }

        // The count includes only transactions that were assigned, and the save is skipped when
        // nothing changed.
        if (count > 0)
            await db.SaveChangesAsync();

        return count;
    }

    /// <summary>
    /// Each entry pairs a keyword with a category name. Order matters only between matching
    /// keywords of equal length, because FindCategory prefers the longest match. A name takes
    /// effect only if it equals a Categories row's name, ignoring case.
    /// </summary>
    private static readonly (string keyword, string category)[] Rules = new (string, string)[]
    {
        // Income
        ("PAYROLL", "Income"),
        ("DIRECT DEP", "Income"),
        ("PAYCHECK", "Income"),
        ("SALARY", "Income"),
        ("MITER PAYROLL", "Income"),
        ("TAX REFUND", "Income"),
        ("ZELLE", "Income"),

        // Housing
        ("MORTGAGE", "Housing"),
        ("RENT", "Housing"),
        ("HOA", "Housing"),
        ("PROPERTY TAX", "Housing"),

        // Utilities
        ("ELECTRIC", "Utilities"),
        ("FPL", "Utilities"),
        ("GAS", "Utilities"),
        ("WATER", "Utilities"),
        ("INTERNET", "Utilities"),
        ("COMCAST", "Utilities"),
        ("AT&T", "Utilities"),
        ("VERIZON", "Utilities"),
        ("SPECTRUM", "Utilities"),
        ("XFINITY", "Utilities"),
        ("CITY OF", "Utilities"),
        ("IONOS", "Utilities"),

        // Groceries
        ("WHOLE FOODS", "Groceries"),
        ("PUBLIX", "Groceries"),
        ("KROGER", "Groceries"),
        ("WALMART", "Groceries"),
        ("TARGET", "Groceries"),
        ("ALDI", "Groceries"),
        ("TRADER JOE", "Groceries"),
        ("COSTCO", "Groceries"),
        ("WINN DIXIE", "Groceries"),

        // Dining
        ("RESTAURANT", "Dining"),
        ("DOORDASH", "Dining"),
        ("UBER EATS", "Dining"),
        ("GRUBHUB", "Dining"),
        ("MCDONALD", "Dining"),
        ("STARBUCKS", "Dining"),
        ("CHICK-FIL", "Dining"),
        ("CHIPOTLE", "Dining"),
        ("DOMINO", "Dining"),
        ("PIZZA", "Dining"),
        ("WENDY", "Dining"),
        ("TACO BELL", "Dining"),
        ("SUBWAY", "Dining"),
        ("BURGER", "Dining"),
        ("PANERA", "Dining"),
        ("DUNKIN", "Dining"),

        // Transportation
        ("UBER", "Transportation"),
        ("LYFT", "Transportation"),
        ("GAS STATION", "Transportation"),
        ("SHELL", "Transportation"),
        ("CHEVRON", "Transportation"),
        ("SUNOCO", "Transportation"),
        ("AUTO", "Transportation"),
        ("PARKING", "Transportation"),
        ("SUNPASS", "Transportation"),
        ("TOLL", "Transportation"),
        ("E-ZPASS", "Transportation"),

        // Shopping
        ("AMAZON", "Shopping"),
        ("EBAY", "Shopping"),
        ("ETSY", "Shopping"),
        ("BEST BUY", "Shopping"),
        ("HOME DEPOT", "Shopping"),
        ("LOWES", "Shopping"),
        ("IKEA", "Shopping"),
        ("WAYFAIR", "Shopping"),
        ("MACY", "Shopping"),
        ("NORDSTROM", "Shopping"),

        // Subscriptions
        ("NETFLIX", "Subscriptions"),
        ("SPOTIFY", "Subscriptions"),
        ("HULU", "Subscriptions"),
        ("DISNEY", "Subscriptions"),
        ("APPLE", "Subscriptions"),
        ("GOOGLE", "Subscriptions"),
        ("MICROSOFT", "Subscriptions"),
        ("OPENAI", "Subscriptions"),
        ("ANTHROPIC", "Subscriptions"),
        ("CLAUDE", "Subscriptions"),
        ("CHATGPT", "Subscriptions"),
        ("AUDIBLE", "Subscriptions"),
        ("PRIME VIDEO", "Subscriptions"),
        ("YOUTUBE", "Subscriptions"),
        ("ADOBE", "Subscriptions"),
        ("DROPBOX", "Subscriptions"),

        // Healthcare
        ("PHARMACY", "Healthcare"),
        ("CVS", "Healthcare"),
        ("WALGREEN", "Healthcare"),
        ("HOSPITAL", "Healthcare"),
        ("DOCTOR", "Healthcare"),
        ("DENTAL", "Healthcare"),
        ("VISION", "Healthcare"),
        ("MEDICAL", "Healthcare"),

        // Transfers
        ("PAYPAL", "Transfers"),
        ("VENMO", "Transfers"),
        ("ZELLE", "Transfers"),
        ("WIRE", "Transfers"),
        ("TRANSFER", "Transfers"),
        ("AMERICAN EXPRESS ACH", "Credit Card Payment"),
        ("DISCOVER ACH", "Credit Card Payment"),

        // Insurance
        ("INSURANCE", "Insurance"),
        ("GEICO", "Insurance"),
        ("STATE FARM", "Insurance"),
        ("PROGRESSIVE", "Insurance"),
        ("ALLSTATE", "Insurance"),

        // Education
        ("TUITION", "Education"),
        ("SCHOOL", "Education"),
        ("UNIVERSITY", "Education"),
        ("UDEMY", "Education"),
        ("COURSERA", "Education"),

        // Personal Care
        ("SALON", "Personal Care"),
        ("BARBER", "Personal Care"),
        ("SPA", "Personal Care"),

        // Bank Fees
        ("MONTHLY SERVICE FEE", "Bank Fees"),
        ("OVERDRAFT", "Bank Fees"),
        ("ATM FEE", "Bank Fees"),

        // Business Expenses
        ("SSL2BUY", "Business Expenses"),
    };

    public static string? FindCategory(string? description)
    {
        // A null, empty or whitespace description returns null without scanning the rules.
        if (string.IsNullOrWhiteSpace(description)) return null;
        // Both the description and the keyword are upper-cased with the invariant culture, so
        // matching ignores case in the same way on every system culture.
        var upper = description.ToUpperInvariant();
        // Matching is by substring, and the longest keyword wins. "UBER EATS ORDER" contains both
        // UBER and UBER EATS, and the 9-character UBER EATS gives Dining over Transportation.
        // OrderByDescending is stable, so among matches of equal length the earlier rule wins:
        // ZELLE appears first as Income, so Income beats Transfers.
        return Rules
            .Where(r => upper.Contains(r.keyword.ToUpperInvariant()))
            .OrderByDescending(r => r.keyword.Length)
            .Select(r => r.category)
            .FirstOrDefault();
    }
}
