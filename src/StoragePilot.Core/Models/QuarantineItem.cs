/*
 * Tracks one file or folder archive held in quarantine: its original and current paths, checksum,
 * lifecycle state, expiry, and display text.
 */
using StoragePilot.Core.Enums;

namespace StoragePilot.Core.Models;

public class QuarantineItem
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string OriginalPath { get; set; } = string.Empty;
    public string QuarantinePath { get; set; } = string.Empty;
    public string Sha256Checksum { get; set; } = string.Empty;
    public bool IsEncrypted { get; set; } = true;
    public QuarantineState State { get; set; } = QuarantineState.Active;
    public DateTime QuarantinedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// ExpiresAt has no default. If it is left unset it stays at DateTime.MinValue, so an Active
    /// item reads as expired immediately.
    /// </summary>
    public DateTime ExpiresAt { get; set; }
    public long SizeBytes { get; set; }
    public string Category { get; set; } = string.Empty;
    public bool CanRestore { get; set; } = true;
    public bool IsDirectoryArchive { get; set; }

    public string FormattedSize => DriveInfoModel.FormatBytes(SizeBytes);
    public string FormattedQuarantinedAt => QuarantinedAt.ToLocalTime().ToString("g");
    public string FormattedExpiresAt => ExpiresAt.ToLocalTime().ToString("d");
    public string FileName => Path.GetFileName(OriginalPath);
    public bool IsPending => State == QuarantineState.Pending;
    public bool IsActive => State == QuarantineState.Active;
    public bool IsCorrupted => State == QuarantineState.Corrupted;
    /// <summary>
    /// Only Active items can expire. A Pending or Corrupted item past ExpiresAt does not count as
    /// expired.
    /// </summary>
    public bool IsExpired => State == QuarantineState.Active && ExpiresAt <= DateTime.UtcNow;
    /// <summary>
    /// Corruption takes precedence over encryption, so a corrupted encrypted item shows the failure
    /// text.
    /// </summary>
    public string IntegrityText => IsCorrupted
        ? "Integrity check failed"
        : IsEncrypted
            ? "Authenticated encryption; SHA-256 verified during restore"
            : "Legacy recovery item";
}
