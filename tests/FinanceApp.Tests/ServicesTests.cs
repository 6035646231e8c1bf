/*
 * Exercises the app's non-UI services against a fresh test profile whose SQLite database is
 * reached through `TestApp`, plus a private temp folder for input files and licence caches. Each
 * test seeds rows through short-lived `AppDbContext` instances from `NewDb()` and calls a service.
 * It then reads the outcome back through another context, so every check sees what was committed
 * rather than tracked entities. Several services keep static state: transaction rules, undo, and
 * the integrity flags. Tests that touch that state reset it in `finally` blocks, or end with a
 * call that clears it, so later tests start clean.
 */
using FinanceApp.Core.Services;
using FinanceApp.Data;
using FinanceApp.Data.Enums;
using FinanceApp.Data.Models;
using FinanceApp.Services;
using FinanceApp.Services.Licensing;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using FinanceApp.UI.Services;

namespace FinanceApp.Tests;

/// <summary>The services of 001/002 on the fixture's fresh profile and SQLite database.</summary>
public sealed class ServicesTests : IDisposable
{
    private readonly TestApp _app = TestApp.Create(_ => { });   // saved defaults: Create() alone leaves no Vaultly folder for the database
    /// <summary>
    /// Holds the files a test writes (statements, caches, damaged databases); it is separate from
    /// the profile folder and is deleted on dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("fa-services-").FullName;
    /// <summary>
    /// Built from the saved `UserSettings` at each access, so it follows whatever database the
    /// fixture configured rather than a copy taken at construction.
    /// </summary>
    private string ConnStr => UserSettingsService.GetConnectionString(_app.Get<UserSettings>());
    /// <summary>
    /// The database file path itself, which the backup tests pass to `AutoBackupService` in place
    /// of a connection string.
    /// </summary>
    private string DbPath => new SqliteConnectionStringBuilder(ConnStr).DataSource;

    public void Dispose()
    {
        _app.Dispose();
        // Deletion is best effort: a handle still open on a file here must not fail the test
        // during cleanup.
        try { Directory.Delete(_dir, true); } catch { }
    }

    private AppDbContext NewDb() => _app.NewDb();
    private T Get<T>() where T : notnull => _app.Get<T>();

    /// <summary>
    /// Commits the account at once and returns the database-assigned id, so the service under test
    /// finds it through its own context.
    /// </summary>
    private int AddAccount(string name, decimal balance = 0, decimal? rate = null, decimal? minPay = null)
    {
        using var db = NewDb();
        var a = new Account { Name = name, Balance = balance, InterestRate = rate, MinimumPayment = minPay, AccountType = AccountType.Checking };
        db.Accounts.Add(a);
        db.SaveChanges();
        return a.Id;
    }

    /// <summary>
    /// Writes into the per-test folder; the name may contain a subfolder, as the backup test does,
    /// as long as that folder already exists.
    /// </summary>
    private string WriteFile(string name, string text)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    // ── Import ────────────────────────────────────────────────────────────────

    private const string SgmlOfx = """
        OFXHEADER:100
        DATA:OFXSGML
        VERSION:102
        SECURITY:NONE
        ENCODING:USASCII
        CHARSET:1252

        <OFX>
        <BANKMSGSRSV1><STMTTRNRS><STMTRS>
        <CURDEF>USD
        <BANKACCTFROM>
        <BANKID>121000248
        <ACCTID>000012345678
        <ACCTTYPE>CHECKING
        </BANKACCTFROM>
        <BANKTRANLIST>
        <DTSTART>20240101
        <DTEND>20240131
        <STMTTRN>
        <TRNTYPE>DEBIT
        <DTPOSTED>20240115120000.000[-5:EST]
        <TRNAMT>-42.50
        <FITID>2024011501
        <NAME>STARBUCKS #1234
        <MEMO>Card purchase
        </STMTTRN>
        <STMTTRN>
        <TRNTYPE>CHECK
        <DTPOSTED>20240120
        <TRNAMT>-100.00
        <FITID>2024012001
        <CHECKNUM>1042
        <NAME>CHECK 1042
        </STMTTRN>
        <STMTTRN>
        <TRNTYPE>CREDIT
        <DTPOSTED>20240131
        <TRNAMT>2500.00
        <FITID>2024013101
        <NAME>ACME PAYROLL
        </STMTTRN>
        </BANKTRANLIST>
        </STMTRS></STMTTRNRS></BANKMSGSRSV1>
        </OFX>
        """;

