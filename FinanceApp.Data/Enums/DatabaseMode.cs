/*
 * Names the two database engines, SQLite and SQL Server, to choose between.
 */
namespace FinanceApp.Data.Enums;

public enum DatabaseMode
{
    SQLite,
    SqlServer
}
