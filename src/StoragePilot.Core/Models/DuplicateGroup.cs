/*
 * Groups files that share one hash and size. Wasted space counts every copy after the first.
 */
namespace StoragePilot.Core.Models;

public class DuplicateGroup
{
    public string GroupId { get; set; } = Guid.NewGuid().ToString();
    public string Hash { get; set; } = string.Empty;
    public long FileSizeBytes { get; set; }
    public int FileCount => Files.Count;
    /// <summary>
    /// Three 10 MB copies waste 20 MB. An empty list gives zero instead of a negative number.
    /// </summary>
    public long TotalWastedBytes => Math.Max(0, (Files.Count - 1) * FileSizeBytes);
    public List<FileEntry> Files { get; set; } = new();

    public string FormattedWastedBytes => DriveInfoModel.FormatBytes(TotalWastedBytes);
    public string FormattedFileSize => DriveInfoModel.FormatBytes(FileSizeBytes);
}
