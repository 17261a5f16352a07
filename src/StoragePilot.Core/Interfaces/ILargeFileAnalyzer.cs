/*
 * Streams large-file items found under a root path, given a byte-size threshold and optional
 * progress.
 */
using StoragePilot.Core.Models;

namespace StoragePilot.Core.Interfaces
{
    public interface ILargeFileAnalyzer
    {
        IAsyncEnumerable<LargeFileItem> FindLargeFilesAsync(string rootPath, long minSizeBytes, IProgress<ScanProgress>? progress = null, CancellationToken ct = default);
    }
}
