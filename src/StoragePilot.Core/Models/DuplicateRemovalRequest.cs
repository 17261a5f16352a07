/*
 * Describes a duplicate cleanup: the copy to keep, the copies to remove, and the SHA-256 hash and
 * byte size they are expected to share.
 */
namespace StoragePilot.Core.Models;

public sealed class DuplicateRemovalRequest
{
    public string KeeperPath { get; set; } = string.Empty;
    public IReadOnlyList<string> PathsToRemove { get; set; } = [];
    public string ExpectedSha256 { get; set; } = string.Empty;
    public long ExpectedFileSizeBytes { get; set; }
}
