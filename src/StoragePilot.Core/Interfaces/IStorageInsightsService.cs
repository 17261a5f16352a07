/*
 * Builds a single storage insight report from optional settings, with optional progress reporting.
 */
using StoragePilot.Core.Models;

namespace StoragePilot.Core.Interfaces
{
    public interface IStorageInsightsService
    {
        Task<StorageInsightReport> AnalyzeAsync(StorageInsightOptions? options = null, IProgress<ScanProgress>? progress = null, CancellationToken ct = default);
    }
}
