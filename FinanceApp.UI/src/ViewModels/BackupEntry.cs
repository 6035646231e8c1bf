/*
 * Carries one backup's display values as preformatted strings set once at construction, plus a
 * boolean auto-backup flag and the full path.
 */
namespace FinanceApp.UI.ViewModels;

/// <summary>Display model for the backup manager list.</summary>
public class BackupEntry
{
    public string Name       { get; init; } = "";
    public string Date       { get; init; } = "";
    public string Age        { get; init; } = "";
    public string SizeKb     { get; init; } = "";
    public bool   IsAutoBackup { get; init; }
    public string FullPath   { get; init; } = "";
}
