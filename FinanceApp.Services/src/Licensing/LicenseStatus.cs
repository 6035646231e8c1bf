/*
 * Wire shapes for the license server's JSON replies, with camelCase names pinned by
 * JsonPropertyName. LicenseClient reads every reply into StatusResponse, and LicenseGate copies
 * its fields into the cached snapshot.
 */
using System.Text.Json.Serialization;

namespace FinanceApp.Services.Licensing;

/// <summary>
/// Missing properties take their defaults, so a body of {} reads as Success false, Status null and
/// zero counts, which LicenseGate treats like an unreachable server.
/// </summary>
internal sealed record StatusResponse(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("message")] string? Message,
    [property: JsonPropertyName("status")] string? Status,
    [property: JsonPropertyName("expiresAt")] DateTime? ExpiresAt,
    [property: JsonPropertyName("issuedAt")] DateTime? IssuedAt,
    [property: JsonPropertyName("maxSeats")] int MaxSeats,
    [property: JsonPropertyName("activationCount")] int ActivationCount,
    [property: JsonPropertyName("licensedToName")] string? LicensedToName,
    [property: JsonPropertyName("licensedToEmail")] string? LicensedToEmail,
    [property: JsonPropertyName("productSlug")] string? ProductSlug,
    [property: JsonPropertyName("lastValidatedAt")] DateTime? LastValidatedAt,
    [property: JsonPropertyName("machines")] MachineWireDto[]? Machines
);

internal sealed record MachineWireDto(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("activatedAt")] DateTime ActivatedAt
);
