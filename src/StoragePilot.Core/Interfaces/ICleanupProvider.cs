/*
 * One cleanup source, identified by id, display name and category, that scans for its items and
 * cleans a single item per call, returning that item's result.
 */
using StoragePilot.Core.Enums;
using StoragePilot.Core.Models;

namespace StoragePilot.Core.Interfaces
{
    public interface ICleanupProvider
    {
        string ProviderId { get; }
        string DisplayName { get; }
        CleanupCategory Category { get; }
        Task<IReadOnlyList<CleanupItem>> ScanAsync(IProgress<ScanProgress>? progress = null, CancellationToken ct = default);
        Task<CleanupResult> CleanupItemAsync(CleanupItem item, CancellationToken ct = default);
    }
}
