using System.Text.Json;
using FinanceApp.Data.Enums;

namespace FinanceApp.UI.Services;

/// <summary>
/// Loads and saves <see cref="UserSettings"/> at %AppData%/Vaultly/settings.json. The file is
/// written only by Save, so its absence marks the first run.
/// </summary>
public static class UserSettingsService
{
    private static string AppFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Vaultly");

    public static string SettingsPath => Path.Combine(AppFolder, "settings.json");

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static bool IsFirstRun() => !File.Exists(SettingsPath);

    public static UserSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
                return JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(SettingsPath), JsonOptions)
                       ?? new UserSettings();
        }
        catch { }
        return new UserSettings();
    }

    public static void Save(UserSettings settings)
    {
        Directory.CreateDirectory(AppFolder);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, JsonOptions));
    }

    /// <summary>SQLite: the Vaultly.db file beside the settings; SQL Server: the saved connection.</summary>
    public static string GetConnectionString(UserSettings settings)
        => settings.DatabaseMode == DatabaseMode.SqlServer
            ? settings.NetworkConnection
            : $"Data Source={Path.Combine(AppFolder, "Vaultly.db")}";
}
