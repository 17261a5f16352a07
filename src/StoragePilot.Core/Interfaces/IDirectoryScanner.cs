using StoragePilot.Core.Models;

namespace StoragePilot.Core.Interfaces
{
    /// <summary>
    /// Contract for securely scanning, mapping, and sizing directory trees.
    /// </summary>
    public interface IDirectoryScanner
    {
        /// <summary>
        /// Enumerates a directory tree recursively and calculates total sizes.
        /// </summary>
        /// <param name="rootPath">Starting path to scan.</param>
        /// <param name="maxDepth">Maximum hierarchical depth to enumerate to limit memory footprint.</param>
        /// <param name="progress">Progress reporting callback.</param>
        /// <param name="ct">Cancellation token.</param>
        Task<DirectoryNode> ScanDirectoryAsync(string rootPath, int maxDepth = 3, IProgress<ScanProgress>? progress = null, CancellationToken ct = default);

        /// <summary>
        /// Dedicated heavy-folder summary: finds the largest completely hidden-from-Explorer paths
        /// (SxS images, pip/Docker caches, AppX, Fonts, LocalLow, Temp) and reports each as <b>one
        /// bulk total</b>. No per-file rows are created unless a folder is opened — a safety boundary
        /// so an aggregate >5 GB reclaim can never become an unbounded in-memory file list.
        /// </summary>
        Task<DirectoryNode> ScanFolderSummaryAsync(string rootPath, IProgress<ScanProgress>? progress = null, CancellationToken ct = default);
    }
}
