/*
 * Tracks the app's license edition in memory and persists it to one database row under a fixed id.
 * InitializeAsync reloads and re-validates the stored token, ActivateLicenseAsync validates a new
 * token before saving it, and DeactivateLicenseAsync blanks the row. Each path ends in
 * ApplyValidation or ResetToFree, which set the shared state fields. IsFeatureEnabled reads that
 * state and downgrades a Pro license to Expired once its expiry passes, so paid features read as
 * off until InitializeAsync or activation has run.
 */
using Microsoft.EntityFrameworkCore;
using StoragePilot.Core.Enums;
using StoragePilot.Core.Interfaces;
using StoragePilot.Core.Models;
using StoragePilot.Infrastructure.Data;

namespace StoragePilot.Infrastructure.Services;

public sealed class LicenseService : ILicenseService
{
    /// <summary>
    /// Every query and insert uses this id, so the service reads and writes a single license row.
    /// </summary>
    private const string CurrentLicenseRecordId = "CurrentLicense";

    /// <summary>
    /// These flags are enabled in every state, including Free and Expired, and skip the expiry
    /// check.
    /// </summary>
    private static readonly HashSet<FeatureFlag> FreeFeatures = new()
    {
        FeatureFlag.Inventory,
        FeatureFlag.Workspace,
        FeatureFlag.Dashboard,
        FeatureFlag.User,
        FeatureFlag.NetworkThrottled
    };

    private readonly IDbContextFactory<StoragePilotDbContext> _contextFactory;
    private readonly ILicenseTokenVerifier _verifier;
    /// <summary>
    /// Paid features from the signed token; filled only for a valid Pro result and emptied on reset
    /// or expiry.
    /// </summary>
    private readonly HashSet<FeatureFlag> _signedFeatures = new();
    private LicenseState _currentState;
    private SignedLicensePayload? _currentLicense;
    private string _licenseKey = string.Empty;
    private string _statusMessage = "Free Edition";

    public LicenseService(
        IDbContextFactory<StoragePilotDbContext> contextFactory,
        ILicenseTokenVerifier verifier)
    {
        _contextFactory = contextFactory;
        _verifier = verifier;
    }

    public LicenseState CurrentState => _currentState;

    public string LicenseKey => _licenseKey;

    public SignedLicensePayload? CurrentLicense => _currentLicense;

    public string StatusMessage => _statusMessage;

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        // State is cleared first, so a missing row, a blank key or a load failure leaves the Free
        // edition active.
        ResetToFree("Free Edition");

        try
        {
            await using var db = await _contextFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

            await db.Database.EnsureCreatedAsync(ct).ConfigureAwait(false);
            var record = await db.LicenseRecords
                .FirstOrDefaultAsync(l => l.Id == CurrentLicenseRecordId, ct)
                .ConfigureAwait(false);

            if (record is not null && !string.IsNullOrWhiteSpace(record.LicenseKey))
            {
                var validation = _verifier.Validate(record.LicenseKey, DateTimeOffset.UtcNow);
                ApplyValidation(record.LicenseKey, validation);

                // Writes back the re-validated state and expiry, so the stored row follows
                // whatever the verifier now reports for the token.
                record.State = _currentState;
                record.ExpiresAt = validation.Payload?.ExpiresAtUtc?.UtcDateTime;
                await db.SaveChangesAsync(ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation reaches the caller; any other failure is caught and reported only
            // through StatusMessage.
            throw;
        }
        catch (Exception ex)
        {
            ResetToFree($"License state could not be loaded: {ex.Message}");
        }
    }

    public bool IsFeatureEnabled(FeatureFlag flag)
    {
        if (FreeFeatures.Contains(flag))
            return true;

        // Expiry is checked at query time, so a license that lapses while the app runs stops
        // enabling paid flags on the next call.
        RefreshExpiryState();
        return _currentState == LicenseState.Pro && _signedFeatures.Contains(flag);
    }

    public async Task<bool> ActivateLicenseAsync(string key, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            _statusMessage = "Enter a signed license token.";
            return false;
        }

        var trimmed = key.Trim();
        var validation = _verifier.Validate(trimmed, DateTimeOffset.UtcNow);
        // Only a valid Pro token with a payload is accepted; on rejection the stored row and
        // in-memory license stay as they were and only the message changes.
        if (!validation.IsValid || validation.State != LicenseState.Pro || validation.Payload is null)
        {
            _statusMessage = validation.Message;
            return false;
        }

        await using var db = await _contextFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        await db.Database.EnsureCreatedAsync(ct).ConfigureAwait(false);
        var license = await db.LicenseRecords
            .FirstOrDefaultAsync(l => l.Id == CurrentLicenseRecordId, ct)
            .ConfigureAwait(false);

        if (license is null)
        {
            license = new LicenseRecordEntity { Id = CurrentLicenseRecordId };
            db.LicenseRecords.Add(license);
        }

        license.LicenseKey = trimmed;
        license.State = LicenseState.Pro;
        license.ActivatedAt = DateTime.UtcNow;
        license.ExpiresAt = validation.Payload.ExpiresAtUtc?.UtcDateTime;

        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        // In-memory state is applied after the save returns, so a save that throws leaves the
        // previous license active.
        ApplyValidation(trimmed, validation);
        return true;
    }

    public async Task DeactivateLicenseAsync(CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        await db.Database.EnsureCreatedAsync(ct).ConfigureAwait(false);
        var license = await db.LicenseRecords
            .FirstOrDefaultAsync(l => l.Id == CurrentLicenseRecordId, ct)
            .ConfigureAwait(false);

        if (license is not null)
        {
            // The row is kept but blanked, so InitializeAsync treats it as having no license.
            license.LicenseKey = string.Empty;
            license.State = LicenseState.Free;
            license.ActivatedAt = null;
            license.ExpiresAt = null;
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
        }

        // Runs even when no row exists, so in-memory state is reset either way.
        ResetToFree("License deactivated. Free Edition is active.");
    }

    private void ApplyValidation(string token, LicenseValidationResult validation)
    {
        _signedFeatures.Clear();
        _licenseKey = token;
        _currentLicense = validation.Payload;
        _currentState = validation.State;
        _statusMessage = validation.Message;

        if (validation.IsValid && validation.State == LicenseState.Pro)
        {
            foreach (var feature in validation.EnabledFeatures)
                _signedFeatures.Add(feature);
        }
    }

    private void RefreshExpiryState()
    {
        // Only a Pro license with an expiry can lapse here; a null ExpiresAtUtc means no expiry is
        // enforced. The comparison is inclusive: with an expiry of 12:00 UTC, a call at exactly
        // 12:00 marks the license Expired.
        if (_currentState is not LicenseState.Pro || _currentLicense?.ExpiresAtUtc is not { } expiry)
            return;

        if (expiry <= DateTimeOffset.UtcNow)
        {
            _currentState = LicenseState.Expired;
            _signedFeatures.Clear();
            _statusMessage = "This license has expired.";
        }
    }

    private void ResetToFree(string message)
    {
        _currentState = LicenseState.Free;
        _licenseKey = string.Empty;
        _currentLicense = null;
        _signedFeatures.Clear();
        _statusMessage = message;
    }
}
