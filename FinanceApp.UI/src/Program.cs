/*
 * Starts the desktop finance app: it installs crash logging to a file in the user's
 * application-data folder, loads user settings, builds the dependency-injection container,
 * prepares the database, and then hands control to Avalonia. The order in Main matters.
 * UserSettings must be loaded before ConfigureServices reads it for the connection string and
 * database mode, and Services must be built before the database setup and the recurring-detection
 * init resolve from it. Database preparation creates tables with EnsureCreated. For SQLite only,
 * it then patches older files by adding known columns and tables and by diffing the EF Core model
 * against the live schema. An auto-backup pass runs on a thread-pool task alongside startup, and
 * most schema steps catch their own errors, so a failed patch does not stop launch.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Logging;
using Avalonia.Markup.Xaml;
using FinanceApp.Data;
using FinanceApp.Data.Models;
using FinanceApp.Data.Enums;
using FinanceApp.UI.Services;
using FinanceApp.UI.ViewModels;
using FinanceApp.UI.Views;
using FinanceApp.Services;
using FinanceApp.Services.Licensing;
using FinanceApp.Core.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace FinanceApp.UI;

/// <summary>
/// Holds static state shared across the app: the service provider, settings and license data are
/// set during startup and read elsewhere through these properties.
/// </summary>
class Program
{
    /// <summary>
    /// Null until Main builds the container, so anything that reads it earlier gets null.
    /// </summary>
    public static IServiceProvider? Services { get; private set; }
    /// <summary>
    /// Assigned at the start of Main; the null-forgiving initializer only satisfies the compiler
    /// until then.
    /// </summary>
    public static UserSettings UserSettings { get; private set; } = null!;
    /// <summary>
    /// LicenseGate and LicenseInfo have public setters, so other code fills them after startup;
    /// LicenseInfo starts as an empty instance rather than null.
    /// </summary>
    public static LicenseGate? LicenseGate { get; set; }
    public static LicenseInfo LicenseInfo { get; set; } = new();

    // ─── Crash logging ─────────────────────────────────────────────────────
    // Path under %AppData%/Vaultly/crash.log. Walk the user here if the
    // app vanishes with no log on screen.
    // Create: on a new Linux profile ~/.config does not exist yet, and without it every
    // application-data path of the program would come back empty (the working directory).
    public static readonly string CrashLogPath = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        "Vaultly", "crash.log");

    /// <summary>
    /// Appends a timestamped entry followed by a blank line, creating the folder first so the first
    /// write on a fresh profile succeeds. Any I/O failure is swallowed, so an exception handler
    /// that calls this cannot raise a second exception from inside itself.
    /// </summary>
    public static void LogCrash(string message)
    {
        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(CrashLogPath)!);
            System.IO.File.AppendAllText(CrashLogPath,
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}{Environment.NewLine}{Environment.NewLine}");
        }
        catch { /* logging must never itself crash */ }
    }

    /// <summary>
    /// Hooks both process-wide unhandled-exception sources, then writes a marker line so separate
    /// runs can be told apart in one growing log.
    /// </summary>
    static void InstallCrashLogging()
    {
        // Fires for exceptions that no catch handled, on any thread, and IsTerminating says
        // whether the runtime is about to end the process. The "as Exception" cast yields null,
        // which prints as empty text, when the thrown object is not an Exception.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            LogCrash($"AppDomain.UnhandledException (terminating={e.IsTerminating}):\n{e.ExceptionObject as Exception}");

        // Raised when a faulted Task is finalized without anyone having read its exception.
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            LogCrash($"TaskScheduler.UnobservedTaskException:\n{e.Exception}");
            // Marks the exception as observed so the runtime does not escalate it; here it is only
            // logged.
            e.SetObserved();
        };

        LogCrash("--- Vaultly session start ---");
    }

    /// <summary>
    /// Marks the main thread as a single-threaded COM apartment, which Windows clipboard and dialog
    /// APIs used by desktop UI expect.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // Installed before anything else so that failures in settings loading, container setup or
        // database init are captured too.
        InstallCrashLogging();

        // Must run before ConfigureServices, which reads UserSettings directly for the connection
        // string and the database mode.
        UserSettings = UserSettingsService.Load();

        // Give the AI clients access to the user's chosen provider + keys.
        AiProviderHelper.Configure(
            provider:  () => UserSettings.AiProvider,
            claudeKey: () => UserSettings.ClaudeApiKey,
            openAiKey: () => UserSettings.AIApiKey);

        // appsettings.json is optional, so a missing file yields an empty configuration instead of
        // an exception; it is read once because reloadOnChange is off.
        var config = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true, reloadOnChange: false)
            .Build();

        var services = new ServiceCollection();
        ConfigureServices(services, config);
        // Stored in the static property before database init, because the later steps in Main
        // resolve services from it.
        Services = services.BuildServiceProvider();

        // Initialize DB
        InitializeDatabaseAsync(Services).GetAwaiter().GetResult();

        // Run one auto-backup pass off the main thread so launch stays snappy.
        // Failures are swallowed — never crash the app.
        _ = Task.Run(async () =>
        {
            // The task is discarded with "_", so nothing awaits it. This try/catch keeps a failure
            // from surfacing later through UnobservedTaskException in the crash log.
            try
            {
                // Relative paths come back anchored at the app's base directory, so the backup
                // service gets an absolute file path in SQLite mode.
                var sqlitePath = ResolveSqliteDbPath(UserSettings);
                var backupRoot = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Vaultly", "Backups");
                // The enabled flag, interval in days and keep count come straight from settings;
                // whether a backup is actually due is decided inside RunIfDueAsync.
                await AutoBackupService.RunIfDueAsync(
                    UserSettings.DatabaseMode, sqlitePath, backupRoot,
                    UserSettings.AutoBackupEnabled,
                    UserSettings.AutoBackupIntervalDays,
                    UserSettings.AutoBackupKeepCount);
            }
            catch { }
        });

        // Load the category-rules engine on the main thread.
        // Static utility service — no DI scope needed.
        TransactionRulesService.LoadRules();

        // Load persisted "dismissed merchants" set so the recurring detection
        // screen stays in sync with what the user told us to ignore.
        Services.GetRequiredService<RecurringDetectionService>().InitAsync().GetAwaiter().GetResult();

        // Blocks on the UI loop until the desktop lifetime ends, so all setup above has finished
        // before any window opens.
        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    /// <summary>
    /// connStr is computed once and captured by both option lambdas, while DatabaseMode is read
    /// again each time options are built for a context.
    /// </summary>
    private static void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        services.AddSingleton<IConfiguration>(configuration);
        // Registers the already-loaded instance, so every consumer shares the same settings object
        // that Program.UserSettings points to.
        services.AddSingleton(UserSettings);
        services.AddLogging();

        var connStr = UserSettingsService.GetConnectionString(UserSettings);
        // Scoped context for constructor injection. Any mode other than SqlServer falls to the
        // SQLite branch.
        services.AddDbContext<AppDbContext>(options =>
        {
            if (UserSettings.DatabaseMode == DatabaseMode.SqlServer)
                options.UseSqlServer(connStr);
            else
                options.UseSqlite(connStr);
        });
        // Same provider choice as the scoped registration, so contexts made by the factory and
        // contexts injected directly reach the same database.
        services.AddDbContextFactory<AppDbContext>(options =>
        {
            if (UserSettings.DatabaseMode == DatabaseMode.SqlServer)
                options.UseSqlServer(connStr);
            else
                options.UseSqlite(connStr);
        });

        // Services
        services.AddScoped<DebtPayoffService>();
        services.AddScoped<PridavelntCalculatorService>();
        // Typed HTTP clients: each of these services receives an HttpClient from
        // IHttpClientFactory in its constructor. The parameterless AddHttpClient below registers
        // the plain factory for other callers.
        services.AddHttpClient<AIPlannerService>();
        services.AddHttpClient<AIAdvisorService>();
        services.AddHttpClient<PlaidService>();
        services.AddHttpClient<SimpleFINService>();
        services.AddHttpClient();
        services.AddSingleton<OFXImportService>();
        services.AddSingleton<AutoCategorizationService>();
        // Registering the singleton and then the hosted service through a factory makes both
        // resolutions return one shared instance instead of two separate objects; the same applies
        // to FolderWatcherService.
        services.AddSingleton<BackgroundSyncService>();
        services.AddHostedService(sp => sp.GetRequiredService<BackgroundSyncService>());
        services.AddSingleton<FolderWatcherService>();
        services.AddHostedService(sp => sp.GetRequiredService<FolderWatcherService>());
        // Transient, so each resolution builds a new instance.
        services.AddTransient<RecurringDetectionService>();
        services.AddTransient<MerchantCleaningService>();
        services.AddTransient<TransactionRulesService>();
        services.AddTransient<SpendingAlertService>();
        // The factory lambdas here and below pass only the listed dependencies explicitly instead
        // of letting the container pick a constructor.
        services.AddTransient<RecurringViewModel>(sp => new RecurringViewModel(
            sp.GetRequiredService<RecurringDetectionService>()));

        services.AddTransient<RulesViewModel>(sp => new RulesViewModel(
            sp.GetRequiredService<TransactionRulesService>(),
            sp.GetRequiredService<AppDbContext>()));

        // ViewModels
        services.AddTransient<MainWindowViewModel>();
        services.AddTransient<SetupViewModel>();
        services.AddTransient<DashboardViewModel>();
        // AccountsViewModel receives the provider itself as well as a context, which lets it
        // resolve further services on demand.
        services.AddTransient<AccountsViewModel>(sp => new AccountsViewModel(
            sp.GetRequiredService<AppDbContext>(), sp));
        services.AddTransient<TransactionsViewModel>();
        services.AddTransient<BudgetsViewModel>();
        services.AddTransient<DebtPayoffViewModel>();
        services.AddTransient<PridavelntViewModel>();
        services.AddTransient<AIAdvisorViewModel>();
        // Singleton — one shared AIPlannerViewModel instance for the whole app.
        services.AddSingleton<AIPlannerViewModel>(sp => new AIPlannerViewModel(
            sp.GetRequiredService<AIPlannerService>(),
            sp.GetRequiredService<AppDbContext>()));
        services.AddTransient<ReportsViewModel>();
        services.AddTransient<CashFlowViewModel>();
        services.AddTransient<BillCalendarViewModel>(sp => new BillCalendarViewModel(
            sp.GetRequiredService<RecurringDetectionService>()));
        // GoalsService is registered alongside the view models and, like most of them, is
        // transient.
        services.AddTransient<GoalsService>();
        services.AddTransient<GoalsViewModel>();
        services.AddTransient<MerchantRulesViewModel>();
        services.AddSingleton<CoinGeckoService>();
        services.AddTransient<NetWorthViewModel>();
        // Same context-plus-provider pattern as AccountsViewModel.
        services.AddTransient<SettingsViewModel>(sp => new SettingsViewModel(
            sp.GetRequiredService<AppDbContext>(), sp));
        services.AddTransient<BankConnectionsViewModel>();
    }

    // ─── Database initialization ───────────────────────────────────────────
    private static async Task InitializeDatabaseAsync(IServiceProvider services)
    {
        // Clear ALL pooled connections and release SQLite WAL file handles before we delete anything
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // Forcing a collection and waiting for finalizers lets any undisposed SqliteConnection
        // release its file handle, so the delete below can succeed on platforms that lock open
        // files.
        GC.Collect();
        GC.WaitForPendingFinalizers();

        // Pre-flight: if the SQLite file exists but has no tables, delete it so EnsureCreated rebuilds it
        if (UserSettings.DatabaseMode == DatabaseMode.SQLite)
        {
            var connStr    = UserSettingsService.GetConnectionString(UserSettings);
            // Takes what is left after removing the Data Source keyword as the file path. Unlike
            // ResolveSqliteDbPath, it neither splits on semicolons nor anchors a relative path.
            var sqlitePath = connStr.Replace("Data Source=", "").Trim();
            // A missing file skips the probe entirely, and EnsureCreated below creates it.
            if (System.IO.File.Exists(sqlitePath))
            {
                // hasTables records whether Accounts exists. probed records whether that answer
                // can be trusted, so a transient open failure does not lead to a delete.
                bool hasTables = false;
                bool probed = false;
                try
                {
                    using var conn = new Microsoft.Data.Sqlite.SqliteConnection(connStr);
                    conn.Open();
                    using var cmd = conn.CreateCommand();
                    // Only the Accounts table is checked; a file that has it is treated as
                    // initialized, and any other missing tables are left to the later patch steps.
                    cmd.CommandText = "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='Accounts'";
                    hasTables = Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                    probed = true;
                    conn.Close();
                }
                // A file SQLite can't read as a database counts as probed, so it is replaced as
                // before; one that is locked or can't be opened for now is left in place.
                catch (Exception ex) { probed = FinanceApp.Services.DatabaseHealthService.IsCorruptionException(ex); }

                // Only a file lacking the Accounts table, or unreadable as a database, is treated
                // as empty.
                if (probed && !hasTables)
                {
                    // For example, a zero-byte file opens as an empty database: the count returns
                    // 0, probed is true and hasTables is false, so the file is deleted. Pools are
                    // cleared again because the probe connection has just gone back to the pool.
                    Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    // A failed delete is ignored, and EnsureCreated then works on whatever file
                    // remains.
                    try { System.IO.File.Delete(sqlitePath); } catch { }
                }
            }
        }

        // The scope owns the AppDbContext and disposes it when the method ends, after seeding and
        // patching.
        using var scope = services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        // EnsureCreated creates tables for fresh installs. It does NOT add columns
        // to existing tables — so we patch the ones we know about below via
        // AddColumnIfMissingAsync.
        db.Database.EnsureCreated();
        // Runs only for SQLite and after EnsureCreated, so the file is known to exist by then.
        if (UserSettings.DatabaseMode == DatabaseMode.SQLite)
            await FinanceApp.Services.DatabaseHealthService.CheckIntegrityAsync(
                UserSettingsService.GetConnectionString(UserSettings));
        // Runs for both providers, and its own catch means a seeding failure does not stop the
        // schema patches that follow.
        await SeedSubcategoriesRuntimeAsync(db);

        // SQLite schema patches — add any columns that belong to recent features
        // but don't exist on older DBs.
        if (UserSettings.DatabaseMode == DatabaseMode.SQLite)
        {
            var connStr = UserSettingsService.GetConnectionString(UserSettings);

            // Loan tracker on Account
            await AddColumnIfMissingAsync(connStr, "Accounts", "OriginalLoanAmount", "TEXT");
            await AddColumnIfMissingAsync(connStr, "Accounts", "LoanStartDate",     "TEXT");
            await AddColumnIfMissingAsync(connStr, "Accounts", "LoanTermMonths",    "INTEGER");

            // Configurable pay cycle
            await AddColumnIfMissingAsync(connStr, "Accounts", "PayFrequencyDays",  "INTEGER");

            // Paycheck amount and custom minimum payment override
            await AddColumnIfMissingAsync(connStr, "Accounts", "PaycheckAmount",    "TEXT");
            await AddColumnIfMissingAsync(connStr, "Accounts", "CustomMinPayment",  "TEXT");

            // Assets: ensure table exists on any DB version
            await CreateAssetsTableIfMissingAsync(connStr);

            // AppUsers onboarding table
            await CreateAppUsersTableIfMissingAsync(connStr);

            // Goals table
            await CreateGoalsTableIfMissingAsync(connStr);

            // Merchant name cleaning rules
            await CreateMerchantRulesTableIfMissingAsync(connStr);

            // Transaction splits (multi-category per transaction)
            await CreateTransactionSplitsTableIfMissingAsync(connStr);

            // Catch-all: compare model indexes + every column against the actual
            // SQLite table and add anything missing.
            await SyncSchemaWithModelAsync(db, connStr);
        }

        // Seed built-in merchant cleaning rules
        try { await scope.ServiceProvider.GetRequiredService<MerchantCleaningService>().SeedBuiltInRulesAsync(); }
        catch { }
    }

    /// <summary>
    /// CREATE TABLE IF NOT EXISTS leaves an existing table untouched even if its columns differ;
    /// such gaps are left to SyncSchemaWithModelAsync. Errors are swallowed, like in the other
    /// table helpers.
    /// </summary>
    private static async Task CreateMerchantRulesTableIfMissingAsync(string connStr)
    {
        try
        {
            using var conn = new Microsoft.Data.Sqlite.SqliteConnection(connStr);
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            // Two statements in one command text: the table first, then its index, which needs the
            // table to exist.
            cmd.CommandText = """
                CREATE TABLE IF NOT EXISTS MerchantRules (
                    Id           INTEGER PRIMARY KEY AUTOINCREMENT,
                    Pattern      TEXT    NOT NULL,
                    ReplaceWith  TEXT    NOT NULL,
                    IsActive     INTEGER NOT NULL DEFAULT 1,
                    CreatedAt    TEXT    NOT NULL DEFAULT (datetime('now'))
                );
                CREATE INDEX IF NOT EXISTS IX_MerchantRules_Pattern ON MerchantRules(Pattern);
            """;
            await cmd.ExecuteNonQueryAsync();
        }
        catch { }
    }

    private static async Task CreateTransactionSplitsTableIfMissingAsync(string connStr)
    {
        try
        {
            using var conn = new Microsoft.Data.Sqlite.SqliteConnection(connStr);
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            // Amount is stored as TEXT with a '0' default, matching how decimals are mapped
            // elsewhere here. Every row must belong to a transaction, while the category may be
            // null.
            cmd.CommandText = """
                CREATE TABLE IF NOT EXISTS TransactionSplits (
                    Id             INTEGER PRIMARY KEY AUTOINCREMENT,
                    TransactionId  INTEGER NOT NULL REFERENCES Transactions(Id) ON DELETE CASCADE,
                    CategoryId     INTEGER REFERENCES Categories(Id) ON DELETE SET NULL,
                    Amount         TEXT    NOT NULL DEFAULT '0',
                    Notes          TEXT
                );
                CREATE INDEX IF NOT EXISTS IX_TransactionSplits_TransactionId ON TransactionSplits(TransactionId);
            """;
            await cmd.ExecuteNonQueryAsync();
        }
        catch { }
    }

    private static async Task CreateGoalsTableIfMissingAsync(string connStr)
    {
        try
        {
            using var conn = new Microsoft.Data.Sqlite.SqliteConnection(connStr);
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            // Money columns are TEXT, and GoalType, Priority and OwnerType are integers defaulting
            // to 0, so a row inserted with only a Name still satisfies every NOT NULL constraint.
            cmd.CommandText = """
                CREATE TABLE IF NOT EXISTS Goals (
                    Id               INTEGER PRIMARY KEY AUTOINCREMENT,
                    Name             TEXT    NOT NULL,
                    GoalType         INTEGER NOT NULL DEFAULT 0,
                    TargetAmount     TEXT    NOT NULL DEFAULT '0',
                    CurrentAmount    TEXT    NOT NULL DEFAULT '0',
                    TargetDate       TEXT,
                    LinkedAccountId  INTEGER REFERENCES Accounts(Id) ON DELETE SET NULL,
                    Color            TEXT    NOT NULL DEFAULT '#1E6EC8',
                    Icon             TEXT    NOT NULL DEFAULT '',
                    Priority         INTEGER NOT NULL DEFAULT 0,
                    Notes            TEXT,
                    CreatedAt        TEXT    NOT NULL DEFAULT (datetime('now')),
                    CompletedAt      TEXT,
                    OwnerType        INTEGER NOT NULL DEFAULT 0
                )
                """;
            await cmd.ExecuteNonQueryAsync();
        }
        catch { }
    }

    private static async Task CreateAppUsersTableIfMissingAsync(string connStr)
    {
        try
        {
            using var conn = new Microsoft.Data.Sqlite.SqliteConnection(connStr);
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            // Email defaults to an empty string and Role to 'Viewer', so rows inserted without
            // them still pass NOT NULL; PinHash is the only column left nullable.
            cmd.CommandText = """
                CREATE TABLE IF NOT EXISTS AppUsers (
                    Id           INTEGER PRIMARY KEY AUTOINCREMENT,
                    FullName     TEXT NOT NULL,
                    Email        TEXT NOT NULL DEFAULT '',
                    Role         TEXT NOT NULL DEFAULT 'Viewer',
                    PinHash      TEXT,
                    IsActive     INTEGER NOT NULL DEFAULT 1,
                    CreatedAt    TEXT NOT NULL DEFAULT (datetime('now')),
                    AvatarColor  TEXT NOT NULL DEFAULT '#1E6EC8'
                )
                """;
            await cmd.ExecuteNonQueryAsync();
        }
        catch { }
    }

    private static async Task CreateAssetsTableIfMissingAsync(string connStr)
    {
        try
        {
            using var conn = new Microsoft.Data.Sqlite.SqliteConnection(connStr);
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            // PurchaseDate is NOT NULL with a fixed default date, so rows added without one still
            // pass the constraint; the crypto and address fields stay nullable.
            cmd.CommandText = """
                CREATE TABLE IF NOT EXISTS Assets (
                    Id               INTEGER PRIMARY KEY AUTOINCREMENT,
                    Name             TEXT    NOT NULL,
                    AssetType        INTEGER NOT NULL DEFAULT 0,
                    CurrentValue     TEXT    NOT NULL DEFAULT '0',
                    PurchasePrice    TEXT    NOT NULL DEFAULT '0',
                    PurchaseDate     TEXT    NOT NULL DEFAULT '2000-01-01',
                    IsActive         INTEGER NOT NULL DEFAULT 1,
                    UpdatedAt        TEXT    NOT NULL DEFAULT (datetime('now')),
                    Notes            TEXT,
                    CryptoSymbol     TEXT,
                    CryptoQty        TEXT,
                    LivePrice        TEXT,
                    Address          TEXT,
                    LinkedAccountId  INTEGER REFERENCES Accounts(Id) ON DELETE SET NULL
                )
                """;
            await cmd.ExecuteNonQueryAsync();
        }
        catch { }
    }

    /// <summary>
    /// Extracts the SQLite file path from the connection string in user settings
    /// and resolves relative paths against AppContext.BaseDirectory.
    /// Returns "" for non-SQLite modes.
    /// </summary>
    public static string ResolveSqliteDbPath(UserSettings settings)
    {
        if (settings.DatabaseMode != DatabaseMode.SQLite) return "";
        var connStr = UserSettingsService.GetConnectionString(settings);
        // Splits on ';' and finds the Data Source pair, ignoring case and leading spaces. For
        // example, "Data Source=finance.db;Cache=Shared" yields "finance.db", which then becomes
        // finance.db under the base directory.
        var match = connStr.Split(';')
            .FirstOrDefault(p => p.TrimStart().StartsWith("Data Source=", StringComparison.OrdinalIgnoreCase));
        // A connection string without a Data Source pair gives an empty result.
        if (match is null) return "";
        var path = match.Replace("Data Source=", "", StringComparison.OrdinalIgnoreCase).Trim();
        // Rooted paths are returned unchanged; only relative ones are joined to
        // AppContext.BaseDirectory.
        if (!System.IO.Path.IsPathRooted(path))
            path = System.IO.Path.Combine(AppContext.BaseDirectory, path);
        return path;
    }

    // Adds a column if it doesn't exist on the SQLite table.
    private static async Task AddColumnIfMissingAsync(
        string connStr, string table, string col, string type)
    {
        try
        {
            using var conn = new Microsoft.Data.Sqlite.SqliteConnection(connStr);
            await conn.OpenAsync();
            using var check = conn.CreateCommand();
            check.CommandText = $"PRAGMA table_info({table})";
            using var reader = await check.ExecuteReaderAsync();
            bool exists = false;
            while (await reader.ReadAsync())
                if (reader.GetString(1).Equals(col, StringComparison.OrdinalIgnoreCase)) { exists = true; break; }
            // The reader is closed before the ALTER runs on the same connection.
            reader.Close();
            if (!exists)
            {
                using var alter = conn.CreateCommand();
                // Without a default, ADD COLUMN leaves existing rows NULL in the new column.
                alter.CommandText = $"ALTER TABLE {table} ADD COLUMN {col} {type}";
                await alter.ExecuteNonQueryAsync();
            }
        }
        catch { }
    }

    /// <summary>
    /// Compares the EF Core model against the live SQLite schema and patches any gap:
    /// missing columns and missing indexes. Idempotent — every action is guarded
    /// with IF NOT EXISTS / PRAGMA checks.
    /// </summary>
    private static async Task SyncSchemaWithModelAsync(AppDbContext db, string connStr)
    {
        // One connection is reused for every table. Opening it is not wrapped in try, so a failure
        // here propagates out of InitializeDatabaseAsync into Main.
        using var conn = new Microsoft.Data.Sqlite.SqliteConnection(connStr);
        await conn.OpenAsync();

        foreach (var entity in db.Model.GetEntityTypes())
        {
            // Entity types not mapped to a table return no name and are skipped.
            var tableName = entity.GetTableName();
            if (string.IsNullOrEmpty(tableName)) continue;

            var existingCols = await GetExistingColumnsAsync(conn, tableName);
            if (existingCols.Count == 0) continue;     // table doesn't exist yet

            // Identifies the table so that column and index names resolve as mapped to this table,
            // including per-table overrides.
            var storeId = StoreObjectIdentifier.Table(tableName, entity.GetSchema());

            // Columns
            foreach (var prop in entity.GetProperties())
            {
                var colName = prop.GetColumnName(storeId);
                // The set is case-insensitive, so a model column "Amount" counts as present when
                // the table has "amount".
                if (string.IsNullOrEmpty(colName) || existingCols.Contains(colName)) continue;
                var ddl = BuildSqliteColumnDdl(prop);
                if (ddl is null) continue;       // e.g. primary key, required FK or unmapped type
                // Each ALTER is guarded separately, so one failing column does not stop the rest.
                try
                {
                    using var alter = conn.CreateCommand();
                    // Example: a non-nullable int Priority missing from Goals produces ALTER TABLE
                    // "Goals" ADD COLUMN "Priority" INTEGER NOT NULL DEFAULT 0.
                    alter.CommandText = $"ALTER TABLE \"{tableName}\" ADD COLUMN \"{colName}\" {ddl}";
                    await alter.ExecuteNonQueryAsync();
                }
                catch { }
            }

            // Indexes (including unique indexes)
            var existingIndexes = await GetExistingIndexNamesAsync(conn, tableName);
            foreach (var idx in entity.GetIndexes())
            {
                var idxName = idx.GetDatabaseName(storeId);
                if (string.IsNullOrEmpty(idxName) || existingIndexes.Contains(idxName)) continue;

                // Columns keep the index's property order, which defines the key order of a
                // composite index.
                var cols = idx.Properties
                    .Select(p => p.GetColumnName(storeId))
                    .Where(n => !string.IsNullOrEmpty(n))
                    .ToList();
                if (cols.Count == 0) continue;

                var unique = idx.IsUnique ? "UNIQUE " : "";
                var colList = string.Join(", ", cols.Select(c => $"\"{c}\""));
                // A partial index keeps its model filter, copied verbatim into a WHERE clause.
                var filter = idx.GetFilter(storeId);
                var where = string.IsNullOrEmpty(filter) ? "" : $" WHERE {filter}";

                try
                {
                    using var cmd = conn.CreateCommand();
                    // If existing rows already collide, creating a UNIQUE index fails; the catch
                    // swallows that and leaves the index absent.
                    cmd.CommandText =
                        $"CREATE {unique}INDEX IF NOT EXISTS \"{idxName}\" " +
                        $"ON \"{tableName}\" ({colList}){where}";
                    await cmd.ExecuteNonQueryAsync();
                }
                catch { }
            }
        }
    }

    private static async Task<HashSet<string>> GetExistingIndexNamesAsync(
        Microsoft.Data.Sqlite.SqliteConnection conn, string table)
    {
        // Case-insensitive to match how SQLite compares identifiers.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = $"PRAGMA index_list(\"{table}\")";
            using var reader = await cmd.ExecuteReaderAsync();
            // PRAGMA index_list columns: seq, name, unique, origin, partial
            while (await reader.ReadAsync())
                names.Add(reader.GetString(1));
        }
        catch { }
        // On error, it returns whatever was read so far, possibly nothing; the caller then tries
        // every index and relies on IF NOT EXISTS.
        return names;
    }

    private static async Task<HashSet<string>> GetExistingColumnsAsync(
        Microsoft.Data.Sqlite.SqliteConnection conn, string table)
    {
        // Case-insensitive for the same reason as the index names.
        var cols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = $"PRAGMA table_info(\"{table}\")";
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                cols.Add(reader.GetString(1));
        }
        catch { }
        // On error, it returns an empty set, which SyncSchemaWithModelAsync treats as a missing
        // table and skips.
        return cols;
    }

    /// <summary>
    /// Returns null when no column should be added: primary keys, required foreign keys, and types
    /// with no mapping. Nullable properties get a bare type, but non-nullable ones need a DEFAULT,
    /// because SQLite rejects adding a NOT NULL column without one.
    /// </summary>
    private static string? BuildSqliteColumnDdl(Microsoft.EntityFrameworkCore.Metadata.IProperty prop)
    {
        if (prop.IsPrimaryKey()) return null;
        if (prop.IsForeignKey() && !prop.IsNullable) return null;

        var clr   = prop.ClrType;
        // Unwraps Nullable<T>. Example: int? becomes int and maps to INTEGER, and because
        // prop.IsNullable is true the DDL is just "INTEGER".
        var under = Nullable.GetUnderlyingType(clr) ?? clr;
        var sql   = MapClrToSqliteType(under);
        if (sql is null) return null;

        if (prop.IsNullable) return sql;

        var literalDefault = LiteralDefaultFor(under);
        // Types with no literal default here, such as DateTime, Guid, TimeSpan and byte[], are
        // added as nullable even when the model marks them required.
        if (literalDefault is null) return sql;

        return $"{sql} NOT NULL DEFAULT {literalDefault}";
    }

    /// <summary>
    /// decimal, double and float map to TEXT, like the table scripts above; bool and enums map to
    /// INTEGER.
    /// </summary>
    private static string? MapClrToSqliteType(Type clr)
    {
        if (clr == typeof(int) || clr == typeof(long) || clr == typeof(short) ||
            clr == typeof(byte) || clr == typeof(bool) || clr.IsEnum)
            return "INTEGER";
        if (clr == typeof(decimal) || clr == typeof(double) || clr == typeof(float))
            return "TEXT";
        if (clr == typeof(string) || clr == typeof(Guid) || clr == typeof(DateTime) ||
            clr == typeof(DateTimeOffset) || clr == typeof(TimeSpan))
            return "TEXT";
        if (clr == typeof(byte[])) return "BLOB";
        return null;
    }

    /// <summary>
    /// Gives a zero-like literal per type. Types stored as TEXT numbers get a quoted '0', so
    /// defaulted rows keep the TEXT form.
    /// </summary>
    private static string? LiteralDefaultFor(Type clr)
    {
        if (clr == typeof(int) || clr == typeof(long) || clr == typeof(short) ||
            clr == typeof(byte) || clr == typeof(bool) || clr.IsEnum)
            return "0";
        if (clr == typeof(decimal) || clr == typeof(double) || clr == typeof(float))
            return "'0'";
        if (clr == typeof(string)) return "''";
        return null;
    }

    private static async Task SeedSubcategoriesRuntimeAsync(AppDbContext db)
    {
        try
        {
            // Fixed Ids make the seed repeatable: any Id already in Categories is skipped, so an
            // existing row, edited or not, is never overwritten.
            var newCats = new (int Id, string Name, string Color, int Parent, FinanceApp.Data.Enums.OwnerType Owner)[]
            {
                (16, "Electric",        "#FFB300", 6, OwnerType.Shared),
                (17, "Internet / Cable","#0097A7", 6, OwnerType.Shared),
                (18, "Phone",           "#00ACC1", 6, OwnerType.Shared),
                (19, "Water",           "#26C6DA", 6, OwnerType.Shared),
                (20, "Gas",             "#78909C", 5, OwnerType.Shared),
                (21, "Car Insurance",   "#90A4AE", 5, OwnerType.Shared),
                (22, "Mortgage / Rent", "#1565C0", 2, OwnerType.Shared),
                (23, "Home Maintenance","#1976D2", 2, OwnerType.Shared),
                (24, "HOA",             "#1E88E5", 2, OwnerType.Shared),
            };
            // Reads every category Id in one query, then checks each seed against that set in
            // memory.
            var existing = db.Categories.Select(c => c.Id).ToHashSet();
            foreach (var (Id, Name, Color, Parent, Owner) in newCats)
            {
                if (!existing.Contains(Id))
                    db.Categories.Add(new Category
                    {
                        Id = Id, Name = Name, Color = Color,
                        ParentCategoryId = Parent, OwnerType = Owner, IsSystem = true
                    });
            }
            // Writes only the rows added above, so nothing is saved when none were missing. Any
            // failure, such as a key or constraint conflict, is swallowed.
            await db.SaveChangesAsync();
        }
        catch { }
    }

    /// <summary>
    /// Platform detection picks the native backend, and only Warning-level and higher messages from
    /// the listed log areas go to trace output.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace(LogEventLevel.Warning,
                "Control", "Layout", "Property", "Visual", "Animations", "Win32Platform");
}
