/*
 * Stores storage scan snapshots with Entity Framework Core and reads back recent totals. Each
 * method opens its own short-lived context from the factory and creates the schema if absent, so
 * neither call must run first. Saving writes one session row with summed totals plus one child row
 * per drive.
 */
using Microsoft.EntityFrameworkCore;
using StoragePilot.Core.Interfaces;
using StoragePilot.Core.Models;
using StoragePilot.Infrastructure.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
namespace StoragePilot.Infrastructure.Repositories;
public class ScanRepository : IScanRepository
{
    /// <summary>
    /// A factory rather than a shared context lets each call own and dispose its context.
    /// </summary>
    private readonly IDbContextFactory<StoragePilotDbContext> _contextFactory;
    
    public ScanRepository(IDbContextFactory<StoragePilotDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task SaveScanSessionAsync(DateTime timestamp, IReadOnlyList<DriveInfoModel> drives, CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        
        // Ensure database and tables exist
        await db.Database.EnsureCreatedAsync(ct);

        // Totals are summed across all drives; an empty list yields zeros and a session with no
        // drive rows.
        var totalUsed = drives.Sum(d => d.UsedSizeBytes);
        var totalFree = drives.Sum(d => d.FreeSpaceBytes);

        var session = new ScanSessionEntity
        {
            Timestamp = timestamp,
            TotalUsedBytes = totalUsed,
            TotalFreeBytes = totalFree,
            Drives = drives.Select(d => new DriveInfoEntity
            {
                Name = d.Name,
                VolumeLabel = d.VolumeLabel,
                TotalSizeBytes = d.TotalSizeBytes,
                FreeSpaceBytes = d.FreeSpaceBytes,
                DriveFormat = d.DriveFormat,
                IsSystemDrive = d.IsSystemDrive
            }).ToList()
        };

        // Adding the session also queues its drive children, so one SaveChangesAsync writes them
        // together.
        db.ScanSessions.Add(session);
        await db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<(DateTime ScanTimestamp, long TotalBytes, long UsedBytes)>> GetRecentScanHistoryAsync(int limit = 10, CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        
        // Ensure database and tables exist
        await db.Database.EnsureCreatedAsync(ct);

        // Newest first, capped at limit; only the three needed columns are loaded.
        var sessions = await db.ScanSessions
            .OrderByDescending(s => s.Timestamp)
            .Take(limit)
            .Select(s => new { s.Timestamp, s.TotalUsedBytes, s.TotalFreeBytes })
            .ToListAsync(ct);

        // Capacity is recomputed as used plus free, e.g. 300 used and 200 free give 500 total.
        return sessions.Select(s => (s.Timestamp, s.TotalUsedBytes + s.TotalFreeBytes, s.TotalUsedBytes)).ToList();
    }
}
