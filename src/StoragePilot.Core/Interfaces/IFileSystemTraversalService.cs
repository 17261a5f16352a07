/*
 * Offers two views of a directory tree, a streamed walk of individual entries and one aggregate
 * measurement, each taking optional traversal options and progress.
 */
using StoragePilot.Core.Models;

namespace StoragePilot.Core.Interfaces
{
    /// <summary>
    /// Lazy filesystem traversal contract used by StoragePilot analysis features.
    /// </summary>
    public interface IFileSystemTraversalService
    {
        /// <summary>
        /// Consumed with await foreach, so callers can stop enumerating early.
        /// </summary>
        IAsyncEnumerable<FileSystemEntry> TraverseAsync(
            string rootPath,
            FileSystemTraversalOptions? options = null,
            IProgress<ScanProgress>? progress = null,
            CancellationToken ct = default);

        Task<DirectoryMeasurement> MeasureDirectoryAsync(
            string rootPath,
            FileSystemTraversalOptions? options = null,
            IProgress<ScanProgress>? progress = null,
            CancellationToken ct = default);
    }
}
