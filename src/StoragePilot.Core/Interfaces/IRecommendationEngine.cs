using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using StoragePilot.Core.Models;

namespace StoragePilot.Core.Interfaces
{
    /// <summary>
    /// Contract for recommendation rule engine analyzing storage scans to provide actionable guidance.
    /// </summary>
    public interface IRecommendationEngine
    {
        /// <summary>
        /// Generates recommendations asynchronously based on the input scan context.
        /// </summary>
        Task<IReadOnlyList<RecommendationItem>> GenerateRecommendationsAsync(
            IReadOnlyList<DriveInfoModel> drives,
            IReadOnlyList<CleanupItem> potentialCleanups,
            IReadOnlyList<DeveloperProject> developerProjects,
            CancellationToken ct = default);

        /// <summary>
        /// Calculates the current system and drive storage health score.
        /// </summary>
        StorageHealthScore CalculateHealthScore(
            IReadOnlyList<DriveInfoModel> drives,
            IReadOnlyList<CleanupItem> potentialCleanups,
            IReadOnlyList<DeveloperProject> developerProjects,
            IReadOnlyList<DuplicateGroup>? duplicates = null);
    }
}
