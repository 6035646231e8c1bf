/*
 * Copies every row of a SQLite backup file into a SQL Server database that shares the same EF
 * model. MigrateAsync validates the file, opens a read-only SQLite context and a SQL Server
 * context, and copies a fixed list of entity types, parents first, inside one target transaction.
 * Each table goes through CopyTableAsync, which asks GetSqliteColumnsAsync which columns the
 * backup has and reads rows through ReadRowsAsync. Tally folds each table's outcome into running
 * totals, which end up in a MigrationResult whether the run succeeds or fails.
 */
using FinanceApp.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Data.Sqlite;
using System.Data.Common;

namespace FinanceApp.Services;

public static class DatabaseMigrationService
{
    /// <summary>
    /// Success is false when validation fails or any table throws; TablesMigrated and TotalRows
    /// count only tables that existed in the backup.
    /// </summary>
    public record MigrationResult(bool Success, string Summary, int TablesMigrated, int TotalRows);

    public static async Task<MigrationResult> MigrateAsync(
        string sqliteSourcePath,
        string sqlServerConnectionString,
        bool replaceExisting = true)
    {
        if (!File.Exists(sqliteSourcePath))
            return new MigrationResult(false, $"Backup file not found: {sqliteSourcePath}", 0, 0);

        // A real SQLite file begins with the 16-byte ASCII header "SQLite format 3" plus a NUL, so
        // a shorter file or any other prefix is rejected before EF opens it.
        using (var probe = File.OpenRead(sqliteSourcePath))
        {
            var header = new byte[16];
            if (probe.Read(header, 0, 16) != 16 ||
                System.Text.Encoding.ASCII.GetString(header) != "SQLite format 3\0")
                return new MigrationResult(false, "The selected file isn't a valid SQLite database.", 0, 0);
        }

        // Read-only mode means the migration cannot change the backup it reads from.
        var sourceConnectionString = new SqliteConnectionStringBuilder
        {
            DataSource = sqliteSourcePath,
            Mode = SqliteOpenMode.ReadOnly
        }.ToString();

        var sourceOptions = new DbContextOptionsBuilder<AppDbContext>()
            .UseSqlite(sourceConnectionString)
            .Options;

        var targetOptions = new DbContextOptionsBuilder<AppDbContext>()
            .UseSqlServer(sqlServerConnectionString, o => o.CommandTimeout(120))
            .Options;

        int totalRows = 0;
        int tablesMigrated = 0;
        int tablesSkipped = 0;

        try
        {
            await using var source = new AppDbContext(sourceOptions);
            await using var target = new AppDbContext(targetOptions);

            // When the target database does not exist yet, EF creates it with the schema from the
            // model; the copy below assumes those tables are present.
            await target.Database.EnsureCreatedAsync();
            // All deletes and inserts share this transaction, so a failure in any table undoes
            // every table copied before it.
            await using var tx = await target.Database.BeginTransactionAsync();

            try
            {
                // parents first, children after
                Tally(await CopyOne<FinanceApp.Data.Models.AppUser>(source, target, replaceExisting), ref tablesMigrated, ref tablesSkipped, ref totalRows);
                Tally(await CopyOne<FinanceApp.Data.Models.Category>(source, target, replaceExisting), ref tablesMigrated, ref tablesSkipped, ref totalRows);
                Tally(await CopyOne<FinanceApp.Data.Models.Account>(source, target, replaceExisting), ref tablesMigrated, ref tablesSkipped, ref totalRows);
                Tally(await CopyOne<FinanceApp.Data.Models.BankConnection>(source, target, replaceExisting), ref tablesMigrated, ref tablesSkipped, ref totalRows);
                Tally(await CopyOne<FinanceApp.Data.Models.Budget>(source, target, replaceExisting), ref tablesMigrated, ref tablesSkipped, ref totalRows);
                Tally(await CopyOne<FinanceApp.Data.Models.BudgetEnvelope>(source, target, replaceExisting), ref tablesMigrated, ref tablesSkipped, ref totalRows);
                Tally(await CopyOne<FinanceApp.Data.Models.Transaction>(source, target, replaceExisting), ref tablesMigrated, ref tablesSkipped, ref totalRows);
                Tally(await CopyOne<FinanceApp.Data.Models.DebtPayoffPlan>(source, target, replaceExisting), ref tablesMigrated, ref tablesSkipped, ref totalRows);
                Tally(await CopyOne<FinanceApp.Data.Models.PridavelntGoal>(source, target, replaceExisting), ref tablesMigrated, ref tablesSkipped, ref totalRows);
                Tally(await CopyOne<FinanceApp.Data.Models.Asset>(source, target, replaceExisting), ref tablesMigrated, ref tablesSkipped, ref totalRows);
                Tally(await CopyOne<FinanceApp.Data.Models.DismissedRecurring>(source, target, replaceExisting), ref tablesMigrated, ref tablesSkipped, ref totalRows);
                await tx.CommitAsync();
            }
            catch
            {
                // The rollback runs before the rethrow so the outer handler reports a failure
                // against an unchanged target.
                await tx.RollbackAsync();
                throw;
            }

            // A table counts as skipped only when the backup has no columns for it, meaning the
            // table is absent from the older file.
            var summary = tablesSkipped > 0
                ? $"Migrated {totalRows:N0} rows across {tablesMigrated} tables. {tablesSkipped} table(s) from the older backup no longer exist and were skipped."
                : $"Migrated {totalRows:N0} rows across {tablesMigrated} tables.";
            return new MigrationResult(true, summary, tablesMigrated, totalRows);
        }
        catch (Exception ex)
        {
            while (ex.InnerException != null) ex = ex.InnerException;
            // The innermost exception is reported because EF and the read step wrap the provider's
            // message; the counts cover only tables finished before the failure, and those were
            // rolled back.
            return new MigrationResult(false, $"Migration failed after {tablesMigrated} tables, {totalRows:N0} rows: {ex.Message}", tablesMigrated, totalRows);
        }
    }

