/*
 * Assigns categories to transactions by matching upper-cased descriptions against a fixed table of
 * keyword-to-category-name rules, then looking up that category name in the Categories table.
 * RunAsync loads the uncategorized transactions, picks at most one rule for each, and writes all
 * assignments with a single SaveChangesAsync. ReRunAllAsync first clears and saves every
 * assignment, then hands off to RunAsync, which only touches rows whose CategoryId is null. A rule
 * whose category name has no matching row leaves the transaction untouched.
 */
using Microsoft.EntityFrameworkCore;
using FinanceApp.Data;
using FinanceApp.Data.Models;

namespace FinanceApp.Services
{
    /// <summary>
    /// A pattern counts if it appears anywhere in the description, so short patterns such as "TOLL"
    /// or "RENT" also match longer words that contain them, and "FPL " needs a trailing space.
    /// Among the matching rules the longest pattern wins. When two patterns are the same length,
    /// the entry listed earlier wins, because OrderByDescending keeps equal keys in their original
    /// order, so a pattern listed twice always resolves to its first entry.
    /// </summary>
    public static class AutoCategorize
    {
        // (description keyword, category name)
        private static readonly (string Pattern, string Category)[] Rules =
        {
            // ---- Income ----
            ("MITER PAYROLL", "Income"),
            ("DIRECT DEP", "Income"),
            ("PAYROLL", "Income"),
            ("PAYCHECK", "Income"),
            ("SALARY", "Income"),
            ("TAX REFUND", "Income"),
            ("INTEREST PAYMENT", "Income"),
            ("CASHBACK BONUS", "Business income"),
            ("PAYMENT THANK YOU", "Debt payments"),

            // ---- Housing / utilities / recurring bills ----
            ("PENNYMAC", "Housing"),
            ("MORTGAGE", "Housing"),
            ("RENT", "Housing"),
            ("HOA", "Housing"),
            ("INTERNET PAYMENT", "Debt payments"),
            ("ONLINE PAYMENT", "Debt payments"),
            ("PAYMENT TO CHASE", "Debt payments"),
            ("PAYMENT TO AMEX", "Debt payments"),
            ("AMERICAN EXPRESS ACH", "Debt payments"),
            ("DISCOVER E-PAYMENT", "Debt payments"),
            ("DISCOVER E-PAY", "Debt payments"),
            ("E-PAYMENT", "Debt payments"),
            ("INTEREST CHARGE", "Debt payments"),
            ("FPL ", "Electric"),
            ("ELECTRIC", "Electric"),
            ("DUKE ENERGY", "Electric"),
            ("CITY OF", "Water"),
            ("WATER BILL", "Water"),
            ("WATER DEPT", "Water"),
            ("INTERNET", "Internet / Cable"),
            ("COMCAST", "Internet / Cable"),
            ("XFINITY", "Internet / Cable"),
            ("SPECTRUM", "Internet / Cable"),
            ("DIRECTV", "Internet / Cable"),
            ("AT&T", "Phone"),
            ("VERIZON", "Phone"),
            ("T-MOBILE", "Phone"),
            ("SPRINT", "Phone"),
            ("IONOS", "Internet / Cable"),
            ("MONTHLY SERVICE FEE", "Utilities"),

            // ---- Groceries ----
            ("SAMS SCAN", "Groceries"),
            ("SAMS CLUB", "Groceries"),
            ("WHOLE FOODS", "Groceries"),
            ("PUBLIX", "Groceries"),
            ("KROGER", "Groceries"),
            ("WINN DIXIE", "Groceries"),
            ("ALDI", "Groceries"),
            ("TRADER JOE", "Groceries"),
            ("COSTCO", "Groceries"),
            ("INSTACART", "Groceries"),

            // ---- Dining ----
            ("DOORDASH", "Dining out"),
            ("UBER EATS", "Dining out"),
            ("GRUBHUB", "Dining out"),
            ("DOMINO", "Dining out"),
            ("PIZZA", "Dining out"),
            ("WENDY", "Dining out"),
            ("MCDONALD", "Dining out"),
            ("STARBUCKS", "Dining out"),
            ("CHICK-FIL", "Dining out"),
            ("CHIPOTLE", "Dining out"),
            ("TACO BELL", "Dining out"),
            ("PANERA", "Dining out"),
            ("SUBWAY", "Dining out"),
            ("BURGER KING", "Dining out"),
            ("RESTAURANT", "Dining out"),

            // ---- Shopping ----
            ("AMAZON MKTPL", "Shopping"),
            ("AMAZON.COM", "Shopping"),
            ("AMZN MKTP", "Shopping"),
            ("AMAZON DIGIT", "Subscriptions"),
            ("EBAY", "Shopping"),
            ("THE HOME DEPOT", "Shopping"),
            ("HOME DEPOT", "Shopping"),
            ("LOWES", "Shopping"),
            ("BEST BUY", "Shopping"),
            ("TARGET", "Shopping"),
            ("WALMART", "Shopping"),
            ("WAYFAIR", "Shopping"),
            ("IKEA", "Shopping"),
            ("O'REILLY", "Transportation"),
            ("OREILLY", "Transportation"),
            ("AUTOZONE", "Transportation"),
            ("NAPA AUTO", "Transportation"),

            // ---- Auto / transport ----
            ("SUNPASS", "Transportation"),
            ("TOLL", "Transportation"),
            ("UBER", "Transportation"),
            ("LYFT", "Transportation"),
            ("SHELL", "Gas"),
            ("CHEVRON", "Gas"),
            ("SUNOCO", "Gas"),
            ("EXXON", "Gas"),
            ("MOBIL", "Gas"),
            ("CIRCLE K", "Gas"),
            ("WAWA", "Gas"),
            ("SPEEDWAY", "Gas"),
            ("GEICO", "Car Insurance"),
            ("STATE FARM", "Car Insurance"),
            ("PROGRESSIVE", "Car Insurance"),
            ("ALLSTATE", "Car Insurance"),
            ("USAA", "Car Insurance"),
            ("PARKING", "Transportation"),

            // ---- Subscriptions ----
            ("NETFLIX", "Subscriptions"),
            ("SPOTIFY", "Subscriptions"),
            ("HULU", "Subscriptions"),
            ("DISNEY", "Subscriptions"),
            ("APPLE", "Subscriptions"),
            ("GOOGLE", "Subscriptions"),
            ("MICROSOFT", "Subscriptions"),
            ("OPENAI", "Subscriptions"),
            ("ANTHROPIC", "Subscriptions"),
            ("CLAUDE.AI", "Subscriptions"),
            ("CHATGPT", "Subscriptions"),
            ("AUDIBLE", "Subscriptions"),
            ("PRIME VIDEO", "Subscriptions"),
            ("YOUTUBE", "Subscriptions"),
            ("ADOBE", "Subscriptions"),
            ("DROPBOX", "Subscriptions"),
            ("IDENTITY THEFT", "Subscriptions"),

            // ---- Healthcare ----
            ("CVS", "Healthcare"),
            ("WALGREEN", "Healthcare"),
            ("PHARMACY", "Healthcare"),
            ("HOSPITAL", "Healthcare"),
            ("DENTAL", "Healthcare"),
            ("MEDICAL", "Healthcare"),

            // ---- Transfers ----
            ("PAYPAL", "Transfers"),
            ("VENMO", "Transfers"),
            ("ZELLE", "Transfers"),
            ("WIRE", "Transfers"),
            ("ACH TRANSFER", "Transfers"),
            ("SSL2BUY", "Business expense"),
            ("INSURANCE", "Healthcare"),
            ("GEICO", "Transportation"),
            ("PROGRESSIVE", "Transportation"),
            ("STATE FARM", "Healthcare"),
        };

