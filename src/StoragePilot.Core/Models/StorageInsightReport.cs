/*
 * Result of an insight scan: the insights, the measured apps, the elapsed time and the UTC
 * generation time. Byte totals per risk level are recomputed from the insights on each read.
 */
using StoragePilot.Core.Enums;

namespace StoragePilot.Core.Models;

public sealed class StorageInsightReport
{
    public IReadOnlyList<StorageInsight> Insights { get; init; } = [];
    /// <summary>Installed apps with their measured program and data footprint.</summary>
    public IReadOnlyList<AppStorageFootprint> Apps { get; init; } = [];
    public TimeSpan Elapsed { get; init; }
    public DateTime GeneratedAtUtc { get; init; } = DateTime.UtcNow;
    public long SafeBytes => Insights.Where(i => i.Risk == RiskLevel.Safe).Sum(i => i.SizeBytes);
    public long LowRiskBytes => Insights.Where(i => i.Risk == RiskLevel.LowRisk).Sum(i => i.SizeBytes);
    public long ReviewBytes => Insights.Where(i => i.Risk == RiskLevel.Review).Sum(i => i.SizeBytes);
    /// <summary>
    /// Only Safe and LowRisk sizes count as reclaimable. Review bytes are reported separately, and
    /// any other risk level is left out of every total.
    /// </summary>
    public long ReclaimableBytes => SafeBytes + LowRiskBytes;
}