    /// <summary>
    /// The XML form of the same format: closed tags, an escaped ampersand, and a credit-card
    /// message set instead of a bank one.
    /// </summary>
    private const string XmlQfx = """
        <?xml version="1.0" encoding="UTF-8" standalone="no"?>
        <?OFX OFXHEADER="200" VERSION="211" SECURITY="NONE" OLDFILEUID="NONE" NEWFILEUID="NONE"?>
        <OFX>
          <SIGNONMSGSRSV1><SONRS><STATUS><CODE>0</CODE><SEVERITY>INFO</SEVERITY></STATUS><INTU.BID>3000</INTU.BID></SONRS></SIGNONMSGSRSV1>
          <CREDITCARDMSGSRSV1><CCSTMTTRNRS><CCSTMTRS>
            <BANKTRANLIST>
              <STMTTRN><TRNTYPE>DEBIT</TRNTYPE><DTPOSTED>20240203000000</DTPOSTED><TRNAMT>-19.99</TRNAMT><FITID>QX-1</FITID><NAME>NETFLIX.COM &amp; CO</NAME></STMTTRN>
              <STMTTRN><TRNTYPE>CREDIT</TRNTYPE><DTPOSTED>20240210</DTPOSTED><TRNAMT>50.00</TRNAMT><FITID>QX-2</FITID><NAME>PAYMENT THANK YOU</NAME></STMTTRN>
            </BANKTRANLIST>
          </CCSTMTRS></CCSTMTTRNRS></CREDITCARDMSGSRSV1>
        </OFX>
        """;

    /// <summary>
    /// The SGML file holds three transactions, so the first import must report 3 and the second
    /// must skip all 3 by their transaction ids.
    /// </summary>
    [Fact]
    public async Task OfxImport_WritesTransactions_UpdatesBalance_RunsRules_AndSkipsDuplicates()
    {
        var accountId = AddAccount("Checking", balance: 100m);
        var file = WriteFile("statement.ofx", SgmlOfx);
        var importer = Get<OFXImportService>();

        // `Rules` is a static list shared by every `TransactionRulesService`; the `finally` below
        // clears it so later tests see no rules.
        TransactionRulesService.Rules.Add(new TransactionRule { Field = RuleField.Description, Condition = RuleCondition.Contains, Value = "starbucks", CategoryName = "Dining out" });
        try
        {
            var first = await importer.ImportOFXAsync(accountId, file);
            Assert.True(first.IsSuccess, first.Summary);
            Assert.Equal(3, first.Imported);

            using (var db = NewDb())
            {
                // Ordering by date puts the card purchase, the check and the payroll credit at
                // indexes 0, 1 and 2.
                var txs = await db.Transactions.Include(t => t.Category).OrderBy(t => t.TransactionDate).ToListAsync();
                Assert.All(txs, t => Assert.True(t.IsImported && t.AccountId == accountId));
                var coffee = txs[0];
                // The timestamp carries a time and a zone suffix, yet only the calendar date is
                // expected to be kept.
                Assert.Equal(new DateTime(2024, 1, 15), coffee.TransactionDate);
                Assert.Equal(-42.50m, coffee.Amount);
                Assert.Equal("STARBUCKS #1234", coffee.Description);
                Assert.Equal("Card purchase", coffee.Notes);
                Assert.Equal(TransactionType.Expense, coffee.TransactionType);
                Assert.Equal("Dining out", coffee.Category?.Name);        // the rule ran on import
                // The second transaction has a `CHECKNUM` and no `MEMO`, so its notes are built
                // from the check number.
                Assert.Equal("Check #1042", txs[1].Notes);
                Assert.Equal(TransactionType.Income, txs[2].TransactionType);
                // The opening 100 plus the three signed amounts: 100 − 42.50 − 100 + 2500 =
                // 2457.50.
                Assert.Equal(100m - 42.50m - 100m + 2500m, (await db.Accounts.FindAsync(accountId))!.Balance);
            }

            var again = await importer.ImportOFXAsync(accountId, file);
            Assert.Equal((0, 3), (again.Imported, again.Skipped));
            Assert.Equal("All 3 transactions already exist — nothing new to import.", again.Summary);
        }
        finally { TransactionRulesService.Rules.Clear(); }
    }