    private static Task<(int rows, bool migrated)> CopyOne<T>(AppDbContext source, AppDbContext target, bool truncateFirst)
        where T : class
        => CopyTableAsync<T>(source, target, truncateFirst);

    /// <summary>
    /// A migrated result adds its rows to the total and counts the table, including a migrated
    /// table with zero rows; any other result counts as skipped.
    /// </summary>
    private static void Tally(
        (int rows, bool migrated) result, ref int tablesMigrated, ref int tablesSkipped, ref int totalRows)
    {
        if (result.migrated) { tablesMigrated++; totalRows += result.rows; }
        else tablesSkipped++;
    }

    /// <summary>
    /// Returns (rows copied, migrated), where (0, false) means the backup lacks the table. The
    /// table name comes from the target model, so both databases must map the entity to the same
    /// name.
    /// </summary>
    private static async Task<(int rows, bool migrated)> CopyTableAsync<TEntity>(
        AppDbContext source,
        AppDbContext target,
        bool truncateFirst)
        where TEntity : class
    {
        var entityType = target.Model.FindEntityType(typeof(TEntity));
        var tableName = entityType?.GetTableName();
        if (string.IsNullOrEmpty(tableName))
            throw new InvalidOperationException($"Couldn't resolve table name for {typeof(TEntity).Name}.");

        var sourceColumns = await GetSqliteColumnsAsync(source, tableName);
        if (sourceColumns.Count == 0)
            return (0, false);

        List<TEntity> rows;
        try { rows = await ReadRowsAsync<TEntity>(source, entityType!, tableName, sourceColumns); }
        catch (Exception ex)
        { throw new InvalidOperationException($"Failed to read {tableName} from backup: {ex.Message}", ex); }

        // With replacement off and nothing to copy there is no work; with replacement on, the
        // target is still cleared below, so an empty backup table leaves an empty target table and
        // returns (0, true).
        if (rows.Count == 0 && !truncateFirst)
            return (0, true);

        if (truncateFirst)
            await target.Database.ExecuteSqlRawAsync($"DELETE FROM [{tableName}]");

        if (rows.Count == 0)
            return (0, true);

        // a bulk add on an identity/primary-key column fails unless identity insert is on explicitly
        bool identityInsertUsed = false;
        try
        {
            // If the statement throws, identityInsertUsed stays false and the OFF step is never
            // run.
            await target.Database.ExecuteSqlRawAsync($"SET IDENTITY_INSERT [{tableName}] ON");
            identityInsertUsed = true;
        }
        catch
        {
            // no identity column on this table — plain insert is fine
        }

        try
        {
            await target.Set<TEntity>().AddRangeAsync(rows);
            await target.SaveChangesAsync();
        }
        finally
        {
            // SQL Server lets only one table per session have IDENTITY_INSERT on, so it must be
            // turned off before the next table tries to turn it on.
            if (identityInsertUsed)
            {
                try { await target.Database.ExecuteSqlRawAsync($"SET IDENTITY_INSERT [{tableName}] OFF"); }
                catch { }
            }
        }

        // Detaching the saved entities keeps the shared target context from holding every copied
        // row through the rest of the run.
        target.ChangeTracker.Clear();
        return (rows.Count, true);
    }

