using StoragePilot.Core.Models;

namespace StoragePilot.Core.Interfaces
{
    /// <summary>
    /// Defines repository methods for persisting and querying scan sessions.
    /// </summary>
    public interface IScanRepository
    {
        /// <summary>
        /// Persists a completed scan session globally and per-drive.
        /// </summary>
        Task SaveScanSessionAsync(DateTime timestamp, IReadOnlyList<DriveInfoModel> drives, CancellationToken ct = default);

        /// <summary>
        /// Retrieves historical storage utilization records to track capacity trends.
        /// </summary>
        Task<IReadOnlyList<(DateTime ScanTimestamp, long TotalBytes, long UsedBytes)>> GetRecentScanHistoryAsync(int limit = 10, CancellationToken ct = default);
    }
}