    [Fact]
    public async Task QfxImport_ReadsTheXmlForm()
    {
        var accountId = AddAccount("Card");
        var result = await Get<OFXImportService>().ImportOFXAsync(accountId, WriteFile("card.qfx", XmlQfx));

        Assert.Equal(2, result.Imported);
        using var db = NewDb();
        // The file's `FITID` is stored in `PlaidTransactionId`, which is how an imported row is
        // found again.
        var netflix = await db.Transactions.SingleAsync(t => t.PlaidTransactionId == "QX-1");
        Assert.Equal("NETFLIX.COM & CO", netflix.Description);
        Assert.Equal(-19.99m, netflix.Amount);
        Assert.Equal(new DateTime(2024, 2, 3), netflix.TransactionDate);
    }

    /// <summary>
    /// The first line is an account caption, not a header, so the importer has to search for the
    /// row naming Date, Description and Amount.
    /// </summary>
    [Fact]
    public async Task CsvImport_FindsTheHeader_ParsesAmounts_AndKeepsRepeatedRowsOnce()
    {
        var accountId = AddAccount("Checking");
        var csv = WriteFile("export.csv", """
            Account,Checking ****5678
            Date,Description,Amount
            01/05/2024,"COFFEE, BEANS & CO",-4.50
            01/05/2024,"COFFEE, BEANS & CO",-4.50
            01/06/2024,PAYCHECK,"$1,200.00"
            2024-01-07,RENT,(950.00)
            """);
        var importer = Get<OFXImportService>();

        var first = await importer.ImportCSVAsync(accountId, csv);
        // Both identical coffee rows count, so duplicates inside one file are kept. Re-importing
        // the same file then skips all four.
        Assert.Equal(4, first.Imported);
        var again = await importer.ImportCSVAsync(accountId, csv);
        Assert.Equal((0, 4), (again.Imported, again.Skipped));

        using var db = NewDb();
        var amounts = await db.Transactions.OrderBy(t => t.Id).Select(t => t.Amount).ToListAsync();
        Assert.Equal(new[] { -4.50m, -4.50m, 1200m, -950m }, amounts);
        Assert.Equal("COFFEE, BEANS & CO", (await db.Transactions.FirstAsync()).Description);
        // Two coffees at −4.50, the rent in parentheses read as −950, and 1200 parsed from
        // "$1,200.00": −4.50 − 4.50 − 950 + 1200 = 241.
        Assert.Equal(1200m - 959m, (await db.Accounts.FindAsync(accountId))!.Balance);

        // Debit/credit columns instead of one signed amount.
        var split = await importer.ImportCSVAsync(accountId, WriteFile("split.csv", """
            Posted Date,Payee,Debit,Credit
            02/01/2024,GROCER,25.10,
            02/02/2024,REFUND,,5.00
            """));
        Assert.Equal(2, split.Imported);
        // A value in the Debit column becomes a negative amount. The shared `db` context sees this
        // import because its query runs after the import.
        Assert.Equal(1, await db.Transactions.CountAsync(t => t.Description == "GROCER" && t.Amount == -25.10m));
    }

    [Fact]
    public async Task Import_ReportsFilesItCannotRead()
    {
        var accountId = AddAccount("Checking");
        var importer = Get<OFXImportService>();

        var noAmount = await importer.ImportCSVAsync(accountId, WriteFile("bad.csv", "Date,Description\n01/05/2024,X\n"));
        var notOfx = await importer.ImportOFXAsync(accountId, WriteFile("bad.ofx", "hello"));
        var missing = await importer.ImportOFXAsync(accountId, Path.Combine(_dir, "nope.ofx"));
        var noAccount = await importer.ImportOFXAsync(9999, WriteFile("ok.ofx", SgmlOfx));

        Assert.All(new[] { noAmount, notOfx, missing, noAccount }, r => Assert.False(r.IsSuccess));
        Assert.Contains("Amount", noAmount.Summary);
        using var db = NewDb();
        Assert.Equal(0, await db.Transactions.CountAsync());
    }

