using System.Text.Json.Serialization;

namespace FinanceApp.Services.Updates
{
    /// <summary>
    /// The JSON names here differ from the endpoint response, so this type is for its own
    /// serialization, not for reading the endpoint directly.
    /// </summary>
    public sealed class UpdateInfo
    {
        [JsonPropertyName("latestVersion")] public string LatestVersion { get; set; } = "";
        [JsonPropertyName("downloadUrl")] public string? DownloadUrl { get; set; }
        [JsonPropertyName("releaseNotes")] public string? ReleaseNotes { get; set; }
        [JsonPropertyName("releaseNotesUrl")] public string? ReleaseNotesUrl { get; set; }
        [JsonPropertyName("minimumSupportedVersion")] public string? MinimumSupportedVersion { get; set; }
        [JsonPropertyName("publishedAt")] public DateTime? PublishedAt { get; set; }

        /// <summary>
        /// True only when the reported release is strictly newer than the
        /// running build. Equal, older, or unparseable all return false.
        /// </summary>
        public bool IsNewerThan(Version current)
        {
            if (string.IsNullOrWhiteSpace(LatestVersion)) return false;
            // For example "2.1.0" against a running 2.0.5 is newer, while "v2.1" fails to parse
            // and returns false.
            if (!Version.TryParse(LatestVersion, out var latest)) return false;
            return latest > current;
        }
    }
}
