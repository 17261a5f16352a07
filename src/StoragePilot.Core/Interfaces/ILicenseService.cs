using StoragePilot.Core.Enums;
using StoragePilot.Core.Models;

namespace StoragePilot.Core.Interfaces
{
    /// <summary>
    /// Feature gating goes through IsFeatureEnabled rather than comparisons on CurrentState, so
    /// each FeatureFlag is decided in one place. CurrentLicense is nullable because a state can
    /// exist without a validated payload. InitializeAsync validates the cached token, so call it
    /// before relying on these properties.
    /// </summary>
    public interface ILicenseService
    {
        /// <summary>
        /// Gets the current license state.
        /// </summary>
        LicenseState CurrentState { get; }

        /// <summary>
        /// Gets the current, raw license token/key string.
        /// </summary>
        string LicenseKey { get; }

        /// <summary>
        /// Gets the current validated license payload model, if any.
        /// </summary>
        SignedLicensePayload? CurrentLicense { get; }

        /// <summary>
        /// Gets a human-readable message detailing the current license status.
        /// </summary>
        string StatusMessage { get; }

        /// <summary>
        /// Checks if a specialized feature is enabled under the current license state.
        /// </summary>
        bool IsFeatureEnabled(FeatureFlag flag);

        /// <summary>
        /// Initializes the license service by validating the offline cached token.
        /// </summary>
        Task InitializeAsync(CancellationToken ct = default);

        /// <summary>
        /// Activates a new license key, verifies it, and persists it.
        /// </summary>
        Task<bool> ActivateLicenseAsync(string key, CancellationToken ct = default);

        /// <summary>
        /// Clears the activated license and resets the service to Free version.
        /// </summary>
        Task DeactivateLicenseAsync(CancellationToken ct = default);
    }
}
