/*
 * One folder in a size tree: its totals, child folders and files, and its share of the parent's
 * size.
 */
namespace StoragePilot.Core.Models;

public class DirectoryNode
{
    public string FullPath { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public long TotalSizeBytes { get; set; }
    public int FileCount { get; set; }
    public int DirectoryCount { get; set; }
    public DateTime LastModified { get; set; }

    // Tree Metadata
    public List<DirectoryNode> Subdirectories { get; set; } = new();
    public List<FileEntry> Files { get; set; } = new();
    public string? ParentPath { get; set; }
    /// <summary>
    /// Stored as a percent, not a fraction. For example, 12.34 displays as "12.3%".
    /// </summary>
    public double PercentageOfParent { get; set; }

    public string FormattedSize => DriveInfoModel.FormatBytes(TotalSizeBytes);
    public string FormattedPercentage => $"{PercentageOfParent:F1}%";
    public string FormattedFileCount => FileCount.ToString("N0");
    public string FormattedDirectoryCount => DirectoryCount.ToString("N0");
    /// <summary>
    /// True only when there are child folders. Files do not count.
    /// </summary>
    public bool HasSubdirectories => Subdirectories.Count > 0;
}
