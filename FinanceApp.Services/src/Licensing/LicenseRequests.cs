/*
 * Three internal records form the request bodies for activating, validating and deactivating a
 * license. JsonPropertyName fixes each wire name, so renaming a C# property leaves the JSON
 * unchanged.
 */
using System.Text.Json.Serialization;

namespace FinanceApp.Services.Licensing;

// Bodies LicenseClient posts to the license server, named in the same camelCase wire form as
// StatusResponse.

internal sealed record ActivateRequest(
    [property: JsonPropertyName("licenseKey")] string LicenseKey,
    [property: JsonPropertyName("machineId")] string MachineId,
    [property: JsonPropertyName("machineName")] string MachineName,
    [property: JsonPropertyName("productSlug")] string ProductSlug
);

/// <summary>
/// Validation sends key, machine and product, but no machine name.
/// </summary>
internal sealed record ValidateRequest(
    [property: JsonPropertyName("licenseKey")] string LicenseKey,
    [property: JsonPropertyName("machineId")] string MachineId,
    [property: JsonPropertyName("productSlug")] string ProductSlug
);

/// <summary>
/// Deactivation identifies only the key and machine, with no product slug.
/// </summary>
internal sealed record DeactivateRequest(
    [property: JsonPropertyName("licenseKey")] string LicenseKey,
    [property: JsonPropertyName("machineId")] string MachineId
);
