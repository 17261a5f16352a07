/*
 * Defines one storage insight: the path patterns to search, the text explaining the storage and
 * how to clear it, its risk, and the conditions for reporting or cleaning it.
 */
using StoragePilot.Core.Enums;

namespace StoragePilot.Core.Models;

public sealed class StorageInsightRule
{
    public required string Id { get; init; }
    public required string AppName { get; init; }
    public required string Title { get; init; }
    public required IReadOnlyList<string> PathPatterns { get; init; }

    /// <summary>What kind of storage this rule describes.</summary>
    public InsightKind Kind { get; init; } = InsightKind.SystemCache;

    public RiskLevel Risk { get; init; }
    public required string WhatItIs { get; init; }
    public required string IfRemoved { get; init; }
    public required string HowToClear { get; init; }
    public string? Command { get; init; }
    public bool TargetsFiles { get; init; }
    public bool CanCleanInApp { get; init; }
    /// <summary>
    /// The default reporting floor is 50 MiB, which is 52428800 bytes.
    /// </summary>
    public long MinReportBytes { get; init; } = 52428800;
    /// <summary>
    /// In-app cleaning needs three things: CanCleanInApp set, TargetsFiles unset, and a risk of
    /// Safe or LowRisk. The "or" pattern applies to Risk alone.
    /// </summary>
    public bool AllowsInAppClean => CanCleanInApp && !TargetsFiles && Risk is RiskLevel.Safe or RiskLevel.LowRisk;
}