    // ── Licence and trial ─────────────────────────────────────────────────────

    /// <summary>A gate whose licence server is a closed loopback port: every call is refused.</summary>
    private LicenseGate Gate() => new(
        new LicenseClient(new HttpClient { BaseAddress = new Uri("http://127.0.0.1:9"), Timeout = TimeSpan.FromSeconds(5) }),
        new LicenseCache(Path.Combine(_dir, "license.json")),
        new TrialCache(Path.Combine(_dir, "trial.json")));

    /// <summary>
    /// Each `Gate()` call builds new objects over the same two cache files, so a second gate stands
    /// for the next launch reading what the first one saved.
    /// </summary>
    [Fact]
    public async Task Trial_StartsOnce_AndIsReadBackByTheNextLaunch()
    {
        Assert.Equal(LicenseState.Unlicensed, (await Gate().EnsureValidAsync()).State);

        var started = await Gate().StartTrialAsync();
        Assert.Equal(LicenseState.TrialActive, started.State);
        // A newly started trial has 30 days left.
        Assert.Equal(30, started.TrialDaysRemaining);

        var relaunch = await Gate().EnsureValidAsync();
        Assert.Equal(LicenseState.TrialActive, relaunch.State);
        Assert.True(relaunch.CanLaunch);
        // Asking for a trial while one is running returns the saved one, so its start time is
        // unchanged.
        Assert.Equal(started.Trial!.StartedAt, (await Gate().StartTrialAsync()).Trial!.StartedAt);   // clock not restarted

        // An ended trial blocks launch and cannot be started again.
        new TrialCache(Path.Combine(_dir, "trial.json")).Save(new TrialSnapshot
        {
            StartedAt = DateTime.UtcNow.AddDays(-40), ExpiresAt = DateTime.UtcNow.AddDays(-10), MachineId = MachineIdProvider.GetMachineId(),
        });
        var ended = await Gate().EnsureValidAsync();
        Assert.Equal(LicenseState.TrialExpired, ended.State);
        Assert.False(ended.CanLaunch || ended.CanStartTrial);
    }

    /// <summary>
    /// With the server unreachable, activation must fail with a network message, write no licence
    /// cache, and leave the next launch unlicensed.
    /// </summary>
    [Fact]
    public async Task Activation_IsRefused_WhenTheLicenceServerCannotBeReached()
    {
        var gate = Gate();
        var info = await gate.ActivateAsync("ABCDE-FGHIJ-KLMNO-PQRST");

        Assert.Equal(LicenseState.Unlicensed, info.State);
        Assert.False(info.CanLaunch);
        Assert.StartsWith("Network error", info.Message);
        Assert.False(File.Exists(Path.Combine(_dir, "license.json")));
        Assert.Equal(LicenseState.Unlicensed, (await Gate().EnsureValidAsync()).State);
    }

    /// <summary>
    /// A cached active licence is judged by age and by machine id, with no server involved.
    /// </summary>
    [Fact]
    public async Task LicenseCache_AStaleOrForeignSnapshot_DoesNotLaunch()
    {
        var cache = new LicenseCache(Path.Combine(_dir, "license.json"));
        LicenseSnapshot Snapshot(int daysAgo, string? machine = null) => new()
        {
            LicenseKey = "KEY", MachineId = machine ?? MachineIdProvider.GetMachineId(), Status = "active",
            LastValidatedAt = DateTime.UtcNow.AddDays(-daysAgo),
        };

        // Last validated 31 days ago: past the offline allowance, so the state is
        // `OfflineCacheStale` and launch is blocked.
        cache.Save(Snapshot(31));
        var stale = await Gate().EnsureValidAsync();
        Assert.Equal(LicenseState.OfflineCacheStale, stale.State);
        Assert.False(stale.CanLaunch);

        // Recently validated, but with a machine id that is not this one, so the cache is ignored
        // and the state is plain unlicensed.
        cache.Save(Snapshot(2, machine: "another-machine"));
        Assert.Equal(LicenseState.Unlicensed, (await Gate().EnsureValidAsync()).State);
    }

