using StoragePilot.Core.Models;

namespace StoragePilot.Core.Interfaces
{
    /// <summary>
    /// Default minSizeBytes is 1024 * 1024 = 1,048,576 bytes (1 MiB); smaller files stay out of
    /// grouping unless a lower minimum is passed. Detection results can go stale before cleanup,
    /// hence the separate revalidation by size and SHA256.
    /// </summary>
    public interface IDuplicateDetector
    {
        /// <summary>
        /// Scans the given root path recursively to find entirely identical duplicate files.
        /// Uses tiered hashing (size bucket -> partial hash -> density check -> full SHA256 hash)
        /// to minimize disk I/O and memory usage.
        /// </summary>
        /// <param name="rootPath">Root directory to scan for duplicates.</param>
        /// <param name="minSizeBytes">Minimum file size to evaluate (defaults to 1MB).</param>
        /// <param name="progress">Reporting interface for UI progress updates.</param>
        /// <param name="ct">Cancellation token.</param>
        Task<IReadOnlyList<DuplicateGroup>> FindDuplicatesAsync(string rootPath, long minSizeBytes = 1024 * 1024, IProgress<ScanProgress>? progress = null, CancellationToken ct = default);

        /// <summary>
        /// Revalidates that files identified as duplicates still match immediately prior to cleanup execution.
        /// </summary>
        Task<bool> VerifyFilesStillMatchAsync(IReadOnlyList<string> paths, long expectedSizeBytes, string expectedSha256, CancellationToken ct = default);
    }
}
