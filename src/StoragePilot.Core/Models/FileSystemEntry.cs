/*
 * Immutable file system entry: FullPath, ParentPath and Name must be given in the object
 * initializer, the rest are optional, and times are UTC.
 */
namespace StoragePilot.Core.Models;

public sealed class FileSystemEntry
{
    public required string FullPath { get; init; }
    public required string ParentPath { get; init; }
    public required string Name { get; init; }
    public string Extension { get; init; } = string.Empty;
    public long SizeBytes { get; init; }
    public DateTime LastModifiedUtc { get; init; }
    public DateTime? LastAccessedUtc { get; init; }
    public FileAttributes Attributes { get; init; }
    public int Depth { get; init; }
    public bool IsDirectory { get; init; }
}
