/*
 * Describes a development project folder with reclaimable artifacts: its size, risk, advice and
 * the listed artifact paths.
 */
using StoragePilot.Core.Enums;

namespace StoragePilot.Core.Models;

public class DeveloperProject
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = string.Empty;
    public string RootPath { get; set; } = string.Empty;
    public string ProjectType { get; set; } = string.Empty;
    public long ReclaimableSizeBytes { get; set; }
    /// <summary>
    /// A new project starts rated LowRisk and unselected.
    /// </summary>
    public RiskLevel RiskLevel { get; set; } = RiskLevel.LowRisk;
    public string Recommendation { get; set; } = string.Empty;
    public List<string> TargetArtifactPaths { get; set; } = new();
    public DateTime LastModified { get; set; }
    public bool IsSelected { get; set; }

    public string FormattedReclaimableSize => DriveInfoModel.FormatBytes(ReclaimableSizeBytes);
}
