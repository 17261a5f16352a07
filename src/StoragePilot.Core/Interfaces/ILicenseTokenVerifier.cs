using StoragePilot.Core.Models;

namespace StoragePilot.Core.Interfaces
{
    /// <summary>
    /// The current time is passed in rather than read, so expiry checks are repeatable.
    /// </summary>
    public interface ILicenseTokenVerifier
    {
        /// <summary>
        /// Verifies the cryptographic integrity of a license token and its properties.
        /// </summary>
        LicenseValidationResult Validate(string token, DateTimeOffset utcNow);
    }
}
