/*
 * Audit ledger entry in the core model, with the same seven fields as AuditEventEntity, including
 * the previous and own entry hashes.
 */
namespace StoragePilot.Core.Models;

public class AuditEventRecord
{
    public long SequenceNumber { get; set; }
    public DateTime Timestamp { get; set; }
    public string EventType { get; set; } = string.Empty;
    public string TargetPath { get; set; } = string.Empty;
    public string Details { get; set; } = string.Empty;
    public string PreviousHash { get; set; } = string.Empty;
    public string EntryHash { get; set; } = string.Empty;
}
