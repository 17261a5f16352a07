/*
 * Exposes the cleanup providers, scans for cleanup items, and executes cleanup of a chosen item
 * list into a session summary; quarantine is on by default.
 */
using StoragePilot.Core.Models;

namespace StoragePilot.Core.Interfaces
{
    public interface ICleanupEngine
    {
        IReadOnlyList<ICleanupProvider> Providers { get; }
        Task<IReadOnlyList<CleanupItem>> ScanAllAsync(IProgress<ScanProgress>? progress = null, CancellationToken ct = default);
        Task<CleanupSessionSummary> ExecuteCleanupAsync(IReadOnlyList<CleanupItem> items, bool useQuarantine = true, IProgress<ScanProgress>? progress = null, CancellationToken ct = default);
    }
}
