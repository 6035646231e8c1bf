/*
 * Defines the Entity Framework Core context: one set per entity type, plus the relationship rules
 * and seed rows the model builder applies. Deleting a transaction removes its splits. Deleting a
 * category, or a linked account, leaves any split, goal or asset that pointed to it in place with
 * its reference set to null. Fifteen system categories are seeded with fixed ids.
 */
using FinanceApp.Data.Enums;
using FinanceApp.Data.Models;
using Microsoft.EntityFrameworkCore;

namespace FinanceApp.Data;

public class AppDbContext : DbContext
{
    /// <summary>
    /// Provider and connection come only from the options passed in, since the class overrides no
    /// OnConfiguring.
    /// </summary>
    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options) { }

    /// <summary>
    /// Each set is an expression over Set&lt;T&gt;(), so every access asks the context for its set
    /// instead of reading a field filled at construction.
    /// </summary>
    public DbSet<Account> Accounts => Set<Account>();
    public DbSet<Transaction> Transactions => Set<Transaction>();
    public DbSet<Category> Categories => Set<Category>();
    public DbSet<Budget> Budgets => Set<Budget>();
    public DbSet<BudgetEnvelope> BudgetEnvelopes => Set<BudgetEnvelope>();
    public DbSet<MerchantRule> MerchantRules => Set<MerchantRule>();
    public DbSet<Goal> Goals => Set<Goal>();
    public DbSet<Asset> Assets => Set<Asset>();
    public DbSet<DismissedRecurring> DismissedRecurrings => Set<DismissedRecurring>();
    public DbSet<AppUser> AppUsers => Set<AppUser>();
    public DbSet<BankConnection> BankConnections => Set<BankConnection>();
    public DbSet<TransactionSplit> TransactionSplits => Set<TransactionSplit>();
    public DbSet<PridavelntGoal> PridavelntGoals => Set<PridavelntGoal>();
    public DbSet<DebtPayoffPlan> DebtPayoffPlans => Set<DebtPayoffPlan>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Tables and columns match the hand-written SQL in Program.InitializeDatabaseAsync.
        modelBuilder.Entity<Transaction>()
            .HasMany(t => t.Splits).WithOne().HasForeignKey(s => s.TransactionId)
            .OnDelete(DeleteBehavior.Cascade);
        // SetNull works here because CategoryId on a split is nullable; deleting a category turns
        // its splits uncategorised instead of deleting them.
        modelBuilder.Entity<TransactionSplit>()
            .HasOne(s => s.Category).WithMany().HasForeignKey(s => s.CategoryId)
            .OnDelete(DeleteBehavior.SetNull);
        // A goal outlives its linked account: LinkedAccountId becomes null when the account is
        // deleted.
        modelBuilder.Entity<Goal>()
            .HasOne(g => g.LinkedAccount).WithMany().HasForeignKey(g => g.LinkedAccountId)
            .OnDelete(DeleteBehavior.SetNull);
        // Assets follow the same rule as goals, keeping the asset and clearing LinkedAccountId.
        modelBuilder.Entity<Asset>()
            .HasOne(a => a.LinkedAccount).WithMany().HasForeignKey(a => a.LinkedAccountId)
            .OnDelete(DeleteBehavior.SetNull);
        // The index is not unique, so two rules may share the same Pattern.
        modelBuilder.Entity<MerchantRule>().HasIndex(r => r.Pattern);

        // Base categories 1-15. The seeding at start-up adds 16-24 under Housing (2),
        // Transportation (5) and Utilities (6); the auto-categorize rules file their keywords
        // under these names.
        modelBuilder.Entity<Category>().HasData(
            Base(1,  "Income",           "#1A7A3C"),
            Base(2,  "Housing",          "#1565C0"),
            Base(3,  "Groceries",        "#43A047"),
            Base(4,  "Dining out",       "#E89F4A"),
            Base(5,  "Transportation",   "#607D8B"),
            Base(6,  "Utilities",        "#00838F"),
            Base(7,  "Shopping",         "#D87A9C"),
            Base(8,  "Entertainment",    "#9985B8"),
            Base(9,  "Subscriptions",    "#7E57C2"),
            Base(10, "Healthcare",       "#C0392B"),
            Base(11, "Debt payments",    "#B56576"),
            Base(12, "Transfers",        "#78909C"),
            Base(13, "Business income",  "#2E7D32", OwnerType.Business),
            Base(14, "Business expense", "#6D4C41", OwnerType.Business),
            Base(15, "Uncategorized",    "#9E9E9E"));
    }

    /// <summary>
    /// Every seeded row gets IsSystem true, no parent, and OwnerType Shared unless Business is
    /// passed. HasData needs these explicit ids, so changing one changes the seed data.
    /// </summary>
    private static Category Base(int id, string name, string color, OwnerType owner = OwnerType.Shared)
        => new() { Id = id, Name = name, Color = color, OwnerType = owner, IsSystem = true };
}
