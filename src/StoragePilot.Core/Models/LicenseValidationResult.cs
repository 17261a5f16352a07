/*
 * Result of checking a license: validity, state, code, message, decoded payload and enabled
 * features. The defaults describe an invalid license with no features, so an instance with nothing
 * set reads as a failure.
 */
using StoragePilot.Core.Enums;

namespace StoragePilot.Core.Models;

public sealed class LicenseValidationResult
{
    public bool IsValid { get; init; }
    public LicenseState State { get; init; } = LicenseState.Invalid;
    public string Code { get; init; } = "invalid";
    public string Message { get; init; } = "License is invalid.";
    public SignedLicensePayload? Payload { get; init; }
    public IReadOnlySet<FeatureFlag> EnabledFeatures { get; init; } = new HashSet<FeatureFlag>();

    /// <summary>
    /// Builds a failed result with no payload and an empty feature set. State is Invalid unless the
    /// caller passes another.
    /// </summary>
    public static LicenseValidationResult Fail(string code, string message, LicenseState state = LicenseState.Invalid) =>
        new()
        {
            IsValid = false,
            State = state,
            Code = code,
            Message = message
        };
}
