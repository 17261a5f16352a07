/*
 * A progress snapshot taken during a scan: counters, current path, percentage and status text.
 */
namespace StoragePilot.Core.Models;

public class ScanProgress
{
    public string CurrentPath { get; set; } = string.Empty;
    public long ScannedFilesCount { get; set; }
    public long ScannedDirectoriesCount { get; set; }
    public long TotalBytesScanned { get; set; }
    public long SkippedCount { get; set; }
    public long ErrorCount { get; set; }
    public int Percentage { get; set; }
    public string StatusMessage { get; set; } = string.Empty;
    /// <summary>
    /// Null when no time estimate is available.
    /// </summary>
    public TimeSpan? EstimatedRemaining { get; set; }
}