    // ── Debt payoff and Pridavelnt ────────────────────────────────────────────

    [Fact]
    public async Task DebtPayoff_OrdersByStrategy_AndRollsMinimumsForward()
    {
        // Card A: 1000 at 12% (1% a month), 100 a month. By hand: 910, 819.10, ... 58.98 after
        // ten payments, so the 11th ends it; interest = 10*100 + 58.98488 - 1000.
        AddAccount("Card A", -1000m, 0.12m, 100m);
        // Card B is interest-free, with 300 owed and 50 a month, so on minimums alone it ends
        // after 6 payments.
        AddAccount("Card B", -300m, 0m, 50m);
        // A positive balance is not a debt, and an account with no minimum payment is left out of
        // the plan, so only the two cards appear.
        AddAccount("Savings", 5000m, 0.02m, 0m);          // not a debt
        AddAccount("No minimum", -200m, 0.10m, null);     // not planned
        using var db = NewDb();
        var service = new DebtPayoffService(db);

        // Avalanche ranks by interest rate, so Card A at 12% comes before Card B at 0%.
        var avalanche = await service.CalculatePayoffPlanAsync(DebtPayoffStrategy.Avalanche);
        Assert.Equal(new[] { "Card A", "Card B" }, avalanche.Select(r => r.Account.Name));
        Assert.Equal(11, avalanche[0].MonthsToPayoff);
        Assert.Equal(58.98m, Math.Round(avalanche[0].TotalInterestPaid, 2));
        // B's minimums end it in month 6, before A ends in month 11, so B's month count is 6. Its
        // reported payment still includes A's freed 100.
        Assert.Equal((150m, 6), (avalanche[1].MonthlyPayment, avalanche[1].MonthsToPayoff));   // 50 + A's 100 once A is paid; minimums alone end B first

        // Snowball ranks by balance, so B's 300 comes before A's 1000.
        var snowball = await service.CalculatePayoffPlanAsync(DebtPayoffStrategy.Snowball);
        Assert.Equal(new[] { "Card B", "Card A" }, snowball.Select(r => r.Account.Name));
        Assert.Equal(6, snowball[0].MonthsToPayoff);
        Assert.Equal(150m, snowball[1].MonthlyPayment);

        // Compares the chosen strategy plus 100 extra a month against another plan; the test only
        // requires a positive saving.
        Assert.True(await service.CalculateInterestSavingsAsync(DebtPayoffStrategy.Avalanche, 100m) > 0);
    }

    [Fact]
    public async Task Pridavelnt_ProjectsCompoundGrowth_AndTheExtraNeeded()
    {
        // 12 months at 1%: 1000*1.01^12 + (100 + 50% match)*((1.01^12-1)/0.01) = 3029.20.
        int goalId;
        // The goal is committed through its own context; the calculator then reads it back through
        // `ctx`, as the app would.
        using (var db = NewDb())
        {
            var g = new PridavelntGoal
            {
                TargetPridavelntDate = DateTime.Now.AddDays(365), TargetNestEgg = 3000m, CurrentSavings = 1000m,
                MonthlyContribution = 100m, ExpectedAnnualReturn = 0.12m, EmployerMatchPercent = 0.5m,
            };
            db.PridavelntGoals.Add(g);
            db.SaveChanges();
            goalId = g.Id;
        }
        using var ctx = NewDb();
        var service = new PridavelntCalculatorService(ctx);

        var p = await service.ProjectAsync(goalId);
        Assert.Equal(3029.20m, Math.Round(p.ProjectedBalance, 2));
        Assert.True(p.IsOnTrack);
        // The projection exceeds the 3000 target by 3029.20 − 3000 = 29.20, so the sign is
        // positive when the goal is on track.
        Assert.Equal(29.20m, Math.Round(p.ShortfallOrSurplus, 2));
        // A one-year horizon yields a single data point.
        Assert.Single(p.DataPoints);

        // To reach 5000: (5000 - 1126.83) / (1.5 * 12.6825) - 100 = 103.60, rounded up to 104.
        p.Goal.TargetNestEgg = 5000m;
        Assert.Equal(104m, service.CalculateRequiredExtraContribution(p.Goal));

        p.Goal.TargetPridavelntDate = DateTime.Now.AddDays(-1);
        // A target date already past cannot be on track.
        Assert.False(service.Project(p.Goal).IsOnTrack);
        // An id with no stored goal is rejected with `ArgumentException`.
        await Assert.ThrowsAsync<ArgumentException>(() => service.ProjectAsync(9999));
    }

