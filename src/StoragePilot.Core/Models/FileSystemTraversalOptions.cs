/*
 * Holds the settings for a directory walk, and the totals that a directory measurement returns.
 */
namespace StoragePilot.Core.Models;

public sealed class FileSystemTraversalOptions
{
    public int MaxDepth { get; set; } = 64;
    public int MaxConcurrency { get; set; } = 2;
    public int WorkQueueCapacity { get; set; } = 256;
    public int OutputBufferCapacity { get; set; } = 512;
    public long MinFileSizeBytes { get; set; } = 0;
    /// <summary>
    /// By default only files are emitted. Directories have to be switched on.
    /// </summary>
    public bool IncludeFiles { get; set; } = true;
    public bool IncludeDirectories { get; set; } = false;
    public bool SkipReparsePoints { get; set; } = true;
    public bool SkipDotPrefixedDirectories { get; set; } = false;
    public bool EmitExcludedDirectories { get; set; } = false;
    /// <summary>
    /// Names match folder names case-insensitively. The recycle bin and volume information folders
    /// are excluded by default.
    /// </summary>
    public HashSet<string> ExcludedDirectoryNames { get; set; } = new(StringComparer.OrdinalIgnoreCase)
    {
        "$Recycle.Bin",
        "System Volume Information"
    };
    /// <summary>
    /// Prefixes also compare case-insensitively and start out empty.
    /// </summary>
    public HashSet<string> ExcludedPathPrefixes { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class DirectoryMeasurement
{
    public long TotalBytes { get; init; }
    public long FileCount { get; init; }
    public long DirectoryCount { get; init; }
}
