/*
 * Holds the outcome of an audit ledger check: validity, entries counted, and the failing sequence
 * number and reason.
 */
namespace StoragePilot.Core.Models;

public class AuditLedgerValidationResult
{
    public bool IsValid { get; set; }
    public long TotalEntriesChecked { get; set; }
    public long? BrokenSequenceNumber { get; set; }
    public string? FailureReason { get; set; }
}