    // ── Recurring, rules, merchant cleaning ───────────────────────────────────

    [Fact]
    public async Task RecurringDetection_FindsRegularPayments_AndHonoursDismissals()
    {
        var accountId = AddAccount("Checking");
        using (var db = NewDb())
        {
            // The last of four payments falls 3 days ago and they are 30 days apart, so the next
            // one is expected 30 − 3 = 27 days from today.
            var last = DateTime.Today.AddDays(-3);
            for (int i = 0; i < 4; i++)
                db.Transactions.Add(new Transaction { AccountId = accountId, Amount = -15.99m, Description = $"NETFLIX {4000 + i}", TransactionDate = last.AddDays(-30 * i) });
            foreach (var daysAgo in new[] { 50, 45, 5 })      // gaps 5 and 40: not regular
                db.Transactions.Add(new Transaction { AccountId = accountId, Amount = -4m, Description = "CORNER CAFE", TransactionDate = DateTime.Today.AddDays(-daysAgo) });
            for (int i = 0; i < 2; i++)                      // two only: not a pattern
                db.Transactions.Add(new Transaction { AccountId = accountId, Amount = -60m, Description = "GYM", TransactionDate = DateTime.Today.AddDays(-30 * i) });
            db.SaveChanges();
        }
        var service = Get<RecurringDetectionService>();

        var found = Assert.Single(await service.DetectAsync());
        Assert.Equal("NETFLIX", found.NormalisedName);
        Assert.Equal(RecurringFrequency.Monthly, found.Frequency);
        Assert.Equal((15.99m, 4), (found.TypicalAmount, found.OccurrenceCount));
        Assert.Equal(DateTime.Today.AddDays(27), found.NextExpected);
        Assert.False(found.IsDue);

        // Dismissal is stored by normalised name. The `finally` restores it so the pattern is
        // detectable again, as the last assertion checks.
        await service.DismissAsync("NETFLIX");
        try
        {
            Assert.Empty(await service.DetectAsync());
            Assert.Single(await service.GetDismissedAsync());
        }
        finally { await service.RestoreAsync("NETFLIX"); }
        Assert.Single(await service.DetectAsync());
    }

    [Fact]
    public async Task TransactionRules_FirstEnabledMatchWins_OnUncategorisedOnly()
    {
        var accountId = AddAccount("Checking");
        using (var db = NewDb())
        {
            db.Transactions.AddRange(
                new Transaction { AccountId = accountId, Amount = -5m, Description = "SHELL OIL 123" },
                new Transaction { AccountId = accountId, Amount = -9m, Description = "POS 42", MerchantName = "Uber Eats" },
                new Transaction { AccountId = accountId, Amount = -7m, Description = "UNKNOWN SHOP" },
                new Transaction { AccountId = accountId, Amount = -3m, Description = "SHELL OIL 9", CategoryId = 7 });
            db.SaveChanges();
        }
        TransactionRulesService.Rules.AddRange(new[]
        {
            new TransactionRule { Value = "shell", Condition = RuleCondition.StartsWith, CategoryName = "Groceries", IsEnabled = false },
            new TransactionRule { Value = "shell", Condition = RuleCondition.StartsWith, CategoryName = "Transportation" },
            new TransactionRule { Value = "uber eats", Field = RuleField.MerchantName, Condition = RuleCondition.Equals, CategoryName = "Dining out" },
            new TransactionRule { Value = "unknown", CategoryName = "No such category" },
        });
        try
        {
            // Exactly two rows change: the shell row through the second rule, and the
            // merchant-name row through the equals rule. The unknown row matches, but its category
            // cannot be found.
            Assert.Equal(2, await Get<TransactionRulesService>().ApplyRulesAsync());
        }
        finally { TransactionRulesService.Rules.Clear(); }

        using var check = NewDb();
        // Every description in the seed is unique, so building a dictionary keyed by description
        // cannot hit a duplicate key.
        var byDesc = await check.Transactions.Include(t => t.Category).ToDictionaryAsync(t => t.Description, t => t.Category?.Name);
        Assert.Equal("Transportation", byDesc["SHELL OIL 123"]);
        Assert.Equal("Dining out", byDesc["POS 42"]);
        Assert.Null(byDesc["UNKNOWN SHOP"]);
        Assert.Equal("Shopping", byDesc["SHELL OIL 9"]);               // already categorised: left
    }

