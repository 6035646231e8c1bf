using FinanceApp.Data.Enums;

namespace FinanceApp.UI.Services;

/// <summary>
/// The user's settings, kept as JSON in settings.json under the application-data folder
/// (AiProviderHelper reads AiProvider, ClaudeApiKey and AIApiKey from the same file).
/// </summary>
public class UserSettings
{
    public DatabaseMode DatabaseMode { get; set; } = DatabaseMode.SQLite;
    public string NetworkConnection { get; set; } = string.Empty;

    public string? AiProvider { get; set; }
    public string ClaudeApiKey { get; set; } = string.Empty;
    public string AIApiKey { get; set; } = string.Empty;
    public bool IsAiEnabled { get; set; }

    public bool IsDarkMode { get; set; }
    public bool RememberWindow { get; set; }
    public double WindowWidth { get; set; }
    public double WindowHeight { get; set; }
    /// <summary>The update the banner's ✕ dismissed; a later version shows the banner again.</summary>
    public string DismissedUpdateVersion { get; set; } = string.Empty;

    public bool AutoBackupEnabled { get; set; } = true;
    public int AutoBackupIntervalDays { get; set; } = 1;
    public int AutoBackupKeepCount { get; set; } = 7;
    public bool AutoBackupOnExit { get; set; }

    public bool AutoImportEnabled { get; set; }
    public string WatchFolder { get; set; } = string.Empty;
    public bool AutoCategorizeOnImport { get; set; } = true;
    public bool ShowImportedBadge { get; set; } = true;

    /// <summary>"Personal" or "PersonalAndBusiness".</summary>
    public string? AppMode { get; set; }
    public string ProfileName { get; set; } = string.Empty;
    public string ProfileEmail { get; set; } = string.Empty;
    public DateTime? DateOfBirth { get; set; }
    public int PlannedPridavelntAge { get; set; } = 65;
    public string HouseholdType { get; set; } = "Single";
    public decimal EmergencyFundMonths { get; set; } = 6;
}
