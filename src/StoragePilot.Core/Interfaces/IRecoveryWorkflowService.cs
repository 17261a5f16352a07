using StoragePilot.Core.Models;

namespace StoragePilot.Core.Interfaces
{
    /// <summary>
    /// Contract for recovering safely quarantined items back to their original path.
    /// </summary>
    public interface IRecoveryWorkflowService
    {
        /// <summary>
        /// Restores a quarantined file back to its original location securely with Transactional SQLite updates.
        /// </summary>
        Task<RecoveryRestoreResult> RestoreAsync(string quarantineItemId, CancellationToken ct = default);
        
        /// <summary>
        /// Scans database for unfinished Pending states (due to process shutdown/crashes) and reconciles files.
        /// </summary>
        Task RecoverInterruptedOperationsAsync(CancellationToken ct = default);

        /// <summary>
        /// Safely discards a pending outgoing recovery copy when database commitment failed.
        /// </summary>
        Task<bool> DiscardPendingRecoveryCopyAsync(string quarantineItemId, CancellationToken ct = default);

        /// <summary>
        /// Permanently deletes all quarantined items that have surpassed their retention expiration.
        /// </summary>
        Task<int> DeleteExpiredItemsAsync(CancellationToken ct = default);
    }
}
