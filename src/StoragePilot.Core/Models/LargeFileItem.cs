/*
 * A large file found on disk, with its folder, its category and an icon glyph chosen from that
 * category.
 */
namespace StoragePilot.Core.Models;

public class LargeFileItem
{
    public string FullPath { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string Extension { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public DateTime LastModified { get; set; }
    public DateTime? LastAccessed { get; set; }
    public string Category { get; set; } = "Other";

    /// <summary>
    /// Falls back to an empty string when GetDirectoryName returns null, as it does for a root
    /// path.
    /// </summary>
    public string DirectoryPath => Path.GetDirectoryName(FullPath) ?? string.Empty;

    /// <summary>
    /// Any unrecognized category, including the default "Other", uses the same fallback glyph.
    /// </summary>
    public string CategoryGlyph => Category switch
    {
        "Disk Images" => "\uEDA2",
        "Videos" => "\uE714",
        "Archives" => "\uE7B8",
        "Binaries & Installers" => "\uE7B5",
        "Backups & Dumps" => "\uE753",
        "Virtual Machines" => "\uE7F4",
        "High-Res Media" => "\uEB9F",
        _ => "\uE8A5"
    };

    public string FormattedSize => DriveInfoModel.FormatBytes(SizeBytes);
    public bool IsSelected { get; set; }
}
