/*
 * Creates the full starting schema in one raw SQL batch: the audit ledger, cleanup sessions and
 * items, license and quarantine records, scan sessions with drive rows, and user settings. Column
 * names and types follow the entity classes: DateTime as TEXT, bool, enum and long as INTEGER, and
 * the string? and DateTime? properties as the only NULL columns. The migration attribute ties it
 * to the identifier constant on StoragePilotDbContext.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace StoragePilot.Infrastructure.Data.Migrations;

/// <summary>
/// Creates the schema that StoragePilot databases held before they were versioned. A database made
/// then is validated against it and enrolled by <see cref="Services.DatabaseMigrationService"/>.
/// </summary>
[DbContext(typeof(StoragePilotDbContext))]
[Migration(StoragePilotDbContext.InitialLegacyBaselineMigrationId)]
public sealed class InitialLegacyBaseline : Migration
{
    /// <summary>
    /// Each CREATE TABLE lacks IF NOT EXISTS, so applying this to a database that already holds any
    /// of these tables fails.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Table and constraint names follow EF Core conventions so the model in
        // StoragePilotDbContext matches: top-level tables take their DbSet names, and CleanupItems
        // and DriveInfos take the names set by ToTable. ON DELETE CASCADE removes a session's item
        // or drive rows with it, and the two indexes cover those foreign keys. Later schema
        // changes belong in a new migration, since one already applied is not run again.
        migrationBuilder.Sql("""
            CREATE TABLE "AuditLedger" (
                "SequenceNumber" INTEGER NOT NULL CONSTRAINT "PK_AuditLedger" PRIMARY KEY AUTOINCREMENT,
                "Timestamp" TEXT NOT NULL, "EventType" TEXT NOT NULL, "TargetPath" TEXT NOT NULL,
                "Details" TEXT NOT NULL, "PreviousHash" TEXT NOT NULL, "EntryHash" TEXT NOT NULL);
            CREATE TABLE "CleanupSessions" (
                "Id" TEXT NOT NULL CONSTRAINT "PK_CleanupSessions" PRIMARY KEY, "Timestamp" TEXT NOT NULL,
                "TotalItemsSelected" INTEGER NOT NULL, "TotalBytesRecovered" INTEGER NOT NULL,
                "SuccessfulCount" INTEGER NOT NULL, "SkippedCount" INTEGER NOT NULL, "LockedCount" INTEGER NOT NULL,
                "PermissionDeniedCount" INTEGER NOT NULL, "FailedCount" INTEGER NOT NULL, "IntegrityHash" TEXT NOT NULL);
            CREATE TABLE "CleanupItems" (
                "Id" TEXT NOT NULL CONSTRAINT "PK_CleanupItems" PRIMARY KEY,
                "CleanupSessionId" TEXT NOT NULL CONSTRAINT "FK_CleanupItems_CleanupSessions_CleanupSessionId"
                    REFERENCES "CleanupSessions" ("Id") ON DELETE CASCADE,
                "Path" TEXT NOT NULL, "DisplayName" TEXT NOT NULL, "Category" INTEGER NOT NULL, "SizeBytes" INTEGER NOT NULL,
                "RiskLevel" INTEGER NOT NULL, "Status" INTEGER NOT NULL, "ErrorMessage" TEXT NULL,
                "Quarantined" INTEGER NOT NULL, "QuarantinePath" TEXT NULL, "IntegrityHash" TEXT NOT NULL);
            CREATE INDEX "IX_CleanupItems_CleanupSessionId" ON "CleanupItems" ("CleanupSessionId");
            CREATE TABLE "LicenseRecords" (
                "Id" TEXT NOT NULL CONSTRAINT "PK_LicenseRecords" PRIMARY KEY, "LicenseKey" TEXT NOT NULL,
                "State" INTEGER NOT NULL, "ActivatedAt" TEXT NULL, "ExpiresAt" TEXT NULL);
            CREATE TABLE "QuarantineRecords" (
                "Id" TEXT NOT NULL CONSTRAINT "PK_QuarantineRecords" PRIMARY KEY, "OriginalPath" TEXT NOT NULL,
                "QuarantinePath" TEXT NOT NULL, "SizeBytes" INTEGER NOT NULL, "Sha256Checksum" TEXT NOT NULL,
                "IsEncrypted" INTEGER NOT NULL, "IsDirectoryArchive" INTEGER NOT NULL, "State" INTEGER NOT NULL,
                "QuarantinedAt" TEXT NOT NULL, "ExpiresAt" TEXT NOT NULL, "Category" TEXT NOT NULL, "CanRestore" INTEGER NOT NULL);
            CREATE TABLE "ScanSessions" (
                "Id" INTEGER NOT NULL CONSTRAINT "PK_ScanSessions" PRIMARY KEY AUTOINCREMENT, "Timestamp" TEXT NOT NULL,
                "TotalUsedBytes" INTEGER NOT NULL, "TotalFreeBytes" INTEGER NOT NULL);
            CREATE TABLE "DriveInfos" (
                "Id" INTEGER NOT NULL CONSTRAINT "PK_DriveInfos" PRIMARY KEY AUTOINCREMENT,
                "ScanSessionId" INTEGER NOT NULL CONSTRAINT "FK_DriveInfos_ScanSessions_ScanSessionId"
                    REFERENCES "ScanSessions" ("Id") ON DELETE CASCADE,
                "Name" TEXT NOT NULL, "VolumeLabel" TEXT NOT NULL, "TotalSizeBytes" INTEGER NOT NULL,
                "FreeSpaceBytes" INTEGER NOT NULL, "DriveFormat" TEXT NOT NULL, "IsSystemDrive" INTEGER NOT NULL);
            CREATE INDEX "IX_DriveInfos_ScanSessionId" ON "DriveInfos" ("ScanSessionId");
            CREATE TABLE "UserSettings" (
                "Key" TEXT NOT NULL CONSTRAINT "PK_UserSettings" PRIMARY KEY, "ValueJson" TEXT NOT NULL, "UpdatedAt" TEXT NOT NULL);
            """);
    }
}