    [Fact]
    public async Task MerchantCleaning_UsesTheSeededAndUserRules_ThenHygiene()
    {
        var cleaner = Get<MerchantCleaningService>();
        // `Clean` works from rules loaded in memory. Built-in rules are seeded first, and the user
        // rule added later only applies after `ReloadRulesAsync`.
        await cleaner.SeedBuiltInRulesAsync();

        Assert.Equal("Starbucks", cleaner.Clean("POS PURCHASE STARBUCKS STORE #1234 SEATTLE WA"));
        Assert.Equal("Blue Bottle", cleaner.Clean("SQ *BLUE BOTTLE #1234 AZ"));
        // Neither a built-in rule nor a user rule matches this yet, so the result comes from
        // general tidying alone: the prefix and phone number go and the words are title-cased.
        Assert.Equal("Corner Cafe of Town", cleaner.Clean("DEBIT CARD PURCHASE CORNER CAFE OF TOWN (800) 742-3456"));
        // Whitespace-only input returns null, not an empty string.
        Assert.Null(cleaner.Clean("   "));
        Assert.Equal("Posh Nails", cleaner.Clean("POSH NAILS"));            // not the "POS" prefix
        Assert.Equal("KFC", cleaner.Clean("POS KFC"));                      // "KFC " at the end

        using (var db = NewDb())
        {
            db.MerchantRules.Add(new MerchantRule { Pattern = "CORNER CAFE", ReplaceWith = "Corner Café", IsActive = true });
            db.SaveChanges();
        }
        await cleaner.ReloadRulesAsync();
        // The user rule now wins over the tidied form produced earlier for the same merchant text.
        Assert.Equal("Corner Café", cleaner.Clean("DEBIT CARD PURCHASE CORNER CAFE OF TOWN"));
    }

    // ── Undo ──────────────────────────────────────────────────────────────────

    [Fact]
    public async Task Undo_ReversesTheLastActionOnce_AndANewRegistrationExpiresTheOld()
    {
        var undone = new List<string>();
        // `UndoService` is static and holds one pending action. Registering "second" replaces
        // "first", so only "second" can run, and only once.
        UndoService.Register("first", () => { undone.Add("first"); return Task.CompletedTask; });
        UndoService.Register("second", () => { undone.Add("second"); return Task.CompletedTask; });
        Assert.True(await UndoService.UndoLastAsync());
        Assert.False(await UndoService.UndoLastAsync());
        Assert.Equal(new[] { "second" }, undone);
    }

    // ── Backup, encryption, integrity ─────────────────────────────────────────

    [Fact]
    public async Task AutoBackup_CopiesTheDatabase_WhenDue_AndPrunesOldCopies()
    {
        AddAccount("Backed up");
        var folder = Path.Combine(_dir, "Backups");
        Directory.CreateDirectory(folder);
        // Two old auto-backups, aged 10 and 11 days, already fill the keep count of 2 that is
        // passed below.
        foreach (var (name, age) in new[] { ("auto_Vaultly_old1.db", 10), ("auto_Vaultly_old2.db", 11) })
            File.SetLastWriteTime(WriteFile(Path.Combine("Backups", name), "x"), DateTime.Now.AddDays(-age));

        // Enabled, 1-day interval, keep 2. The new copy makes three files, so the oldest (11 days)
        // is pruned and the 10-day copy plus the new one remain.
        var made = await AutoBackupService.RunIfDueAsync(DatabaseMode.SQLite, DbPath, folder, true, 1, 2);

        Assert.NotNull(made);
        // Pooling is off so that disposing the connection really closes the file, letting the
        // fixture delete the folder afterwards.
        using (var copy = new SqliteConnection($"Data Source={made};Pooling=False"))
        {
            copy.Open();
            using var cmd = copy.CreateCommand();
            cmd.CommandText = "SELECT Name FROM Accounts";
            Assert.Equal("Backed up", cmd.ExecuteScalar());
        }
        Assert.Equal(new[] { "auto_Vaultly_old1.db", Path.GetFileName(made) }.Order(),
            Directory.GetFiles(folder).Select(Path.GetFileName).Order());

        // A copy was just made, so a 1-day interval is not yet due.
        Assert.Null(await AutoBackupService.RunIfDueAsync(DatabaseMode.SQLite, DbPath, folder, true, 1, 2));      // not due
        Assert.Null(await AutoBackupService.RunIfDueAsync(DatabaseMode.SQLite, DbPath, folder, false, 0, 2));     // disabled
        // Forcing a backup is refused in SQL Server mode.
        Assert.Null(AutoBackupService.ForceBackupNow(DatabaseMode.SqlServer, DbPath, folder, 2));
    }

