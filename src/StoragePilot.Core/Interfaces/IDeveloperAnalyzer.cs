using StoragePilot.Core.Models;

namespace StoragePilot.Core.Interfaces
{
    /// <summary>
    /// Core abstraction representing a developer ecosystem analyzer (e.g., Node.js/npm, .NET, Rust, Android/Gradle, Docker).
    /// </summary>
    public interface IDeveloperAnalyzer
    {
        /// <summary>
        /// Human-readable name of the developer ecosystem (e.g. "Node.js").
        /// </summary>
        string EcosystemName { get; }

        /// <summary>
        /// Scans a root directory to find projects of this ecosystem.
        /// </summary>
        /// <param name="searchRoot">Root path to scan (e.g. user profile C:\Users\name).</param>
        /// <param name="progress">Progress reporting callback.</param>
        /// <param name="ct">Cancellation token.</param>
        Task<IReadOnlyList<DeveloperProject>> AnalyzeProjectsAsync(
            string searchRoot,
            IProgress<ScanProgress>? progress = null,
            CancellationToken ct = default);

        /// <summary>
        /// Extracts safely removable cleanup items associated with a specific project.
        /// </summary>
        Task<IReadOnlyList<CleanupItem>> GetReclaimableItemsAsync(
            DeveloperProject project,
            CancellationToken ct = default);
    }
}
