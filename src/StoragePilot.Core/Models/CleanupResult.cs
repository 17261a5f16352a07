/*
 * Records what happened to one cleanup item: status, bytes freed, any error, and the quarantine
 * location if the item was moved there.
 */
using StoragePilot.Core.Enums;

namespace StoragePilot.Core.Models;

public class CleanupResult
{
    public string ItemId { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public CleanupItemStatus Status { get; set; }
    public long BytesFreed { get; set; }
    public string? ErrorMessage { get; set; }
    public bool Quarantined { get; set; }
    public string? QuarantinePath { get; set; }
    /// <summary>
    /// Set to the UTC time the object is constructed.
    /// </summary>
    public DateTime CompletedAt { get; set; } = DateTime.UtcNow;
}
