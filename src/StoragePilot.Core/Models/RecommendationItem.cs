/*
 * One suggested action with its reason and risk; Category is free text, and
 * FormattedPotentialRecovery formats PotentialRecoveryBytes through DriveInfoModel.FormatBytes on
 * each read.
 */
using StoragePilot.Core.Enums;

namespace StoragePilot.Core.Models;

public class RecommendationItem
{
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public string ActionLabel { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public long PotentialRecoveryBytes { get; set; }
    public RiskLevel RiskLevel { get; set; }

    public string FormattedPotentialRecovery => DriveInfoModel.FormatBytes(PotentialRecoveryBytes);
}
