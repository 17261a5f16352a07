/*
 * Turns scan results into user-facing storage advice. GenerateRecommendationsAsync applies fixed
 * size and percentage thresholds to drive, cleanup and developer-project data and builds a list of
 * recommendation cards. CalculateHealthScore reads the same kinds of input, plus optional
 * duplicate groups, starts from 100, subtracts penalties and maps the result to a label with
 * positive, warning and negative notes. The two methods share no state and can be called in either
 * order. All work runs synchronously, and the async method returns an already completed task.
 */
using StoragePilot.Core.Enums;
using StoragePilot.Core.Interfaces;
using StoragePilot.Core.Models;

namespace StoragePilot.Infrastructure.Services;

public class RecommendationEngine : IRecommendationEngine
{
    /// <summary>
    /// Each check adds at most one item, except the drive loop, which adds one per low drive, so
    /// the list order is temp files, recycle bin, developer storage, then drives. Empty inputs give
    /// an empty list.
    /// </summary>
    public Task<IReadOnlyList<RecommendationItem>> GenerateRecommendationsAsync(
        IReadOnlyList<DriveInfoModel> drives,
        IReadOnlyList<CleanupItem> potentialCleanups,
        IReadOnlyList<DeveloperProject> developerProjects,
        CancellationToken ct = default)
    {
        var recommendations = new List<RecommendationItem>();

        // 1. Temp files recommendation
        var tempCleanups = potentialCleanups
            .Where(c => c.Category == CleanupCategory.UserTemp ||
                        c.Category == CleanupCategory.WindowsTemp ||
                        c.Category == CleanupCategory.AppCache)
            .ToList();

        // The threshold is 500 MiB (524,288,000 bytes) and the test is strictly greater, so
        // exactly 500 MiB of temp, Windows temp and app cache data produces no card.
        long tempSize = tempCleanups.Sum(c => c.SizeBytes);
        if (tempSize > 500L * 1024 * 1024)
        {
            recommendations.Add(new RecommendationItem
            {
                Title = "Clean System & Application Temporary Files",
                Description = "Temporary files left behind by running applications and system processes.",
                PotentialRecoveryBytes = tempSize,
                RiskLevel = RiskLevel.Safe,
                Reason = "These files are no longer in active use and are safe to remove.",
                ActionLabel = "Clean Now",
                Category = "Temporary Files"
            });
        }

        // 2. Recycle Bin recommendation
        var recycleBin = potentialCleanups.FirstOrDefault(c => c.Category == CleanupCategory.RecycleBin);
        // Only the first RecycleBin entry is considered, and it must exceed 1 GiB (1,073,741,824
        // bytes).
        if (recycleBin is not null && recycleBin.SizeBytes > 1024L * 1024 * 1024)
        {
            recommendations.Add(new RecommendationItem
            {
                Title = "Empty Windows Recycle Bin",
                Description = "Items previously moved to Recycle Bin awaiting permanent clearance.",
                PotentialRecoveryBytes = recycleBin.SizeBytes,
                RiskLevel = RiskLevel.Safe,
                Reason = "Items were previously discarded by the user.",
                ActionLabel = "Empty",
                Category = "Recycle Bin"
            });
        }

        // 3. Developer Projects recommendation
        var devReclaimable = developerProjects.Sum(p => p.ReclaimableSizeBytes);
        // The description counts every project passed in, including ones that contribute no
        // reclaimable bytes.
        if (devReclaimable > 1024L * 1024 * 1024)
        {
            recommendations.Add(new RecommendationItem
            {
                Title = "Reclaim Inactive Developer Caches & Build Artifacts",
                Description = $"{developerProjects.Count} developer projects found with rebuildable dependency caches or build output.",
                PotentialRecoveryBytes = devReclaimable,
                RiskLevel = RiskLevel.LowRisk,
                Reason = "Dependencies and outputs can be regenerated with package managers or build tools.",
                ActionLabel = "Review",
                Category = "Developer Storage"
            });
        }

        // 4. Drives running low
        foreach (var drive in drives)
        {
            // Drives that are not ready or report a total size of zero are skipped, which also
            // avoids dividing by zero below.
            if (drive.IsReady && drive.TotalSizeBytes > 0)
            {
                // For example, 40 GB free of 500 GB gives 8.0%, which is under 15%, so a card is
                // added.
                double freePercent = (double)drive.FreeSpaceBytes / drive.TotalSizeBytes * 100.0;
                if (freePercent < 15.0)
                {
                    // This card is a warning rather than a cleanup action, so its recovery size is
                    // zero.
                    recommendations.Add(new RecommendationItem
                    {
                        Title = $"Drive {drive.Name} is running low on space",
                        Description = $"Only {drive.FormattedFreeSpace} ({freePercent:F1}%) remaining on {drive.Name}.",
                        PotentialRecoveryBytes = 0,
                        RiskLevel = RiskLevel.Review,
                        Reason = "Operating systems and applications require free drive space for paging and updates.",
                        ActionLabel = "Analyze Drive",
                        Category = "Drive Space"
                    });
                }
            }
        }

        // The cancellation token is not observed; the finished list is wrapped in a completed
        // task.
        return Task.FromResult<IReadOnlyList<RecommendationItem>>(recommendations);
    }