    [Fact]
    public void Encryption_RoundTrips_AndRejectsATamperedBlob()
    {
        var blob = EncryptionService.Encrypt("sk-secret-key");

        Assert.NotEqual("sk-secret-key", blob);
        Assert.True(EncryptionService.IsEncrypted(blob));
        Assert.Equal("sk-secret-key", EncryptionService.Decrypt(blob));
        // An empty input encrypts to an empty string rather than a blob.
        Assert.Equal(string.Empty, EncryptionService.Encrypt(string.Empty));

        var bytes = Convert.FromBase64String(blob);
        // Flipping one bit of the last byte must make decryption fail rather than return altered
        // text.
        bytes[^1] ^= 0x01;
        Assert.False(EncryptionService.TryDecrypt(Convert.ToBase64String(bytes), out _));
    }

    [Fact]
    public async Task IntegrityCheck_PassesOnAGoodFile_AndFlagsADamagedOne()
    {
        var damaged = Path.Combine(_dir, "damaged.db");
        using (var conn = new SqliteConnection($"Data Source={damaged};Pooling=False"))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            // Creates a table with 500 rows and an index, so the file spans several pages and the
            // table's root page can be damaged on its own.
            cmd.CommandText = "CREATE TABLE t(x TEXT); CREATE INDEX ix ON t(x);" +
                              "WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i+1 FROM n WHERE i<500) INSERT INTO t SELECT printf('row %d', i) FROM n;";
            cmd.ExecuteNonQuery();
        }
        var bytes = File.ReadAllBytes(damaged);
        Array.Fill(bytes, (byte)0x5A, 4096, 4096);     // scribble over page 2, the table's root
        File.WriteAllBytes(damaged, bytes);

        // The check flags the damage and records the findings in static properties, which the
        // later assertions read.
        Assert.False(await DatabaseHealthService.CheckIntegrityAsync($"Data Source={damaged};Pooling=False"));
        Assert.True(DatabaseHealthService.IsCorrupted);
        Assert.False(string.IsNullOrEmpty(DatabaseHealthService.LastIntegrityIssues));

        var ex = Record.Exception(() =>
        {
            using var conn = new SqliteConnection($"Data Source={damaged};Pooling=False");
            conn.Open();
            using var cmd = conn.CreateCommand();
            // `NOT INDEXED` makes the count scan the table itself, so the damaged page is read
            // rather than the intact index.
            cmd.CommandText = "SELECT count(*) FROM t NOT INDEXED";
            cmd.ExecuteScalar();
        });
        // The corruption error is wrapped the way a failed save would wrap it, so detection must
        // look past the outer `DbUpdateException` to the SQLite error inside.
        Assert.True(ex is not null && DatabaseHealthService.IsCorruptionException(new DbUpdateException("save failed", ex)));
        Assert.False(DatabaseHealthService.IsCorruptionException(new InvalidOperationException("other")));

        // A passing check clears the flag.
        Assert.True(await DatabaseHealthService.CheckIntegrityAsync(ConnStr));
        Assert.False(DatabaseHealthService.IsCorrupted);
        Assert.Null(DatabaseHealthService.LastIntegrityIssues);
    }
}
