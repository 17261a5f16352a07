using StoragePilot.Core.Models;

namespace StoragePilot.Core.Interfaces;

/// <summary>
/// Contract for removing duplicate copies to the Recovery Center, keeping a chosen original in
/// place. Moves are journaled and crash-safe (never a direct delete); the Recovery Center remains
/// the restore boundary.
/// </summary>
public interface IDuplicateRemovalService
{
    /// <summary>
    /// One request covers a whole duplicate set, and its outcome comes back as a single
    /// DuplicateRemovalSummary.
    /// </summary>
    Task<DuplicateRemovalSummary> MoveCopiesToRecoveryAsync(
        DuplicateRemovalRequest request,
        IProgress<ScanProgress>? progress = null,
        CancellationToken ct = default);
}