    /// <summary>
    /// Reads every row of one backup table into new entities, tolerating a backup whose columns
    /// differ from the current model.
    /// </summary>
    private static async Task<List<TEntity>> ReadRowsAsync<TEntity>(
        AppDbContext source,
        IEntityType entityType,
        string tableName,
        HashSet<string> sourceColumns)
        where TEntity : class
    {
        var allProperties = entityType.GetProperties().ToList();
        var readableProperties = allProperties
            .Where(p => sourceColumns.Contains(p.GetColumnName() ?? p.Name))
            .ToList();

        // When every mapped column exists, the normal untracked EF query is enough.
        if (readableProperties.Count == allProperties.Count)
            return await source.Set<TEntity>().AsNoTracking().ToListAsync();

        // column shape drifted (added/removed fields) — read what exists, leave the rest default
        var columns = string.Join(", ", readableProperties.Select(p => $"[{p.GetColumnName() ?? p.Name}]"));
        var sql = $"SELECT {columns} FROM [{tableName}]";

        // Reader index i matches readableProperties[i] because the SELECT lists columns in that
        // same order.
        var rows = new List<TEntity>();
        var conn = source.Database.GetDbConnection();
        if (conn.State != System.Data.ConnectionState.Open) await conn.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        await using var reader = await cmd.ExecuteReaderAsync();
        var clrType = entityType.ClrType;
        while (await reader.ReadAsync())
        {
            // Each entity is built with its parameterless constructor, so properties that are
            // missing, NULL or failing conversion keep their defaults.
            var entity = (TEntity)Activator.CreateInstance(clrType)!;
            for (int i = 0; i < readableProperties.Count; i++)
            {
                var prop = readableProperties[i];
                if (reader.IsDBNull(i)) continue;
                var value = reader.GetValue(i);
                try
                {
                    // SQLite returns storage types, so values are converted to the property type:
                    // a stored 3 arrives as long and becomes Int32 through Convert.ChangeType,
                    // text dates are parsed into DateTime, and integers become enum values.
                    var targetType = Nullable.GetUnderlyingType(prop.ClrType) ?? prop.ClrType;
                    if (targetType == typeof(DateTime) && value is string s && DateTime.TryParse(s, out var parsed))
                        value = parsed;
                    else if (targetType.IsEnum)
                        value = Enum.ToObject(targetType, value);
                    else if (targetType != value.GetType())
                        value = Convert.ChangeType(value, targetType);
                    // Properties without a CLR property, such as shadow properties, are not set.
                    prop.PropertyInfo?.SetValue(entity, value);
                }
                catch
                {
                    // bad value on one row — skip it, keep migrating the rest
                }
            }
            // A row is added even when some of its values failed to convert.
            rows.Add(entity);
        }

        return rows;
    }

    private static async Task<HashSet<string>> GetSqliteColumnsAsync(AppDbContext db, string tableName)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var conn = db.Database.GetDbConnection();
        if (conn.State != System.Data.ConnectionState.Open)
            await conn.OpenAsync();

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = $"PRAGMA table_info([{tableName}]);";
        await using var reader = await cmd.ExecuteReaderAsync();
        // Column 1 of each table_info row holds the column name.
        while (await reader.ReadAsync())
            result.Add(reader.GetString(1));

        return result;
    }
}
