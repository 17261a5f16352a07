/*
 * Entity Framework context over the StoragePilot database, with one set per top-level table and
 * explicit mapping where conventions fall short.
 */
using Microsoft.EntityFrameworkCore;

namespace StoragePilot.Infrastructure.Data;

public class StoragePilotDbContext(DbContextOptions<StoragePilotDbContext> options) : DbContext(options)
{
    /// <summary>The first migration: the schema that databases made before migrations already hold.</summary>
    public const string InitialLegacyBaselineMigrationId = "20250101000000_InitialLegacyBaseline";

    /// <summary>
    /// Each property calls Set&lt;T&gt;() on every read; these names also give the top-level tables
    /// their names.
    /// </summary>
    public DbSet<CleanupSessionEntity> CleanupSessions => Set<CleanupSessionEntity>();
    public DbSet<ScanSessionEntity> ScanSessions => Set<ScanSessionEntity>();
    public DbSet<AuditEventEntity> AuditLedger => Set<AuditEventEntity>();
    public DbSet<LicenseRecordEntity> LicenseRecords => Set<LicenseRecordEntity>();
    public DbSet<QuarantineRecordEntity> QuarantineRecords => Set<QuarantineRecordEntity>();
    public DbSet<UserSettingEntity> UserSettings => Set<UserSettingEntity>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<CleanupSessionEntity>()
            .HasMany(s => s.Items).WithOne().HasForeignKey(i => i.CleanupSessionId);
        // Items and drives have no DbSet, so ToTable fixes their table names to the ones the
        // baseline migration created.
        modelBuilder.Entity<CleanupItemEntity>().ToTable("CleanupItems");
        modelBuilder.Entity<ScanSessionEntity>()
            .HasMany(s => s.Drives).WithOne().HasForeignKey(d => d.ScanSessionId);
        modelBuilder.Entity<DriveInfoEntity>().ToTable("DriveInfos");
        // Neither SequenceNumber nor Key follows the Id naming convention, so these keys are
        // declared explicitly.
        modelBuilder.Entity<AuditEventEntity>().HasKey(e => e.SequenceNumber);
        modelBuilder.Entity<UserSettingEntity>().HasKey(e => e.Key);
    }
}
