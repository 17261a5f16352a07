/*
 * Scan settings: depth limit, minimum file size, a worker count that defaults to the processor
 * count, and excluded folders.
 */
namespace StoragePilot.Core.Models;

public class ScanOptions
{
    public bool FollowSymbolicLinks { get; set; } = false;
    public int MaxDepth { get; set; } = 32;
    public long MinFileSizeBytes { get; set; } = 0;
    public int MaxConcurrentWorkers { get; set; } = Environment.ProcessorCount;
    public List<string> ExcludedDirectories { get; set; } = new();
}
