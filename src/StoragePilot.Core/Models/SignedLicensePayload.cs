/*
 * License payload serialised with System.Text.Json under short property names such as "v". Its
 * defaults describe version 1, the "pro" edition of "storagepilot", and no features.
 */
using System.Text.Json.Serialization;

namespace StoragePilot.Core.Models;

public sealed record SignedLicensePayload
{
    [JsonPropertyName("v")]
    public int Version { get; init; } = 1;

    [JsonPropertyName("product")]
    public string Product { get; init; } = "storagepilot";

    [JsonPropertyName("edition")]
    public string Edition { get; init; } = "pro";

    [JsonPropertyName("licenseId")]
    public string LicenseId { get; init; } = string.Empty;

    [JsonPropertyName("issuedAtUtc")]
    public DateTimeOffset IssuedAtUtc { get; init; }

    /// <summary>
    /// Null means the payload carries no expiry time.
    /// </summary>
    [JsonPropertyName("expiresAtUtc")]
    public DateTimeOffset? ExpiresAtUtc { get; init; }

    /// <summary>
    /// Feature names are kept as plain strings here and are not mapped to FeatureFlag values in
    /// this type.
    /// </summary>
    [JsonPropertyName("features")]
    public List<string> Features { get; init; } = [];

    [JsonPropertyName("customerRef")]
    public string? CustomerRef { get; init; }
}
