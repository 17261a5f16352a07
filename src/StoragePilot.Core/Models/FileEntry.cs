/*
 * Mutable description of one file or folder; FormattedSize is recomputed from SizeBytes on every
 * read through DriveInfoModel.FormatBytes, and LastAccessed may be absent.
 */
namespace StoragePilot.Core.Models;

public class FileEntry
{
    public string FullPath { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Extension { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public DateTime LastModified { get; set; }
    public DateTime? LastAccessed { get; set; }
    public bool IsDirectory { get; set; }

    public string FormattedSize => DriveInfoModel.FormatBytes(SizeBytes);
}
