/*
 * Totals for a duplicate removal run: requested, moved and failed counts, bytes moved to recovery,
 * and a verification-failed flag.
 */
namespace StoragePilot.Core.Models;

public sealed class DuplicateRemovalSummary
{
    public int RequestedCount { get; set; }
    public int MovedCount { get; set; }
    public int FailedCount { get; set; }
    public long BytesMovedToRecovery { get; set; }
    public string FormattedBytesMovedToRecovery => DriveInfoModel.FormatBytes(BytesMovedToRecovery);
    public bool VerificationFailed { get; set; }
    /// <summary>
    /// Get-only and starts empty, so callers add one result per path instead of replacing the list.
    /// </summary>
    public List<DuplicateRemovalItemResult> Results { get; } = [];
}
