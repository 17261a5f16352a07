/*
 * A snapshot of a drive's size and type with derived usage figures. It also holds the byte
 * formatter the other models share.
 */
using StoragePilot.Core.Enums;

namespace StoragePilot.Core.Models;

public class DriveInfoModel
{
    public string Name { get; set; } = string.Empty;
    public string RootDirectory { get; set; } = string.Empty;
    public string VolumeLabel { get; set; } = string.Empty;
    public string DriveFormat { get; set; } = string.Empty;
    public string MediaType { get; set; } = "Fixed";
    public long TotalSizeBytes { get; set; }
    public long FreeSpaceBytes { get; set; }
    /// <summary>
    /// Clamped at zero, so a free figure above the total never gives negative usage.
    /// </summary>
    public long UsedSizeBytes => Math.Max(0, TotalSizeBytes - FreeSpaceBytes);
    public bool IsReady { get; set; }
    public DriveTypeModel DriveType { get; set; }
    public bool IsSystemDrive { get; set; }

    public double UsedPercentage
    {
        get
        {
            // A zero or negative total reports 0% instead of dividing by zero. For example, 500 GB
            // total with 50 GB free gives 90%, which counts as both critical and warning.
            if (TotalSizeBytes <= 0) return 0;
            return Math.Clamp((double)UsedSizeBytes / TotalSizeBytes * 100.0, 0, 100);
        }
    }

    public bool IsCriticalSpace => UsedPercentage >= 90.0;
    public bool IsWarningSpace => UsedPercentage >= 80.0;

    public string FormattedTotalSize => FormatBytes(TotalSizeBytes);
    public string FormattedFreeSpace => FormatBytes(FreeSpaceBytes);
    public string FormattedUsedSize => FormatBytes(UsedSizeBytes);

    /// <summary>
    /// Divides by 1024 while the rounded quotient is at least 1, and stops at PB. For example,
    /// 1,572,864 gives "1.5 MB", and 600 gives "0.6 KB" because 600/1024 rounds to 1.
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        string[] Suffix = { "B", "KB", "MB", "GB", "TB", "PB" };
        int i = 0;
        decimal size = bytes;
        while (Math.Round(size / 1024) >= 1)
        {
            size /= 1024;
            i++;
            if (i >= Suffix.Length - 1) break;
        }
        return $"{size:n1} {Suffix[i]}";
    }
}
