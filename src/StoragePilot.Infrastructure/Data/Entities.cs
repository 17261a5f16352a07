/*
 * Entity classes mapped to the tables created by InitialLegacyBaseline; each property matches a
 * column of the same name. Cleanup sessions own their items and scan sessions own their drives
 * through the foreign keys configured in StoragePilotDbContext. Enums are stored as integers and
 * DateTime values as text.
 */
using StoragePilot.Core.Enums;

namespace StoragePilot.Infrastructure.Data;

public class CleanupSessionEntity
{
    /// <summary>
    /// Each new instance gets a fresh GUID string as its key, so it can be saved without assigning
    /// Id; CleanupItemEntity does the same.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public DateTime Timestamp { get; set; }
    public int TotalItemsSelected { get; set; }
    public long TotalBytesRecovered { get; set; }
    public int SuccessfulCount { get; set; }
    public int SkippedCount { get; set; }
    public int LockedCount { get; set; }
    public int PermissionDeniedCount { get; set; }
    public int FailedCount { get; set; }
    public string IntegrityHash { get; set; } = string.Empty;
    /// <summary>
    /// Items link back through CleanupSessionId, and deleting a session cascades to its items in
    /// the database.
    /// </summary>
    public List<CleanupItemEntity> Items { get; set; } = new();
}

public class CleanupItemEntity
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string CleanupSessionId { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public CleanupCategory Category { get; set; }
    public long SizeBytes { get; set; }
    public RiskLevel RiskLevel { get; set; }
    public CleanupItemStatus Status { get; set; }
    public string? ErrorMessage { get; set; }
    public bool Quarantined { get; set; }
    public string? QuarantinePath { get; set; }
    public string IntegrityHash { get; set; } = string.Empty;
}

public class ScanSessionEntity
{
    /// <summary>
    /// Integer keys here and in DriveInfoEntity stay zero until the database's autoincrement fills
    /// them on insert.
    /// </summary>
    public int Id { get; set; }
    public DateTime Timestamp { get; set; }
    public long TotalUsedBytes { get; set; }
    public long TotalFreeBytes { get; set; }
    public List<DriveInfoEntity> Drives { get; set; } = new();
}

public class DriveInfoEntity
{
    public int Id { get; set; }
    public int ScanSessionId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string VolumeLabel { get; set; } = string.Empty;
    public long TotalSizeBytes { get; set; }
    public long FreeSpaceBytes { get; set; }
    public string DriveFormat { get; set; } = string.Empty;
    public bool IsSystemDrive { get; set; }
}

public class AuditEventEntity
{
    /// <summary>
    /// Ledger key, assigned by the database's autoincrement rather than by the caller.
    /// </summary>
    public long SequenceNumber { get; set; }
    public DateTime Timestamp { get; set; }
    public string EventType { get; set; } = string.Empty;
    public string TargetPath { get; set; } = string.Empty;
    public string Details { get; set; } = string.Empty;
    public string PreviousHash { get; set; } = string.Empty;
    public string EntryHash { get; set; } = string.Empty;
}

public class LicenseRecordEntity
{
    /// <summary>
    /// No generated default here or in QuarantineRecordEntity: a caller that leaves Id empty saves
    /// the empty string as the key.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string LicenseKey { get; set; } = string.Empty;
    public LicenseState State { get; set; }
    public DateTime? ActivatedAt { get; set; }
    public DateTime? ExpiresAt { get; set; }
}

public class QuarantineRecordEntity
{
    public string Id { get; set; } = string.Empty;
    public string OriginalPath { get; set; } = string.Empty;
    public string QuarantinePath { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public string Sha256Checksum { get; set; } = string.Empty;
    /// <summary>
    /// A record claims encryption and restorability unless its creator sets these to false.
    /// </summary>
    public bool IsEncrypted { get; set; } = true;
    public bool IsDirectoryArchive { get; set; }
    public QuarantineState State { get; set; }
    public DateTime QuarantinedAt { get; set; }
    public DateTime ExpiresAt { get; set; }
    public string Category { get; set; } = string.Empty;
    public bool CanRestore { get; set; } = true;
}

public class UserSettingEntity
{
    /// <summary>
    /// The setting name is the primary key, so each name holds one row.
    /// </summary>
    public string Key { get; set; } = string.Empty;
    public string ValueJson { get; set; } = string.Empty;
    public DateTime UpdatedAt { get; set; }
}
