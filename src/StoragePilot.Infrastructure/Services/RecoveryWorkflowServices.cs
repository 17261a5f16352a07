/*
 * Adds configured retention to the quarantine engine and layers a guarded restore and cleanup
 * workflow over the Recovery Vault. RetentionAwareQuarantineService forwards every call to the
 * inner QuarantineService. After a file is quarantined, it also writes an expiry date, computed
 * from the retention setting, to the item's database record. RecoveryWorkflowService reads item
 * state through the IQuarantineService vault and checks existence, state and the on-disk
 * destination before delegating restore or purge. It uses the concrete engine only to recover
 * interrupted operations. Item IDs are matched with exact ordinal comparison throughout.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using StoragePilot.Core.Enums;
using StoragePilot.Core.Interfaces;
using StoragePilot.Core.Models;

namespace StoragePilot.Infrastructure.Services;

public sealed class RetentionAwareQuarantineService : IQuarantineService
{
    private readonly QuarantineService _inner;
    private readonly ISettingsService _settings;
    private readonly Microsoft.EntityFrameworkCore.IDbContextFactory<Data.StoragePilotDbContext> _contextFactory;
    private readonly ILogger<RetentionAwareQuarantineService> _logger;

    public RetentionAwareQuarantineService(
        QuarantineService inner,
        ISettingsService settings,
        Microsoft.EntityFrameworkCore.IDbContextFactory<Data.StoragePilotDbContext> contextFactory,
        ILogger<RetentionAwareQuarantineService> logger)
    {
        _inner = inner;
        _settings = settings;
        _contextFactory = contextFactory;
        _logger = logger;
    }

    public string QuarantineDirectory => _inner.QuarantineDirectory;

    public async Task<QuarantineItem> QuarantineFileAsync(
        string originalPath, string category, CancellationToken ct = default)
    {
        // The move into quarantine happens first. Anything that fails afterwards is logged and
        // swallowed, so the caller still receives the quarantined item, possibly without the
        // configured expiry.
        var item = await _inner.QuarantineFileAsync(originalPath, category, ct).ConfigureAwait(false);

        try
        {
            // The stored retention value, or the policy default when unset, goes through the
            // policy clamp before use.
            var retentionDays = RecoveryVaultPolicy.ClampRetentionDays(
                await _settings.GetSettingAsync(
                    RecoveryVaultPolicy.RetentionDaysSettingKey,
                    RecoveryVaultPolicy.DefaultRetentionDays,
                    ct).ConfigureAwait(false));

            // Expiry is measured from the moment the item was quarantined, not from when this
            // update runs.
            var expiresAt = item.QuarantinedAt.AddDays(retentionDays);
            // Each call uses its own short-lived context. EnsureCreatedAsync creates the database
            // schema if it does not exist yet.
            await using var db = await _contextFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
            await db.Database.EnsureCreatedAsync(ct).ConfigureAwait(false);
            var entity = await db.QuarantineRecords.FirstOrDefaultAsync(r => r.Id == item.Id, ct).ConfigureAwait(false);
            // If no record with this ID is found, the returned item keeps whatever expiry the
            // inner service gave it.
            if (entity is not null)
            {
                entity.ExpiresAt = expiresAt;
                await db.SaveChangesAsync(ct).ConfigureAwait(false);
                // The in-memory item is updated only after the save succeeds, so the returned
                // value matches what was stored.
                item.ExpiresAt = expiresAt;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is logged at information level rather than rethrown, because the file
            // has already been moved.
            _logger.LogInformation(
                "Retention update was cancelled after item {QuarantineId} was quarantined.",
                item.Id);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not apply configured Recovery Vault retention to item {QuarantineId}.", item.Id);
        }

        return item;
    }

    public Task<bool> RestoreAsync(string quarantineItemId, CancellationToken ct = default) =>
        _inner.RestoreAsync(quarantineItemId, ct);

    public Task<bool> PurgeAsync(string quarantineItemId, CancellationToken ct = default) =>
        _inner.PurgeAsync(quarantineItemId, ct);

    public Task<IReadOnlyList<QuarantineItem>> GetQuarantinedItemsAsync(CancellationToken ct = default) =>
        _inner.GetQuarantinedItemsAsync(ct);

    /// <summary>
    /// The retention period comes from the caller here, not from the retention setting.
    /// </summary>
    public Task PurgeExpiredAsync(TimeSpan retentionPeriod, CancellationToken ct = default) =>
        _inner.PurgeExpiredAsync(retentionPeriod, ct);
}

public sealed class RecoveryWorkflowService : IRecoveryWorkflowService
{
    private readonly QuarantineService _engine;
    private readonly IQuarantineService _vault;

    public RecoveryWorkflowService(QuarantineService engine, IQuarantineService vault)
    {
        _engine = engine;
        _vault = vault;
    }

    /// <summary>
    /// Expected outcomes come back as a status, not an exception. The checks run in order: lookup,
    /// state, destination collision, restore, then a re-read on failure.
    /// </summary>
    public async Task<RecoveryRestoreResult> RestoreAsync(string quarantineItemId, CancellationToken ct = default)
    {
        var items = await _vault.GetQuarantinedItemsAsync(ct).ConfigureAwait(false);
        var item = items.FirstOrDefault(i => string.Equals(i.Id, quarantineItemId, StringComparison.Ordinal));
        if (item is null)
        {
            return new RecoveryRestoreResult
            {
                Status = RecoveryRestoreStatus.NotFound,
                Message = "This Recovery Vault item no longer exists."
            };
        }

        // Corrupted items report Corrupted. Pending items, other inactive states and Active items
        // that cannot be restored all report NotActive, and only Pending gets the review message.
        if (item.State != QuarantineState.Active || !item.CanRestore)
        {
            return new RecoveryRestoreResult
            {
                Status = item.State == QuarantineState.Corrupted
                    ? RecoveryRestoreStatus.Corrupted
                    : RecoveryRestoreStatus.NotActive,
                DestinationPath = item.OriginalPath,
                Message = item.State == QuarantineState.Pending
                    ? "This item is Pending after an interrupted operation and must be reviewed first."
                    : "This Recovery Vault item is not currently restorable."
            };
        }

        // The file and directory checks run on the thread pool. An existing file or folder at the
        // original path ends the restore, so nothing there is overwritten.
        var destinationOccupied = await Task.Run(
            () => File.Exists(item.OriginalPath) || Directory.Exists(item.OriginalPath), ct)
            .ConfigureAwait(false);
        if (destinationOccupied)
        {
            return new RecoveryRestoreResult
            {
                Status = RecoveryRestoreStatus.Collision,
                DestinationPath = item.OriginalPath,
                Message = "The original location already contains a file or folder. StoragePilot will not overwrite it."
            };
        }

        if (await _vault.RestoreAsync(item.Id, ct).ConfigureAwait(false))
        {
            return new RecoveryRestoreResult
            {
                Status = RecoveryRestoreStatus.Success,
                DestinationPath = item.OriginalPath,
                Message = "Item restored to its original location."
            };
        }

        // The list is re-read to tell a failed integrity check, which leaves the item Corrupted,
        // apart from other failures. A missing item reports Failed.
        var latest = (await _vault.GetQuarantinedItemsAsync(ct).ConfigureAwait(false))
            .FirstOrDefault(i => string.Equals(i.Id, item.Id, StringComparison.Ordinal));
        return new RecoveryRestoreResult
        {
            Status = latest is { State: QuarantineState.Corrupted }
                ? RecoveryRestoreStatus.Corrupted
                : RecoveryRestoreStatus.Failed,
            DestinationPath = item.OriginalPath,
            Message = latest is { State: QuarantineState.Corrupted }
                ? "Integrity verification failed. The vault item was marked Corrupted and the destination was not created."
                : "Restore could not complete. The Recovery Vault copy was preserved."
        };
    }

    public Task RecoverInterruptedOperationsAsync(CancellationToken ct = default) =>
        _engine.RecoverInterruptedOperationsAsync(ct);

    /// <summary>
    /// Only Pending items are eligible, and only while their original path still holds a file or
    /// folder, so the vault copy is discarded only when the original is still present. Otherwise it
    /// returns false without purging.
    /// </summary>
    public async Task<bool> DiscardPendingRecoveryCopyAsync(string quarantineItemId, CancellationToken ct = default)
    {
        var items = await _vault.GetQuarantinedItemsAsync(ct).ConfigureAwait(false);
        var item = items.FirstOrDefault(i => string.Equals(i.Id, quarantineItemId, StringComparison.Ordinal));
        if (item is null || item.State != QuarantineState.Pending)
        {
            return false;
        }

        var originalStillExists = await Task.Run(
            () => File.Exists(item.OriginalPath) || Directory.Exists(item.OriginalPath), ct)
            .ConfigureAwait(false);
        if (!originalStillExists)
        {
            return false;
        }

        // This is the last cancellation point before the purge, which cannot be undone.
        ct.ThrowIfCancellationRequested();
        return await _vault.PurgeAsync(item.Id, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns how many Active items with an expiry at or before the current UTC time were purged.
    /// A purge that returns false is skipped without counting. Cancellation throws partway through,
    /// and items already purged stay purged.
    /// </summary>
    public async Task<int> DeleteExpiredItemsAsync(CancellationToken ct = default)
    {
        var now = DateTime.UtcNow;
        var expired = (await _vault.GetQuarantinedItemsAsync(ct).ConfigureAwait(false))
            .Where(i => i.State == QuarantineState.Active && i.ExpiresAt <= now)
            .ToList();

        var deleted = 0;
        foreach (var item in expired)
        {
            ct.ThrowIfCancellationRequested();
            if (await _vault.PurgeAsync(item.Id, ct).ConfigureAwait(false))
            {
                deleted++;
            }
        }

        return deleted;
    }
}
