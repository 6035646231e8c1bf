namespace FinanceApp.Services.Licensing;

/// <summary>
/// LicenseGate compares OfflineGraceWindow against LicenseSnapshot.LastValidatedAt. HttpTimeout
/// applies only when LicenseClient builds its own HttpClient.
/// </summary>
public static class LicenseConstants
{
    /// <summary>Base address of the license server.</summary>
    public const string ApiBaseUrl =
        "https://api.license-server.example";

    /// <summary>Product slug carried in activate/validate payloads.</summary>
    public const string ProductSlug = "vaultly";

    /// <summary>How long the launcher keeps launching offline if it can't reach the server.</summary>
    public static readonly TimeSpan OfflineGraceWindow = TimeSpan.FromDays(30);

    /// <summary>
    /// How long a fresh install runs without a license key. The clock starts the first
    /// time the user picks "Start free trial".
    /// </summary>
    public static readonly TimeSpan TrialDuration = TimeSpan.FromDays(30);

    /// <summary>HTTP timeout for license server calls.</summary>
    public static readonly TimeSpan HttpTimeout = TimeSpan.FromSeconds(8);
}