    /// <summary>
    /// The deductions can total at most 60 (25 + 15 + 10 + 10), so before clamping the score stays
    /// between 40 and 100.
    /// </summary>
    public StorageHealthScore CalculateHealthScore(
        IReadOnlyList<DriveInfoModel> drives,
        IReadOnlyList<CleanupItem> potentialCleanups,
        IReadOnlyList<DeveloperProject> developerProjects,
        IReadOnlyList<DuplicateGroup>? duplicates = null)
    {
        int score = 100;
        var positives = new List<string>();
        var warnings = new List<string>();
        var negatives = new List<string>();

        // Evaluate C: drive (System Drive) or fallback to primary drive
        var systemDrive = drives.FirstOrDefault(d => d.IsSystemDrive) ?? drives.FirstOrDefault();
        if (systemDrive is not null && systemDrive.TotalSizeBytes > 0)
        {
            // Bands: 25% or more is positive, 15% up to 25% costs 10 points, and below 15% costs
            // 25. For example, 20% free costs 10.
            double freePct = (double)systemDrive.FreeSpaceBytes / systemDrive.TotalSizeBytes * 100.0;
            if (freePct >= 25.0)
            {
                positives.Add($"Healthy free space on system drive ({freePct:F1}% free).");
            }
            else if (freePct >= 15.0)
            {
                score -= 10;
                warnings.Add($"Drive {systemDrive.Name} has moderate free space ({freePct:F1}%).");
            }
            else
            {
                score -= 25;
                negatives.Add($"Drive {systemDrive.Name} is critically low on space ({freePct:F1}% remaining).");
            }
        }

        // Evaluate temporary junk
        long junkBytes = potentialCleanups.Where(c => c.RiskLevel == RiskLevel.Safe).Sum(c => c.SizeBytes);
        // Junk here means any cleanup item rated Safe, whatever its category. Under 1 GiB is
        // positive, 1 GiB up to 10 GiB costs 5, and 10 GiB or more costs 15. For example, 3 GiB
        // costs 5.
        if (junkBytes < 1024L * 1024 * 1024)
        {
            positives.Add("Minimal temporary file accumulation.");
        }
        else if (junkBytes < 10L * 1024 * 1024 * 1024)
        {
            score -= 5;
            warnings.Add($"{StoragePilot.Core.Models.DriveInfoModel.FormatBytes(junkBytes)} of safe temporary files can be recovered.");
        }
        else
        {
            score -= 15;
            negatives.Add($"Heavy temporary file buildup ({StoragePilot.Core.Models.DriveInfoModel.FormatBytes(junkBytes)}).");
        }

        // Evaluate developer caches
        long devReclaimable = developerProjects.Sum(p => p.ReclaimableSizeBytes);
        // More than 15 GiB reclaimable costs 10 points. Otherwise a positive note is added only
        // when at least one project exists, so an empty project list adds nothing.
        if (devReclaimable > 15L * 1024 * 1024 * 1024)
        {
            score -= 10;
            warnings.Add($"Significant developer artifact storage ({StoragePilot.Core.Models.DriveInfoModel.FormatBytes(devReclaimable)}).");
        }
        else if (developerProjects.Count > 0)
        {
            positives.Add($"Developer projects tracked ({developerProjects.Count} projects).");
        }

        // Duplicate evaluation
        if (duplicates is not null && duplicates.Count > 0)
        {
            var duplicateBytes = duplicates.Sum(d => d.TotalWastedBytes);
            // Waste above 5 GiB costs 10 points. At or below that threshold, duplicates add no
            // note at all.
            if (duplicateBytes > 5L * 1024 * 1024 * 1024)
            {
                score -= 10;
                warnings.Add($"{StoragePilot.Core.Models.DriveInfoModel.FormatBytes(duplicateBytes)} wasted by duplicate files.");
            }
        }

        score = Math.Clamp(score, 0, 100);

        // Example: 20% free on the system drive (minus 10) and 3 GiB of safe junk (minus 5) give
        // 85, which maps to "Good".
        string summary = score >= 90 ? "Excellent" :
                         score >= 75 ? "Good" :
                         score >= 55 ? "Moderate" :
                         score >= 35 ? "Attention Required" : "Critical";

        return new StorageHealthScore
        {
            Score = score,
            Summary = summary,
            PositiveFactors = positives,
            WarningFactors = warnings,
            NegativeFactors = negatives
        };
    }
}
