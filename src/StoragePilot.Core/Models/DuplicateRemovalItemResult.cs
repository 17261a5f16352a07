/*
 * Records what happened to one duplicate path: whether it was moved to recovery, an optional
 * quarantine item id, and a message.
 */
namespace StoragePilot.Core.Models;

public sealed class DuplicateRemovalItemResult
{
    public string Path { get; set; } = string.Empty;
    public bool MovedToRecovery { get; set; }
    public string? QuarantineItemId { get; set; }
    public string Message { get; set; } = string.Empty;
}
