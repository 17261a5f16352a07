/*
 * Totals one cleanup session and fingerprints it. ComputeIntegrityHash reads only fields already
 * on the object, so a stored IntegrityHash matches a recomputation only while those fields are
 * unchanged.
 */
using System.Security.Cryptography;
using System.Text;

namespace StoragePilot.Core.Models;

public class CleanupSessionSummary
{
    public Guid SessionId { get; set; } = Guid.NewGuid();
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public List<CleanupResult> Results { get; set; } = new();

    public string IntegrityHash { get; set; } = string.Empty;
    public bool IsIntegrityVerified { get; set; } = true;

    public int TotalItemsSelected { get; set; }
    public long TotalBytesRecovered { get; set; }
    public int SuccessfulCount { get; set; }
    public int SkippedCount { get; set; }
    public int LockedCount { get; set; }
    public int PermissionDeniedCount { get; set; }
    public int FailedCount { get; set; }

    public string FormattedBytesRecovered => DriveInfoModel.FormatBytes(TotalBytesRecovered);

    /// <summary>
    /// The payload joins SessionId, Timestamp in whole Unix seconds, and five counters with colons,
    /// then hashes its UTF-8 bytes to uppercase hex. LockedCount, PermissionDeniedCount and Results
    /// are left out, so changing them does not change the hash. Timestamp is relabelled UTC without
    /// conversion.
    /// </summary>
    public string ComputeIntegrityHash()
    {
        using var sha256 = SHA256.Create();
        long unixTimestampSeconds = new DateTimeOffset(DateTime.SpecifyKind(Timestamp, DateTimeKind.Utc)).ToUnixTimeSeconds();
        string payload = $"{SessionId}:{unixTimestampSeconds}:{TotalItemsSelected}:{TotalBytesRecovered}:{SuccessfulCount}:{SkippedCount}:{FailedCount}";
        byte[] bytes = Encoding.UTF8.GetBytes(payload);
        return Convert.ToHexString(sha256.ComputeHash(bytes));
    }
}
