using StoragePilot.Core.Models;

namespace StoragePilot.Core.Interfaces
{
    /// <summary>
    /// A null from QuarantineFileAsync means no quarantine item was created; RestoreAsync and
    /// PurgeAsync report failure as false. Items are addressed by quarantineItemId, not original
    /// path. PurgeExpiredAsync takes the retention window from the caller, e.g. 30 days, rather
    /// than a fixed value.
    /// </summary>
    public interface IQuarantineService
    {
        /// <summary>
        /// Gets the secure quarantine directory path.
        /// </summary>
        string QuarantineDirectory { get; }

        /// <summary>
        /// Moves a file to isolated quarantine storage.
        /// </summary>
        Task<QuarantineItem?> QuarantineFileAsync(string originalPath, string category, CancellationToken ct = default);

        /// <summary>
        /// Restores a file from quarantine back to its original path.
        /// </summary>
        Task<bool> RestoreAsync(string quarantineItemId, CancellationToken ct = default);

        /// <summary>
        /// Permanently purges an item from quarantine.
        /// </summary>
        Task<bool> PurgeAsync(string quarantineItemId, CancellationToken ct = default);

        /// <summary>
        /// Retrieves all items currently residing in quarantine.
        /// </summary>
        Task<IReadOnlyList<QuarantineItem>> GetQuarantinedItemsAsync(CancellationToken ct = default);

        /// <summary>
        /// Clears out quarantined items that have exceeded the specified retention period.
        /// </summary>
        Task PurgeExpiredAsync(TimeSpan retentionPeriod, CancellationToken ct = default);
    }
}
