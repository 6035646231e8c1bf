using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace FinanceApp.Services.Updates
{
    /// <summary>
    /// Fetches the latest released version metadata.
    /// </summary>
    public sealed class UpdateChecker
    {
        public const string MetadataUrl = "https://www.calrivik.com/api/version/vaultly";
        public static string Url => Environment.GetEnvironmentVariable("UPDATE_METADATA_URL") ?? MetadataUrl;

        /// <summary>
        /// Short timeout so an offline user does not wait long on the update check.
        /// </summary>
        public static readonly TimeSpan HttpTimeout = TimeSpan.FromSeconds(8);

        private readonly HttpClient _http;

        /// <summary>
        /// A supplied client keeps its own timeout; only the default client gets the short one.
        /// </summary>
        public UpdateChecker(HttpClient? http = null)
        {
            _http = http ?? new HttpClient { Timeout = HttpTimeout };
        }

        /// <summary>
        /// Fetch and decode the metadata JSON. Returns null on any failure
        /// (network off, timeout, non-2xx, malformed body) — never throws.
        /// </summary>
        public async Task<UpdateInfo?> GetLatestAsync(CancellationToken ct = default)
        {
            // Cancellation through ct is also caught here, so callers get null rather than an
            // OperationCanceledException.
            try
            {
                using var resp = await _http.GetAsync(Url, ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) return null;

                var dto = await resp.Content.ReadFromJsonAsync<ApiVersionResponse>(
                    new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true },
                    ct).ConfigureAwait(false);
                // A response without a latest version is treated as no information rather than as
                // an empty version.
                if (dto == null || string.IsNullOrWhiteSpace(dto.Latest)) return null;

                // Only the three fields the endpoint sends are copied; the other UpdateInfo
                // properties stay at their defaults.
                return new UpdateInfo
                {
                    LatestVersion = dto.Latest!,
                    DownloadUrl = dto.DownloadUrl,
                    ReleaseNotes = dto.ReleaseNotes,
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Explicit JSON names plus case-insensitive reading let the endpoint vary casing without
        /// breaking decoding.
        /// </summary>
        private sealed class ApiVersionResponse
        {
            [JsonPropertyName("latest")] public string? Latest { get; set; }
            [JsonPropertyName("downloadUrl")] public string? DownloadUrl { get; set; }
            [JsonPropertyName("releaseNotes")] public string? ReleaseNotes { get; set; }
        }
    }
}
