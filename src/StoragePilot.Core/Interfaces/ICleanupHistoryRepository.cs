using StoragePilot.Core.Models;

namespace StoragePilot.Core.Interfaces;

/// <summary>
/// GetSessionDetailsAsync has a nullable return, leaving room for an id with no stored session;
/// GetCleanupHistoryAsync is capped by limit, 20 by default.
/// </summary>
public interface ICleanupHistoryRepository
{
    /// <summary>
    /// Persists a completed cleanup session to local SQLite storage.
    /// </summary>
    Task SaveCleanupSessionAsync(CleanupSessionSummary session, CancellationToken ct = default);

    /// <summary>
    /// Retrieves historical cleanup sessions ordered by completion date descending.
    /// </summary>
    Task<IReadOnlyList<CleanupSessionSummary>> GetCleanupHistoryAsync(int limit = 20, CancellationToken ct = default);

    /// <summary>
    /// Retrieves detailed execution logs for a given cleanup session.
    /// </summary>
    Task<CleanupSessionSummary?> GetSessionDetailsAsync(Guid sessionId, CancellationToken ct = default);
}