        /// <summary>
        /// Apply rules to any transactions that don't have a category yet.
        /// Existing assignments are never overwritten.
        /// Returns the count of transactions that got categorized this run.
        /// </summary>
        public static async Task<int> RunAsync(AppDbContext db)
        {
            // Only rows without a category are loaded and tracked, and all of them are held in
            // memory before matching starts.
            var uncat = await db.Transactions
                .Where(t => t.CategoryId == null)
                .ToListAsync();
            // Returns 0 without loading categories or saving.
            if (uncat.Count == 0) return 0;

            // Build a name -> id lookup once.
            var cats = await db.Categories.ToListAsync();
            // Upper-cased keys let rule categories match category names whatever their case.
            // ToDictionary throws if two names differ only by case, which stops the run before any
            // assignment is made.
            var byName = cats.ToDictionary(c => c.Name.ToUpperInvariant(), c => c.Id);

            int updated = 0;
            foreach (var t in uncat)
            {
                // A null description becomes empty, which contains no pattern. Example: "INTERNET
                // PAYMENT 1234" contains both "INTERNET" (8 chars) and "INTERNET PAYMENT" (16), so
                // it gets "Debt payments" rather than "Internet / Cable".
                string upper = (t.Description ?? "").ToUpperInvariant();
                // Choose the LONGEST matching pattern — "AMAZON DIGITAL" should beat "AMAZON"
                var hit = Rules
                    .Where(r => upper.Contains(r.Pattern.ToUpperInvariant()))
                    .OrderByDescending(r => r.Pattern.Length)
                    .FirstOrDefault();
                // When nothing matches, FirstOrDefault returns the default tuple with both fields
                // null, and skipping here keeps that null Category away from ToUpperInvariant.
                if (hit.Pattern == null && hit.Category == null) continue;

                var key = hit.Category.ToUpperInvariant();
                // A rule naming a category with no row is ignored, and the transaction stays
                // uncategorized and is not counted.
                if (byName.TryGetValue(key, out int catId))
                {
                    t.CategoryId = catId;
                    updated++;
                }
            }
            // Saves once for all assignments, and not at all when nothing was assigned.
            if (updated > 0) await db.SaveChangesAsync();
            return updated;
        }

        /// <summary>
        /// Force re-categorize ALL transactions (clears existing assignments first).
        /// Use this when you've updated the rules and want to re-run them.
        /// </summary>
        public static async Task<int> ReRunAllAsync(AppDbContext db)
        {
            // Clear all existing assignments
            var all = await db.Transactions.ToListAsync();
            foreach (var t in all) t.CategoryId = null;
            // The cleared values must be saved before RunAsync runs its CategoryId == null query,
            // because that query is evaluated against the database. Transactions that no rule
            // matches end up uncategorized, even if they had a category before.
            await db.SaveChangesAsync();

            // Now run normally
            return await RunAsync(db);
        }
    }
}
