/*
 * Wraps the license server's activate, validate and deactivate endpoints, each sending a JSON
 * request and returning a StatusResponse. Every call goes through PostAsync, which catches all
 * exceptions. Timeouts, network errors, unexpected errors and unreadable bodies become a synthetic
 * response with Success false and a null Status, which LicenseGate reads as "server not reached".
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace FinanceApp.Services.Licensing;

internal sealed class LicenseClient
{
    private readonly HttpClient _http;

    /// <summary>
    /// A supplied client is kept as given, so its own timeout applies; only the client built here
    /// gets HttpTimeout.
    /// </summary>
    public LicenseClient(HttpClient? http = null)
    {
        _http = http ?? new HttpClient
        {
            BaseAddress = new Uri(LicenseConstants.ApiBaseUrl),
            Timeout = LicenseConstants.HttpTimeout,
        };

        // The request paths are relative, so an injected client without a base address gets the
        // server address here.
        if (_http.BaseAddress is null)
            _http.BaseAddress = new Uri(LicenseConstants.ApiBaseUrl);
    }

    public Task<StatusResponse> ActivateAsync(string key, string machineId, string machineName, CancellationToken ct = default) =>
        PostAsync<ActivateRequest>("/api/license/activate",
            new ActivateRequest(key, machineId, machineName, LicenseConstants.ProductSlug), ct);

    public Task<StatusResponse> ValidateAsync(string key, string machineId, CancellationToken ct = default) =>
        PostAsync<ValidateRequest>("/api/license/validate",
            new ValidateRequest(key, machineId, LicenseConstants.ProductSlug), ct);

    public Task<StatusResponse> DeactivateAsync(string key, string machineId, CancellationToken ct = default) =>
        PostAsync<DeactivateRequest>("/api/license/deactivate",
            new DeactivateRequest(key, machineId), ct);

    private async Task<StatusResponse> PostAsync<TReq>(string path, TReq body, CancellationToken ct)
    {
        try
        {
            using var resp = await _http.PostAsJsonAsync(path, body, ct).ConfigureAwait(false);
            try
            {
                // A body that parses is returned as is, even on a non-success status code, so the
                // server's own message and status reach the caller; a literal JSON null falls
                // through.
                var parsed = await resp.Content.ReadFromJsonAsync<StatusResponse>(cancellationToken: ct).ConfigureAwait(false);
                if (parsed is not null) return parsed;
            }
            catch (JsonException) { /* malformed body, fall through to synthetic */ }

            return Synthetic(false, $"Server returned {(int)resp.StatusCode} {resp.ReasonPhrase}.");
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // HttpClient reports its Timeout as a TaskCanceledException; the filter keeps this
            // message for cases where the caller's token was not cancelled.
            return Synthetic(false, "Server is not responding (timeout).");
        }
        catch (HttpRequestException ex)
        {
            return Synthetic(false, "Network error: " + ex.Message);
        }
        catch (Exception ex)
        {
            return Synthetic(false, "Unexpected error: " + ex.Message);
        }
    }

    /// <summary>
    /// Only the message varies; a null Status and zero counts mark the response as locally made.
    /// </summary>
    private static StatusResponse Synthetic(bool success, string message) =>
        new(success, message, null, null, null, 0, 0, null, null, null, null, null);
}
