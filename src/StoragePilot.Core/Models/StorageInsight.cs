/*
 * Pairs a StorageInsightRule with the paths it matched and their measured size and file count.
 * Most display properties pass the rule's text straight through. Cleaning is offered only when the
 * rule allows in-app cleaning and at least one path was found.
 */
using StoragePilot.Core.Enums;

namespace StoragePilot.Core.Models;

public sealed class StorageInsight
{
    public required StorageInsightRule Rule { get; init; }
    public required IReadOnlyList<string> Paths { get; init; }
    public long SizeBytes { get; init; }
    public long FileCount { get; init; }

    public string AppName => Rule.AppName;
    public string Title => Rule.Title;
    public string WhatItIs => Rule.WhatItIs;
    public string IfRemoved => Rule.IfRemoved;
    public string HowToClear => Rule.HowToClear;
    public string? Command => Rule.Command;
    public bool HasCommand => !string.IsNullOrWhiteSpace(Rule.Command);
    public bool CanClean => Rule.AllowsInAppClean && Paths.Count > 0;
    public RiskLevel Risk => Rule.Risk;

    public string PrimaryPath => Paths.Count > 0 ? Paths[0] : string.Empty;
    /// <summary>
    /// For example, three paths give the first path followed by "(+2 more)". One path gives just
    /// that path, and no paths give an empty string.
    /// </summary>
    public string PathSummary => Paths.Count > 1 ? $"{PrimaryPath} (+{Paths.Count - 1} more)" : PrimaryPath;
    public string FormattedSize => DriveInfoModel.FormatBytes(SizeBytes);
    /// <summary>
    /// Any risk other than the three listed falls through to "Leave alone".
    /// </summary>
    public string RiskLabel => Rule.Risk switch
    {
        RiskLevel.Safe => "Safe to clear",
        RiskLevel.LowRisk => "Safe, re-downloads when needed",
        RiskLevel.Review => "Review first",
        _ => "Leave alone"
    };
}
